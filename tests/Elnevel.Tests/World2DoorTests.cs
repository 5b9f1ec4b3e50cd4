using System.Collections.Generic;
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Logic;
using Elnevel.World;
using UnityEngine;
using Xunit;
using static Elnevel.Host.Build;

namespace Elnevel.Tests
{
    /// <summary>
    /// The rules doors, locks and triggers rest on: who may unlock, locking once closed, and a
    /// trigger that plays once.
    /// </summary>
    public class World2DoorTests
    {
        private static KeyLock Lock(bool autoUnlockForAI)
        {
            GameObject go = Go("Lock");
            go.SetActive(false);
            var keyLock = Add<KeyLock>(go, ("config", Asset<KeyLockConfig>("lock_rule", ("entityId", "lock_rule"))),
                ("keyIds", new[] { "rule_key" }), ("autoUnlockForAI", autoUnlockForAI));
            go.SetActive(true);
            return keyLock;
        }

        private static Door Door(KeyLock keyLock, float z)
        {
            GameObject go = Go("Door", null, new Vector3(20f, 0f, z));
            go.SetActive(false);
            GameObject hinge = Go("Hinge", go.transform);
            GameObject modelGo = Go("Model", hinge.transform, new Vector3(0f, 1f, 0f));
            var box = modelGo.AddComponent<BoxCollider>();
            box.size = new Vector3(0.1f, 2f, 1f);
            var model = Add<EntityModel>(modelGo, ("interaction", Add<InteractiveBehaviour>(modelGo)), ("collider", box), ("hitbox", box));
            var door = Add<Door>(go, ("config", Asset<DoorConfig>("door_rule", ("entityId", "door_rule"))), ("model", model));
            Set(door.Motion, "transform", hinge.transform);
            door.Motion.Enabled = true;
            door.Motion.MotionFlags = DoorMotionFlags.Rotation;
            door.Motion.OpenSpeed = 4f;
            door.Motion.CloseSpeed = 4f;
            door.Motion.EndRotation = new Vector3(0f, 90f, 0f);
            door.Interaction.KeyLocks = new[] { keyLock };
            door.Interaction.ControlLocks = true;
            go.SetActive(true);
            return door;
        }

        private static void Start()
        {
            Game.StartLevel();
            Game.Console("!press Escape", 3);
        }

        private static void Remove(params Component[] made)
        {
            foreach (Component c in made) Object.Destroy(c.gameObject);
            Game.Frames(1);
        }

        [Fact]
        public void AnAIOpensALockedDoorOnlyWhenItsLockUnlocksForAI()
        {
            Start();
            GameObject guard = Object.FindObjectOfType<AIEntity>().gameObject;
            KeyLock shutLock = Lock(autoUnlockForAI: false), aiLock = Lock(autoUnlockForAI: true);
            Door shut = Door(shutLock, 10f), aiDoor = Door(aiLock, 14f);
            Game.Frames(2);

            // what the AI's door task asks when it reaches a locked door: open, unlocking if it may
            // (an unlock takes the whole use; the door opens on the next one)
            Assert.False(shut.TryOpen(false, true, false, guard));
            Assert.False(aiDoor.TryOpen(false, true, false, guard));
            Assert.True(shut.IsLocked);
            Assert.False(aiDoor.IsLocked);

            Assert.False(shut.TryOpen(false, true, false, guard));
            Assert.True(aiDoor.TryOpen(false, true, false, guard));
            Game.Frames(60);
            Assert.True(shut.IsClosed);
            Assert.True(aiDoor.IsOpen);
            Remove(shut, aiDoor, shutLock, aiLock);
        }

        [Fact]
        public void ALockAskedForWhileOpenIsAppliedOnceTheDoorHasClosed()
        {
            Start();
            GameObject player = GameManager.Player.gameObject;
            KeyLock keyLock = Lock(autoUnlockForAI: false);
            Door door = Door(keyLock, 10f);
            Game.Frames(2);
            Assert.True(door.TryUnlock(player, false));
            Assert.True(door.TryOpen(player));
            Game.Frames(60);
            Assert.True(door.IsOpen);

            door.SetLockOnClose(true);
            Assert.False(door.IsLocked);   // not while it stands open
            Assert.True(door.TryClose(player));
            Game.Frames(60);

            Assert.True(door.IsClosed);
            Assert.True(door.IsLocked);
            Assert.True(keyLock.IsLocked);
            Remove(door, keyLock);
        }

        private static LogicTrigger Trigger(float z, bool playOnce, List<string> fired)
        {
            GameObject go = Go("Logic Trigger", null, new Vector3(6f, 1f, z));
            go.SetActive(false);
            var box = go.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(1f, 3f, 1f);
            var trigger = Add<LogicTrigger>(go, ("playOnce", playOnce));
            var events = (LogicTrigger.EventSettings)Get(trigger, "events");
            events.OnEnterEvent.AddListener(_ => fired.Add("enter"));
            events.OnExitEvent.AddListener(_ => fired.Add("exit"));
            go.SetActive(true);
            return trigger;
        }

        [Fact]
        public void APlayOnceTriggerFiresOnlyOnTheFirstVisit()
        {
            Start();
            List<string> once = new List<string>(), every = new List<string>();
            LogicTrigger onceTrigger = Trigger(6f, true, once), everyTrigger = Trigger(9f, false, every);
            Game.Frames(2);

            for (int visit = 0; visit < 2; visit++)
            {
                foreach (float z in new[] { 6f, 9f })
                {
                    GameManager.Player.transform.position = new Vector3(6f, 0f, z);
                    Game.Frames(3);
                    GameManager.Player.transform.position = new Vector3(2f, 0f, z);
                    Game.Frames(3);
                }
            }

            Assert.Equal(new[] { "enter", "exit" }, once);
            Assert.Equal(new[] { "enter", "exit", "enter", "exit" }, every);
            Remove(onceTrigger, everyTrigger);
        }
    }
}
