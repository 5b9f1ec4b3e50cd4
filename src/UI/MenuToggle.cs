/*
 * Boolean menu option shown on a value button between two arrow buttons. Pressing the element
 * flips the value, refreshes the value text, and raises OnToggleChanged and then the base
 * OnValueChanged event.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel.UI
{
    public class MenuToggle : MenuElement
    {
        [SerializeField] private MenuButton valueButton;
        [SerializeField] private MenuButton leftArrowButton;
        [SerializeField] private MenuButton rightArrowButton;
        [Header("Events")]
        [SerializeField] private UnityEvent<bool> OnToggleChanged;

        private bool boolValue;

        public bool BoolValue => boolValue;

        private void Awake()
        {
            // All three buttons subscribe the same handler, so either arrow acts like the value
            // button; any missing button is skipped.
            if (valueButton) valueButton.OnClick += OnClick;
            if (leftArrowButton) leftArrowButton.OnClick += OnClick;
            if (rightArrowButton) rightArrowButton.OnClick += OnClick;
        }

        public override void SetLocked(bool isLocked)
        {
            base.SetLocked(isLocked);
            if (valueButton) valueButton.SetLocked(isLocked);
            if (leftArrowButton) leftArrowButton.SetLocked(isLocked);
            if (rightArrowButton) rightArrowButton.SetLocked(isLocked);
        }

        /// <summary>
        /// Sets and displays the value without raising OnToggleChanged; ToggleValue is the path
        /// that notifies listeners.
        /// </summary>
        public void SetBoolValue(bool value)
        {
            boolValue = value;
            if (valueButton)
            {
                valueButton.SetValueText(value);
            }
        }

        public void ToggleValue()
        {
            boolValue = !boolValue;
            SetBoolValue(boolValue);
            OnToggleChanged?.Invoke(boolValue);
        }

        public override void OnPressElement()
        {
            ToggleValue();
            OnValueChanged?.Invoke();
            OnElementClick();
        }
    }
}
