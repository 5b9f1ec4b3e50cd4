using Elnevel.AI;
using UnityEngine;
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

        [Fact]
        public void ANoiseThatCarriesFartherSoundsLouderTheNearerTheGuardHearsIt()
        {
            var player = AIWorld.Level();
            var guard = AIWorld.LevelGuard();
            AIWorld.UntilGuardTurnsAway(guard);
            Vector3 back = -guard.transform.forward;

            // minor to major: 10 m off, past his minor range (8 m) but within his moderate one (12 m)
            AIWorld.Noise(guard.transform.position + 10f * back, AISoundType.Major, player.gameObject, lowest: AISoundType.Minor);
            Assert.True(AIWorld.Until(() => AIWorld.Detection(guard, player)?.level > AIDetectLevel.None, 30));
            Assert.Equal(AIDetectLevel.Moderate, AIWorld.Detection(guard, player).level);

            // and 3 m off, within his minor range, at its loudest
            AIWorld.Noise(guard.transform.position + 3f * back, AISoundType.Major, player.gameObject, lowest: AISoundType.Minor);
            Assert.True(AIWorld.Until(() => AIWorld.Detection(guard, player).level > AIDetectLevel.Moderate, 30));
        }
    }
}
