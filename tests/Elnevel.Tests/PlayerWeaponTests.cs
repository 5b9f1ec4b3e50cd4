/*
 * Gives the player weapons through console commands, presses the fire and reload keys as simulated
 * input, and then reads the weapon's and the guard's state to check the result. Current reads the
 * equipped weapon. After each GIVE the tests wait 60 frames before using it. The pistol tests
 * count LoadedAmmoCount down from the six rounds a fresh pistol holds. The hearing test checks
 * only the log lines written after a recorded log count. Settings that a test changes, such as
 * CHEATS and INFINITE AMMO, are switched back off, and the spawned guard is destroyed in finally.
 */
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Entity.Weapons;
using Elnevel.Players;
using UnityEngine;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>The library's cane and pistol, given by the console, swung and fired with the fire button.</summary>
    public class PlayerWeaponTests
    {
        /// <summary>
        /// Returns null when no weapon is equipped, so a test that then reads Config fails with a
        /// NullReferenceException rather than an assertion.
        /// </summary>
        private static WeaponEntity Current(PlayerEntity p) => p.Equipment.TryGetCurrentWeapon(out WeaponEntity w) ? w : null;

        [Fact]
        public void AGivenCaneSwungAtAGuardTakesHisLife()
        {
            PlayerEntity p = AIWorld.Level();
            Assert.Contains(PlayerRig.Command("GIVE weapon_cane"), l => l.Contains("received 1 of 'weapon_cane'"));
            // The 60 frames give the given cane time to be equipped and drawn before IsDrawn is
            // checked.
            Game.Frames(60);
            WeaponEntity cane = Current(p);
            Assert.Equal("weapon_cane", cane.Config.EntityId);
            Assert.True(cane.IsDrawn, "the given weapon is drawn");

            // The guard is placed 1.2 m along +x from the player and faces -x, toward him, so the
            // swing has a target right beside the player.
            AIEntity guard = AIWorld.Guard(p.transform.position + new Vector3(1.2f, 0f, 0f), Vector3.left);
            try
            {
                Game.Frames(5);
                // Life is read after the guard has settled, so only the swing's loss is measured:
                // for example, 60 before must be 45 after.
                int life = guard.Health.LifeAmount;
                Game.Console("!press Mouse0", 60);
                Assert.Equal(life - 15, guard.Health.LifeAmount);
            }
            finally { Object.Destroy(guard.gameObject); Game.Frames(2); }
        }

        [Fact]
        public void APistolShotSpendsALoadedRoundUnlessAmmoIsInfiniteAndRReloads()
        {
            PlayerEntity p = PlayerRig.Start();
            PlayerRig.Command("GIVE weapon_pistol");
            Game.Frames(60);
            WeaponEntity pistol = Current(p);
            Assert.Equal("weapon_pistol", pistol.Config.EntityId);
            // Each later shot is checked against this starting count of 6.
            Assert.Equal(6, pistol.LoadedAmmoCount);

            Game.Console("!press Mouse0", 40);
            Assert.Equal(5, pistol.LoadedAmmoCount);

            // CHEATS is turned on before INFINITE AMMO, and a reply containing 'True' shows the
            // flag took; with it on, the next shot leaves the count at 5.
            PlayerRig.Command("CHEATS 1");
            Assert.Contains(PlayerRig.Command("INFINITE AMMO 1"), l => l.Contains("'True'"));
            Game.Console("!press Mouse0", 40);
            Assert.Equal(5, pistol.LoadedAmmoCount);
            PlayerRig.Command("INFINITE AMMO 0");
            PlayerRig.Command("CHEATS 0");

            // R feeds rounds from the ammunition carried until the magazine is full
            Game.Console("!press Mouse0", 40);
            Assert.Equal(4, pistol.LoadedAmmoCount);
            PlayerRig.Command("GIVE item_ammo_pistol 3");
            // After three shots, one of them free, 4 rounds are loaded; R feeds 6 − 4 = 2 rounds
            // from the 3 carried, so 1 is left.
            Game.Console("!press R", 120);
            Assert.Equal(6, pistol.LoadedAmmoCount);
            Assert.Equal(1, PlayerShopTests.Count(p, "item_ammo_pistol"));
        }

        [Fact]
        public void SavingTwiceDuringAShotSpendsNoFurtherRound()
        {
            PlayerEntity p = PlayerRig.Start();
            PlayerRig.Command("GIVE weapon_pistol");
            Game.Frames(60);
            WeaponEntity pistol = Current(p);
            // Only 2 frames pass, so the game is saved while the shot's Attack action is still
            // running.
            Game.Console("!press Mouse0", 2);
            Assert.Equal(WeaponActions.Attack, pistol.Action);   // the shot's 0.4 s still runs
            // Two saves in the middle of the attack, then 40 frames for it to finish, must still
            // leave only the one round spent: 6 − 1 = 5.
            PlayerRig.Command("SAVEGAME 1");
            PlayerRig.Command("SAVEGAME 1");
            Game.Frames(40);
            Assert.Equal(5, pistol.LoadedAmmoCount);
        }

        [Fact]
        public void APistolShotIsHeardByTheGuardWithinItsRangeAndNotBeyond()
        {
            PlayerEntity p = PlayerReadTests.FacingBack();   // firing toward -x, away from the guard's ground
            PlayerRig.Command("GIVE weapon_pistol");
            Game.Frames(60);
            PlayerRig.Command("NOTARGET 0");   // a hidden player's sounds are not listened to

            WorldRig.At(6f, -14f);   // some 25 m from the guard's round (x 11..16, z = 6)
            // The log count is taken before the shot, so AIWorld.Logged looks only at lines
            // written after it.
            int since = Game.Log.Count;
            Game.Console("!press Mouse0", 40);
            // Checking the ammo first shows the shot was fired, so the missing log line comes from
            // the distance and not from a shot that never happened.
            Assert.Equal(5, Current(p).LoadedAmmoCount);
            Assert.False(AIWorld.Logged(since, "'Guard' heard 'Pistol Report'"), "out of its range");

            WorldRig.At(6f);   // back at the start
            since = Game.Log.Count;
            Game.Console("!press Mouse0", 40);
            Assert.Equal(4, Current(p).LoadedAmmoCount);
            Assert.True(AIWorld.Logged(since, "'Guard' heard 'Pistol Report'"), "from the start");
        }
    }
}
