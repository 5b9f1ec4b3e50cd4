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
    }
}
