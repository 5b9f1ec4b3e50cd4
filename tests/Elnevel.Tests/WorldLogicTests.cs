using System.Collections.Generic;
using Elnevel.Entity.Items;
using Elnevel.Languages;
using UnityEngine;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>
    /// The level's logic behind the lane (x = 1): the doorstep trigger counting entries up to its
    /// counter's max (z = 14), the ambush encounter its play-once trigger sets (z = 16), and the
    /// guard's line its trigger starts (z = 26).
    /// </summary>
    public class WorldLogicTests
    {
        [Fact]
        public void WalkingIntoTheDoorstepTwiceDrivesItsCounterToItsMax()
        {
            WorldRig.Start();
            int entries = WorldRig.Count("trigger_entries"), max = WorldRig.Count("counter_max");
            WorldRig.At(14f);
            WorldRig.Walk("S", 50);
            Assert.Equal(entries + 1, WorldRig.Count("trigger_entries"));
            Assert.Equal(max, WorldRig.Count("counter_max"));

            WorldRig.Walk("W", 50);
            WorldRig.Walk("S", 50);
            Assert.Equal(entries + 2, WorldRig.Count("trigger_entries"));
            Assert.Equal(max + 1, WorldRig.Count("counter_max"));
            WorldRig.End();
        }

        [Fact]
        public void TheAmbushTriggerTurnsTheEncounterOnOnceAndSpawnsItsPickups()
        {
            WorldRig.Start();
            Assert.Equal("0", WorldRig.Global("encounter_active"));
            int spawned = WorldRig.Count("encounter_spawned");
            int pickups = Object.FindObjectsOfType<ItemPickup>().Length;

            WorldRig.At(16f);
            WorldRig.Walk("S", 50);
            Assert.Equal("1", WorldRig.Global("encounter_active"));
            Assert.Equal(spawned + 1, WorldRig.Count("encounter_spawned"));
            // the coin from its spawn group, the pistol rounds from its object spawner
            Assert.Equal(pickups + 2, Object.FindObjectsOfType<ItemPickup>().Length);

            // the trigger plays once: a second visit sets nothing again
            WorldRig.Walk("W", 50);
            WorldRig.Walk("S", 50);
            Assert.Equal(spawned + 1, WorldRig.Count("encounter_spawned"));
            Assert.Equal(pickups + 2, Object.FindObjectsOfType<ItemPickup>().Length);
            PlayerRig.Command("SET encounter ambush 0");
            WorldRig.End();
        }

        [Fact]
        public void ALevelStartedWithTheAmbushOnSpawnsBothItsPickupsWithoutTheTrigger()
        {
            WorldRig.Start();
            try
            {
                PlayerRig.Command("SET encounter ambush 1");
                int spawned = WorldRig.Count("encounter_spawned");
                WorldRig.Start();
                Assert.Equal("1", WorldRig.Global("encounter_active"));
                // the coin from its spawn group, with the pistol rounds, as the encounter turns on
                Assert.Equal(spawned + 1, WorldRig.Count("encounter_spawned"));
            }
            finally
            {
                PlayerRig.Command("SET encounter ambush 0");
                WorldRig.End();
            }
        }

        [Fact]
        public void TheGuardsLineShowsItsCaptionWhileItPlays()
        {
            WorldRig.Start();
            SettingsManager settings = GameManager.SettingsManager;
            int before = settings.GetSubtitleMode();
            try
            {
                settings.SetSubtitleMode((int)CaptionMode.Dialogue);
                settings.ApplySubtitleMode();
                WorldRig.At(26f);
                WorldRig.Walk("S", 50);   // into the grumble trigger
                // the line starts once he has stood a while at a waypoint of his round
                List<string> look = null;
                Assert.True(AIWorld.Until(() => (look = Game.Look()).Exists(l => l.StartsWith("[sound] Vocal 0: guard_idle")), 1200));
                Assert.Contains("[screen] text Text: Quiet night.", look);
            }
            finally
            {
                settings.SetSubtitleMode(before);
                settings.ApplySubtitleMode();
                GameManager.CaptionManager.ClearChannels();
                WorldRig.End();
            }
        }
    }
}
