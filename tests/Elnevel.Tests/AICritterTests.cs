using Elnevel.AI;
using UnityEngine;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>The level's pigeon by the guard's ground: startled, it takes off, and the guard hears its cry.</summary>
    public class AICritterTests
    {
        [Fact]
        public void PigeonTakesOffWhenThePlayerComesNearAndTheGuardHearsIt()
        {
            AIWorld.Level();
            var guard = AIWorld.LevelGuard();
            var pigeon = Object.FindObjectOfType<AICritterFlyMobility>();
            Assert.True(pigeon.IsGrounded);
            AIWorld.UntilGuardTurnsAway(guard);
            int since = Game.Log.Count;

            Game.Console("!hold A 40", 20);
            Assert.True(AIWorld.Until(() => pigeon.transform.position.y > 2f, 120));
            Assert.True(AIWorld.Logged(since, "'Guard' heard 'Pigeon Takeoff'"));
        }
    }
}
