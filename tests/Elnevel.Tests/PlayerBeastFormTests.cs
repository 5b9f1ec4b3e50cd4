/*
 * Drives the player's beast form on the shared game through console lines and frame steps:
 * BEASTFORM with a form name and a length enters it, and each test starts a fresh level with
 * PlayerRig.Start. The tests then check the form's state, its private currentStage field read
 * through Host.Build.Get, the HUD overlay and the camera height from the !look readout.
 */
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
            // The console reports the form under the name given with form_ in front of it.
            Assert.Contains(PlayerRig.Command("BEASTFORM wolf 2"), l => l.Contains("Activating beastform mode 'form_wolf'"));
            Game.Frames(10);
            Assert.True(form.InBeastForm);
            Assert.True(GameManager.UIManager.inGameHUD.TryGetOverlay(HUDOverlayFlags.Beastform, out ScreenElement overlay) && overlay.IsShowing);
            Game.Frames(300);
            Assert.False(form.InBeastForm);
            Assert.False(overlay.IsShowing);
        }

        [Fact]
        public void TheWolfFormLengthenedDuringItsExitWarningLastsTheAddedTime()
        {
            PlayerEntity p = PlayerRig.Start();
            PlayerRig.Command("NOTARGET 1");
            var form = p.GetComponent<EntityBeastForm>();
            PlayerRig.Command("BEASTFORM wolf 2");
            // Polls for at most 300 frames until the stage reaches ExitWarning; the second
            // BEASTFORM below is typed while that warning runs.
            Assert.True(AIWorld.Until(() => (EntityBeastFormStageFlags)Host.Build.Get(form, "currentStage") == EntityBeastFormStageFlags.ExitWarning, 300));
            PlayerRig.Command("BEASTFORM wolf 2");
            Game.Frames(90);   // past the warning's half second and the exit's
            Assert.True(form.InBeastForm);
            Assert.Equal(EntityBeastFormStageFlags.Active, (EntityBeastFormStageFlags)Host.Build.Get(form, "currentStage"));
            Game.Frames(150);  // the warning again, then the exit
            Assert.False(form.InBeastForm);
            PlayerRig.Command("NOTARGET 0");
        }

        /// <summary>The height of the player's view, from the camera line of `!look`: "[screen] camera (x, y, z) ...".</summary>
        private static float EyeHeight()
        {
            string line = Game.Look().Find(l => l.StartsWith("[screen] camera ("));
            // For "[screen] camera (1.5, 1.7, 3.0) ...", index 16 is the '(', so the cut is "(1.5,
            // 1.7, 3.0" and splits into "(1.5", "1.7" and "3.0". Only index 1 is parsed, so the
            // parenthesis left on x does no harm.
            string[] xyz = line.Substring(16, line.IndexOf(')') - 16).Split(", ");
            // Invariant culture reads the '.' decimal point the same in any locale.
            return float.Parse(xyz[1], System.Globalization.CultureInfo.InvariantCulture);
        }

        [Fact]
        public void TheWolfStandsLowerUntilTheFormEnds()
        {
            PlayerEntity p = PlayerRig.Start();
            PlayerRig.Command("NOTARGET 1");
            float man = EyeHeight();
            PlayerRig.Command("BEASTFORM wolf 3");
            Game.Frames(60);   // through the flash of entering, down on all fours
            var form = p.GetComponent<EntityBeastForm>();
            Assert.True(form.InBeastForm);
            float wolf = EyeHeight();
            // The wolf's view must be more than 0.4 m below the man's.
            Assert.True(wolf < man - 0.4f, $"the wolf's view is lower ({man:0.00} m, as a wolf {wolf:0.00} m)");
            Game.Frames(300);
            Assert.False(form.InBeastForm);
            // Once the form ends, the height must match the earlier one to 2 decimal places.
            Assert.Equal(man, EyeHeight(), 2);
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
