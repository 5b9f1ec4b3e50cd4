/*
 * Checks the player's life through direct TakeDamage calls and the LIFE, GOD and SAVEGAME console
 * commands, reading both the health component and the console's reply text. The death test runs in
 * a fixed order: damage, save, lethal damage, then a wait for the game to leave the death state
 * and load the save again. Because 30 damage is taken before saving, the life read after the load
 * is the saved one and not the full life of a fresh player.
 */
using System.Linq;
using Elnevel.Players;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>The player's life: damage, the God mode rule and death.</summary>
    public class PlayerHealthTests
    {
        [Fact]
        public void DamageLowersTheLifeTheConsoleReports()
        {
            PlayerEntity p = PlayerRig.Start();
            int max = p.Health.LifeAmount;
            p.Health.TakeDamage(30);
            // Two frames run before the checks; the console reply is matched as 'current/max', for
            // example 70/100 after 30 damage from 100.
            Game.Frames(2);
            Assert.Equal(max - 30, p.Health.LifeAmount);
            Assert.Contains(PlayerRig.Command("LIFE"), l => l.Contains($"'{max - 30}/{max}"));
        }

        [Fact]
        public void GodModeBlocksDamageUntilTurnedOff()
        {
            PlayerEntity p = PlayerRig.Start();
            int life = p.Health.LifeAmount;
            Assert.Contains(PlayerRig.Command("GOD 1"), l => l.Contains("'True'"));
            // TakeDamage returns a result whose amount is the damage actually dealt; under God
            // mode it must be 0.
            Assert.Equal(0, p.Health.TakeDamage(50).amount);
            Assert.Equal(life, p.Health.LifeAmount);
            PlayerRig.Command("GOD 0");
            p.Health.TakeDamage(50);
            Assert.Equal(life - 50, p.Health.LifeAmount);
        }

        [Fact]
        public void LethalDamageKillsThePlayerAndTheGameResetsToTheLastSave()
        {
            PlayerEntity p = PlayerRig.Start();
            p.Health.TakeDamage(30);
            int saved = p.Health.LifeAmount;
            PlayerRig.Command("SAVEGAME 1");
            // LifeAmount + 50 is more than the remaining life, so the life is expected to stop at
            // 0 and not go below it.
            p.Health.TakeDamage(p.Health.LifeAmount + 50);
            Game.Frames(30);
            Assert.True(p.Health.IsDead);
            Assert.Equal(0, p.Health.LifeAmount);
            Assert.Equal(GameStates.Death, GameStateManager.CurrentState);
            Assert.Equal(PlayerControlModes.Dead, p.Control.ControlMode);
            // a dead player takes no more damage
            Assert.Equal(0, p.Health.TakeDamage(10).amount);

            // after the death sequence the saved game is loaded again: a living player with the saved life
            for (int i = 0; i < 100 && (GameManager.Player == p || GameStateManager.CurrentState != GameStates.Playing); i++) Game.Frames(10);
            // The loop above waits up to 100 rounds of 10 frames for a new player object and the
            // Playing state; if it runs out, this assertion fails.
            Assert.Equal(GameStates.Playing, GameStateManager.CurrentState);
            Assert.Contains(PlayerRig.Command("LIFE"), l => l.Contains($"'{saved}/"));
        }
    }
}
