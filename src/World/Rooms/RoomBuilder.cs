using JaldeVel.Helpers;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;
using Elnevel.Saving;
namespace Elnevel.World.Rooms
{
    /// <summary>
    /// Builds the room graph for the active scene. It collects rooms and their cells, attaches
    /// portals, then builds every room.
    /// </summary>
    public static class RoomBuilder
    {
        private const string RoomGraphName = "RoomGraph";
        /// <summary>
        /// Every room object and all of its children are moved to this physics layer.
        /// </summary>
        private static int RoomLayer = 29;

        public static RoomGraph BuildGraph()
        {
            Scene scene = SceneManager.GetActiveScene();
            string scenePath = scene.path;

            // An existing graph in the scene is reused, and a new one is created only when none is
            // found.
            RoomGraph graph = SceneHelper.GetComponentInScene<RoomGraph>(scene);
            if (!graph)
            {
                GameObject obj = new GameObject(RoomGraphName);
                graph = obj.AddComponent<RoomGraph>();
            }

            List<Room> rooms = SceneHelper.GetAllComponentsInScene<Room>(scene);
            List<Room> builtRooms = new List<Room>();

            Dictionary<Room, RoomData> roomBuildDict = new Dictionary<Room, RoomData>();

            RoomConfig defaultRoomConfig = null;
            // Starts from the graph's serialized global room. Any scene room flagged isGlobal
            // replaces it, and with several flagged rooms the last one wins.
            Room globalRoom = graph.globalRoom;

            if (rooms.Count > 0)
            {
                foreach (Room room in rooms)
                {
                    // Inactive rooms are left out, so portals leading into them get redirected to
                    // the global room below.
                    if (room.gameObject.activeInHierarchy == false)
                        continue;

                    LayerHelper.AssignLayerToAllChildren(room.gameObject, RoomLayer);

                    // Check if config exists. Overwrite with config defined in editor
                    if (room.Config == null)
                        room.SetConfig(defaultRoomConfig);

                    // Create a struct to store data of each room
                    RoomData roomData = new RoomData(room);

                    // Get any colliders attached to the original room prefab object
                    Collider[] objColliders = room.GetComponentsInChildren<Collider>();
                    if (objColliders.Length > 0)
                    {
                        foreach (Collider col in objColliders)
                        {
                            // Add this script at runtime so we don't need to store object references in the project assets
                            RoomCell cellScript = col.gameObject.AddComponent<RoomCell>();
                            cellScript.SetOwner(room);
                            roomData.cells.Add(cellScript);
                        }
                    }

                    // Remember the Global room instead of looping until it is found
                    if (room.isGlobal == true)
                        globalRoom = room;

                    builtRooms.Add(room);
                    roomBuildDict.Add(room, roomData);
                }
            }

            // Add failsafe in case it still wasn't detected
            if (!globalRoom || !roomBuildDict.ContainsKey(globalRoom))
            {
                GameObject obj = new GameObject("Global");
                globalRoom = obj.AddComponent<Room>();
                globalRoom.Clear();
                globalRoom.isGlobal = true;

                RoomConfig globalRoomConfigDefinition = GameManager.RoomManager.GlobalRoomConfig;

                globalRoom.SetConfig(globalRoomConfigDefinition);

                RoomData globalRoomData = new RoomData(globalRoom);
                roomBuildDict.Add(globalRoom, globalRoomData);

                builtRooms.Insert(0, globalRoom);   // Should always be built first
            }

            // Set up all portals
            List<RoomPortal> portals = SceneHelper.GetAllComponentsInScene<RoomPortal>(scene);
            if (portals.Count > 0)
            {
                foreach (RoomPortal portal in portals)
                {
                    // Disabled portals are skipped here but stay in the list handed to the graph.
                    if (portal.isActiveAndEnabled == false)
                        continue;

                    // Check if either of the rooms are active in the active scene. If not, point it to the global room
                    // Add the portal in the room cache, so portal queries are handled within the room itself
                    bool room1isValid = (portal.Room1 && builtRooms.Contains(portal.Room1));
                    bool room2isValid = (portal.Room2 && builtRooms.Contains(portal.Room2));

                    // We could remove the portal, but invalid portals can still be used for other things (Checking the neighboring room for example when the portal is traversed)
                    // Point to Global Room when room doesn't exist in the scene
                    if (room1isValid || room2isValid)
                    {
                        if (!room1isValid || !room2isValid)
                        {
                            // The missing side is replaced by the global room, so both dictionary
                            // lookups below find an entry.
                            if (!room1isValid)
                                portal.SetRoom(1, globalRoom, SaveObjectRegisterFlags.None);
                            else if (!room2isValid)
                                portal.SetRoom(-1, globalRoom, SaveObjectRegisterFlags.None);
                        }

                        RoomData r1 = roomBuildDict[portal.Room1];
                        r1.portals.Add(portal);

                        RoomData r2 = roomBuildDict[portal.Room2];
                        r2.portals.Add(portal);

                        // Neighbour lists stay unique even when several portals join the same two
                        // rooms.
                        if (!r1.neighbors.Contains(portal.Room2))
                            r1.neighbors.Add(portal.Room2);

                        if (!r2.neighbors.Contains(portal.Room1))
                            r2.neighbors.Add(portal.Room1);

                        // Detect cuts
                        if (portal.SoundBlocker || portal.SoundBlockerGroup)
                        {
                            // A sound-blocking portal is assigned to the cell that contains its
                            // position.
                            RoomCell blockingCell = FindPortalCell(portal, r1, r2);

                            if (blockingCell)
                                blockingCell.SetPortal(portal);
                        }

                        // Write the changed data back into the dictionary
                        roomBuildDict[portal.Room1] = r1;
                        roomBuildDict[portal.Room2] = r2;
                    }
                }
            }

            // Rooms are built only after every portal is collected, so each room links its full
            // portal set.
            int buildCount = builtRooms.Count;
            if (buildCount > 0)
            {
                for (int i = 0; i < buildCount; i++)
                {
                    Room room = builtRooms[i];
                    room.Build(roomBuildDict[room]);
                }
            }

            RoomGraph.GraphData graphData = new RoomGraph.GraphData
            {
                globalRoom = globalRoom,
                rooms = builtRooms,
                portals = portals
            };

            graph.SetBuiltData(graphData);
            return graph;
        }

