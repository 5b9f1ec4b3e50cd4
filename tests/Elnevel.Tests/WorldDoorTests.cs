using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.Entity.Players;
using Elnevel.World;
using UnityEngine;
using Xunit;
using static Elnevel.Host.Build;

namespace Elnevel.Tests
{
    /// <summary>
    /// Doors and their key locks, built as a level places them, in front of the player at the
    /// level's start (the player faces +x), used with the interact key.
    /// </summary>
    public class WorldDoorTests
    {
        private const string KeyId = "cellar";

        private static KeyLock Lock(string name)
        {
            GameObject go = Go(name);
            go.SetActive(false);
            var keyLock = Add<KeyLock>(go, ("config", Asset<KeyLockConfig>("lock_test", ("entityId", "lock_test"))),
                ("keyIds", new[] { KeyId }));
            go.SetActive(true);
            return keyLock;
        }

        private static Door Door(KeyLock keyLock = null, float x = 5.5f)
        {
            GameObject go = Go("Door", null, new Vector3(x, 0f, 6f));
            go.SetActive(false);
            GameObject hinge = Go("Hinge", go.transform);
            GameObject modelGo = Go("Model", hinge.transform, new Vector3(0f, 1f, 0f));
            var box = modelGo.AddComponent<BoxCollider>();
            box.size = new Vector3(0.1f, 2f, 1f);
            var interactive = Add<InteractiveBehaviour>(modelGo);
            var model = Add<EntityModel>(modelGo, ("interaction", interactive), ("collider", box), ("hitbox", box));
            var door = Add<Door>(go, ("config", Asset<DoorConfig>("door_test", ("entityId", "door_test"))), ("model", model));
            Set(door.Motion, "transform", hinge.transform);
            door.Motion.Enabled = true;
            door.Motion.MotionFlags = DoorMotionFlags.Rotation;
            door.Motion.OpenSpeed = 2f;
            door.Motion.CloseSpeed = 2f;
            door.Motion.EndRotation = new Vector3(0f, 90f, 0f);
            if (keyLock) door.Interaction.KeyLocks = new[] { keyLock };
            door.Interaction.ControlLocks = true;
            go.SetActive(true);
            return door;
        }

        private static LayerMask interactLayer;

        /// <summary>A fresh level with the console closed and the interact reach taking every layer.</summary>
        private static PlayerInteractConfig Start()
        {
            Game.StartLevel();
            Game.Console("!press Escape", 3);
            var config = (PlayerInteractConfig)Get(GameManager.Player.Interact, "config");
            interactLayer = config.interactLayer;
            config.interactLayer = ~0;
            return config;
        }

        private static void End(PlayerInteractConfig config, params Component[] made)
        {
            config.interactLayer = interactLayer;
            foreach (Component c in made) Object.Destroy(c.gameObject);
            Game.Frames(1);
        }

        private static void Interact() => Game.Console("!press F", 60);

        [Fact]
        public void InteractKeyOpensThenClosesTheDoor()
        {
            var config = Start();
            var door = Door();
            int openEnds = 0;
            ((Door.EventSettings)Get(door, "events")).OnOpenEnd.AddListener(_ => openEnds++);
            Game.Frames(2);

            Interact();
            Assert.True(door.OpenAmount >= 1f);
            Assert.Equal(90f, door.MotionTransform.rotation.eulerAngles.y, 1);
            Assert.Equal(1, openEnds);

            Interact();
            Assert.True(door.IsClosed);
            Assert.Equal(0f, door.MotionTransform.rotation.eulerAngles.y, 1);
            End(config, door);
        }

        [Fact]
        public void LockedDoorStaysShutUntilThePlayerHoldsItsKey()
        {
            var config = Start();
            var keyLock = Lock("Lock");
            var door = Door(keyLock);
            Game.Frames(2);
            Assert.True(door.IsLocked);

            Interact();
            Assert.True(door.IsClosed);
            Assert.True(keyLock.IsLocked);

            Assert.True(EntityManager.TryFindEntityType("item_key_brass", out InventoryItemConfig keyType));
            var group = keyType.ItemGroup;
            Set(keyType, "itemGroup", ItemGroups.Keys);
            Game.Console("GIVE item_key_brass keyid:" + KeyId);
            Game.Console("!press Escape", 3);
            Set(keyType, "itemGroup", group);

            // the first use unlocks, the next one opens
            Interact();
            Assert.False(keyLock.IsLocked);
            Assert.True(door.IsClosed);
            Interact();
            Assert.True(door.IsOpen);
            End(config, door, keyLock);
        }
    }
}
