/*
 * ScriptableObject asset created from the editor's asset menu. It stores a menu option's type and
 * label in private serialized fields with no accessors.
 */
using UnityEngine;

namespace Elnevel.UI
{
    [CreateAssetMenu(fileName = "MenuOption", menuName = "UI/Menu/Menu Option")]
    public class MenuOptionConfig : ScriptableObject
    {
        [SerializeField] private OptionTypes optionType;
        [SerializeField] private string label = "NewOption";
        
        public enum OptionTypes
        {
            Toggle,
            Dropdown,
            Slider,
            Color
        }
    }
}
