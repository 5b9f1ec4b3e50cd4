using Elnevel.AI;
using Elnevel.Entity;
using UnityEngine;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>KILL, GIB and SPAWN on the guard ahead of the player: the level's guard and the library's, who hunts the player as the level's does.</summary>
    public class AITargetingTests
    {
        [Fact]
        public void KillAndGibTheGuardAheadAndSpawnAnotherFromTheLibrary()
        {
            AIWorld.Level();
            var guard = AIWorld.LevelGuard();
            Assert.StartsWith("Killed entity 'Guard'", AIWorld.Command("KILL"));
            Assert.True(guard.Health.IsDead);

            var player = AIWorld.Level();
            guard = AIWorld.LevelGuard();
            Assert.StartsWith("Gibbed entity 'Guard'", AIWorld.Command("GIB"));
            Assert.True(guard.Health.IsDead);

            Assert.StartsWith("Spawned 'ai_guard'", AIWorld.Command("SPAWN ai_guard"));
            AIEntity second = System.Array.Find(Object.FindObjectsOfType<AIEntity>(), ai => ai.name.StartsWith("Guard(") && ai.Health.IsAlive);
            Assert.NotNull(second.GetComponentInChildren<Sound.SoundListener>());
            Assert.Equal(AIModes.Awake, second.AIMode);
            // spawned at the aim point on the wall, he stands on the ground under it, sees the player and comes for him
            Assert.True(AIWorld.Until(() => second.Targeting.GetTarget() == player.gameObject, 120));
            Assert.True(AIWorld.Until(() => second.transform.position.x < 16f, 300));
            Assert.Equal(0f, second.transform.position.y, 2);
            Assert.StartsWith("Killed entity 'Guard(", AIWorld.Command("KILL"));
            Assert.True(second.Health.IsDead);
        }

        [Fact]
        public void AGuardWithoutATargetingConfigTakesThePlayerForATemporaryBetrayer()
        {
            var player = AIWorld.Level();
            var guard = AIWorld.LevelGuard();
            Host.Build.Set(guard.Targeting, "config", null);
            guard.Targeting.AddTemporaryBetrayer(player);
            Assert.True(guard.Targeting.IsBetrayer(player));
        }
    }
}
