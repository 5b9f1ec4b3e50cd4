/*
 * A Unity menu button that passes presses on to code and inspector listeners, shows a highlight on
 * hover, and styles itself for toggled and locked states. Unity's event system calls the pointer
 * handlers, which go through SetHoverState; that method also gives the button keyboard/controller
 * focus unless selection is locked. PressButton is the full press path: callbacks, then the target
 * window, then sound, then the base click handling, and last the owning list. OnInitialize
 * captures the text colour that SetSelectable later restores.
 */
using Elnevel.Languages;
using Elnevel.Sound;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Navigation = UnityEngine.UI.Navigation;

namespace Elnevel.UI
{
    /// <summary>
    /// Implementing the pointer enter and exit interfaces is what lets the EventSystem call
    /// OnPointerEnter and OnPointerExit on this component.
    /// </summary>
    public class MenuButton : MenuElement, IPointerEnterHandler, IPointerExitHandler
    {
        public enum ToggleTextType
        {
            OnOff = 0,
            YesNo = 1,
            ToggleHold = 2,
        }

        /// <summary>
        /// Plain delegates, so any code can subscribe. OnPressIndex receives buttonIndex, and
        /// OnPressWindow fires only when targetWindow is assigned.
        /// </summary>
        public Action OnPress;
        public Action<MenuWindow> OnPressWindow;
        public Action<int> OnPressIndex;

        [SerializeField] MenuWindow targetWindow;
        [SerializeField] Button button;
        [SerializeField] TextBehaviour label;
        [SerializeField] TextBehaviour valueText;
        [SerializeField] Image background;
        [SerializeField] SoundSource soundSource;

        [Header("Toggle")]
        [SerializeField] ToggleTextType toggleTextType;
        [SerializeField] Color toggleTextColor = Color.white;
        [SerializeField] UIImage toggleImage;
        [SerializeField] Color toggleImageColor = Color.white;
        public TextMeshProUGUI textMesh;
        public Image highlight;

        [Header("Events")]
        [SerializeField] UnityEvent OnButtonPress;

        /// <summary>
        /// Localization keys that TryGetToggleContent chooses from, grouped in pairs by
        /// ToggleTextType.
        /// </summary>
        const string contentIdEnabled = "OPTION_ENABLED";
        const string contentIdDisabled = "OPTION_DISABLED";
        const string contentIdYes = "OPTION_YES";
        const string contentIdNo = "OPTION_NO";
        const string contentIdToggle = "OPTION_TOGGLE";
        const string contentIdHold = "OPTION_HOLD";

        bool isToggled;
        /// <summary>
        /// isHovered can also be set by calling SetHoverState directly, while isPointerOver changes
        /// only in the pointer handlers.
        /// </summary>
        bool isHovered;
        bool isPointerOver;
        bool lockSelection;
        int buttonIndex;
        string buttonId;
        string contentId;
        bool isSelectable = true;

        /// <summary>
        /// The textMesh colour captured in OnInitialize. SetSelectable(true) puts it back after a
        /// dimmed state.
        /// </summary>
        Color startColor;

        RectTransform rectTransform;

        MenuButtonList ownerList;

        public bool IsHovered => isHovered;
        public bool IsPointerOver => isPointerOver;
        public int ButtonIndex { get => buttonIndex; set => buttonIndex = value; }
        public string ButtonId { get => buttonId; set => buttonId = value; }
        public string ContentId { get => contentId; set => contentId = value; }
        public RectTransform RectTransform => rectTransform;
        public Button Button => button;
        public TextBehaviour Label => label;

        LanguageManager LanguageManager => GameManager.LanguageManager;

        protected override void OnInitialize()
        {
            // Caches the RectTransform for the public RectTransform property. Starting with the
            // highlight hidden means only hover shows it.
            rectTransform = GetComponent<RectTransform>();
            if (textMesh)
                startColor = textMesh.color; 
            if (highlight)
                highlight.gameObject.SetActive(false);
        }

        public void SetOwnerList(MenuButtonList list)
        {
            ownerList = list;
        }

        public override void SetLocked(bool isLocked)
        {
            base.SetLocked(isLocked);

            if (button)
                button.interactable = !isLocked;
            
            // The button image and the background get the same opacity, so the two fade together.
            var opacity = GetTargetOpacity();
            if (button.image)
                SetImageOpacity(button.image, opacity);
            if (background)
                SetImageOpacity(background, opacity);
        }

        public override void SetOpacity(float opacity)
        {
            if (button.image)
                SetImageOpacity(button.image, opacity);
            if (background)
                SetImageOpacity(background, opacity);
        }

