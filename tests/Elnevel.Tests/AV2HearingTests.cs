using Elnevel.AI;
using Elnevel.Entity;
using Elnevel.Host;
using Elnevel.Players;
using Elnevel.Sound;
using UnityEngine;
using Xunit;
using static Elnevel.Host.Build;

namespace Elnevel.Tests
{
    /// <summary>Noises reaching a guard's ears through the rooms and the doorway between them.</summary>
    public class AV2HearingTests
    {
        /// <summary>
        /// The level with the audio-visual room, the player prefab as the AI's relationship check
        /// reads it (with its beast form part) and the scene's own guard out of the way.
        /// </summary>
        private static PlayerEntity Level()
        {
            Game.Boot();
            GameObject prefab = Game.Assets.GameSetup.player.gameObject;
            if (!prefab.GetComponent<EntityBeastForm>())
                Add<EntityBeastForm>(prefab, ("config", Asset<EntityBeastFormConfig>("Player Beast Form")));
            AVLevel.Start();
            foreach (AIEntity ai in Object.FindObjectsOfType<AIEntity>()) ai.gameObject.SetActive(false);
            return GameManager.Player;
        }

        [Fact]
        public void ClosedDoorwayBlockerKeepsARoomNoiseFromTheGuardOutside()
        {
            PlayerEntity player = Level();
            // outside the doorway in the global room, facing along the wall, away from it and the player
            AIEntity guard = AIWorld.Guard(AVLevel.DoorPoint + new Vector3(-3f, -1f, 0f), Vector3.forward);
            Vector3 inRoom = AVLevel.RoomCentre + new Vector3(1f, 1f, 0f);
            Game.Frames(20);

            AVLevel.Blocker.SetOpenState(false);
            AIWorld.Noise(inRoom, AISoundType.Major, player.gameObject);
            Game.Frames(30);
            Assert.Equal(AIAlertLevel.None, guard.Sense.AlertLevel);
            Assert.Equal(AIDetectLevel.None, AIWorld.Detection(guard, player)?.level ?? AIDetectLevel.None);

            AVLevel.Blocker.SetOpenState(true);
            AIWorld.Noise(inRoom, AISoundType.Major, player.gameObject);
            Game.Frames(30);
            Assert.True(AIWorld.Detection(guard, player).level > AIDetectLevel.None);
            Assert.True(guard.Sense.AlertLevel > AIAlertLevel.None);
        }
    }
}
