/*
 * Wraps a TMP_Dropdown as a menu element. On the first value set or change, the option texts are
 * localized once and the current option's text is copied to valueText. Each set or change then
 * passes the value to OnDropdownChanged, and a change also raises the element's click.
 */
using Elnevel.Languages;

using TMPro;

using UnityEngine;
using UnityEngine.Events;

namespace Elnevel.UI
{
    public class MenuDropdown : MenuElement
    {
        //---------------------------------------------------------------------
        // MenuDropdown - Constants
        //---------------------------------------------------------------------
        #region MenuDropdown - Constants
        private const string optionFormat = "{0}_{1}";
        #endregion MenuDropdown - Constants

        //---------------------------------------------------------------------
        // MenuDropdown - Properties
        //---------------------------------------------------------------------
        #region MenuDropdown - Properties

        public int IntValue => dropdown.value;
        private LanguageManager LanguageManager => GameManager.LanguageManager;
        #endregion MenuDropdown - Properties

        //---------------------------------------------------------------------
        // MenuDropdown - Variables
        //---------------------------------------------------------------------
        #region MenuDropdown - Variables

        [SerializeField] private TMP_Dropdown dropdown;
        [SerializeField] private TextBehaviour valueText;

        [Header("Events")]
        [SerializeField] private UnityEvent<int> OnDropdownChanged;

        /// <summary>
        /// Localization runs only once because it overwrites option.text; a second run would build
        /// keys from the already localized text.
        /// </summary>
        private bool HasInitializedOptions { get; set; }
        #endregion MenuDropdown - Variables

        //---------------------------------------------------------------------
        // MenuDropdown - Initialization
        //---------------------------------------------------------------------
        #region MenuDropdown - Initialization

        private void InitializeOptions()
        {
            if (valueText)
            {
                // Options without a matching entry keep their text.
                foreach (TMP_Dropdown.OptionData option in dropdown.options)
                {
                    string optionContentId = string.Format(optionFormat, valueText.LocalizationId, option.text);

                    if (LanguageManager.TryGetLocalizedContent(LanguageDataTypes.Menus, optionContentId, out string localizedContent))
                    {
                        option.text = localizedContent;
                    }
                }

                // Reads dropdown.value, so the text shown is the current option's.
                valueText.SetString(dropdown.options[dropdown.value].text);
            }

            // Set even without valueText, so the lookup is not attempted again.
            HasInitializedOptions = true;
        }
        #endregion MenuDropdown - Initialization

        //---------------------------------------------------------------------
        // MenuDropdown - Functions
        //---------------------------------------------------------------------
        #region MenuDropdown - Functions
        public override void SetLocked(bool isLocked)
        {
            base.SetLocked(isLocked);

            if (dropdown)
            {
                // Locking makes the dropdown non-interactable.
                dropdown.interactable = !isLocked;
            }
        }

        public void SetIntValue(int value)
        {
            if (dropdown)
            {
                // The value is set without the dropdown's own notification, but OnDropdownChanged
                // is still raised below. It is set before InitializeOptions so the first label
                // shows it.
                dropdown.SetValueWithoutNotify(value);
            }

            if (HasInitializedOptions == false)
            {
                InitializeOptions();
            }

            OnDropdownChanged?.Invoke(value);
        }

        /// <summary>
        /// Unlike SetIntValue, this also calls OnPressElement, which raises OnClick.
        /// </summary>
        public void HasChangedValue(int value)
        {
            if (HasInitializedOptions == false)
            {
                InitializeOptions();
            }

            OnDropdownChanged?.Invoke(value);

            OnPressElement();
        }
        #endregion MenuDropdown - Functions
    }
}