        public void SetSelectable(bool selectable)
        {
            isSelectable = selectable;

            // Disabling the Button component, not the GameObject, keeps the button visible while
            // it stops responding. Unselectable text turns black at 50% alpha.
            button.enabled = selectable;

            if (textMesh)
            {
                if (selectable)
                    textMesh.color = startColor;
                else textMesh.color = new Color(0, 0, 0, 0.5f);
            }
        }

        public void SetHoverState(bool value)
        {
            if (highlight != null)
                highlight.gameObject.SetActive(value);

            // Focus moves only when hover starts. Leaving hover does not deselect. While
            // lockSelection is set, hovering changes the highlight but cannot take focus from the
            // current selection.
            if (value && !lockSelection)
                button.Select();

            isHovered = value;
        }

        public void SetValueText(bool toggleValue)
        {
            // When there is no valueText, or the key is missing for the current language, the text
            // that was shown before is left unchanged.
            if (valueText && TryGetToggleContent(toggleValue, toggleTextType, out var content))
            {
                valueText.SetString(content);
            }
        }

        public void SetToggled(bool value)
        {
            // toggleImage and label switch between the configured toggle colours and their reset
            // colours, so the two stay in step with isToggled.
            isToggled = value;

            if (toggleImage)
            {
                if (value)
                    toggleImage.SetColor(toggleImageColor);
                else toggleImage.ResetColor();
            }

            if (label)
            {
                if (value)
                    label.SetColor(toggleTextColor);
                else label.ResetColor();
            }
        }

        public void SetSelectionLock(bool value)
        {
            lockSelection = value;
        }

        bool TryGetToggleContent(bool toggleValue, ToggleTextType toggleOption ,out string content)
        {
            // For example, YesNo with true gives OPTION_YES, and ToggleHold with false gives
            // OPTION_HOLD. Any other enum value falls back to the enabled/disabled pair.
            string key = toggleOption switch
            {
                ToggleTextType.OnOff => toggleValue ? contentIdEnabled : contentIdDisabled,
                ToggleTextType.YesNo => toggleValue ? contentIdYes : contentIdNo,
                ToggleTextType.ToggleHold => toggleValue ? contentIdToggle : contentIdHold,
                _ => toggleValue ? contentIdEnabled : contentIdDisabled
            };
            
            // Returns false when the key has no entry in the Menus language data. In that case
            // content should not be shown.
            return LanguageManager.TryGetLocalizedContent(LanguageDataTypes.Menus, key, out content);
        }

        public void SetTextColor(Color color)
        {
            if (label)
                label.SetColor(color);
        }

        public void CrossFadeColorNormal(float duration, bool ignoreTimeScale, bool useAlpha)
        {
            // Fades the button's targetGraphic to the normal colour from its ColorBlock. The
            // parameters go straight to Graphic.CrossFadeColor.
            if (button)
                button.targetGraphic.CrossFadeColor(button.colors.normalColor, duration, ignoreTimeScale, useAlpha);
        }

        public void CrossFadeColorSelected(float duration, bool ignoreTimeScale, bool useAlpha)
        {
            if (button)
                button.targetGraphic.CrossFadeColor(button.colors.selectedColor, duration, ignoreTimeScale, useAlpha);
        }

        public void CrossFadeColor(Color color, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            if (button)
                button.targetGraphic.CrossFadeColor(color, duration, ignoreTimeScale, useAlpha);
        }

        public void SetNavigation(Navigation navigation)
        {
            if (button)
            {
                button.navigation = navigation;
            }
        }

        public void Select()
        {
            if (button && !lockSelection)
            {
                button.Select();
            }
        }

        public void PressButton()
        {
            // The order is code callbacks, the inspector UnityEvent, then the index callback. The
            // owning list is told last, after the sound and OnElementClick.
            OnPress?.Invoke();
            OnButtonPress?.Invoke();
            OnPressIndex?.Invoke(buttonIndex);

            if (targetWindow)
                OnPressWindow?.Invoke(targetWindow);

            if (soundSource)
                soundSource.Play();

            OnElementClick();

            if (ownerList)
                ownerList.OnSelectButton(this);
        }

        public void FirePressEvents()
        {
            // Fires only the three press callbacks. It skips the window callback, the sound,
            // OnElementClick and the owner-list notification.
            OnPress?.Invoke();
            OnButtonPress?.Invoke();
            OnPressIndex?.Invoke(buttonIndex);
        }

        public void AddPressEvent(Action OnPress)
        {
            this.OnPress += OnPress;
        }

        public void SetPressEvent(Action OnPress)
        {
            // Replaces every existing OnPress subscriber, unlike AddPressEvent, which adds one.
            this.OnPress = OnPress;
        }

        public void RemovePressEvent(Action OnPress)
        {
            this.OnPress -= OnPress;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // The hover state is set first, so any selection change happens before isPointerOver
            // is updated.
            SetHoverState(true);
            isPointerOver = true;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            SetHoverState(false);
            isPointerOver = false;
        }
    }
}
