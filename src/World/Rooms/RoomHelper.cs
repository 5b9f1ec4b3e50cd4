/*
 * Provides extension helpers for room and cell lists: in-place priority sorting, and first-match
 * or all-match point queries. FindRoom in RoomGraph combines the room-query and sorting helpers.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.World.Rooms
{
    public static class RoomHelper
    {
        /// <summary>
        /// Sorts in place using Room.CompareTo and returns the same list for chaining; lists of
        /// zero or one room are left untouched.
        /// </summary>
        public static List<Room> SortByPriority(this List<Room> rooms)
        {
            if(rooms.Count > 1)
                rooms.Sort();

            return rooms;
        }

        /// <summary>
        /// Returns null for an empty input list. Otherwise it returns a new list, possibly empty,
        /// of the containing rooms in input order.
        /// </summary>
        public static List<Room> GetRoomsFromPoint(this List<Room> roomList, Vector3 point)
        {
            List<Room> list = null;
            
            if(roomList.Count > 0)
            {
                list = new List<Room>();
                foreach (Room room in roomList)
                {
                    if (room.ContainsPoint(point, false))
                        list.Add(room);
                }
            }

            return list;
        }

        /// <summary>
        /// Performs the same first-match scan as Room.TryGetCell, but over a bare list, so it works
        /// on cells before a Room has been built.
        /// </summary>
        public static bool TryGetCellFromPoint(this List<RoomCell> cellList, Vector3 point, bool debug, out RoomCell cell)
        {
            if (cellList.Count > 0)
            {
                RoomCell c;
                for (int i = 0; i < cellList.Count; i++)
                {
                    c = cellList[i];
                    if (c.IsPointWithin(point, debug))
                    {
                        cell = c;
                        return true;
                    }
                }
            }
            cell = null;
            return false;
        }
    }
}
