/*
 * Spawns a door from this spawner and applies the per-placement settings stored here. It copies
 * the motion settings, then sets up key locks by index, then registers the door's room portal in
 * the active room graph and links it to up to two rooms. Spawn-complete events fire last, and only
 * when the spawned entity is a Door.
 */
using Elnevel.Saving;
using Elnevel.World;
using Elnevel.World.Rooms;
using System;
using UnityEngine;

namespace Elnevel.Entity
{
    public class DoorSpawner : EntitySpawn
    {
        [SerializeField] private MotionProperties motion;
        [SerializeField] private InteractionProperties interact;
        [Header("Room")]
        [SerializeField] private RoomPortal portal1;
        [SerializeField] private RoomPortal portal2;

        public override EntityBehaviour Spawn()
        {
            // If creation fails or the entity is not a Door, none of the setup or completion
            // events run, and the raw result is still returned.
            if (TryCreateSpawnInstance(gameObject, out var result)
                 && result is Door door)
            {
                // Setup motion
                door.Motion.Inverted = motion.Inverted;
                door.Motion.StartOpenAmount = motion.StartOpenAmount;
                // Setup interact
                int keyLockCount = interact.KeyLocks.Length;
                if (keyLockCount > 0)
                {
                    for (int i = 0; i < keyLockCount; i++)
                    {
                        var propKeyLock = interact.KeyLocks[i];
                        // A LockIndex that the door does not have is skipped silently, so each
                        // entry only affects a lock that exists.
                        if (door.TryGetKeyLock(propKeyLock.LockIndex, out KeyLock keyLock))
                        {
                            keyLock.AddKeyId(propKeyLock.KeyId);
                            // The key id is added before the starting lock state is applied, and
                            // the state is also passed to linked locks.
                            keyLock.SetLockState(propKeyLock.StartLocked, null, true, false, includeLinked: true);
                        }
                    }
                }
                var portal = door.Interaction.RoomPortal;
                // Doors without a portal skip all room wiring. A portal is added to the active
                // graph even when no rooms are assigned.
                if (portal)
                {
                    RoomManager.ActiveGraph.AddPortal(portal);
                    // Room assignments are registered with the Graph save flag only when this
                    // spawner saves what it spawns.
                    var flags = SaveSpawned ? SaveObjectRegisterFlags.Graph : SaveObjectRegisterFlags.None;
                    if (interact.Room1)
                    {
                        // Room1 sits on the positive traversal side and Room2 on the negative
                        // side. Each room also gets the portal, so the link is recorded on both
                        // the portal and the room.
                        portal.SetRoom(TraversalDirection.Positive, interact.Room1, flags);
                        interact.Room1.AddPortal(portal);
                    }
                    if (interact.Room2)
                    {
                        portal.SetRoom(TraversalDirection.Negative, interact.Room2, flags);
                        interact.Room2.AddPortal(portal);
                    }
                }
                PlaySpawnCompleteEvents(result);
            }
            return result;
        }

        [Serializable]
        public class MotionProperties
        {
            [SerializeField]
            private bool inverted;

            [SerializeField, Range(0f, 1f)] 
            private float startOpenAmount;

            public bool Inverted => inverted;
            public float StartOpenAmount => startOpenAmount;
        }

        [Serializable]
        public class InteractionProperties
        {
            [Header("Obstruction")]
            [SerializeField]
            private KeyLockProperty[] keyLocks = Array.Empty<KeyLockProperty>();

            [Header("Room")]
            [SerializeField] private Room room1;
            [SerializeField] private Room room2;

            public KeyLockProperty[] KeyLocks => keyLocks;
            public Room Room1 => room1;
            public Room Room2 => room2;
        }

        [Serializable]
        public class KeyLockProperty
        {
            /// <summary>
            /// This selects which of the spawned door's key locks the entry applies to.
            /// </summary>
            [SerializeField] private int lockIndex;
            [SerializeField] private bool startLocked;
            [SerializeField] private string keyId;

            public int LockIndex => lockIndex;
            public bool StartLocked => startLocked;
            public string KeyId => keyId;
        }
    }
}
