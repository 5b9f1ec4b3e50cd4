/*
 * Holds an inspector-assigned array of portals and has no behaviour of its own.
 */
using UnityEngine;

namespace Elnevel.World.Rooms {
  public class RoomPortalGroup : MonoBehaviour {
    [SerializeField] private RoomPortal[] portals;
  }
}
