/*
 * Tracks which Room a GameObject occupies. Candidate rooms gather as instance ids in roomList,
 * with counts of overlapped room cells in cellCountDict, from point tests, physics overlaps shaped
 * like the listener's collider, and trigger events on room-layer cells. Rooms without cells join
 * every search directly. TryGetBestRoomByPriority picks the candidate Room.CompareTo orders first,
 * falling back to the global room, and SetActiveRoom raises the change events. Setup runs lazily
 * from Awake or any public entry point.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.World.Rooms {
  public class RoomListener : MonoBehaviour {
    public OnRoomEvent OnRoomEnter;
    /// <summary>
    /// SetActiveRoom invokes OnRoomActive with the new room, then OnRoomExit with the previous one,
    /// which is null the first time a room is set.
    /// </summary>
    public OnRoomEvent OnRoomActive;
    public OnRoomEvent OnRoomExit;

    /// <summary>
    /// DebugMode gates every log and the gizmo; DebugLogOptions further filters the trigger
    /// messages.
    /// </summary>
    [System.Serializable]
    public class DebugSettings {
      [SerializeField] private bool debugMode;
      [SerializeField, EnumMask] private DebugLogOptions logOptions;

      public bool DebugMode { get => debugMode; }
      public DebugLogOptions DebugLogOptions { get => logOptions; }
    }
    [System.Flags]
    public enum DebugLogOptions {
      None = 0,
      Enter = 1 << 0,
      Exit = 1 << 1,
    }

    [SerializeField] private bool findRoomsOnStart;
    /// <summary>
    /// Optional; if empty, Initialize takes this GameObject's Collider, and with none the listener
    /// relies on point tests and distance-based updates.
    /// </summary>
    [SerializeField] private Collider collider;
    [SerializeField] private DebugSettings debug = new();

    /// <summary>
    /// Colliderless listeners re-search from TryUpdate only after moving past this; the squared
    /// value 0.25 is compared with SqrMagnitude, so a 0.6 unit move gives 0.36 and updates.
    /// </summary>
    private const float updateDistance = 0.5f;
    private const float updateDistanceSq = updateDistance * updateDistance;

    private Bounds meshBounds;

    /// <summary>
    /// Set in Initialize to the overlap query matching the collider shape; used for box, sphere and
    /// capsule colliders.
    /// </summary>
    private System.Func<bool> FindOverlapRooms;

    private ColliderTypes colliderType;

    private BoxCollider boxCollider;
    private SphereCollider sphereCollider;
    private CapsuleCollider capsuleCollider;

    private Room activeRoom;
    public Room ActiveRoom { get => activeRoom; }
    private Room lastRoom;

    /// <summary>
    /// Candidate room ids in insertion order; the first entry seeds the priority comparison, so
    /// among equal priorities the earlier room wins.
    /// </summary>
    private List<int> roomList;
    private Dictionary<int, int> cellCountDict;
    /// <summary>
    /// Rooms counted by a search; the first trigger enter for such a room discards that count so
    /// counting continues from trigger events alone.
    /// </summary>
    private HashSet<int> roomHasOverlapData;
    private Vector3 lastUpdatePosition;

    private Transform tr;
    public Vector3 Position {
      get {
        if(!HasInitialized) {
          Initialize();
        }

        return tr.position;
      }
    }

    private RoomGraph RoomGraph { get => RoomManager.ActiveGraph; }

    private bool HasSetRoom { get; set; }
    private bool HasCollider { get; set; }
    private bool HasInitialized { get; set; }

    private void Awake() {
      if(!HasInitialized) {
        Initialize();
      }
    }

    /// <summary>
    /// The collections are created first because the search below writes into them. That search
    /// skips collisions, so only cell-less rooms are candidates and the listener starts in the best
    /// of those or the global room.
    /// </summary>
    private void Initialize() {
      roomList = new();
      cellCountDict = new();
      tr = GetComponent<Transform>();
      roomHasOverlapData = new HashSet<int>();

      // if no collider defined, grab one
      if(collider == null) {
        collider = GetComponent<Collider>();
      }
      if(collider) {
        colliderType = collider.GetColliderType();
        // setup functionality based on collider type
        switch(colliderType) {
          case ColliderTypes.Box:
            boxCollider = collider as BoxCollider;
            FindOverlapRooms = FindOverlapBoxRooms;
            break;
          case ColliderTypes.Sphere:
            sphereCollider = collider as SphereCollider;
            FindOverlapRooms = FindOverlapSphereRooms;
            break;
          case ColliderTypes.Capsule:
            capsuleCollider = collider as CapsuleCollider;
            FindOverlapRooms = FindOverlapCapsuleRooms;
            break;
          case ColliderTypes.Mesh:
            var meshCollider = collider as MeshCollider;
            meshBounds = meshCollider.bounds;
            FindOverlapRooms = FindOverlapBoundsRooms;
            break;
          default:
            break;
        }

        HasCollider = true;
      }

      if(TryFindBestRoom(includeCollisions: false, clearRoomData: false, out Room bestRoom) && !HasSetRoom) {
        SetActiveRoom(bestRoom);
      }

      HasInitialized = true;
    }

    private void TryInitialize() {
      if(!HasInitialized) {
        Initialize();
      }
    }

    /// <summary>
    /// Awake leaves HasSetRoom false when no graph or no rooms existed; then Start searches with
    /// collisions included.
    /// </summary>
    private void Start() {
      if(!HasSetRoom) {
        TryUpdate();
      }
    }

    /// <summary>
    /// Once a room is set, listeners with a collider never update here, leaving changes to triggers
    /// and ForceUpdate; colliderless ones update after moving past updateDistance.
    /// </summary>
    private bool ShouldUpdate() {
      if(!HasSetRoom) {
        return true;
      }

      // no collider, more checks
      if(!HasCollider) {
        var sqrDistance = Vector3.SqrMagnitude(tr.position - lastUpdatePosition);
        if(sqrDistance > updateDistanceSq) {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// This method attempts to update and set the active room.
    /// </summary>
    public void TryUpdate() {
      TryInitialize();

      if(ShouldUpdate()) {
        if(TryFindBestRoom(includeCollisions: true, clearRoomData: true, out Room bestRoom)) {
          SetActiveRoom(bestRoom);
        }

        lastUpdatePosition = tr.position;
      }
    }

    /// <summary>
    /// Forces the room listener to reacquire its current active room state, ignoring all checks and hysteresis.
    /// </summary>
    public void ForceUpdate() {
      TryInitialize();

      // Unlike TryUpdate, ShouldUpdate is ignored and all candidate data is cleared, so
      // SetActiveRoom fires its events even if the same room is found.
      if(TryFindBestRoom(includeCollisions: true, clearRoomData: true, out Room bestRoom)) {
        SetActiveRoom(bestRoom);
      }

      lastUpdatePosition = tr.position;

      if(debug.DebugMode) {
        Debug.Log($"Listener '{name}' has been forcefully updated. The active room is now '{activeRoom.name}'.");
      }
    }

    public bool TryGetActiveRoom(out Room room) {
      if(!HasSetRoom) {
        TryUpdate();
      }

      if(HasSetRoom) {
        room = activeRoom;
        return true;
      }

      room = null;
      return false;
    }
    /// <summary>
    /// Does nothing when the same room is already set; lastRoom is captured first so OnRoomExit
    /// receives the room being left.
    /// </summary>
    private void SetActiveRoom(Room room) {
      if(!HasSetRoom || activeRoom != room) {
        lastRoom = activeRoom;
        activeRoom = room;
        HasSetRoom = true;

        OnRoomActive?.Invoke(room);
        OnRoomExit?.Invoke(lastRoom);
      }
    }

    #region Find
    /// <summary>
    /// Returns false only when no graph exists or it holds no rooms; otherwise a room is always
    /// supplied, at worst the global room.
    /// </summary>
    private bool TryFindBestRoom(bool includeCollisions, bool clearRoomData, out Room room) {
      if(clearRoomData) {
        ClearRoomData();
      }

      var roomGraph = RoomGraph;
      if(roomGraph) {
        int roomCount = roomGraph.RoomCount;
        if(roomCount > 0) {
          for(int i = 0; i < roomCount; ++i) {
            var r = RoomGraph.Rooms[i];
            int id = r.GetInstanceID();
            if(r.CellCount > 0) {
              // Listeners with no collider or a mesh collider are placed by testing their position
              // with ContainsPoint; a containing room gets a count of one.
              if(includeCollisions && (!HasCollider || colliderType == ColliderTypes.Mesh) && r.ContainsPoint(tr.position, debug.DebugMode)) {
                AddRoomCellCount(id, 1);
                SetRoomOverlapData(id, true);
              }
            }
            else {
              // No cell count is kept for these, so InRoom reports false for them.
              roomList.Add(id); // add our global room
            }
          }

          // add rooms via overlaps!
          if(includeCollisions && (HasCollider && colliderType != ColliderTypes.Mesh)) {
            FindOverlapRooms();
          }

          if(TryGetBestRoomByPriority(out room)) {
            return true;
          }
        }
      }

      room = null;
      return false;
    }
    /// <summary>
    /// Later rooms replace the best only when CompareTo orders them strictly first; unresolved ids
    /// are skipped. Example: [A, B] with B.CompareTo(A) &lt; 0 yields B. An empty list, or an
    /// unresolved first id, yields RoomManager.GlobalRoom, so this never returns false.
    /// </summary>
    private bool TryGetBestRoomByPriority(out Room bestRoom) {
      bool result = false;

      int count = roomList.Count;
      if(count > 0 && RoomGraph.TryGetRoomByInstanceId(roomList[0], out bestRoom)) {
        result = true;

        if(count > 1) {
          for(int i = 1; i < count; i++) {
            if(RoomGraph.TryGetRoomByInstanceId(roomList[i], out Room nextRoom) && nextRoom.CompareTo(bestRoom) < 0) {
              bestRoom = nextRoom;
            }
          }
        }

        return result;
      }

      bestRoom = RoomManager.GlobalRoom;
      return true;
    }
    #endregion

    #region Utilities
    private void AddRoomCellCount(int roomId, int count) {
      if(cellCountDict.TryGetValue(roomId, out int currentCount)) {
        currentCount += count;
        cellCountDict[roomId] = currentCount;
      }
      else {
        cellCountDict.Add(roomId, count);
        roomList.Add(roomId);
      }
    }
    /// <summary>
    /// At zero or below the room leaves both cellCountDict and roomList; unknown ids are ignored.
    /// </summary>
    private void RemoveRoomCellCount(int roomId, int count) {
      if(cellCountDict.TryGetValue(roomId, out int currentCount)) {
        currentCount -= count;
        if(currentCount > 0) {
          cellCountDict[roomId] = currentCount;
        }
        else {
          cellCountDict.Remove(roomId);
          roomList.Remove(roomId);
        }
      }
    }
    #endregion

    #region Acquisition
    /// <summary>
    /// Box at the collider's world-space center with the transform's rotation, queried against the
    /// room layer into the shared ReusableArrayHolder.ColliderHits buffer, so at most that buffer's
    /// length of hits is seen. Each owned RoomCell adds one to its room.
    /// </summary>
    private bool FindOverlapBoxRooms() {
      bool result = false;

      var position = tr.TransformPoint(boxCollider.center);
      var halfDimensions = boxCollider.size / 2f;
      var orientation = tr.rotation;
      int hitCount = UnityEngine.Physics.OverlapBoxNonAlloc(position, halfDimensions, ReusableArrayHolder.ColliderHits, orientation, LayerHelper.Room);
      if(hitCount > 0) {
        for(int i = 0; i < hitCount; ++i) {
          var hit = ReusableArrayHolder.ColliderHits[i];
          if(hit.TryGetComponent<RoomCell>(out var roomCell) && roomCell.HasOwner) {
            int id = roomCell.Owner.GetInstanceID();
            AddRoomCellCount(id, 1);
            SetRoomOverlapData(id, true);
            result = true;
          }
        }
      }

      return result;
    }
    private bool FindOverlapSphereRooms() {
      bool result = false;

      var center = tr.TransformPoint(sphereCollider.center);
      float radius = sphereCollider.radius;
      int hitCount = UnityEngine.Physics.OverlapSphereNonAlloc(center, radius, ReusableArrayHolder.ColliderHits, LayerHelper.Room);
      if(hitCount > 0) {
        for(int i = 0; i < hitCount; ++i) {
          var hit = ReusableArrayHolder.ColliderHits[i];
          if(hit.TryGetComponent<RoomCell>(out var roomCell) && roomCell.HasOwner) {
            int id = roomCell.Owner.GetInstanceID();
            AddRoomCellCount(id, 1);
            SetRoomOverlapData(id, true);
            result = true;
          }
        }
      }

      return result;
    }
    private bool FindOverlapCapsuleRooms() {
      bool result = false;

      // Distance from center to each end-sphere center: height 2, radius 0.5 give 0.5; height 0.8,
      // radius 0.5 give -0.1, clamped to 0, a sphere.
      float halfHeight = Mathf.Max(capsuleCollider.height / 2f - capsuleCollider.radius, 0f);
      float radius = capsuleCollider.radius;

      var origin = tr.TransformPoint(capsuleCollider.center);
      var direction = tr.TransformDirection(Vector3.up);
      var point0 = origin + -halfHeight * direction;
      var point1 = origin + halfHeight * direction;

      int hitCount = UnityEngine.Physics.OverlapCapsuleNonAlloc(point0, point1, radius, ReusableArrayHolder.ColliderHits, LayerHelper.Room);
      if(hitCount > 0) {
        for(int i = 0; i < hitCount; ++i) {
          var hit = ReusableArrayHolder.ColliderHits[i];
          if(hit.TryGetComponent<RoomCell>(out var roomCell) && roomCell.HasOwner) {
            int id = roomCell.Owner.GetInstanceID();
            AddRoomCellCount(id, 1);
            SetRoomOverlapData(id, true);
            result = true;
          }
        }
      }

      return result;
    }
    private bool FindOverlapBoundsRooms() {
      bool result = false;

      var position = tr.TransformPoint(meshBounds.center);
      var halfDimensions = meshBounds.size / 2f;
      var orientation = tr.rotation;
      int hitCount = UnityEngine.Physics.OverlapBoxNonAlloc(position, halfDimensions, ReusableArrayHolder.ColliderHits, orientation, LayerHelper.Room);
      if(hitCount > 0) {
        for(int i = 0; i < hitCount; ++i) {
          var hit = ReusableArrayHolder.ColliderHits[i];
          if(hit.TryGetComponent<RoomCell>(out var roomCell) && roomCell.HasOwner) {
            int id = roomCell.Owner.GetInstanceID();
            AddRoomCellCount(id, 1);
            SetRoomOverlapData(id, true);
            result = true;
          }
        }
      }

      return result;
    }
    #endregion

    #region Queries
    public RoomLayerFlags GetRoomLayerFlags() {
      var result = RoomLayerFlags.None;

      if(HasSetRoom) {
        result = activeRoom.GetRoomLayerFlags();
      }

      return result;
    }

    /// <summary>
    /// True only for rooms holding a cell count, and false before initialization.
    /// </summary>
    private bool InRoom(Room room) {
      if(!HasInitialized) {
        return false;
      }

      return cellCountDict.ContainsKey(room.GetInstanceID());
    }

    private void SetRoomOverlapData(int roomId, bool hasData) {
      bool hasRoomId = roomHasOverlapData.Contains(roomId);
      if(hasData) {
        if(!hasRoomId) {
          roomHasOverlapData.Add(roomId);
        }

        return;
      }

      if(hasRoomId) {
        roomHasOverlapData.Remove(roomId);
      }
    }
    /// <summary>
    /// Counts are dropped only for rooms with cells, keeping cell-less candidates; the overlap
    /// marker is always cleared.
    /// </summary>
    private void ClearRoomOverlapData(int roomId) {
      if(RoomGraph.TryGetRoomByInstanceId(roomId, out Room room) && room.CellCount > 0) {
        roomList.Remove(roomId);
        cellCountDict.Remove(roomId);
      }

      SetRoomOverlapData(roomId, false);
    }

    /// <summary>
    /// activeRoom is kept, but with HasSetRoom false the next SetActiveRoom fires its events even
    /// for the same room. Before initialization the collections don't exist, so nothing happens.
    /// </summary>
    public void ClearRoomData() {
      if(!HasInitialized) {
        return;
      }

      roomList.Clear();
      cellCountDict.Clear();
      HasSetRoom = false;
      roomHasOverlapData.Clear();
    }
    #endregion

    #region Events
    /// <summary>
    /// Each cell of a room raises its count, but the best room is re-picked only when the room
    /// first becomes a candidate: entering two cells of room A gives count 2 and one re-evaluation.
    /// </summary>
    private void OnTriggerEnter(Collider other) {
      if(!LayerHelper.Contains(LayerHelper.Room, other.gameObject)) {
        return;
      }

      if(other.TryGetComponent<RoomCell>(out var roomCell) && roomCell.HasOwner) {
        TryInitialize();

        int roomId = roomCell.OwnerInstanceId;
        // For rooms with cells, the search's count is dropped so this trigger starts counting at
        // one.
        if(roomHasOverlapData.Contains(roomId)) {
          ClearRoomOverlapData(roomId);
          if(debug.DebugMode) {
            Debug.Log("Clearing overlap data");
          }
        }

        if(cellCountDict.TryGetValue(roomId, out int currentCount)) {
          currentCount++;
          cellCountDict[roomId] = currentCount;

          if(debug.DebugMode && debug.DebugLogOptions.HasFlag(DebugLogOptions.Exit)) {
            Debug.Log($"Listener '{name}' has entered room cell for '{roomCell.Owner.name}', cell count: '{currentCount}'.");
          }
        }
        else {
          currentCount = 1;
          cellCountDict.Add(roomId, currentCount);
          roomList.Add(roomId);

          if(TryGetBestRoomByPriority(out Room bestRoom) && bestRoom != activeRoom) {
            SetActiveRoom(bestRoom);
          }

          if(debug.DebugMode && debug.DebugLogOptions.HasFlag(DebugLogOptions.Enter)) {
            Debug.Log($"Listener '{name}' has entered room for '{roomCell.Owner.name}', cell count: '{currentCount}'. The active room is now {activeRoom.name}.");
          }
        }
      }
    }
    /// <summary>
    /// At zero the room leaves the candidates and the best room is re-picked; a count of 2 becomes
    /// 1, then is removed. Exits for rooms without a count, such as after ClearRoomData, are
    /// ignored.
    /// </summary>
    private void OnTriggerExit(Collider other) {
      if(!LayerHelper.Contains(LayerHelper.Room, other.gameObject)) {
        return;
      }

      if(other.TryGetComponent<RoomCell>(out var roomCell) && roomCell.HasOwner) {
        TryInitialize();

        int roomId = roomCell.OwnerInstanceId;
        if(cellCountDict.TryGetValue(roomId, out int currentCount)) {
          currentCount--;

          if(currentCount > 0) {
            cellCountDict[roomId] = currentCount;

            if(debug.DebugMode && debug.DebugLogOptions.HasFlag(DebugLogOptions.Exit)) {
              Debug.Log($"Listener '{name}' has exited room cell for '{roomCell.Owner.name}', cell count: '{currentCount}'.");
            }
          }
          else {
            cellCountDict.Remove(roomId);
            roomList.Remove(roomId);

            if(TryGetBestRoomByPriority(out Room bestRoom) && bestRoom != activeRoom) {
              SetActiveRoom(bestRoom);
            }

            if(debug.DebugMode && debug.DebugLogOptions.HasFlag(DebugLogOptions.Exit)) {
              Debug.Log($"Listener '{name}' has exited room for '{roomCell.Owner.name}', cell count: '{currentCount}'. The active room is now '{activeRoom.name}'.");
            }
          }
        }
      }
    }

    /// <summary>
    /// Only box colliders are drawn: the matrix places, rotates and scales a unit cube to the
    /// collider.
    /// </summary>
    private void OnDrawGizmos() {
      if(debug.DebugMode && HasCollider) {
        if(colliderType == ColliderTypes.Box) {
          Gizmos.color = UnityEngine.Color.red;
          var center = tr.TransformPoint(boxCollider.center);
          var size = boxCollider.size;
          var orientation = tr.rotation;
          Gizmos.matrix = Matrix4x4.TRS(center, orientation, size);
          Gizmos.DrawWireCube(Vector3.zero, Vector3.one);
        }
      }
    }
    #endregion
  }
}
