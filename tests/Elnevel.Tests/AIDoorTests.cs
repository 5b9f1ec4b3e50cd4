using Elnevel.AI;
using Elnevel.Entity;
using Elnevel.Players;
using Elnevel.World;
using UnityEngine;
using Xunit;
using static Elnevel.Host.Build;

namespace Elnevel.Tests
{
    /// <summary>Job 19: a guard's door use, through the door's own trigger and the decider's door task.</summary>
    public class AIDoorTests
    {
        /// <summary>A closed door of the Door layer standing across the x axis at x, which AI may open and close, with its AI trigger.</summary>
        private static Door ClosedDoor(float x, Vector3 near)
        {
            GameObject go = Go("Door", null, new Vector3(x, near.y, near.z));
            go.SetActive(false);
            GameObject hinge = Go("Hinge", go.transform);
            GameObject modelGo = Go("Model", hinge.transform, new Vector3(0f, 1.5f, 0f));
            modelGo.layer = (int)LayerTypes.Door;
            var box = modelGo.AddComponent<BoxCollider>();
            box.size = new Vector3(0.1f, 3f, 1.5f);
            var model = Add<EntityModel>(modelGo, ("interaction", Add<InteractiveBehaviour>(modelGo)), ("collider", box), ("hitbox", box));
            var door = Add<Door>(go, ("config", Asset<DoorConfig>("ai_door", ("entityId", "ai_door"))), ("model", model));
            // the panel names its door: the door task counts a door on its path only by a DoorCollider/DoorBlocker hit 2 m up
            Add<DoorCollider>(modelGo, ("collider", box), ("ownerDoor", door));
            Set(door.Motion, "transform", hinge.transform);
            door.Motion.Enabled = true;
            door.Motion.MotionFlags = DoorMotionFlags.Rotation;
            door.Motion.OpenSpeed = 4f;
            door.Motion.CloseSpeed = 4f;
            door.Motion.EndRotation = new Vector3(0f, 90f, 0f);
            Set(Get(door, "AI"), "interactFlags", DoorAIInteractFlags.Open | DoorAIInteractFlags.Close);

            GameObject triggerGo = Go("AI Trigger", go.transform, new Vector3(0f, 1f, 0f));
            triggerGo.layer = (int)LayerTypes.Trigger;
            var trigger = triggerGo.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.size = new Vector3(4f, 2f, 3f);
            Add<DoorTrigger>(triggerGo, ("owner", door));
            go.SetActive(true);
            return door;
        }

        private static void CanOpenDoors(GameObject guard) =>
            Add<AIInteract>(guard, ("config", Asset<AIInteractConfig>("Guard Interact",
                ("doors", Asset<AIDoorConfig>("Guard Doors", ("canOpen", true))))));

        [Fact]
        public void ChasingGuardOpensAClosedDoorInHisWay()
        {
            PlayerEntity player = AIWorld.Level();
            Vector3 p = player.transform.position;
            Door door = ClosedDoor(p.x + 5f, p);
            var guard = AIWorld.Guard(p + new Vector3(12f, 0f, 0f), Vector3.left, tasks: AIWorld.Fighter(), extra: CanOpenDoors);
            Assert.False(door.IsOpen);

            Assert.True(AIWorld.Until(() => guard.Targeting.HasTarget, 60));
            // his own door task opens it: the door's trigger queued it, and the door holds him as its interactor
            Assert.True(AIWorld.Until(() => door.IsOpen, 600));
            Assert.Same(guard, door.AIInteractor);
            Assert.Same(door, guard.Interact.GetDoorTask().TargetDoor);
            Assert.True(guard.transform.position.x > door.transform.position.x);
            Object.Destroy(door.gameObject);
            Game.Frames(1);
        }
    }
}
