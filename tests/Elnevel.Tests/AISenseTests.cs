using Elnevel.AI;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>Sight and targeting: the level's guard, facing the start, sees the player there.</summary>
    public class AISenseTests
    {
        [Fact]
        public void GuardSeesThePlayerAtTheStartAndMakesForHimUntilNotargetHidesHim()
        {
            var player = AIWorld.Level();
            var guard = AIWorld.LevelGuard();

            // his dark-vision cone sees the player in the unlit level: he takes him as target and comes for him
            Assert.True(AIWorld.Until(() => guard.Targeting.GetTarget() == player.gameObject, 120));
            Assert.True(AIWorld.Detection(guard, player).LOS);
            Assert.True(AIWorld.Until(() => guard.Sense.AlertLevel == AIAlertLevel.High, 120));
            Assert.True(AIWorld.Until(() => guard.transform.position.x < 8f, 300));

            Assert.Equal("Notarget has been set to 'True'", AIWorld.Command("NOTARGET 1"));
            Assert.True(AIWorld.Until(() => !guard.Targeting.HasTarget, 30));
            // back to his round, beyond his door
            Assert.True(AIWorld.Until(() => guard.transform.position.x > 10f, 600));

            AIWorld.Command("NOTARGET 0");
            Assert.True(AIWorld.Until(() => guard.Targeting.GetTarget() == player.gameObject, 300));
        }
    }
}
