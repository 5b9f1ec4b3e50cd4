using Elnevel.AI;
using Elnevel.AI.Tasks;
using Elnevel.Entity;
using Elnevel.Players;
using UnityEngine;
using Xunit;
using static Elnevel.Host.Build;

namespace Elnevel.Tests
{
    /// <summary>The decider's own tasks through frames of the level: search after losing the target, sleep and wake.</summary>
    public class AITaskTests
    {
        /// <summary>A fighting guard who sees the player, then a wall comes between them and the player slips away behind it, beyond sight range.</summary>
        private static AIEntity GuardWhoLosesThePlayer(PlayerEntity player, System.Action<GameObject> extra = null)
        {
            Vector3 p = player.transform.position;
            var guard = AIWorld.Guard(p + new Vector3(8f, 0f, 0f), Vector3.left, tasks: AIWorld.Fighter(), extra: extra);
            Assert.True(AIWorld.Until(() => guard.Targeting.HasTarget, 60));
            AIWorld.Wall(p.x + 4f, p);
            Game.Frames(10);
            player.Mobility.Teleport(p + new Vector3(-28f, 0f, 0f));
            return guard;
        }

        [Fact]
        public void GuardWhoLosesThePlayerSearchesWhereHeWasLastSeen()
        {
            var player = AIWorld.Level();
            Vector3 lastSeen = player.transform.position;
            var guard = GuardWhoLosesThePlayer(player);

            // he gives up the chase once the contact is 10 s old, and searches from the last seen point
            Assert.True(AIWorld.Until(() => guard.Think.IsSearching, 900));
            Assert.False(guard.Targeting.HasTarget);
            Assert.Equal(lastSeen, AIWorld.Detection(guard, player).lastPosition);
            Assert.True(Vector3.Distance(guard.transform.position, lastSeen) < 2f);
        }

        [Fact]
        public void GuardWhoseAlertHasCooledGoesBackToHisPostInsteadOfSearching()
        {
            var player = AIWorld.Level();
            Vector3 post = player.transform.position + new Vector3(8f, 0f, 0f);
            // an alert that cools within seconds: by the time he gives up the chase, nothing is left to search for
            var guard = GuardWhoLosesThePlayer(player, go =>
            {
                object cooldowns = Get(Get(go.GetComponent<AISense>(), "config"), "alertCooldowns");
                foreach (string level in new[] { "lowToZero", "moderateToLow", "highToModerate" }) Set(cooldowns, level, 0.5f);
            });

            Assert.True(AIWorld.Until(() => !guard.Targeting.HasTarget, 900));
            Assert.True(AIWorld.Until(() => Vector3.Distance(guard.transform.position, post) < 1.5f, 600));
            Assert.False(guard.Think.IsSearching);
        }

        /// <summary>A fighting guard who sleeps; asleep from the start, his sleep lets through only the senses given.</summary>
        private static AIEntity Sleeper(PlayerEntity player, AISensoryTypeFlags senses)
        {
            var sleep = Asset<AISleepConfig>("Guard Sleep", ("allowedSenseTypes", senses));
            Vector3 p = player.transform.position;
            // facing away from the player: his eyes can't wake him
            return AIWorld.Guard(p + new Vector3(0f, 0f, 8f), Vector3.forward, tasks: AIWorld.Fighter(("sleep", sleep)), startMode: AIModes.Asleep);
        }

        private static bool Sleeping(AIEntity guard) => guard.Think.TryGetSleepTask(out AISleepTask sleep) && sleep.IsSleeping;

        [Fact]
        public void SleepingGuardWakesOnALoudNoise()
        {
            var player = AIWorld.Level();
            var guard = Sleeper(player, AISensoryTypeFlags.Sound);
            Game.Frames(60);
            Assert.True(Sleeping(guard));

            AIWorld.Noise(guard.transform.position + new Vector3(0f, 0f, -2f), AISoundType.Major, player.gameObject);
            Assert.True(AIWorld.Until(() => !Sleeping(guard), 300));
        }

        [Fact]
        public void SleeperWhoseSleepShutsHisEarsSleepsThroughTheNoise()
        {
            var player = AIWorld.Level();
            var guard = Sleeper(player, AISensoryTypeFlags.None);
            Game.Frames(60);

            AIWorld.Noise(guard.transform.position + new Vector3(0f, 0f, -2f), AISoundType.Major, player.gameObject);
            Game.Frames(200);
            Assert.True(Sleeping(guard));
            Assert.Equal(AIDetectLevel.None, AIWorld.Detection(guard, player)?.level ?? AIDetectLevel.None);
        }

        [Fact]
        public void SleeperWakesWhenHitEvenWithHisSensesShut()
        {
            var player = AIWorld.Level();
            var guard = Sleeper(player, AISensoryTypeFlags.None);
            Game.Frames(60);
            Assert.True(Sleeping(guard));

            // the hit a weapon of the player's hands to what it strikes
            var hit = new AttackHitInfo { source = player.gameObject, instigator = player.gameObject, senseFlags = AISenseHitFlags.Direct,
                point = guard.transform.position, forward = Vector3.forward };
            hit.SetDamageEvent(new DamageEventInfo { target = guard.gameObject, source = player.gameObject, instigator = player.gameObject, amount = 1 });
            guard.OnAttacked(hit);

            Assert.True(AIWorld.Until(() => !Sleeping(guard), 300));
            Assert.True(guard.Sense.WasAttacked);
        }
    }
}
