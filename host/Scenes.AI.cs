using System;
using Elnevel.AI;
using Elnevel.AI.Tasks;
using Elnevel.Entity;
using Elnevel.Levels;
using Elnevel.Players;
using Elnevel.UI;
using Elnevel.World;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static Elnevel.Host.Build;

namespace Elnevel.Host
{
    /// <summary>The level's AI ground: x >= 9, z 0..12.</summary>
    internal static partial class Scenes
    {
        /// <summary>Where the level's guard stands, and the door at the edge of his ground, on his way to the start.</summary>
        public static readonly Vector3 GuardPost = new Vector3(14f, 0f, 6f);
        public const float GuardDoorX = 9f;

        private static void BuildAI()
        {
            // facing the start, from the far side of his door
            GameObject guard = GameObjectGenerator.Create(assets.GuardPrefab.gameObject, GuardPost, Quaternion.LookRotation(Vector3.left));
            guard.name = "Guard";
            GuardDoor(new Vector3(GuardDoorX, 0f, GuardPost.z));
            // the low wall at the back of his ground
            GameObject wall = Go("Guard Ground Wall", null, new Vector3(20f, 1.2f, 6f));
            wall.layer = (int)LayerTypes.World;
            wall.AddComponent<BoxCollider>().size = new Vector3(0.5f, 2.4f, 12f);
            Patrol(guard.GetComponent<AIEntity>(), new Vector3(16f, 0f, 6f), new Vector3(11f, 0f, 6f));
            Roost(new Vector3(8f, 0f, 11.5f));
            Corpse(new Vector3(12f, 0f, 11f));
        }

        /// <summary>
        /// A guard's body lying at the edge of his ground, off his round: the corpse spawner places the
        /// library's guard corpse in a resting pose when the level starts, and each spawn counts one in corpse_spawned.
        /// </summary>
        private static void Corpse(Vector3 at)
        {
            GameObject go = Go("Guard Corpse Spawn", null, at);
            go.SetActive(false);
            var spawner = Add<CorpseSpawner>(go, ("entity", assets.GuardCorpseConfig), ("corpsePose", 1));
            var global = Add<Logic.LogicGlobal>(go);
            ((UnityEngine.Events.UnityEvent<EntityBehaviour>)Get(spawner, "OnSpawnComplete")).AddListener(_ => global.AddIntValue("corpse_spawned", 1));
            go.SetActive(true);
        }

        /// <summary>
        /// A pigeon's roost: the spawn that places the library's pigeon and links it, the group that
        /// thinks for it and its alarm (the player coming within 5 m startles it), and the flight
        /// path it takes off along, up and away over the guard's ground.
        /// </summary>
        private static void Roost(Vector3 at)
        {
            GameObject go = Go("Pigeon Roost", null, at);
            go.SetActive(false);
            var link = Add<AIEntityLink>(go);
            var path = new AICritterFlightPathParameters { pathPoints = new[]
            {
                Go("Flight 1", go.transform, new Vector3(1f, 3f, 0f)).transform, Go("Flight 2", go.transform, new Vector3(6f, 8f, 0f)).transform,
            } };
            var flight = Child<AICritterFlightPath>(go.transform, "Flight Path", ("target", link), ("pathParameters", path));
            Add<EntitySpawn>(go, ("entity", assets.CritterConfig), ("targetLink", link));
            Add<AICritterGroup>(go, ("entityLinks", new[] { link }), ("groupFaction", assets.CritterFaction));
            Add<AICritterSenseAlarm>(go, ("config", Asset<AICritterSenseAlarmConfig>("Pigeon Alarm",
                ("senseLayers", (LayerMask)LayerMask.GetMask("Player")), ("losLayers", LayerHelper.World))));
            Type entryType = typeof(AICritterFlyThink).GetNestedType("PathEntry", System.Reflection.BindingFlags.NonPublic);
            object entry = Activator.CreateInstance(entryType);
            Set(entry, "link", link);
            Set(entry, "fleePath", flight);
            Array entries = Array.CreateInstance(entryType, 1);
            entries.SetValue(entry, 0);
            Add<AICritterFlyThink>(go, ("config", Asset<AICritterFlyThinkConfig>("Pigeon Think")), ("pathEntries", entries));
            go.SetActive(true);
        }

