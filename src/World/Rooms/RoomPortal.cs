/*
 * Links two rooms through a doorway, caches straight-line distances to other portals, tells which
 * side of it a point lies on, and supplies the sound blocking for the opening. Room links can
 * change at runtime through SetRoom; such a change with Active save flags, or a load, sets
 * HasDynamicValues, which makes ShouldSave true. Saved state stores the rooms' RoomId strings,
 * resolved back through RoomManager.ActiveGraph on load. The transform and distance dictionary are
 * set up lazily by Initialize from Awake or any member that needs them.
 */
using Elnevel.Saving;
using Elnevel.Sound;
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.World.Rooms {
  public class RoomPortal : MonoBehaviour, ISaveComponent {
    /// <summary>
    /// Rooms are stored by RoomId; an unassigned room saves as an empty string.
    /// </summary>
    private struct StateData {
      public string room1;
      public string room2;
    }

    [SerializeField] private Room room1;
    [SerializeField] private Room room2;

    [SerializeField] private SoundBlocker soundBlocker;
    [SerializeField] private SoundBlockerGroup soundBlockerGroup;
    [SerializeField] private int soundPortalChoke;

    [SerializeField] private bool debugMode;

    public int SoundPortalChoke { get => soundPortalChoke; }

    private Transform tr;
    public Vector3 Center {
      get {
        if(!HasInitialized) {
          Initialize();
        }

        return tr.position;
      }
    }
    public Vector3 Position {
      get {
        if(!HasInitialized) {
          Initialize();
        }

        return tr.position;
      }
    }

    public Room Room1 { get => room1; }
    public Room Room2 { get => room2; }
    public SoundBlocker SoundBlocker { get => soundBlocker; }
    public SoundBlockerGroup SoundBlockerGroup { get => soundBlockerGroup; }

    private bool HasInitialized { get; set; }
    private bool HasDynamicValues { get; set; }

    private Dictionary<RoomPortal, float> portalDistanceDict;

    #region Save
    private const string loadId = "room_portal";
    public string LoadID { get => loadId; }
    public bool ShouldSave { get => HasDynamicValues; }

    private static SaveVersion saveVersion = new(0 ,0 ,0);
    public SaveVersion SaveVersion { get => saveVersion; }
    public SaveComponentFlags SaveFlags { get => SaveComponentFlags.None; }

    public object SaveData() {
      StateData data = new() {
        room1 = Room1 ? Room1.RoomId : string.Empty,
        room2 = Room2 ? Room2.RoomId : string.Empty
      };

      return data;
    }
    /// <summary>
    /// The cast throws if dataIn is not a StateData. Ids the graph can't resolve leave the current
    /// room in place, and the portal is marked for saving again.
    /// </summary>
    public void LoadData(object dataIn) {
      var data = (StateData)dataIn;

      if(RoomManager.ActiveGraph.TryGetRoomById(data.room1, out var r1)) {
        room1 = r1;
      }
      if(RoomManager.ActiveGraph.TryGetRoomById(data.room2, out var r2)) {
        room2 = r2;
      }

      HasDynamicValues = true;
    }
    #endregion

    #region Initialization
    private void Awake() {
      if(!HasInitialized) {
        Initialize();
      }
    }

    private void Initialize() {
      tr = GetComponent<Transform>();
      portalDistanceDict = new Dictionary<RoomPortal, float>();

      HasInitialized = true;
    }
    #endregion

    #region Utilities
    /// <summary>
    /// Positive direction sets room1, negative sets room2, zero changes neither; only an Active
    /// save flag marks the portal for saving, and the mark is never cleared here.
    /// </summary>
    public void SetRoom(int direction, Room room, SaveObjectRegisterFlags saveFlags) {
      if(direction > 0) {
        room1 = room;
      }
      if(direction < 0) {
        room2 = room;
      }

      // the active room has been set, with this being the first time it's been set, so we need to save data now.
      if(!HasDynamicValues && saveFlags == SaveObjectRegisterFlags.Active) {
        HasDynamicValues = true;
      }
    }

    public bool IsConnected(Room room) {
      return room1 == room || room2 == room;
    }
    /// <summary>
    /// The distance is measured at call time; adding the same portal again overwrites it.
    /// </summary>
    public void AddConnectedPortal(RoomPortal targetPortal) {
      if(!HasInitialized) {
        Initialize();
      }

      portalDistanceDict[targetPortal] = Vector3.Distance(tr.position, targetPortal.Position);
    }
    /// <summary>
    /// Unknown portals report float.MaxValue.
    /// </summary>
    public float GetConnectedPortalDistance(RoomPortal targetPortal) {
      if(!HasInitialized) {
        Initialize();
      }

      float result = float.MaxValue;
      if(portalDistanceDict.TryGetValue(targetPortal, out float distance)) {
        result = distance;
      }

      return result;
    }

    public Room GetConnectedRoom(int index) {
      Room result = null;

      switch(index) {
        case 0:
          result = room1;
          break;
        case 1:
          result = room2;
          break;
      }

      return result;
    }
    /// <summary>
    /// Null unless both rooms are set and the given room is one of them.
    /// </summary>
    public Room GetOppositeRoom(Room room) {
      Room result = null;

      if(room1 && room2) {
        if(room == room1) {
          result = room2;
        }
        else if(room == room2) {
          result = room1;
        }
      }

      return result;
    }

    /// <summary>
    /// Returns whichever of forward or backward lies within 90 degrees of the XZ direction
    /// MathHelper.DirectionXZ gives for the point and the portal; exactly 90 degrees yields
    /// backward.
    /// </summary>
    public Vector3 GetFacingSide(Vector3 point) {
      if(!HasInitialized) {
        Initialize();
      }

      var forward = tr.forward;
      var directionTo = MathHelper.DirectionXZ(point, tr.position);
      float angle = Vector3.Angle(forward, directionTo);
      if(angle < 90) {
        return forward;
      }

      return -forward;
    }

    /// <summary>
    /// Eavesdropping through this portal's own blocker, or one in its group, blocks nothing;
    /// otherwise the single blocker takes precedence over the group, and with neither the result is
    /// 0.
    /// </summary>
    public float GetSoundBlockerPercentage(bool isEavesdropping, SoundBlocker eavesdropBlocker) {
      if(isEavesdropping) {
        if(soundBlocker && soundBlocker == eavesdropBlocker) {
          return 0f;
        }
        if(soundBlockerGroup && soundBlockerGroup.ContainsBlocker(eavesdropBlocker)) {
          return 0f;
        }
      }

      if(soundBlocker) {
        return soundBlocker.BlockPercentage;
      }
      if(soundBlockerGroup) {
        return soundBlockerGroup.BlockPercentage;
      }

      return 0f;
    }
    #endregion
  }
}
