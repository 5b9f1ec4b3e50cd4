/*
 * A menu element that shows a color in its fill image and keeps that color in colorValue. The
 * color can be set whole or from up to four floats, and locking dims the border and fill through
 * MenuElement's opacity rule.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Elnevel.UI
{
    public class MenuColorBox : MenuElement
    {
        //---------------------------------------------------------------------
        // MenuColorBox - Properties
        //---------------------------------------------------------------------
        #region MenuColorBox - Properties

        public Color ColorValue => colorValue;
        #endregion MenuColorBox - Properties

        //---------------------------------------------------------------------
        // MenuColorBox - Variables
        //---------------------------------------------------------------------
        #region MenuColorBox - Variables

        [SerializeField] private Image borderImage;
        [SerializeField] private Image fillAreaImage;

        private Color colorValue;
        #endregion MenuColorBox - Variables

        //---------------------------------------------------------------------
        // MenuColorBox - Initialization
        //---------------------------------------------------------------------
        #region MenuColorBox - Initialization

        public override void Initialize()
        {
            base.Initialize();

            if (fillAreaImage)
            {
                // colorValue starts as the fill image's color, so ColorValue matches what is shown
                // before any set.
                colorValue = fillAreaImage.color;
            }
        }
        #endregion MenuColorBox - Initialization

        //---------------------------------------------------------------------
        // MenuColorBox - Functions
        //---------------------------------------------------------------------
        #region MenuColorBox - Functions

        public override void SetLocked(bool isLocked)
        {
            base.SetLocked(isLocked);

            // 0.5 when locked and 0.95 otherwise. Only image alpha changes, so colorValue keeps
            // its own alpha.
            float opacity = GetTargetOpacity();

            if (borderImage)
            {
                SetImageOpacity(borderImage, opacity);
            }

            if (fillAreaImage)
            {
                SetImageOpacity(fillAreaImage, opacity);
            }
        }

        public void SetColorValue(Color color)
        {
            // Initializing first matters because Initialize copies the fill color into colorValue.
            // Once HasInitialized is true, Awake won't run it again and overwrite the value set
            // here.
            if (HasInitialized == false)
            {
                Initialize();
            }

            colorValue = color;

            if (fillAreaImage)
            {
                fillAreaImage.color = colorValue;
            }
        }

        public void SetColorValue(float[] floatValues)
        {
            if (HasInitialized == false)
            {
                Initialize();
            }

            // Components are read in r, g, b, a order; missing ones keep their value and extra
            // entries are ignored. Example: [1, 0.5] sets r to 1 and g to 0.5 and leaves b and a.
            // An empty array changes nothing but still reapplies the color.
            int count = floatValues.Length;

            if (count > 0)
            {
                colorValue.r = floatValues[0];
            }

            if (count > 1)
            {
                colorValue.g = floatValues[1];
            }

            if (count > 2)
            {
                colorValue.b = floatValues[2];
            }

            if (count > 3)
            {
                colorValue.a = floatValues[3];
            }

            if (fillAreaImage)
            {
                fillAreaImage.color = colorValue;
            }
        }
        #endregion MenuColorBox - Functions
    }
}
