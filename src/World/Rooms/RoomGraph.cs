/*
 * Indexes the built rooms by list position, by Unity instance id and by string room id, and
 * resolves which room contains a point, falling back to the global room. Its data arrives through
 * SetBuiltData, and the collections are created lazily by Initialize on the first SetBuiltData or
 * AddPortal call. Until then, the id lookups return false, while the count properties and FindRoom
 * need the lists to exist.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.World.Rooms
{
    public class RoomGraph : MonoBehaviour
    {
        public struct GraphData
        {
            public Room globalRoom;
            public List<Room> rooms;
            public List<RoomPortal> portals;
        }

        public Room globalRoom;

        /// <summary>
        /// Set only by SetBuiltData and never cleared.
        /// </summary>
        private bool isBuilt = false;

        private Dictionary<int, Room> roomInstanceIdDict;
        private Dictionary<string, Room> roomIdDict;
        private List<Room> roomList;
        private List<RoomPortal> portalList;

        public bool IsBuilt => isBuilt;
        public int RoomCount => roomList.Count;
        public int PortalCount => portalList.Count;
        public List<Room> Rooms => roomList;
        private bool HasInitialized { get; set; } = false;

        private void Initialize()
        {
            roomInstanceIdDict = new Dictionary<int, Room>();
            roomIdDict = new Dictionary<string, Room>();
            roomList = new List<Room>();
            portalList = new List<RoomPortal>();

            HasInitialized = true;
        }

        /// <summary>
        /// The lists are taken by reference from the builder. The dictionaries are cleared and
        /// rebuilt from the given rooms.
        /// </summary>
        public void SetBuiltData(GraphData data)
        {
            // Rebuilding replaces the lists but reuses and clears the dictionaries, so entries
            // from an earlier build do not linger.
            if (!HasInitialized)
                Initialize();

            roomInstanceIdDict.Clear();
            roomIdDict.Clear();

            globalRoom = data.globalRoom;
            roomList = data.rooms;
            portalList = data.portals;

            isBuilt = true;

            int roomCount = data.rooms.Count;
            for(int i = 0; i < roomCount; i++)
            {
                Room r = data.rooms[i];
                // Dictionary.Add throws if the same room appears twice in the list.
                roomInstanceIdDict.Add(r.GetInstanceID(), r);

                // Rooms with an empty id are not indexed. With duplicate ids, the later room in
                // the list replaces the earlier one and a message is logged.
                if(r.RoomId != string.Empty)
                {
                    if (roomIdDict.ContainsKey(r.RoomId))
                    {
                        roomIdDict[r.RoomId] = r;
                        Console.Log($"Room has already been registered to active room graph with id: '{r.RoomId}'.");
                    }
                    else
                        roomIdDict.Add(r.RoomId, r);
                }
            }
        }

        public void AddPortal(RoomPortal roomPortal)
        {
            if (!HasInitialized)
                Initialize();

            portalList.Add(roomPortal);
        }

        public bool TryGetRoomByIndex(int index, out Room room)
        {
            if (index >= 0 && index < RoomCount)
            {
                room = roomList[index];
                return true;
            }

            room = null;
            return false;
        }

        public bool TryGetRoomByInstanceId(int instanceId, out Room room)
        {
            if (HasInitialized)
                return roomInstanceIdDict.TryGetValue(instanceId, out room);

            room = null;
            return false;
        }

        public bool TryGetRoomById(string roomId, out Room room)
        {
            if (HasInitialized)
                return roomIdDict.TryGetValue(roomId, out room);

            room = null;
            return false;
        }

        /// <summary>
        /// Returns the first room in list order containing the object's position, with no priority
        /// sorting, or the global room if none does.
        /// </summary>
        public Room FindRoom(GameObject obj)
        {
            int count = roomList.Count;
            Vector3 pos = obj.transform.position;
            if (count > 0)
            {
                for(int i = 0; i < count; i++)
                {
                    if (roomList[i].ContainsPoint(pos, false))
                        return roomList[i];
                }
            }
            return globalRoom;
        }

        /// <summary>
        /// Collects every room containing the point and sorts that fresh list with CompareTo, so
        /// the lowest layer value and then the lowest priority wins. The earlier count check keeps
        /// GetRoomsFromPoint from returning null here.
        /// </summary>
        public Room FindRoom(Vector3 point)
        {
            Room room = globalRoom;
            if(roomList.Count > 0)
            {
                List<Room> list = roomList.GetRoomsFromPoint(point);
                if(list.Count > 0)
                {
                    list.SortByPriority();

                    room = list[0];
                }
            }
            return room;
        }
    }
}
