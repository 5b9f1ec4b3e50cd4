using UnityEngine;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>Doors: the guard's own door task opens the level's door at x = 9 on his way to the player.</summary>
    public class AIDoorTests
    {
        [Fact]
        public void ChasingGuardOpensTheDoorOnHisWay()
        {
            var player = AIWorld.Level();
            var guard = AIWorld.LevelGuard();
            Assert.True(AIWorld.Until(() => guard.transform.position.x < 9f, 600));
            Assert.Equal("Global key 'guard_door_opened' has value '1'.", AIWorld.Command("GET global guard_door_opened"));
        }
    }
}
