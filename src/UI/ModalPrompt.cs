/*
 * Reusable two-button confirmation window whose texts and button actions come from the Config
 * passed to Open. Open replaces the button listeners with closures over that config, so each click
 * closes the prompt and then runs the matching config event. Close removes the listeners again.
 * Each text field may hold either a Menus localization id or literal text.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Elnevel.UI
{
    public class ModalPrompt : MenuWindow
    {
        [SerializeField] private TextBehaviour descriptionText;

        [SerializeField] private Button leftButton;
        [SerializeField] private TextBehaviour leftButtonText;

        [SerializeField] private Button rightButton;
        [SerializeField] private TextBehaviour rightButtonText;

        public void Open(Config config)
        {
            // Clears listeners from a previous Open first; otherwise one click would also run the
            // actions of each earlier config.
            RemoveListeners();

            OpenWindow();
            LocalizeAndSetText(titleText, config.TitleText);
            LocalizeAndSetText(descriptionText, config.DescriptionText);
            LocalizeAndSetText(leftButtonText, config.LeftButtonText);
            LocalizeAndSetText(rightButtonText, config.RightButtonText);

            if (leftButton)
            {
                // Closing first removes these listeners before the config event runs.
                leftButton.onClick.AddListener(() =>
                {
                    OnClickedButton();
                    config.LeftButtonEvent?.Invoke();
                });
            }

            if (rightButton)
            {
                rightButton.onClick.AddListener(() =>
                {
                    OnClickedButton();
                    config.RightButtonEvent?.Invoke();
                });
            }
        }

        public void Close()
        {
            CloseWindow();
            RemoveListeners();
        }

        private void LocalizeAndSetText(TextBehaviour textBehaviour, string contentIdOrText)
        {
            if (!textBehaviour)
            {
                return;
            }

            // An id found in the Menus language data is replaced by its localized string; anything
            // else, such as literal text, is shown as given.
            if (GameManager.LanguageManager.TryGetLocalizedContent(Languages.LanguageDataTypes.Menus, contentIdOrText, out string localizedString))
            {
                textBehaviour.SetString(localizedString);
            }
            else
            {
                textBehaviour.SetString(contentIdOrText);
            }
        }

        private void OnClickedButton()
        {
            Close();
        }

        private void RemoveListeners()
        {
            if (leftButton)
            {
                leftButton.onClick.RemoveAllListeners();
            }
            if (rightButton)
            {
                rightButton.onClick.RemoveAllListeners();
            }
        }

        [System.Serializable]
        public class Config
        {
            public string TitleText;
            [TextArea]
            public string DescriptionText;

            public string LeftButtonText;
            public UnityEvent LeftButtonEvent;

            public string RightButtonText;
            public UnityEvent RightButtonEvent;
        }
    }
}
