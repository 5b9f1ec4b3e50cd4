using Elnevel.AI;
using Elnevel.Entity;
using UnityEngine;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>KILL, GIB and SPAWN on the guard ahead of the player: the level's guard and the library's.</summary>
    public class AITargetingTests
    {
        [Fact]
        public void KillAndGibTheGuardAheadAndSpawnAnotherFromTheLibrary()
        {
            AIWorld.Level();
            var guard = AIWorld.LevelGuard();
            Assert.StartsWith("Killed entity 'Guard'", AIWorld.Command("KILL"));
            Assert.True(guard.Health.IsDead);

            AIWorld.Level();
            guard = AIWorld.LevelGuard();
            Assert.StartsWith("Gibbed entity 'Guard'", AIWorld.Command("GIB"));
            Assert.True(guard.Health.IsDead);

            Assert.StartsWith("Spawned 'ai_guard'", AIWorld.Command("SPAWN ai_guard"));
            AIEntity second = System.Array.Find(Object.FindObjectsOfType<AIEntity>(), ai => ai.name.StartsWith("Guard(") && ai.Health.IsAlive);
            Assert.NotNull(second.GetComponentInChildren<Sound.SoundListener>());
            Assert.Equal(AIModes.Awake, second.AIMode);
            Assert.StartsWith("Killed entity 'Guard(", AIWorld.Command("KILL"));
            Assert.True(second.Health.IsDead);
        }
    }
}
