using System;
using UnityEngine;

namespace Elnevel.UI
{
    /// <summary>
    /// The in-game HUD: crosshair, cursor, visibility meter, health, input strength and the
    /// full-screen overlays. An element with a HUDFlags value is visible when it is shown and not
    /// blocked, or when a developer flag forces it on.
    /// </summary>
    public class InGameHUD : MonoBehaviour
    {
        /// <summary>
        /// One full-screen overlay and the flag that names it.
        /// </summary>
        [Serializable]
        public class HUDOverlay
        {
            public HUDOverlayFlags flag;
            public ScreenElement element;
        }

        public Crosshair crosshair;
        public VisibilityMeter visibility;
        public StatusBar health;
        public ScreenElement bleeding;
        public ScreenElement underwater;

        [SerializeField] private ScreenElement cursor;
        [SerializeField] private StatusBar inputStrengthMeter;
        [SerializeField] private FlashController flashController;
        [SerializeField] private HUDOverlay[] overlays = new HUDOverlay[0];

        private HUDFlags shownFlags;
        private HUDFlags hiddenFlags;
        private HUDFlags blockFlags;
        private HUDFlags lastBlockFlags;
        private HUDFlags developerFlags;

        public StatusBar InputStrengthMeter => inputStrengthMeter;
        /// <summary>
        /// The elements visible now, from the shown, blocked and developer flags.
        /// </summary>
        private HUDFlags VisibleFlags => (shownFlags & ~blockFlags) | developerFlags;

        /// <summary>
        /// Replaces the shown elements; anything hidden by Hide() is forgotten.
        /// </summary>
        public void SetShown(HUDFlags flags)
        {
            shownFlags = flags;
            hiddenFlags = HUDFlags.None;
            Refresh();
        }

        public void Show(HUDFlags flags)
        {
            shownFlags |= flags;
            Refresh();
        }

        public void Hide(HUDFlags flags)
        {
            shownFlags &= ~flags;
            Refresh();
        }

        /// <summary>
        /// Hides every shown element; Restore brings back what was shown before.
        /// </summary>
        public void Hide()
        {
            if (shownFlags != HUDFlags.None)
            {
                hiddenFlags = shownFlags;
            }

            shownFlags = HUDFlags.None;
            Refresh();
        }

        public void Restore()
        {
            shownFlags |= hiddenFlags;
            hiddenFlags = HUDFlags.None;
            Refresh();
        }

        /// <summary>
        /// Replaces the blocked elements; SetLastBlockFlags goes back to the ones before.
        /// </summary>
        public void SetBlockFlags(HUDFlags flags)
        {
            lastBlockFlags = blockFlags;
            blockFlags = flags;
            Refresh();
        }

        public void SetBlockFlags(HUDFlags flags, bool block)
        {
            lastBlockFlags = blockFlags;

            if (block)
            {
                blockFlags |= flags;
            }
            else
            {
                blockFlags &= ~flags;
            }

            Refresh();
        }

        public void SetLastBlockFlags()
        {
            blockFlags = lastBlockFlags;
            Refresh();
        }

        public void SetDeveloperFlags(HUDFlags flags)
        {
            developerFlags = flags;
            Refresh();
        }

        public void AddDeveloperFlags(HUDFlags flags)
        {
            developerFlags |= flags;
            Refresh();
        }

        public void RemoveDeveloperFlags(HUDFlags flags)
        {
            developerFlags &= ~flags;
            Refresh();
        }

        /// <summary>
        /// Turns the whole HUD on or off; the flags are kept for when it comes back.
        /// </summary>
        public void SetActive(bool active)
        {
            gameObject.SetActive(active);

            if (active)
            {
                Refresh();
            }
        }

        public void ShowOverlays(HUDOverlayFlags flags)
        {
            SetOverlaysShown(flags, true);
        }

        public void HideOverlays(HUDOverlayFlags flags)
        {
            SetOverlaysShown(flags, false);
        }

        public bool TryGetOverlay(HUDOverlayFlags flag, out ScreenElement overlay)
        {
            for (int i = 0; i < overlays.Length; i++)
            {
                if (overlays[i] != null && overlays[i].flag == flag && overlays[i].element)
                {
                    overlay = overlays[i].element;
                    return true;
                }
            }

            overlay = null;
            return false;
        }

        public FlashController GetFlashController()
        {
            return flashController;
        }

        /// <summary>
        /// Picks the flash controller for a channel as UIManager does: 1 is this HUD's, any other
        /// the main one.
        /// </summary>
        public bool TryGetFlashController(int flashChannelIndex, out FlashController controller)
        {
            return GameManager.UIManager.TryGetFlashController(flashChannelIndex, out controller);
        }

        private void SetOverlaysShown(HUDOverlayFlags flags, bool show)
        {
            for (int i = 0; i < overlays.Length; i++)
            {
                HUDOverlay overlay = overlays[i];

                if (overlay != null && (overlay.flag & flags) != 0 && overlay.element)
                {
                    overlay.element.SetShowFlag(show);
                }
            }
        }

        private void Refresh()
        {
            HUDFlags visible = VisibleFlags;

            SetElementShown(crosshair, (visible & HUDFlags.Crosshair) != 0);
            SetElementShown(cursor, (visible & HUDFlags.Cursor) != 0);
            SetElementShown(visibility, (visible & HUDFlags.Visibility) != 0);
            SetElementShown(inputStrengthMeter, (visible & HUDFlags.InputStrength) != 0);
        }

        private static void SetElementShown(ScreenElement element, bool show)
        {
            if (element)
            {
                element.SetShowFlag(show);
            }
        }
    }
}
