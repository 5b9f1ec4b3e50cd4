using Elnevel.AI;
using Elnevel.World;
using UnityEngine;
using Xunit;

namespace Elnevel.Tests
{
    /// <summary>Reactions and doors: the level's door at x = 9, left open by the player, is a reaction target for the guard.</summary>
    public class AIDoorTests
    {
        [Fact]
        public void GuardReactsToTheDoorThePlayerLeftOpen()
        {
            AIWorld.Level();
            var guard = AIWorld.LevelGuard();
            var door = Object.FindObjectOfType<Door>();
            var leftOpen = door.GetComponent<AIReactionTarget>();
            AIWorld.Command("NOTARGET 1");
            Game.Console("!hold W 42", 20);
            Game.Console("!press F", 60);
            Assert.True(door.IsOpen);
            Assert.Equal("Global key 'guard_door_opened' has value '1'.", AIWorld.Command("GET global guard_door_opened"));
            Game.Frames(60);
            // what the player does unseen is not held against him
            Assert.False(leftOpen.HasInvestigated(guard));

            AIWorld.Command("NOTARGET 0");
            Assert.True(AIWorld.Until(() => leftOpen.HasInvestigated(guard), 300));
            Assert.True(guard.Sense.AlertLevel >= AIAlertLevel.Moderate);
        }

        [Fact]
        public void ADoorLeftOpenBeforeASaveIsStillReactedToAfterTheSaveIsLoaded()
        {
            AIWorld.Level();
            AIWorld.Command("NOTARGET 1");
            Game.Console("!hold W 42", 20);
            Game.Console("!press F", 60);
            Assert.True(Object.FindObjectOfType<Door>().GetComponent<AIReactionTarget>().IsReactive);
            try
            {
                AIWorld.Command("SAVEGAME 1");
                Game.Frames(3);
                AIWorld.Command("LOADGAME 1");
                Game.Frames(60);
                Game.Console("!press Escape", 2);
                var leftOpen = Object.FindObjectOfType<Door>().GetComponent<AIReactionTarget>();
                var guard = AIWorld.LevelGuard();
                AIWorld.Command("NOTARGET 0");
                Assert.True(AIWorld.Until(() => leftOpen.HasInvestigated(guard), 300));
            }
            finally
            {
                // the last save, which a death goes back to, is the level as it starts again
                AIWorld.Level();
                AIWorld.Command("SAVEGAME 1");
                Game.Frames(3);
            }
        }
    }
}
