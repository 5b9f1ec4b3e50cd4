/*
 * Drives the level's brazier, spike hazard, breakable box and creaking-board trap through the
 * WorldRig and PlayerRig helpers, and checks the state each change leaves behind. Most tests open
 * with WorldRig.Start and close with WorldRig.End. Event counters are read first as a baseline, so
 * the asserts compare differences rather than absolute values.
 */
using Elnevel.Entity;
using Elnevel.World;
using UnityEngine;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>
    /// The brazier (z = 20), the breakable box (z = 22), and behind the lane (x = 1) the spike
    /// hazard (z = 20) and the creaking board that rings the alarm bell (z = 24).
    /// </summary>
    public class WorldFireTests
    {
        /// <summary>
        /// Two presses of the interact key beside the brazier must put it out and then light it
        /// again, and the relighting must also leave the flame particle system playing.
        /// </summary>
        [Fact]
        public void TheInteractKeyPutsTheBrazierOutAndLightsItAgain()
        {
            WorldRig.Start();
            FireSource brazier = GameObject.Find("Brazier").GetComponent<FireSource>();
            Assert.True(brazier.IsBurning);
            ParticleSystem flames = GameObject.Find("Flames").GetComponent<ParticleSystem>();
            WorldRig.At(20f);
            WorldRig.F();
            Assert.False(brazier.IsBurning);
            WorldRig.F();
            Assert.True(brazier.IsBurning);
            Assert.True(flames.isPlaying);
            WorldRig.End();
        }

        [Fact]
        public void TheSpikeHazardHurtsThePlayerOnceEachTimeHeStepsIn()
        {
            WorldRig.Start();
            WorldRig.At(20f);
            WorldRig.Walk("S", 50);
            Game.Frames(60);
            // One entry costs 10 of 100 life, and the 60 frames spent standing inside cost nothing
            // more, so the hazard hurts once per entry rather than once per frame.
            Assert.Contains("90/100", string.Join(" ", PlayerRig.Command("LIFE")));
            WorldRig.Walk("W", 50);
            // Stepping out to the west and back to the south counts as a second entry, which takes
            // life from 90 to 80.
            WorldRig.Walk("S", 50);
            Assert.Contains("80/100", string.Join(" ", PlayerRig.Command("LIFE")));
            WorldRig.End();
        }

        [Fact]
        public void TwoCaneSwingsFromTheLaneBreakTheBoxOnce()
        {
            WorldRig.Start();
            BreakableEntity box = GameObject.Find("Breakable Box").GetComponent<BreakableEntity>();
            int broken = WorldRig.Count("breakable_broken");
            PlayerRig.Command("GIVE weapon_cane");
            Game.Frames(60);
            WorldRig.At(22f);
            Game.Console("!press Mouse0", 60);
            Assert.Equal(0.25f, box.IntegrityPercentage);   // 15 of its 20
            // The first swing damages the box without breaking it, so the broken counter must not
            // move.
            Assert.Equal(broken, WorldRig.Count("breakable_broken"));
            Game.Console("!press Mouse0", 60);
            // The second swing breaks the box and raises the counter by exactly one.
            Assert.Equal(broken + 1, WorldRig.Count("breakable_broken"));
            Assert.True(box.IsBroken);
            WorldRig.End();
        }

        [Fact]
        public void SteppingOnTheCreakingBoardSpringsItAndRingsTheAlarm()
        {
            WorldRig.Start();
            int sprung = WorldRig.Count("trap_sprung"), rung = WorldRig.Count("alarm_rung");
            WorldRig.At(24f);
            WorldRig.Walk("S", 50);
            Assert.Equal(sprung + 1, WorldRig.Count("trap_sprung"));
            Assert.Equal(rung + 1, WorldRig.Count("alarm_rung"));
            WorldRig.End();
        }

        [Fact]
        public void TheRungBellIsHeardByThePlayerAndByTheGuardOnHisRound()
        {
            // the guard is not told to ignore the player, whose step sets the bell off
            PlayerRig.Start();
            // Log entries before this index are skipped, so only lines written after the step can
            // satisfy the guard check below.
            int since = Game.Log.Count;
            WorldRig.At(24f);
            WorldRig.Walk("S", 50);
            Assert.Contains(Game.Look(), l => l.StartsWith("[sound] Ring: alarm_bell"));
            Assert.True(AIWorld.Until(() => AIWorld.Logged(since, "'Guard' heard 'Alarm Bell'"), 60));
            // it rings its 5 seconds, then stops
            Game.Frames(300);
            Assert.DoesNotContain(Game.Look(), l => l.StartsWith("[sound] Ring:"));
        }
    }
}
