/*
 * A UI button row for one input action in the settings menu. The caller hands it an action and
 * binding through SetKeybind, which sets the localized action label and the binding text. Clicking
 * routes to the InputMappingMenu's AssignBind, which receives the button itself so it can read
 * Action and later call SetBindText.
 */
using System;
using Elnevel.UI;
using Elnevel.Languages;
using Elnevel.Utility;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Elnevel.Input
{
    public class KeybindButton : MonoBehaviour
    {
        public LocalizedText nameLocalizer;
        public TextMeshProUGUI header;
        public TextMeshProUGUI value;
        public Button button;
        private const string keybindFormat = "INPUT_{0}";
        private const char appendChar = '_';
        private InputActions inputAction;
        private InputKeybind inputKeybind;
        private Transform tr;
        private RectTransform rectTr;
        private InputMappingMenu mappingMenu;
        private SettingsMenu settingsMenu;

        public InputActions Action
        {
            get
            {
                return inputAction;
            }
        }

        public Transform Transform
        {
            get
            {
                return tr;
            }
        }

        public RectTransform RectTransform
        {
            get
            {
                return rectTr;
            }
        }

        public string ActionText
        {
            get
            {
                return header.text;
            }
        }

        /// <summary>
        /// Caches its own transforms and the settings menus from GameManager. GameManager.UIManager
        /// and its settings menu must therefore already exist when this component awakes.
        /// </summary>
        private void Awake()
        {
            tr = GetComponent<Transform>();
            rectTr = GetComponent<RectTransform>();
            settingsMenu = GameManager.UIManager.menuManager.settingsMenu;
            mappingMenu = settingsMenu.InputMappingMenu;
        }

        public void TryAssignBind()
        {
            mappingMenu.AssignBind(this);
        }

        public void SetKeybind(InputActions action, InputKeybind bind)
        {
            inputAction = action;
            inputKeybind = bind;

            string actionName = InputStrings.GetActionName(action);
            // The action name is passed through StringHelper.AppendBeforeUppercaseOrNumber with
            // '_' and uppercased, then placed into "INPUT_{0}". The result is the content ID used
            // by nameLocalizer.
            string actionId = string.Format(keybindFormat, StringHelper.AppendBeforeUppercaseOrNumber(actionName, appendChar, false).ToUpper());
            nameLocalizer.SetContentID(actionId);

            // The binding text comes from the InputKeybind's own ToString and is shown in lower
            // case, the same as in SetBindText.
            value.text = bind.ToString().ToLower();
        }

        public void SetBindText(string bindText)
        {
            value.text = bindText.ToLower();
        }
    }
}
