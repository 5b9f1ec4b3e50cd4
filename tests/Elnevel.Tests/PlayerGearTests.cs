/*
 * Checks the player's lantern and monocle on a freshly started level. Each test gives an item
 * through the console, presses its key, lets some frames run, then reads the equipment state, the
 * camera or the HUD. The lantern is checked as an off-hand weapon: one press of V draws it and the
 * next holsters it, and the visibility level on the HUD line shows whether its light reaches the
 * player. The monocle is checked through its zoom flag, the camera's field-of-view modifier and
 * the HUD overlay it shows.
 */
using Elnevel.Entity.Items;
using Elnevel.Players;
using UnityEngine;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>The library's lantern and monocle, given by the console and used with their keys.</summary>
    public class PlayerGearTests
    {
        [Fact]
        public void TheLanternKeyDrawsAndHolstersTheGivenLantern()
        {
            PlayerEntity p = PlayerRig.Start();
            PlayerRig.Command("GIVE item_lantern");
            Game.Console("!press V", 60);
            // Looked up after the press and its 60 frames; FindObjectOfType returns null when no
            // active HandLantern is in the scene, which the next assertion catches.
            HandLantern lantern = Object.FindObjectOfType<HandLantern>();
            Assert.NotNull(lantern);
            var weapon = lantern.GetComponent<Entity.Weapons.PlayerWeapon>();
            Assert.True(p.Equipment.IsOffhandSelected(weapon));
            Assert.True(weapon.IsDrawn);
            Game.Console("!press V", 60);
            Assert.False(weapon.IsDrawn);
        }

        /// <summary>The visibility meter's level as `!look` shows it.</summary>
        private static string Visibility() => Game.Look().Find(l => l.StartsWith("[screen] hud Visibility ")).Split(' ')[^1];

        [Fact]
        public void TheDrawnLanternLightsThePlayerInTheDarkAndHolsteredLeavesHimDark()
        {
            PlayerRig.Start();
            PlayerRig.Command("NOTARGET 1");
            PlayerRig.Command("GIVE item_lantern");
            Game.Frames(30);
            // With NOTARGET on and 30 frames run, the level must read exactly "0.00", compared as
            // the last word of the HUD line.
            Assert.Equal("0.00", Visibility());
            Game.Console("!press V", 90);
            // Parsed with the invariant culture so the decimal point reads the same under any
            // machine locale; a plain string compare could not tell any level above zero.
            Assert.True(float.Parse(Visibility(), System.Globalization.CultureInfo.InvariantCulture) > 0f, "the lantern's light shows him");
            Game.Console("!press V", 90);
            Assert.Equal("0.00", Visibility());
            PlayerRig.Command("NOTARGET 0");
        }

        [Fact]
        public void TheZoomKeyLooksThroughTheGivenMonocle()
        {
            PlayerEntity p = PlayerRig.Start();
            PlayerRig.Command("GIVE item_monocle");
            Assert.True(p.Equipment.HasMonocle);
            Game.Console("!press Z", 80);
            Assert.True(p.Equipment.Monocle.ZoomedIn);
            Assert.True(p.Camera.FOVModifier < 1f, "the view narrows");
            Assert.True(GameManager.UIManager.inGameHUD.TryGetOverlay(UI.HUDOverlayFlags.Monocle, out var lens) && lens.IsShowing);
            Game.Console("!press Z", 80);
            Assert.False(p.Equipment.Monocle.ZoomedIn);
            // Compared after rounding to two decimals, so the modifier must be back at 1 once zoom
            // is off.
            Assert.Equal(1f, p.Camera.FOVModifier, 2);
        }
    }
}
