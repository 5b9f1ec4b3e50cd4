/*
 * Shows one substance in a journal list by writing the given name into a TextMeshPro text field.
 */
using UnityEngine;
using TMPro;

namespace Elnevel.UI
{
    public class JournalSubstanceElement : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI substanceNameText = default;

        public void SetSubstanceName(string substanceName)
        {
            substanceNameText.text = substanceName;
        }
    }
}
