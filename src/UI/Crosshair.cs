/*
 * Crosshair image that shows only while it has a sprite, showFlag is set and the crosshair setting
 * is enabled. Bloom enlarges it for a moment. BloomCrosshair stores an amount and timings. Update
 * first waits out the delay, holds the amount through the freeze time, then reduces it at
 * resetSpeed per second. It scales the image to crosshairSize plus whatever amount remains.
 */
using UnityEngine;

namespace Elnevel.UI {
    public class Crosshair : ScreenElement {
        #region GLOBAL_VARIABLES
        public Sprite defaultSprite;
        #endregion

        #region PRIVATE_VARIABLES
        private bool isShown;
        private bool hasSprite;
        private int typeIndex;
        /// <summary>
        /// Base scale that bloom is added to.
        /// </summary>
        private float crosshairSize = 1f;
        private float bloomAmount;
        private float bloomDelay;
        private float bloomFreeze;
        private float bloomSpeed;
        private float bloomReset;
        private Vector3 startScale;
        #endregion

        #region REFERENCES
        Transform imgTr;
        private SettingsManager settingsManager;
        #endregion

        public void BloomCrosshair( CrosshairBloomParameters bloomParams ) {
            BloomCrosshair( bloomParams.amount, bloomParams.delayTime, bloomParams.freezeTime, bloomParams.speed, bloomParams.resetSpeed );
        }

        public void BloomCrosshair( CrosshairBloomConfig bloomConfig ) {
            BloomCrosshair( bloomConfig.Amount, bloomConfig.DelayTime, bloomConfig.FreezeTime, bloomConfig.Speed, bloomConfig.ResetSpeed );
        }

        /// <summary>
        /// Each call replaces the current bloom state instead of adding to it.
        /// </summary>
        public void BloomCrosshair( float amount, float delayTime, float freezeTime, float speed, float resetSpeed ) {
            bloomAmount = amount;
            bloomDelay = delayTime;
            bloomFreeze = freezeTime;
            bloomSpeed = speed;
            bloomReset = resetSpeed;
        }

        #region MONOBEHAVIOUR_METHODS
        private void Awake() {
            imgTr = targetImage.GetComponent<Transform>();
            settingsManager = GameManager.SettingsManager;
        }
        private void Update() {
            float dt = Time.deltaTime;
            // While the delay runs, nothing else updates, including the freeze timer.
            if( bloomDelay > 0f ) {
                bloomDelay -= dt;
                return;
            }

            if( bloomFreeze > 0f ) {
                bloomFreeze -= dt;
            } else {
                // Example: amount 0.5 and resetSpeed 2 reach zero 0.25 s after the freeze ends, so
                // the scale falls from 1.5 toward 1.
                bloomAmount -= ( bloomReset * dt );
            }

            float newScale = crosshairSize;
            if( bloomAmount > 0f ) {
                newScale = crosshairSize + bloomAmount;
                imgTr.localScale = new Vector3( newScale, newScale, newScale );
            }
        }
        #endregion
        #region PUBLIC_METHODS
        public override void SetShow( bool show ) {
            // Checks every condition again on each call and can both show and hide, unlike
            // ShowCrosshair, which acts only when the crosshair is hidden.
            if( show && showFlag && hasSprite && settingsManager.Crosshair ) {
                targetImage.gameObject.SetActive( true );
                isShown = true;
            } else {
                targetImage.gameObject.SetActive( false );
                isShown = false;
            }
        }
        public void ShowCrosshair() {
            if( !isShown && showFlag && hasSprite && settingsManager.Crosshair ) {
                targetImage.gameObject.SetActive( true );
                isShown = true;
            }
        }
        public void HideCrosshair() {
            if( isShown ) {
                isShown = false;
                targetImage.gameObject.SetActive( false );
            }
        }
        public void ShowCrosshair( bool show ) {
            if( show ) {
                ShowCrosshair();
            } else {
                HideCrosshair();
            }
        }
        public void SetDefaultSprite() {
            SetSprite( defaultSprite );
        }
        /// <summary>
        /// A non-null sprite makes the crosshair showable and tries to show it at once. Null hides
        /// it and blocks ShowCrosshair until a sprite is set again.
        /// </summary>
        public void SetSprite( Sprite sprite ) {
            if( sprite ) {
                targetImage.sprite = sprite;
                hasSprite = true;
                if( !isShown ) {
                    ShowCrosshair();
                }
            } else {
                hasSprite = false;
                if( isShown ) {
                    HideCrosshair();
                }
            }
        }
        #endregion
    }
}
