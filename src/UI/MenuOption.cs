/*
 * Binds one settings row to a game setting through delegates. Callers add parameterFlags and
 * assign the OnGet and OnSet callbacks. RetrieveValueFromSetting pulls the setting's values into
 * the child toggles, sliders, dropdowns and selectors, and the Set*Value methods record edits made
 * in the menu. An edit passes two dirty stages: a changed value sets IsValueDirty,
 * ApplyValueToSetting pushes it through the OnSet callbacks and sets IsSettingDirty, and
 * ApplySettingToGame then fires OnApply. With instantApply both stages run straight after the
 * change; otherwise the caller runs them later.
 */
using System;
using Elnevel.Input;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Elnevel.UI
{
    public class MenuOption : MenuElement
    {
        [Header("Elements")]
        [SerializeField] private MenuResolutionSelector display;
        [SerializeField] private MenuResolutionSelector resolution;
        [SerializeField] private MenuToggle[] toggles;
        [SerializeField] private MenuSliderGroup sliderGroup;
        [SerializeField] private MenuSlider[] sliders;
        [SerializeField] private MenuDropdown[] dropdowns;

        /// <summary>
        /// Dependent rows whose lock follows the inverse of boolValue: they are locked while this
        /// option is false.
        /// </summary>
        [SerializeField] private MenuOption[] childrenOptions;
        [SerializeField] private TextBehaviour headerText;
        [SerializeField] private TextBehaviour valueText;
        [SerializeField] private Image bulletpointImage;
        /// <summary>
        /// When true, the one-argument setters and ToggleBoolValue push a real change through to
        /// the setting and the game at once.
        /// </summary>
        [SerializeField] private bool instantApply;

        public Func<bool> OnGetBool;
        public Func<float> OnGetFloat;
        public Func<float[]> OnGetFloatArray;
        public Func<int> OnGetInt;
        public Func<Color> OnGetColor;
        public Func<Resolution> OnGetResolution;
        /// <summary>
        /// Every setter sets this on a real change, and nothing in this class clears it, unlike the
        /// two dirty flags.
        /// </summary>
        public bool HasChanged { get; set; }
        public bool IsValueDirty { get; set; }
        public bool IsSettingDirty { get; set; }

        /// <summary>
        /// These are invoked with ?., so unassigned setters are skipped. Display rows reuse
        /// OnSetInt rather than having their own setter.
        /// </summary>
        public Action<bool> OnSetBool;
        public Action<float> OnSetFloat;
        public Action<float[]> OnSetFloatArray;
        public Action<string> OnSetString;
        public Action<int> OnSetInt;
        public Action<Color> OnSetColor;
        public Action<Resolution> OnSetResolution;

        public Action OnApply;
        public Action OnPressClick;

        private bool initialized;
        private bool isWaiting;
        private bool boolValue;
        private float floatValue;
        private float[] floatArrayValue;
        private int intValue;
        private string stringValue;
        private Color colorValue;
        private Resolution resolutionValue;
        /// <summary>
        /// Bitmask built through AddParameterFlags. It decides which getters and setters
        /// RetrieveValueFromSetting and ApplyValueToSetting use.
        /// </summary>
        private ParameterFlags parameterFlags;

        public bool BoolValue => boolValue;
        private Languages.LanguageManager LanguageManager => GameManager.LanguageManager;

        /// <summary>
        /// Subscribes PressClick to every child element, so a click on any part of the row raises
        /// OnPressClick. Sliders inside sliderGroup are wired one by one.
        /// </summary>
        private void Awake()
        {
            if (display)
            {
                display.OnClick += PressClick;
            }

            if (resolution)
            {
                resolution.OnClick += PressClick;
            }
            
            if (toggles.Length > 0)
            {
                foreach (var toggle in toggles)
                {
                    toggle.OnClick += PressClick;
                }
            }
            
            if (sliderGroup)
            {
                foreach (var slider in sliderGroup.Sliders)
                {
                    slider.OnClick += PressClick;
                }
            }
            
            if (sliders.Length > 0)
            {
                foreach (var slider in sliders)
                {
                    slider.OnClick += PressClick;
                }
            }
            
            if (dropdowns.Length > 0)
            {
                foreach (var dropdown in dropdowns)
                {
                    dropdown.OnClick += PressClick;
                }
            }
        }

        /// <summary>
        /// The alpha is read after base.SetLocked, so the row's own text and bullet dim to the
        /// opacity for the new lock state. The lock is then forwarded to every child element.
        /// </summary>
        public override void SetLocked(bool isLocked)
        {
            base.SetLocked(isLocked);

            float alpha = GetTargetOpacity();
            
            if (headerText)
            {
                headerText.SetAlpha(alpha);
            }
            
            if (valueText)
            {
                valueText.SetAlpha(alpha);
            }
            
            if (bulletpointImage)
            {
                SetImageOpacity(bulletpointImage, alpha);
            }

            if (display)
            {
                display.SetLocked(isLocked);
            }

            if (resolution)
            {
                resolution.SetLocked(isLocked);
            }
            
            if (toggles.Length > 0)
            {
                foreach (var toggle in toggles)
                {
                    toggle.SetLocked(isLocked);
                }
            }
            
            if (sliderGroup)
            {
                sliderGroup.SetLocked(isLocked);
            }
            
            if (sliders.Length > 0)
            {
                foreach (var slider in sliders)
                {
                    slider.SetLocked(isLocked);
                }
            }
            
            if (dropdowns.Length > 0)
            {
                foreach (var dropdown in dropdowns)
                {
                    dropdown.SetLocked(isLocked);
                }
            }
        }

        public void SetTextColor(Color color)
        {
            if (headerText)
            {
                headerText.SetColor(color);
            }
            
            if (valueText)
            {
                valueText.SetColor(color);
            }
        }

        /// <summary>
        /// Returns true if any bit overlaps, not only if all do. For example, passing Bool | Int
        /// returns true when only Int is set.
        /// </summary>
        public bool HasParameterFlags(ParameterFlags parameterFlags)
        {
            return (this.parameterFlags & parameterFlags) != 0;
        }

        /// <summary>
        /// Flags only accumulate; nothing in this class removes one.
        /// </summary>
        public void AddParameterFlags(ParameterFlags parameterFlags)
        {
            this.parameterFlags |= parameterFlags;
        }

        [Serializable]
        public class ColorRGB
        {
            public bool enabled;
            public TextBehaviour rValue;
            public Slider rSlider;
            public Button rMinus;
            public Button rPlus;
            public TextBehaviour gValue;
            public Slider gSlider;
            public Button gMinus;
            public Button gPlus;
            public TextBehaviour bValue;
            public Slider bSlider;
            public Button bMinus;
            public Button bPlus;
        }

        /// <summary>
        /// Called with !boolValue, so turning a toggle off locks its dependent rows and turning it
        /// on unlocks them.
        /// </summary>
        private void UpdateChildrenOptions(bool isLocked)
        {
            if (childrenOptions.Length > 0)
            {
                for (int i = 0; i < childrenOptions.Length; i++)
                {
                    childrenOptions[i].SetLocked(isLocked);
                }
            }
        }

        /// <summary>
        /// Stores a display index without applying it, even when instantApply is set. A later
        /// ApplyValueToSetting sends it through OnSetInt under the Display flag.
        /// </summary>
        public void SetDisplayValue(int value)
        {
            if (intValue != value)
            {
                intValue = value;
                IsValueDirty = true;
                HasChanged = true;
            }
        }

        /// <summary>
        /// Always counts as a change. Dependent rows are updated before the apply here, whereas
        /// SetBoolValue applies first and updates them after.
        /// </summary>
        public void ToggleBoolValue()
        {
            boolValue = !boolValue;
            IsValueDirty = true;
            HasChanged = true;
            UpdateChildrenOptions(!boolValue);
            if (instantApply)
            {
                ApplyValueToSetting();
                ApplySettingToGame();
            }
        }

        public void SetBoolValue(bool value)
        {
            SetBoolValue(value, instantApply);
        }

        /// <summary>
        /// Does nothing when the value is unchanged, so neither the dirty flags nor the children's
        /// lock state move.
        /// </summary>
        public void SetBoolValue(bool value, bool apply)
        {
            if (value != boolValue)
            {
                boolValue = value;
                IsValueDirty = true;
                HasChanged = true;
                if (apply)
                {
                    ApplyValueToSetting();
                    ApplySettingToGame();
                }
                UpdateChildrenOptions(!boolValue);
            }
        }

        public void SetFloatValue(float value)
        {
            SetFloatValue(value, instantApply);
        }

        /// <summary>
        /// Uses exact float comparison, so even a tiny difference counts as a change and marks the
        /// option dirty.
        /// </summary>
        public void SetFloatValue(float value, bool apply)
        {
            if (value != floatValue)
            {
                floatValue = value;
                IsValueDirty = true;
                HasChanged = true;
                if (apply)
                {
                    ApplyValueToSetting();
                    ApplySettingToGame();
                }
            }
        }

        public void SetFloatArrayValue(float[] values)
        {
            SetFloatArrayValue(values, instantApply);
        }

        /// <summary>
        /// Has no equality check: the array reference is stored as passed, and every call marks the
        /// option dirty and, with apply, pushes the value on.
        /// </summary>
        public void SetFloatArrayValue(float[] values, bool apply)
        {
            floatArrayValue = values;
            IsValueDirty = true;
            HasChanged = true;
            
            if (apply)
            {
                ApplyValueToSetting();
                ApplySettingToGame();
            }
        }

        /// <summary>
        /// Rounds before calling the int setter. Mathf.RoundToInt rounds halves to even, so 2.6
        /// gives 3 but 2.5 gives 2.
        /// </summary>
        public void SetFloatToIntValue(float value)
        {
            int v = Mathf.RoundToInt(value);
            SetIntValue(v);
        }

        public void SetIntValue(int value)
        {
            SetIntValue(value, instantApply);
        }

        public void SetIntValue(int value, bool apply)
        {
            if (value != intValue)
            {
                intValue = value;
                IsValueDirty = true;
                HasChanged = true;
                if (apply)
                {
                    ApplyValueToSetting();
                    ApplySettingToGame();
                }
            }
        }

        public void SetColorValue(Color value)
        {
            SetColorValue(value, instantApply);
        }

        public void SetColorValue(Color value, bool apply)
        {
            if (value != colorValue)
            {
                colorValue = value;
                IsValueDirty = true;
                HasChanged = true;
                if (apply)
                {
                    ApplyValueToSetting();
                    ApplySettingToGame();
                }
            }
        }

        /// <summary>
        /// Compares width and height only, so a resolution that differs just in refresh rate is
        /// ignored. It never applies, even with instantApply.
        /// </summary>
        public void SetResolutionValue(Resolution value)
        {
            if (value.width != resolutionValue.width || 
                value.height != resolutionValue.height)
            {
                resolutionValue = value;
                IsValueDirty = true;
                HasChanged = true;
            }
        }

        /// <summary>
        /// This and the following Set* pushers only update the child widgets; they leave the
        /// option's stored value and dirty flags alone.
        /// </summary>
        public void SetToggleBoolValue(bool value)
        {
            if (toggles.Length > 0)
            {
                foreach (var toggle in toggles)
                {
                    toggle.SetBoolValue(value);
                }
            }
        }

        public void SetSliderGroupColorValue(Color value)
        {
            if (sliderGroup)
            {
                sliderGroup.SetColorValue(value);
            }
        }

        public void SetSliderGroupFloatArrayValue(float[] values)
        {
            if (sliderGroup)
            {
                sliderGroup.SetFloatArrayValue(values);
            }
        }

        public void SetSliderFloatValue(float value)
        {
            if (sliders.Length > 0)
            {
                foreach (var slider in sliders)
                {
                    slider.SetFloatValue(value);
                }
            }
        }

        public void SetSliderIntValue(int value)
        {
            if (sliders.Length > 0)
            {
                foreach (var slider in sliders)
                {
                    slider.SetIntValue(value);
                }
            }
        }

        public void SetDropdownIntValue(int value)
        {
            if (dropdowns.Length > 0)
            {
                foreach (var dropdown in dropdowns)
                {
                    dropdown.SetIntValue(value);
                }
            }
        }

        public void SetDisplayIntValue(int value)
        {
            if (display)
            {
                display.SetDisplayDropdownIndex(value);
            }
        }

        public void SetResolutionDropdownValue(Resolution value)
        {
            if (resolution)
            {
                resolution.SetResolutionDropdownValue(value);
            }
        }

        /// <summary>
        /// Rounds with two places, then scales to a percentage. For example, 0.456 becomes 0.46 and
        /// then 46.
        /// </summary>
        public static float RoundMenuSlider(float value)
        {
            return MathHelper.Round(value, 2) * 100f;
        }

        /// <summary>
        /// Writes straight into the backing fields rather than through the setters, so loading a
        /// value marks nothing dirty and applies nothing. The matching widgets are then set to show
        /// it. The getter for every set flag must be assigned, because the getters are called
        /// without null checks.
        /// </summary>
        public void RetrieveValueFromSetting()
        {
            if (HasParameterFlags(ParameterFlags.Bool))
            {
                boolValue = OnGetBool();
                SetToggleBoolValue(boolValue);
                UpdateChildrenOptions(!boolValue);
            }

            if (HasParameterFlags(ParameterFlags.Float))
            {
                floatValue = OnGetFloat();
                SetSliderFloatValue(floatValue);
            }

            if (HasParameterFlags(ParameterFlags.FloatArray))
            {
                floatArrayValue = OnGetFloatArray();
                SetSliderGroupFloatArrayValue(floatArrayValue);
            }

            if (HasParameterFlags(ParameterFlags.Int))
            {
                intValue = OnGetInt();
                SetDropdownIntValue(intValue);
                SetSliderIntValue(intValue);
            }

            if (HasParameterFlags(ParameterFlags.Color))
            {
                colorValue = OnGetColor();
                SetSliderGroupColorValue(colorValue);
            }

            if (HasParameterFlags(ParameterFlags.Display))
            {
                intValue = OnGetInt();
                SetDisplayIntValue(intValue);
            }

            if (HasParameterFlags(ParameterFlags.Resolution))
            {
                resolutionValue = OnGetResolution();
                SetResolutionDropdownValue(resolutionValue);
            }
        }

        /// <summary>
        /// Does nothing unless a setter marked the value dirty. It then passes the work on to
        /// ApplySettingToGame by setting IsSettingDirty. The setters fire in the order written, so
        /// Int goes before Float.
        /// </summary>
        public void ApplyValueToSetting()
        {
            if (IsValueDirty)
            {
                if (HasParameterFlags(ParameterFlags.Bool))
                {
                    OnSetBool?.Invoke(boolValue);
                }

                if (HasParameterFlags(ParameterFlags.Int))
                {
                    OnSetInt?.Invoke(intValue);
                }

                if (HasParameterFlags(ParameterFlags.Float))
                {
                    OnSetFloat?.Invoke(floatValue);
                }

                if (HasParameterFlags(ParameterFlags.FloatArray))
                {
                    OnSetFloatArray?.Invoke(floatArrayValue);
                }

                if (HasParameterFlags(ParameterFlags.String))
                {
                    OnSetString?.Invoke(stringValue);
                }

                if (HasParameterFlags(ParameterFlags.Color))
                {
                    OnSetColor?.Invoke(colorValue);
                }

                if (HasParameterFlags(ParameterFlags.Display))
                {
                    OnSetInt?.Invoke(intValue);
                }

                if (HasParameterFlags(ParameterFlags.Resolution))
                {
                    OnSetResolution?.Invoke(resolutionValue);
                }
                
                IsValueDirty = false;
                IsSettingDirty = true;
            }
        }
        
        /// <summary>
        /// Fires OnApply once per dirty cycle. A second call straight after does nothing until
        /// ApplyValueToSetting marks the setting dirty again.
        /// </summary>
        public void ApplySettingToGame()
        {
            if (IsSettingDirty)
            {
                OnApply?.Invoke();
                IsSettingDirty = false;
            }
        }

        public void PressClick()
        {
            OnPressClick?.Invoke();
        }

        /// <summary>
        /// Each value is a single bit, so flags can be combined. For example, Bool | Int is 1 + 8 =
        /// 9.
        /// </summary>
        public enum ParameterFlags
        {
            None = 0,
            Bool = 1 << 0,                  // 0001
            Float = 1 << 1,                 // 0010
            FloatArray = 1 << 2,            // 0100
            Int = 1 << 3,                   // 1000
            Color = 1 << 4,                 // 10000
            String = 1 << 5,                // 100000
            Display = 1 << 6,               // 1000000
            Resolution = 1 << 7             // 10000000
        }

        public enum ToggleWording
        {
            OnOff,
            YesNo,
            ToggleHold
        }

        /// <summary>
        /// Only the resolution selector is refreshed; the other child elements are left as they
        /// are.
        /// </summary>
        public override void Refresh()
        {
            if (resolution)
            {
                resolution.Refresh();
            }
        }
    }
}
