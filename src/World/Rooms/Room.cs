/*
 * Models a room as a set of collider-backed cells plus the portals that touch it, filled in once
 * by Build from a RoomData bundle assembled elsewhere. Build and AddPortal link portals within the
 * room to each other, so a portal can reach its siblings. Point and collider queries scan the cell
 * list in order and stop at the first match. CompareTo orders rooms by layer value and then by
 * priority, and list sorting relies on it. The cell and portal lists are only assigned in Build,
 * so counts, queries and AddPortal need Build to have run first.
 */
using Elnevel.Sound;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;
using Debug = UnityEngine.Debug;

namespace Elnevel.World.Rooms
{
    /// <summary>
    /// Per-room build bundle; copying the struct copies only the list references, so every copy
    /// adds into the same lists.
    /// </summary>
    public struct RoomData
    {
        public Room room;
        public List<RoomCell> cells;
        public List<RoomPortal> portals;
        public List<Room> neighbors;

        /// <summary>
        /// Each list starts as a fresh empty instance, so callers can Add without null checks.
        /// </summary>
        public RoomData(Room room)
        {
            this.room = room;
            cells = new List<RoomCell>();
            portals = new List<RoomPortal>();
            neighbors = new List<Room>();
        }
    }

    public class Room : MonoBehaviour, IComparable<Room>
    {
        [FormerlySerializedAs("properties")][SerializeField] private RoomConfig config;

        [SerializeField] private string roomId;

        [SerializeField] private RoomLayers roomLayer = RoomLayers.Global;
        [SerializeField] private int priority = 0;
        public bool isGlobal = false;

        private List<RoomCell> cellList;
        private List<RoomPortal> portalList;

        public string RoomId => roomId;
        public int CellCount => cellList.Count;
        public int PortalCount => portalList.Count;
        public List<RoomPortal> PortalList => portalList;
        public RoomConfig Config => config;
        public RoomLayers RoomLayer => roomLayer;

        /// <summary>
        /// Takes the data's lists by reference rather than copying them, then links every portal to
        /// every other one; n portals give n*(n-1) calls, e.g. 3 portals give 6. The reference
        /// check stops a portal linking to itself.
        /// </summary>
        public void Build(RoomData data)
        {
            cellList = data.cells;
            portalList = data.portals;

            int portalCount = portalList.Count;

            for(int i = 0; i < portalCount; i++)
            {
                for(int j = 0; j < portalCount; j++)
                {
                    if(portalList[i] != portalList[j])
                        portalList[i].AddConnectedPortal(portalList[j]);
                }
            }
        }

        public void SetConfig(RoomConfig config)
        {
            this.config = config;
        }

        public RoomCell GetCell(int index)
        {
            return cellList[index];
        }

        public RoomPortal GetPortal(int index)
        {
            return portalList[index];
        }

        /// <summary>
        /// Links only the new portal toward the ones already present, not the reverse. When the new
        /// portal is alone in the list, nothing is linked.
        /// </summary>
        public void AddPortal(RoomPortal portal)
        {
            portalList.Add(portal);

            int portals = portalList.Count;

            if(portals > 1)
            {
                for(int i = 0; i < portals; i++)
                {
                    if (portalList[i] != portal)
                        portal.AddConnectedPortal(portalList[i]);
                }
            }
        }

        /// <summary>
        /// Global widens to All, and any value not listed maps to None.
        /// </summary>
        public RoomLayerFlags GetRoomLayerFlags()
        {
            RoomLayerFlags result;

            switch (roomLayer)
            {
                case RoomLayers.Global:
                    result = RoomLayerFlags.All;
                    break;
                case RoomLayers.Indoors:
                    result = RoomLayerFlags.Indoors;
                    break;
                case RoomLayers.Outdoors:
                    result = RoomLayerFlags.Outdoors;
                    break;
                default:
                    result = RoomLayerFlags.None;
                    break;
            }

            return result;
        }

        /// <summary>
        /// Layer value decides first and priority only breaks ties; e.g. two rooms on the same
        /// layer with priorities 2 and 5 sort the 2 first.
        /// </summary>
        public int CompareTo(Room other)
        {
            if (roomLayer < other.roomLayer)
                return -1;
            else if (roomLayer > other.roomLayer)
                return 1;

            if (priority < other.priority)
                return -1;
            else if (priority > other.priority)
                return 1;

            return 0;
        }

        /// <summary>
        /// Compares each cell's collider by reference and returns on the first match.
        /// </summary>
        public bool HasCollider(Collider col)
        {
            int count = cellList.Count;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    if (cellList[i].Collider == col)
                        return true;
                }
            }
            return false;
        }

        public bool ContainsPoint(Vector3 point, bool debug)
        {
            int count = cellList.Count;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    if (cellList[i].IsPointWithin(point, debug))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// When cells overlap, the first matching cell in list order wins.
        /// </summary>
        public bool TryGetCell(Vector3 point, out RoomCell cell)
        {
            int count = cellList.Count;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    if (cellList[i].IsPointWithin(point, false))
                    {
                        cell = cellList[i];
                        return true;
                    }
                }
            }
            cell = null;
            return false;
        }

        /// <summary>
        /// Succeeds only when a config is assigned and that config has a soundscape; Unity's object
        /// truth test also treats destroyed objects as absent.
        /// </summary>
        public bool TryGetSoundscape(out Soundscape soundscape)
        {
            if (config && config.Soundscape)
            {
                soundscape = config.Soundscape;
                return true;
            }
            soundscape = null;
            return false;
        }

        /// <summary>
        /// Resets the serialized identity and layer settings to their defaults; the cell and portal
        /// lists are left as they are.
        /// </summary>
        public void Clear()
        {
            config = null;
            roomId = string.Empty;
            roomLayer = RoomLayers.Global;
            priority = 0;
            isGlobal = false;
        }
    }
}
