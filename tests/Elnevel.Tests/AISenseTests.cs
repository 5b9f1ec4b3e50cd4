using Elnevel.AI;
using Elnevel.Entity;
using UnityEngine;
using Elnevel.Host;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>Perception: sight (line of sight, cone, light), hearing, alert and faction choice, through frames of the level.</summary>
    public class AISenseTests
    {
        [Fact]
        public void GuardFacingThePlayerInTheOpenDetectsHimAndGoesAlert()
        {
            var player = AIWorld.Level();
            var guard = AIWorld.GuardFacing(player, 8f);
            Game.Frames(30);

            var seen = AIWorld.Detection(guard, player);
            Assert.NotNull(seen);
            Assert.True(seen.LOS);
            Assert.Equal(AIDetectLevel.High, seen.level);
            Assert.Equal(AIAlertLevel.High, guard.Sense.AlertLevel);
        }

        [Fact]
        public void WallBetweenGuardAndPlayerBlocksSight()
        {
            var player = AIWorld.Level();
            AIWorld.Wall(player.transform.position.x + 4f, player.transform.position);
            var guard = AIWorld.GuardFacing(player, 8f);
            Game.Frames(30);

            var seen = AIWorld.Detection(guard, player);
            Assert.False(seen != null && seen.LOS);
            Assert.Equal(AIDetectLevel.None, seen?.level ?? AIDetectLevel.None);
            Assert.Equal(AIAlertLevel.None, guard.Sense.AlertLevel);
        }

        [Fact]
        public void PlayerBehindTheGuardIsOutsideHisSightCone()
        {
            var player = AIWorld.Level();
            Vector3 p = player.transform.position;
            var guard = AIWorld.Guard(p + new Vector3(6f, 0f, 0f), Vector3.right);
            Game.Frames(30);

            var seen = AIWorld.Detection(guard, player);
            Assert.True(seen.LOS);
            Assert.Equal(AIDetectLevel.None, seen.level);
            Assert.Equal(AIAlertLevel.None, guard.Sense.AlertLevel);
        }

        [Fact]
        public void PlayerBeyondTheConeRangeIsNotSeen()
        {
            var player = AIWorld.Level();
            Vector3 p = player.transform.position;
            var guard = AIWorld.Guard(p + new Vector3(8f, 0f, 0f), Vector3.left, cone: AIWorld.Cone(range: 5f));
            Game.Frames(30);

            Assert.Equal(AIDetectLevel.None, AIWorld.Detection(guard, player).level);
        }

        [Fact]
        public void UnlitPlayerIsNotSeenWithoutDarkVision()
        {
            var player = AIWorld.Level();
            Vector3 p = player.transform.position;
            var guard = AIWorld.Guard(p + new Vector3(8f, 0f, 0f), Vector3.left, cone: AIWorld.Cone(darkVision: false));
            Game.Frames(30);

            var seen = AIWorld.Detection(guard, player);
            Assert.True(seen.LOS);
            Assert.Equal(0f, seen.visibility);
            Assert.Equal(AIDetectLevel.None, seen.level);
        }

        [Fact]
        public void NoiseNearTheGuardIsHeardAndRaisesHisAlert()
        {
            var player = AIWorld.Level();
            Vector3 p = player.transform.position;
            // facing away: only the ears can tell
            var guard = AIWorld.Guard(p + new Vector3(0f, 0f, 8f), Vector3.forward);
            Game.Frames(20);
            Assert.Equal(AIAlertLevel.None, guard.Sense.AlertLevel);

            AIWorld.Noise(p + new Vector3(0f, 0f, 6f), AISoundType.Major, player.gameObject);
            Game.Frames(30);

            var heard = AIWorld.Detection(guard, player);
            Assert.NotNull(heard);
            Assert.True(heard.level > AIDetectLevel.None);
            Assert.True(guard.Sense.AlertLevel > AIAlertLevel.None);
        }

        [Fact]
        public void SilentSoundIsNotHeard()
        {
            var player = AIWorld.Level();
            Vector3 p = player.transform.position;
            var guard = AIWorld.Guard(p + new Vector3(0f, 0f, 8f), Vector3.forward);
            Game.Frames(20);

            AIWorld.Noise(p + new Vector3(0f, 0f, 6f), AISoundType.None, player.gameObject);
            Game.Frames(30);

            Assert.Equal(AIDetectLevel.None, AIWorld.Detection(guard, player)?.level ?? AIDetectLevel.None);
            Assert.Equal(AIAlertLevel.None, guard.Sense.AlertLevel);
        }

        [Fact]
        public void EnemyFactionGuardTakesThePlayerAsTarget()
        {
            var player = AIWorld.Level();
            var guard = AIWorld.GuardFacing(player, 8f);
            Game.Frames(60);

            Assert.Equal(AIRelationType.Enemy, guard.Targeting.GetRelationship(player));
            Assert.True(guard.Targeting.HasTarget);
            Assert.Same(player.gameObject, guard.Targeting.GetTarget());
        }

        [Fact]
        public void GuardOfAFactionWithNoQuarrelSeesButIgnoresThePlayer()
        {
            var player = AIWorld.Level();
            var villagers = Build.Asset<AIFaction>("Villagers");
            var guard = AIWorld.GuardFacing(player, 8f, villagers);
            Game.Frames(60);

            Assert.Equal(AIRelationType.Neutral, guard.Targeting.GetRelationship(player));
            Assert.True(AIWorld.Detection(guard, player).LOS);
            Assert.Equal(AIAlertLevel.None, guard.Sense.AlertLevel);
            Assert.False(guard.Targeting.HasTarget);
        }
    }
}
