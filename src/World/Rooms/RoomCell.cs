using Elnevel.Utility;
using UnityEngine;

namespace Elnevel.World.Rooms
{
    /// <summary>
    /// One collider volume of a room, added at runtime by RoomBuilder to each collider under the
    /// room. Listeners find their room through the cells they overlap.
    /// </summary>
    public class RoomCell : MonoBehaviour
    {
        private Room owner;
        private int ownerInstanceId;
        private RoomPortal portal;
        private Collider cellCollider;

        public bool HasOwner => owner;
        public Room Owner => owner;
        /// <summary>
        /// Cached at SetOwner, so listeners can key rooms without touching the owner object.
        /// </summary>
        public int OwnerInstanceId => ownerInstanceId;

        public Collider Collider
        {
            get
            {
                if (!cellCollider)
                {
                    cellCollider = GetComponent<Collider>();
                }
                return cellCollider;
            }
        }

        public void SetOwner(Room room)
        {
            owner = room;
            ownerInstanceId = room ? room.GetInstanceID() : 0;
        }

        /// <summary>
        /// The sound-blocking portal whose position lies inside this cell.
        /// </summary>
        public void SetPortal(RoomPortal portal)
        {
            this.portal = portal;
        }

        /// <summary>
        /// Boxes are tested exactly in their own orientation and mesh colliders against their
        /// mesh; other shapes by their closest point.
        /// </summary>
        public bool IsPointWithin(Vector3 point, bool debug)
        {
            Collider col = Collider;
            bool within;

            if (!col)
            {
                within = false;
            }
            else if (col is BoxCollider box)
            {
                within = box.IsPointWithinOABB(point);
            }
            else if (col is MeshCollider meshCollider && meshCollider.sharedMesh)
            {
                within = meshCollider.sharedMesh.IsPointWithin(meshCollider.transform, point);
            }
            else
            {
                within = col.ClosestPoint(point) == point;
            }

            if (debug)
            {
                Debug.Log($"Point '{point}' is {(within ? "inside" : "outside")} room cell '{name}' of '{(owner ? owner.name : "none")}'.");
            }

            return within;
        }
    }
}
