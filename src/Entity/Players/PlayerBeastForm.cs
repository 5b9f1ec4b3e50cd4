/*
 * Adds HUD feedback to the base beast-form transitions. On entering with a screen flash, it shows
 * the Beastform overlay and flashes its colors. When the exit completes, it hides that overlay and
 * sets its alpha to 0.
 */
using Elnevel.UI;
using UnityEngine;

namespace Elnevel.Entity.Players
{
	public class PlayerBeastForm : EntityBeastForm
	{
		private ScreenElement beastformOverlay;

		protected override void OnEnterTransition(EntityBeastFormTransition transition)
		{
			base.OnEnterTransition(transition);

			if (transition.ScreenFlash)
			{
				InGameHUD inGameHUD = GameManager.UIManager.InGameHUD;

				// Both steps run only if the HUD has a Beastform overlay and that overlay is a
				// FlashController.
				if (inGameHUD.TryGetOverlay(HUDOverlayFlags.Beastform, out ScreenElement overlay) && overlay is FlashController flashController)
				{
					inGameHUD.ShowOverlays(HUDOverlayFlags.Beastform);
					flashController.FlashColors(transition.ScreenFlash);
				}
			}
		}

		protected override void OnCompleteExitTransition()
		{
			InGameHUD inGameHUD = GameManager.UIManager.InGameHUD;

			if (inGameHUD.TryGetOverlay(HUDOverlayFlags.Beastform, out ScreenElement overlay) && overlay is FlashController flashController)
			{
				inGameHUD.HideOverlays(HUDOverlayFlags.Beastform);
				flashController.SetAlpha(0f);
			}
		}
	}
}
