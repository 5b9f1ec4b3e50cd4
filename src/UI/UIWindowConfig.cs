/*
 * Asset that holds the text display templates the UI manager instantiates on demand. Only the
 * tutorial type has one, and GetTextWindow returns null for every other type.
 */
using UnityEngine;

namespace Elnevel.UI
{
    [CreateAssetMenu(fileName = "UIWindowSetup", menuName = "UI/UI Window Setup")]
    public class UIWindowConfig : ScriptableObject
    {
        [SerializeField]
        [Header("Text")]
        private TextBehaviour tutorialText;

        public TextBehaviour GetTextWindow(UITextTypes textTypes)
        {
            switch (textTypes)
            {
                default:
                    return null;
                case UITextTypes.Tutorial:
                    return tutorialText;
            }
        }
    }
}
