using Elnevel.AI;
using Elnevel.Entity;
using Elnevel.Entity.AI;
using UnityEngine;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>
    /// Tasks: the guard's round from the level's patrol, then chase through his door and attack when
    /// he sees the player; his reactions to a flash and to the strongroom's gas; his search.
    /// </summary>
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
        public void AFlashSpawnedBeforeTheGuardBlindsHimForHisReactionsLengthThenItCoolsDown()
        {
            AIWorld.Level();
            var guard = AIWorld.LevelGuard();
            AIWorld.Command("NOTARGET 1");
            Assert.True(guard.Think.TryGetReaction("react_blind", out AIReaction blind));
            // on his way to the far end of his round, facing the back wall where the player's aim meets it
            Assert.True(AIWorld.Until(() => guard.transform.position.x > 14.5f, 600));

            var log = AIWorld.Logging(() =>
            {
                Assert.Equal("Player(Clone) spawned 1 of 'effect_flash'.", AIWorld.Command("SPAWN effect_flash"));
                Assert.True(AIWorld.Until(() => guard.Think.InReaction, 30));
            });
            // he stands and turns to the flash
            Assert.Contains(log, l => l.text.StartsWith("'Guard' setting move goal") && l.text.Contains("Speed: Stopped") && l.text.Contains("Face type: SetDirection"));
            Assert.True(guard.Think.TryGetReactTask(out var react));
            Assert.Equal(blind, react.Reaction);
            Game.Frames(180);
            Assert.True(guard.Think.InReaction);
            Assert.True(AIWorld.Until(() => !guard.Think.InReaction, 120));
            Assert.False(guard.Think.CanPlayReaction(blind));
        }

        [Fact]
        public void AGuardInTheStrongroomGasChokesOnIt()
        {
            AIWorld.Level();
            AIWorld.Command("NOTARGET 1");
            // the strongroom's trap code 13 (1 on the first dial, 3 on the second): its door lets the gas out over the lane
            WorldRig.At(23.5f);
            WorldRig.F(30);
            WorldRig.At(24.5f);
            for (int i = 0; i < 3; i++) WorldRig.F(30);
            WorldRig.At(24f);
            WorldRig.F(1);
            // a guard of the library, spawned where the player looks down into the cloud before him
            Game.Console("!mouse 0 -120 10", 0);
            AIEntity guard = null;
            var log = AIWorld.Logging(() =>
            {
                Assert.StartsWith("Spawned 'ai_guard'", AIWorld.Command("SPAWN ai_guard"));
                guard = System.Array.Find(Object.FindObjectsOfType<AIEntity>(), ai => ai.name.StartsWith("Guard("));
                Assert.True(AIWorld.Until(() => guard.Think.InReaction, 30));
            });
            // he stands where the gas caught him
            Assert.Contains(log, l => l.text.StartsWith("'Guard(Clone)' setting move goal") && l.text.Contains("Speed: Stopped"));
            Assert.True(guard.Think.TryGetReactTask(out var react));
            Assert.Equal("react_choke", react.Reaction.ReactId);
        }

        [Fact]
        public void GuardWhoLosesThePlayerSweepsSlowlyAboutWhereHeLastWas()
        {
            var player = AIWorld.Level();
            var guard = AIWorld.LevelGuard();
            Assert.True(AIWorld.Until(() => guard.Targeting.GetTarget() == player.gameObject, 120));

            var log = AIWorld.Logging(() =>
            {
                // up and away out of his sight
                AIWorld.Command("NOCLIP 1");
                Game.Console("!mouse 0 20 20", 0);
                Game.Console("!hold W 200", 0);
                Assert.True(AIWorld.Until(() => !guard.Targeting.HasTarget, 1200));
                Game.Frames(600);
            });
            Assert.DoesNotContain(log, l => l.type == LogType.Exception);
            Assert.Contains(log, l => l.text.StartsWith("'Guard' setting move goal") && l.text.Contains("Speed: Slow"));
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

        [Fact]
        public void ALoopingSentrySetClockwiseTurnsClockwiseAllRound()
        {
            AIWorld.Level();
            AIWorld.Command("NOTARGET 1");
            var sentry = AIWorld.LoopingSentry(new Vector3(14f, 0f, 10f), Vector3.forward, clockwise: true);
            // seen from above, clockwise takes him from facing +z toward +x first
            Assert.True(AIWorld.Until(() => Mathf.Abs(sentry.transform.forward.x) > 0.5f, 300));
            Assert.True(sentry.transform.forward.x > 0f);
            // past the 60 degrees either side that a sentry sweeps by default, round to his back
            Assert.True(AIWorld.Until(() => sentry.transform.forward.z < -0.5f, 600));
            Object.Destroy(sentry.gameObject);
        }

        [Fact]
        public void GuardSetToAModeNotAtOnceTakesItWhenHisWakeTimeRunsOut()
        {
            AIWorld.Level();
            var guard = AIWorld.LevelGuard();
            AIWorld.Command("NOTARGET 1");
            guard.SetMode(AIModes.Inactive, false);
            Assert.Equal(AIModes.Awake, guard.AIMode);
            Assert.True(AIWorld.Until(() => guard.AIMode == AIModes.Inactive, 120));
        }

        [Fact]
        public void AWaypointSearchFromAnIndexPastTheGuardsRoundEndsWhenNoneOfItsPointsIsOfTheType()
        {
            AIWorld.Level();
            var path = Object.FindObjectOfType<AIWaypointPath>();
            var info = new AIWaypointPathInfo(path.Length) { order = AIWaypointOrder.Loop, index = 5, max = -1 };
            var goal = new AIWaypointGoal();
            var search = System.Threading.Tasks.Task.Run(() => path.TryGetGoal(info, AIWaypointTypes.Guide, Vector3.zero, ref goal));
            Assert.True(search.Wait(2000), "the search ends");
            Assert.False(search.Result);
        }
    }
}
