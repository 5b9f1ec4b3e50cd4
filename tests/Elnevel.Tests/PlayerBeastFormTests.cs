using Elnevel.Entity;
using Elnevel.Players;
using Elnevel.UI;
using UnityEngine;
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

        /// <summary>How high the player's feet rise in one jump (Space) from the floor.</summary>
        private static float Jump(PlayerEntity p)
        {
            Game.Console("!press Space", 0);
            float top = 0f;
            for (int i = 0; i < 60; i++)
            {
                Game.Frames(1);
                top = Mathf.Max(top, p.transform.position.y);
            }
            Game.Frames(60);   // landed again
            return top;
        }

        [Fact]
        public void TheWolfLeapsHigherUntilTheFormEnds()
        {
            PlayerEntity p = PlayerRig.Start();
            PlayerRig.Command("NOTARGET 1");
            float before = Jump(p);
            PlayerRig.Command("BEASTFORM wolf 3");
            Game.Frames(40);   // through the flash of entering
            var form = p.GetComponent<EntityBeastForm>();
            Assert.True(form.InBeastForm);
            float wolf = Jump(p);
            Assert.True(wolf > before * 1.3f, $"the wolf leaps higher ({before:0.00} m, as a wolf {wolf:0.00} m)");
            Game.Frames(300);
            Assert.False(form.InBeastForm);
            float after = Jump(p);
            Assert.InRange(after, before * 0.95f, before * 1.05f);
            PlayerRig.Command("NOTARGET 0");
        }

        [Fact]
        public void AnUnknownFormIsRefused()
        {
            PlayerRig.Start();
            Assert.Contains(PlayerRig.Command("BEASTFORM bat"), l => l.Contains("'form_bat' not found"));
        }
    }
}
