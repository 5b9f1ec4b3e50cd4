using Elnevel.AI;
using Elnevel.AI.Tasks;
using Elnevel.Entity;
using Elnevel.Players;
using UnityEngine;
using Xunit;
using static Elnevel.Host.Build;

namespace Elnevel.Tests
{
    /// <summary>Job 17: a scripted reaction played through the guard's think, run by the decider's react task.</summary>
    public class AIReactTests
    {
        /// <summary>A one-state reaction of the given length, cooling down for a minute once it has ended.</summary>
        private static AIReaction Reaction(float duration)
        {
            var state = new AIReactionState();
            Defaults(state);
            Set(state, "name", "look");
            Set(state, "duration", duration);
            return Asset<AIReaction>("Guard Look Around", ("reactId", "look_around"), ("states", new[] { state }),
                ("cooldown", 60f), ("applyCooldownOnEndOfReaction", true));
        }

        [Fact]
        public void PlayedReactionRunsItsLengthThenCoolsDown()
        {
            PlayerEntity player = AIWorld.Level();
            AIReaction reaction = Reaction(1f);
            var tasks = AIWorld.Fighter(("react", Asset<AIReactConfig>("Guard React")));
            // standing well behind the player, out of sight: nothing else for him to do
            var guard = AIWorld.Guard(player.transform.position + new Vector3(0f, 0f, -15f), Vector3.back, tasks: tasks,
                extra: go => Set(Get(go.GetComponent<AIThink>(), "config"), "reactions", new[] { reaction }));
            Game.Frames(70);
            Assert.False(guard.Think.InReaction);

            guard.Think.PlayReaction(reaction);
            Assert.True(guard.Think.InReaction);
            Game.Frames(30);
            Assert.True(guard.Think.InReaction);
            Assert.True(AIWorld.Until(() => !guard.Think.InReaction, 120));

            // ended, it cools down: played again it is refused
            Assert.False(guard.Think.CanPlayReaction(reaction));
            guard.Think.PlayReaction(reaction);
            Assert.False(guard.Think.InReaction);
            guard.gameObject.SetActive(false);
        }
    }
}
