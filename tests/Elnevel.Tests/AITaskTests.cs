using Elnevel.AI;
using Elnevel.Entity;
using Elnevel.Entity.AI;
using UnityEngine;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>Tasks: the guard's round from the level's patrol, then chase through his door and attack when he sees the player.</summary>
    public class AITaskTests
    {
        [Fact]
        public void GuardPatrolsHisTwoPointsThenChasesThroughHisDoorAndStrikesThePlayer()
        {
            var player = AIWorld.Level();
            var guard = AIWorld.LevelGuard();
            AIWorld.Command("NOTARGET 1");
            Assert.Equal(1, guard.Think.TaskCount);
            Assert.True(AIWorld.Until(() => Vector3.Distance(guard.transform.position, new Vector3(16f, 0f, 6f)) < 1.5f, 600));
            Assert.True(AIWorld.Until(() => Vector3.Distance(guard.transform.position, new Vector3(11f, 0f, 6f)) < 1.5f, 900));

            AIWorld.Command("GOD 0");
            string life = AIWorld.Command("LIFE");
            AIWorld.Command("NOTARGET 0");
            Assert.True(AIWorld.Until(() => guard.Combat.InAction, 600));
            Assert.Equal("Global key 'guard_door_opened' has value '1'.", AIWorld.Command("GET global guard_door_opened"));
            Assert.True(AIWorld.Until(() => AIWorld.Command("LIFE") != life, 120));
            Assert.True(Vector3.Distance(guard.transform.position, player.transform.position) < 2.5f);
        }
    
        [Fact]
        public void WalkingIntoTheGrumbleTriggerPlaysTheGuardsLineOnceHeStandsOnHisRound()
        {
            WorldRig.Start();
            int started = WorldRig.Count("choreography_started"), completed = WorldRig.Count("choreography_completed");
            WorldRig.At(26f);
            WorldRig.Walk("S", 50);   // into the grumble trigger
            // the line starts once he has stood 2.5 s at a waypoint, and ends
            Game.Frames(1200);
            Assert.Equal(started + 1, WorldRig.Count("choreography_started"));
            Assert.Equal(completed + 1, WorldRig.Count("choreography_completed"));
            WorldRig.End();
        }

        [Fact]
        public void BlindedGuardSuffersHisReactionItsLengthThenItCoolsDown()
        {
            var player = AIWorld.Level();
            var guard = AIWorld.LevelGuard();
            AIWorld.Command("NOTARGET 1");
            Assert.True(guard.Think.TryGetReaction("react_blind", out AIReaction blind));

            // what a blinding flash hands him through his blind property
            guard.GetComponent<AIHealth>().ReactBlind(player.gameObject, player.gameObject);
            Assert.True(guard.Think.InReaction);
            Game.Frames(180);
            Assert.True(guard.Think.InReaction);
            Assert.True(AIWorld.Until(() => !guard.Think.InReaction, 120));
            Assert.False(guard.Think.CanPlayReaction(blind));
        }

        [Fact]
        public void SleepingGuardWakesOnALoudNoiseButNotOnASilentOne()
        {
            var player = AIWorld.Level();
            AIWorld.Command("NOTARGET 1");
            var guard = AIWorld.Guard(new Vector3(14f, 0f, 10f), Vector3.forward, startMode: AIModes.Asleep);
            Game.Frames(60);
            Assert.True(guard.IsAsleep);
            AIWorld.Command("NOTARGET 0");

            AIWorld.Noise(guard.transform.position - 2f * Vector3.forward, AISoundType.None, player.gameObject);
            Game.Frames(60);
            Assert.True(guard.IsAsleep);
            AIWorld.Noise(guard.transform.position - 2f * Vector3.forward, AISoundType.Major, player.gameObject);
            Assert.True(AIWorld.Until(() => !guard.IsAsleep, 300));
            Object.Destroy(guard.gameObject);
        }
    }
}
