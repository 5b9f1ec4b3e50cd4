using Elnevel.Entity;
using Elnevel.Players;
using Elnevel.UI;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>The player's beast form: entered by the console for a time, with the HUD's overlay, and left again.</summary>
    public class PlayerBeastFormTests
    {
        [Fact]
        public void TheWolfFormLastsItsTimeWithItsOverlay()
        {
            PlayerEntity p = PlayerRig.Start();
            var form = p.GetComponent<EntityBeastForm>();
            Assert.Contains(PlayerRig.Command("BEASTFORM wolf 2"), l => l.Contains("Activating beastform mode 'form_wolf'"));
            Game.Frames(10);
            Assert.True(form.InBeastForm);
            Assert.True(GameManager.UIManager.inGameHUD.TryGetOverlay(HUDOverlayFlags.Beastform, out ScreenElement overlay) && overlay.IsShowing);
            Game.Frames(300);
            Assert.False(form.InBeastForm);
            Assert.False(overlay.IsShowing);
        }

        [Fact]
        public void AnUnknownFormIsRefused()
        {
            PlayerRig.Start();
            Assert.Contains(PlayerRig.Command("BEASTFORM bat"), l => l.Contains("'form_bat' not found"));
        }
    }
}