        /// <summary>
        /// A plain door standing across the x axis: a panel on a hinge that the player opens, with
        /// the Door-layer blocker by which AI on their way find it (they may open and close it) and
        /// the trigger that tells an AI walking into it. Its opening writes guard_door_opened. Left
        /// open by the player, it is a reaction target that guards react to.
        /// </summary>
        private static Door GuardDoor(Vector3 at)
        {
            GameObject go = Go("Guard Door", null, at);
            go.SetActive(false);
            GameObject hinge = Go("Hinge", go.transform);
            GameObject modelGo = Go("Model", hinge.transform, new Vector3(0f, 1.5f, 0f));
            modelGo.layer = (int)LayerTypes.Interactive;
            var box = modelGo.AddComponent<BoxCollider>();
            box.size = new Vector3(0.1f, 3f, 1.5f);
            var model = Add<EntityModel>(modelGo, ("interaction", Add<InteractiveBehaviour>(modelGo)), ("collider", box), ("hitbox", box));
            var door = Add<Door>(go, ("config", Asset<DoorConfig>("door_guard", ("entityId", "door_guard"))), ("model", model));
            GameObject blockerGo = Go("AI Blocker", modelGo.transform);
            blockerGo.layer = (int)LayerTypes.Door;
            var blocker = blockerGo.AddComponent<BoxCollider>();
            blocker.size = box.size;
            // the door task counts a door on its path only by a DoorCollider/DoorBlocker hit 2 m up
            Add<DoorCollider>(blockerGo, ("collider", blocker), ("ownerDoor", door));
            Set(door.Motion, "transform", hinge.transform);
            door.Motion.Enabled = true;
            door.Motion.MotionFlags = DoorMotionFlags.Rotation;
            door.Motion.OpenSpeed = 4f;
            door.Motion.CloseSpeed = 4f;
            door.Motion.EndRotation = new Vector3(0f, 90f, 0f);
            object ai = Get(door, "AI");
            Set(ai, "interactFlags", DoorAIInteractFlags.Open | DoorAIInteractFlags.Close);
            var leftOpen = new AIReactCondition(assets.GuardFaction, AIAlertLevel.Moderate, AIReactionFlags.Door, DoorReactionFlags.Opened);
            Set(ai, "reactionTarget", Add<AIReactionTarget>(go, ("startReactive", false),
                ("config", Asset<AIReactionTargetConfig>("Door Left Open", ("reactions", new[] { leftOpen })))));
            Set(ai, "reactionFlags", DoorReactionFlags.Opened);
            Set(ai, "reactOpenThreshold", 0.5f);

            GameObject triggerGo = Go("AI Trigger", go.transform, new Vector3(0f, 1f, 0f));
            triggerGo.layer = (int)LayerTypes.Trigger;
            var trigger = triggerGo.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.size = new Vector3(4f, 2f, 3f);
            Add<DoorTrigger>(triggerGo, ("owner", door));

            var global = Add<Logic.LogicGlobal>(go);
            ((InteractionEvent)Get(Get(door, "events"), "OnOpenEnd")).AddListener(_ => global.SetBoolValue("guard_door_opened", true));
            go.SetActive(true);
            return door;
        }

        /// <summary>The guard's round: a patrol task over a two-point path, handed to him by a relay when the level starts.</summary>
        private static void Patrol(AIEntity guard, Vector3 a, Vector3 b)
        {
            GameObject go = Go("Guard Patrol");
            go.SetActive(false);
            var path = Add<AIWaypointPath>(go, ("waypoints", new[] { Waypoint(go.transform, a), Waypoint(go.transform, b) }));
            var creator = Add<AITaskCreator>(go, ("taskType", AITaskCreator.TaskTypes.Patrol), ("waypointPath", path),
                ("patrolConfig", Asset<AIPatrolConfig>("Guard Patrol", ("moveConfig", Asset<AIMoveConfig>("Guard Patrol Move")))),
                ("speedType", AIMoveSpeedType.Slow));
            Add<AITaskRelay>(go, ("targets", new[] { guard }), ("taskBuilder", creator), ("playOnStart", true));
            go.SetActive(true);
        }

        private static AIWaypoint Waypoint(Transform parent, Vector3 at)
        {
            GameObject go = Go("Waypoint", parent);
            go.transform.position = at;
            // he stands 3 to 4 s at each end: a choreographed line starts only once its speakers have stood still 2.5 s
            return Add<AIWaypoint>(go, ("waitTimeMin", 3f), ("waitTimeMax", 4f));
        }
    }
}
