/*
 * Keeps the scene's room graph in a static field, rebuilt by RoomBuilder.BuildGraph on each
 * OnSceneSetup so any code can reach it through ActiveGraph. The instance queries return null or
 * false until a graph exists, while the static GlobalRoom needs the graph already built.
 */
using UnityEngine;

namespace Elnevel.World.Rooms {
  public class RoomManager : GameBaseManager {
    [SerializeField] private RoomConfig globalRoomConfigDefault;

    private static RoomGraph activeGraph;
    public static RoomGraph ActiveGraph { get => activeGraph; }
    public static Room GlobalRoom { get => activeGraph.globalRoom; }

    public RoomConfig GlobalRoomConfig { get => globalRoomConfigDefault; }

    public override void OnSceneSetup() {
      activeGraph = RoomBuilder.BuildGraph();
    }

    public Room FindRoom(Vector3 point) {
      if(activeGraph) {
        return activeGraph.FindRoom(point);
      }

      return null;
    }
    public bool TryGetGlobalRoomConfig(out RoomConfig roomConfig) {
      roomConfig = null;
      if(activeGraph) {
        roomConfig = activeGraph.globalRoom.Config;
        return true;
      }
      return false;
    }
    public bool TryGetGlobalRoom(out Room globalRoom) {
      globalRoom = null;
      if(activeGraph) {
        globalRoom = activeGraph.globalRoom;
        return true;
      }
      return false;
    }
  }
}
