/*
 * A menu slider with arrow buttons. IncrementSliderValue and DecrementSliderValue step its value
 * by a fixed increment, the value is shown as text or as a percentage, and every set raises
 * OnSliderChanged. Each value change goes through HasChangedValue, which refreshes the label,
 * recomputes arrow and background opacity, and fires the event. Arrow clicks are forwarded to this
 * element's OnClick. Locking disables the slider and arrows and dims the text.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Elnevel.UI
{
    public class MenuSlider : MenuElement
    {
        [Header("Values")]
        [SerializeField] private float increment = 0.1f;
        /// <summary>
        /// When false, GetRoundedSliderValue only clamps, and roundPlaceValue has no effect.
        /// </summary>
        [SerializeField] private bool isRounded = true;
        [SerializeField] private int roundPlaceValue = 2;

        [SerializeField] private TextBehaviour labelText;
        [SerializeField] private TextBehaviour valueText;
        [SerializeField] private Slider slider;
        [SerializeField] private MenuButton leftArrowButton;
        [SerializeField] private MenuButton rightArrowButton;
        [SerializeField] private Image background;
        [SerializeField] private bool showPercentage;
    
        [Header("Events")]
        [SerializeField] private UnityEvent<float> OnSliderChanged;
        public float FloatValue => slider.value;
        public int IntValue => Mathf.RoundToInt(slider.value);

        /// <summary>
        /// Forwards arrow clicks to this element's OnClick, the same event MenuOption subscribes
        /// PressClick to.
        /// </summary>
        private void Awake()
        {
            if (leftArrowButton)
            {
                leftArrowButton.OnClick += OnClick;
            }
            
            if (rightArrowButton)
            {
                rightArrowButton.OnClick += OnClick;
            }
        }

        /// <summary>
        /// Text alpha is updated either way, but the arrows and opacity only change when a Slider
        /// is assigned.
        /// </summary>
        public override void SetLocked(bool isLocked)
        {
            base.SetLocked(isLocked);

            float alpha = GetTargetOpacity();
            
            if (labelText)
            {
                labelText.SetAlpha(alpha);
            }
            
            if (valueText)
            {
                valueText.SetAlpha(alpha);
            }

            if (slider)
            {
                slider.interactable = !isLocked;
                
                if (leftArrowButton)
                {
                    leftArrowButton.SetLocked(isLocked);
                }
            
                if (rightArrowButton)
                {
                    rightArrowButton.SetLocked(isLocked);
                }
                
                UpdateSliderOpacity();
            }
        }
        
        /// <summary>
        /// Sets the text alpha to the given opacity, but arrow and background alpha come from
        /// UpdateSliderOpacity, which does not use the argument.
        /// </summary>
        public override void SetOpacity(float opacity)
        {
            if (labelText)
            {
                labelText.SetAlpha(opacity);
            }
            
            if (valueText)
            {
                valueText.SetAlpha(opacity);
            }

            UpdateSliderOpacity();
        }

        /// <summary>
        /// HasChangedValue receives the value as passed, not slider.value. The label clamps it, but
        /// OnSliderChanged gets it unchanged.
        /// </summary>
        public void SetFloatValue(float value)
        {
            if (slider)
            {
                slider.value = value;
            }
            HasChangedValue(value);
        }

        public void SetIntValue(int value)
        {
            if (slider)
            {
                slider.value = value;
            }
            HasChangedValue(value);
        }

        public void IncrementSliderValue()
        {
            IncrementSliderValue(increment);
        }

        /// <summary>
        /// Rounding clears float error before clamping. With two places, 0.2 + 0.1 gives 0.3 rather
        /// than 0.30000001, and on a 0..1 slider 0.95 + 0.1 clamps to 1.
        /// </summary>
        public void IncrementSliderValue(float increment)
        {
            float value = slider.value + increment;
            value = GetRoundedSliderValue(value, roundPlaceValue, false);
            value = GetClampedSliderValue(value);
            SetFloatValue(value);
        }

        public void DecrementSliderValue()
        {
            DecrementSliderValue(increment);
        }
        
        public void DecrementSliderValue(float increment)
        {
            float value = slider.value - increment;
            value = GetRoundedSliderValue(value, roundPlaceValue, false);
            value = GetClampedSliderValue(value);
            SetFloatValue(value);
        }
        
        /// <summary>
        /// A locked slider dims both arrows and the background to 0.5. Unlocked, an arrow dims only
        /// at its end of the range: at minValue the left arrow is 0.5 while the right keeps
        /// defaultColorOpacity.
        /// </summary>
        private void UpdateSliderOpacity()
        {
            if (slider)
            {
                float bothSidesAlpha = isLocked ? 0.5f : defaultColorOpacity;
                float leftAlpha = bothSidesAlpha;
                float rightAlpha = bothSidesAlpha;

                if (!isLocked)
                {
                    leftAlpha = slider.value > slider.minValue ? defaultColorOpacity : 0.5f;
                    rightAlpha = slider.value < slider.maxValue ? defaultColorOpacity : 0.5f;
                }
            
                if (leftArrowButton)
                {
                    leftArrowButton.SetOpacity(leftAlpha);
                }

                if (rightArrowButton)
                {
                    rightArrowButton.SetOpacity(rightAlpha);
                }

                if (background)
                {
                    SetImageOpacity(background, bothSidesAlpha);
                }
            }
        }

        private float GetRoundedSliderValue(float value)
        {
            return GetRoundedSliderValue(value, 2, false);
        }
        
        /// <summary>
        /// In percentage mode the clamped value is mapped to its position within the range; for
        /// example, 0.25 on a 0..0.5 slider gives 50.
        /// </summary>
        private float GetRoundedSliderValue(float value, int placeValue, bool percentage)
        {
            if (isRounded)
            {
                value = MathHelper.Round(value, placeValue);
            }

            value = Mathf.Clamp(value, slider.minValue, slider.maxValue);
            if (percentage)
            {
                return MathHelper.Round(((value - slider.minValue) / (slider.maxValue - slider.minValue)) * 100);
            }
            return value;
        }
        
        private float GetClampedSliderValue(float value)
        {
            return Mathf.Clamp(value, slider.minValue, slider.maxValue);
        }

        /// <summary>
        /// With showPercentage the label shows the range-based percentage; otherwise it shows the
        /// value rounded to roundPlaceValue. Arrow opacity is refreshed before listeners are
        /// notified.
        /// </summary>
        public void HasChangedValue(float value)
        {
            if (valueText)
            {
                string text;
                if (showPercentage)
                {
                    text = string.Format(percentageFormat, GetRoundedSliderValue(value, 2, true));
                }
                else
                {
                    text = GetRoundedSliderValue(value, roundPlaceValue, false).ToString();
                }
                valueText.SetString(text);
            }

            UpdateSliderOpacity();
            OnSliderChanged?.Invoke(value);
        }
    }
}
