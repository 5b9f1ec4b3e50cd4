using Elnevel.AI;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>Hearing: the player's footsteps behind the guard's back reach his ears.</summary>
    public class AIHearingTests
    {
        [Fact]
        public void GuardHearsFootstepsBehindHimAndTurns()
        {
            var player = AIWorld.Level();
            var guard = AIWorld.LevelGuard();
            AIWorld.UntilGuardTurnsAway(guard);
            int since = Game.Log.Count;

            // round the door and up behind him
            Game.Console("!hold A 30", 20);
            Game.Console("!hold W 60", 20);
            Assert.True(AIWorld.Logged(since, "'Guard' heard 'Footstep'"));
            Assert.True(AIWorld.Until(() => guard.Sense.AlertLevel > AIAlertLevel.None, 120));
            Assert.True(AIWorld.Until(() => guard.transform.forward.x < 0f, 300));
        }
    }
}