        /// <summary>
        /// Returns the cell containing the portal position. When both rooms have one, the
        /// lower-sorting room wins and ties go to room1. For equal layers with priorities 0 and 2,
        /// room1's cell is chosen if it has priority 0. Returns null when neither room has a cell
        /// there.
        /// </summary>
        private static RoomCell FindPortalCell(RoomPortal portal, RoomData r1, RoomData r2)
        {
            RoomCell resultCell = null;

            Room room1 = r1.room;
            Room room2 = r2.room;

            RoomCell room1Cell = null;
            RoomCell room2Cell = null;

            Vector3 portalPos = portal.Position;

            bool foundCell1 = false;
            bool foundCell2 = false;

            if (room1)
                foundCell1 = r1.cells.TryGetCellFromPoint(portalPos, false, out room1Cell);

            if (room2)
                foundCell2 = r2.cells.TryGetCellFromPoint(portalPos, false, out room2Cell);

            if (foundCell1 && foundCell2)
            {
                int portalSortResult = room1.CompareTo(room2);
                if (portalSortResult <= 0)
                    resultCell = room1Cell;
                else if (portalSortResult > 0)
                    resultCell = room2Cell;
            }
            else if (foundCell1 && !foundCell2)
            {
                resultCell = room1Cell;
            }
            else if (!foundCell1 && foundCell2)
            {
                resultCell = room2Cell;
            }

            return resultCell;
        }
    }
}
