/*
 * Checks that each start of the level adds one to the global corpse_spawned count and leaves a
 * single AICorpse, at (12, 0, 11), of the ai_guard type.
 */
using Elnevel.AI;
using UnityEngine;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>The level's corpse spawner in the guard's ground, laying the library's guard corpse.</summary>
    public class AICorpseTests
    {
        private static int Spawned()
        {
            string answer = AIWorld.Command("GET global corpse_spawned");
            // The value is the fourth piece when the reply is split at quotes: "Global key
            // 'corpse_spawned' has value '2'." gives index 3 = "2"; any other reply counts as 0.
            return answer.StartsWith("Global key") ? int.Parse(answer.Split('\'')[3]) : 0;
        }

        [Fact]
        public void EachStartOfTheLevelLaysTheGuardsBodyOffHisRound()
        {
            AIWorld.Level();
            int spawned = Spawned();
            AIWorld.Level();
            Assert.Equal(spawned + 1, Spawned());
            AICorpse corpse = Assert.Single(Object.FindObjectsOfType<AICorpse>());
            Assert.Equal(new Vector3(12f, 0f, 11f), corpse.transform.position);
            Assert.Equal("ai_guard", corpse.OwnerType.EntityId);
        }
    }
}
