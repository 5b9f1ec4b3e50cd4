using Elnevel.AI.Tasks;
using Elnevel.Entity;
using Elnevel.Players;
using UnityEngine;
using Xunit;
using static Elnevel.Host.Build;

namespace Elnevel.Tests
{
    /// <summary>Job 14: a timid guard runs from the player he has set his sights on, through the decider's flee task.</summary>
    public class AIFleeTests
    {
        private static AIEntity Timid(PlayerEntity player, float playerHealthFleeThreshold) =>
            AIWorld.GuardFacing(player, 6f, tasks: AIWorld.Fighter(("flee", Asset<AIFleeConfig>("Guard Flee",
                ("runFromPredators", true), ("playerHealthFleeThreshold", playerHealthFleeThreshold)))));

        [Fact]
        public void GuardRunsFromAHealthyPlayerHeTargets()
        {
            PlayerEntity player = AIWorld.Level();
            var guard = Timid(player, 0.5f);
            Assert.True(AIWorld.Until(() => guard.Targeting.HasTarget, 60));
            Assert.True(AIWorld.Until(() => Vector3.Distance(guard.transform.position, player.transform.position) > 10f, 300));
            Assert.True(guard.Targeting.HasTarget);
            guard.gameObject.SetActive(false);
        }

        [Fact]
        public void GuardChasesAPlayerWhoseHealthIsNotAboveHisFleeThreshold()
        {
            PlayerEntity player = AIWorld.Level();
            // the player at full health is not above a threshold of all of it: the guard stands his ground
            var guard = Timid(player, 1f);
            Assert.True(AIWorld.Until(() => guard.Targeting.HasTarget, 60));
            Assert.True(AIWorld.Until(() => Vector3.Distance(guard.transform.position, player.transform.position) < 3f, 300));
            guard.gameObject.SetActive(false);
        }
    }
}
