/*
 * Brightness readout: SetState picks a sprite from the clamped brightness and shows the value as
 * text with two decimals.
 */
using UnityEngine;
using UnityEngine.UI;
using Elnevel.Render;

namespace Elnevel.UI {
    public class VisibilityMeter : ScreenElement {
        #region GLOBAL_VARIABLES
        public bool showBar;
        public bool showIcon = true;
        public AnimateSpriteSheet spriteAnimator;

        [SerializeField] private TextBehaviour counterText;
        public Sprite[] sprites;
        public StatusBar statusBar;
        #endregion
        #region PRIVATE_VARIABLES
        private const string visTextFormat = "{0:0.00}";
        private float lastBrightness = 1f;
        #endregion

        public void SetState( float brightness ) {
            // Scales clamped brightness across the sprite indices. Example: 5 sprites and
            // brightness 0.6 give floor(4 × 0.6) = 2, and brightness 1 gives the last index, 4.
            int i = Mathf.FloorToInt( ( sprites.Length - 1 ) * Mathf.Clamp( brightness, 0f, 1f ) );
            targetImage.sprite = sprites[ i ];
            brightness = MathHelper.Round( brightness, 2 );
            // Text is rewritten only when the rounded value changes. lastBrightness starts at 1,
            // so a first value that rounds to 1.00 leaves the text as it was.
            if( Mathf.Approximately( brightness, lastBrightness ) ) { return; }
            string visText = string.Format( visTextFormat, brightness );
            counterText.SetString( visText );
            lastBrightness = brightness;
        }
    }
}
