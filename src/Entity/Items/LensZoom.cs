/*
 * Zooms the player camera in and out through a field-of-view modifier and fades the monocle HUD
 * overlay. ZoomIn and ZoomOut set the start and end values and reset the timer to 1, and Update
 * then lerps between them until the timer runs out. Player and HUD are taken from GameManager in
 * Awake, so they must exist before this component wakes.
 */
using System;
using UnityEngine;
using Elnevel.Sound;
using Elnevel.Players;
using Elnevel.UI;

namespace Elnevel.Entity.Items
{
    public class LensZoom : MonoBehaviour
    {
        [SerializeField] private SoundSource soundSrc;
        [SerializeField] private SFXSettings sfx;
        [SerializeField] private float zoomSpeed = 1f;
        /// <summary>
        /// A field-of-view multiplier rather than an angle, with 1 meaning no zoom.
        /// </summary>
        [SerializeField] private float zoomFOVMod = 0.85f;
        [SerializeField] private float zoomSensitivityMod = 0.8f;

        private bool zoomedIn;
        /// <summary>
        /// Counts down from 1, and the blend runs only while it is above zero.
        /// </summary>
        private float zoomTimer;

        private float lastFOV;
        private float targetFOV;
        private float currentFOV;

        private PlayerEntity player;
        private InGameHUD inGameHUD;

        public bool ZoomedIn => zoomedIn;

        private void Awake()
        {
            player = GameManager.Player;
            inGameHUD = GameManager.UIManager.inGameHUD;
        }

        private void Update()
        {
            if (zoomTimer > 0.0f)
            {
                // With zoomSpeed 1 and a frame time of 0.25, the timer goes from 1 to 0.75, so
                // alpha is 0.25 and the modifier goes from 1 toward 0.85, reaching 0.9625.
                zoomTimer -= Time.deltaTime * zoomSpeed;
                // Clamped, so on the frame the timer drops below zero the alpha is exactly 1 and
                // the modifier lands on the target.
                float alpha = Mathf.Clamp01(1.0f - zoomTimer);
                currentFOV = Mathf.Lerp(lastFOV, targetFOV, alpha);
                player.Camera.FOVModifier = currentFOV;
                // The viewmodel field of view gets the same value, so the held item zooms with the
                // world view.
                player.Camera.SetViewmodelFOV(currentFOV);

                if (inGameHUD.TryGetOverlay(HUDOverlayFlags.Monocle, out ScreenElement element))
                {
                    // The overlay fades in as the lens zooms in and fades out as it zooms out.
                    element.SetAlpha(zoomedIn ? alpha : 1f - alpha);
                }

                if (alpha <= float.Epsilon)
                {
                    inGameHUD.HideOverlays(HUDOverlayFlags.Monocle);
                }
                else
                {
                    inGameHUD.ShowOverlays(HUDOverlayFlags.Monocle);
                }
            }
        }

        /// <summary>
        /// The guards in ZoomIn and ZoomOut make repeated calls harmless, so toggling always flips
        /// the state.
        /// </summary>
        public void ToggleZoom()
        {
            if (zoomedIn)
            {
                ZoomOut();
            }
            else
            {
                ZoomIn();
            }
        }

        public void ZoomIn()
        {
            // Returns early so a second call does not restart the blend or replay the sound.
            if (zoomedIn)
                return;

            // Starts from the current modifier, so zooming in while a zoom-out is still blending
            // does not jump.
            lastFOV = player.Camera.FOVModifier;
            targetFOV = zoomFOVMod;
            soundSrc.Play(sfx.zoomInSound);
            // Blocks the crosshair while zoomed, and ZoomOut restores the previous block flags.
            inGameHUD.SetBlockFlags(HUDFlags.Crosshair, true);
            zoomedIn = true;
            zoomTimer = 1.0f;
        }

        public void ZoomOut()
        {
            if (!zoomedIn)
                return;

            // Starts from the fixed zoom value rather than the live one, and always returns to 1.
            lastFOV = zoomFOVMod;
            targetFOV = 1.0f;
            soundSrc.Play(sfx.zoomOutSound);
            inGameHUD.SetLastBlockFlags();
            zoomedIn = false;
            zoomTimer = 1.0f;
        }

        [Serializable]
        public class SFXSettings
        {
            public SoundAsset zoomInSound;
            public SoundAsset zoomOutSound;
        }
    }
}
