/*
 * Groups up to four sliders as the red, green, blue and alpha channels of a color, optionally
 * mirrored into a color box. HasChangedValue, which is wired to events, copies each slider's value
 * into floatValues, pushes them to the color box and raises both the float-array and the color
 * event. SetColorValue and SetFloatArrayValue write into the sliders without raising those events.
 * Lock state and opacity are forwarded to the color box and every slider. floatValues is created
 * by Initialize, which the setters call on demand if it has not run yet.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel.UI
{
    public class MenuSliderGroup : MenuElement
    {
        [SerializeField] private MenuSlider[] sliders;
        [SerializeField] private MenuColorBox colorBox;
        [Header("Events")]
        [SerializeField] private UnityEvent<float[]> OnSliderGroupChanged;
        [SerializeField] private UnityEvent<Color> OnSliderGroupChangedColor;

        private float[] floatValues;

        /// <summary>
        /// A missing channel reads as 0, and a missing alpha slider falls back to the color box's
        /// alpha, or 1 without a box. Example: three sliders at 0.2, 0.5 and 1 with a box alpha of
        /// 0.8 give (0.2, 0.5, 1, 0.8).
        /// </summary>
        public Color ColorValue => new Color
            (
                GetSliderValue(0, 0f),
                GetSliderValue(1, 0f),
                GetSliderValue(2, 0f),
                GetSliderValue(3, colorBox ? colorBox.ColorValue.a : 1f) // slider or original color value
            );
        public MenuSlider[] Sliders => sliders;

        public override void Initialize()
        {
            base.Initialize();
            // floatValues holds one entry per slider, in array order, snapshotted from the sliders
            // here.
            floatValues = new float[sliders.Length];

            for (int i = 0; i < sliders.Length; i++)
            {
                floatValues[i] = sliders[i].FloatValue;
            }
        }

        public override void SetLocked(bool isLocked)
        {
            base.SetLocked(isLocked);

            if (colorBox)
            {
                colorBox.SetLocked(isLocked);
            }

            if (sliders.Length > 0)
            {
                foreach (var slider in sliders)
                {
                    slider.SetLocked(isLocked);
                }
            }
        }

        public override void SetOpacity(float opacity)
        {
            base.SetOpacity(opacity);

            if (colorBox)
            {
                colorBox.SetOpacity(opacity);
            }

            if (sliders.Length > 0)
            {
                foreach (var slider in sliders)
                {
                    slider.SetOpacity(opacity);
                }
            }
        }

        public void SetColorValue(Color color)
        {
            // Each slider value should be between 0f and 1f.
            if (TryGetSlider(0, out MenuSlider red))
            {
                red.SetFloatValue(color.r);
            }
            if (TryGetSlider(1, out MenuSlider green))
            {
                green.SetFloatValue(color.g);
            }
            if (TryGetSlider(2, out MenuSlider blue))
            {
                blue.SetFloatValue(color.b);
            }
            if (TryGetSlider(3, out MenuSlider alpha))
            {
                alpha.SetFloatValue(color.a);
            }

            // refresh updated values and any components reacting
            UpdateFloatValues();
        }

        /// <summary>
        /// This sets sliders values relative to position in the slider array.
        /// The arrays first and second values, for instance, maps to
        /// the Menu Sliders first and second array values.
        /// </summary>
        /// <param name="values"></param>
        public void SetFloatArrayValue(float[] values)
        {
            if (!HasInitialized)
            {
                Initialize();
            }

            // Values are matched to sliders by position. Values beyond the slider count are
            // skipped by TryGetSlider, and sliders beyond the array's length keep their value. The
            // color box is not refreshed and no events fire. A null array throws on Length.
            if (values.Length > 0)
            {
                for (int i = 0; i < values.Length; i++)
                {
                    if (TryGetSlider(i, out MenuSlider slider))
                    {
                        floatValues[i] = values[i];
                        slider.SetFloatValue(values[i]);
                    }
                }
            }
        }

        public bool TryGetSlider(int index, out MenuSlider slider)
        {
            // A negative or out-of-range index, or an empty slider array, returns false with
            // slider set to null.
            if (sliders.Length > 0 && index >= 0 && index < sliders.Length)
            {
                slider = sliders[index];
                return true;
            }

            slider = null;
            return false;
        }

        public float GetSliderValue(int index, float fallbackValue)
        {
            if (TryGetSlider(index, out MenuSlider slider))
            {
                return slider.FloatValue;
            }
            return fallbackValue;
        }

        private void UpdateFloatValues()
        {
            // Initializes first so that floatValues exists when a setter runs before Initialize.
            if (!HasInitialized)
            {
                Initialize();
            }

            int count = sliders.Length;

            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    floatValues[i] = sliders[i].FloatValue;
                }
            }

            if (colorBox)
            {
                colorBox.SetColorValue(floatValues);
            }
        }

        // Called by Events
        public void HasChangedValue()
        {
            UpdateFloatValues();
            // Listeners receive the group's own floatValues array rather than a copy, so its
            // contents change on the next update.
            OnSliderGroupChanged?.Invoke(floatValues);
            OnSliderGroupChangedColor?.Invoke(ColorValue);
        }
    }
}
