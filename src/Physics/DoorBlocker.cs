/*
 * Specializes PhysicsBlocker for doors: it decides whether a tracked collider should stop a door
 * moving in a given direction.
 */
using Elnevel.World;
using UnityEngine;

namespace Elnevel.Physics
{
    public class DoorBlocker : PhysicsBlocker
    {
        /// <summary>
        /// Open lets blockers stop positive-direction motion, Close negative; both may be set.
        /// </summary>
        [SerializeField, EnumMask]
        private DoorBlockFlags blockFlags;
        /// <summary>
        /// When set, blockers count only while the caller reports the door as moving.
        /// </summary>
        [SerializeField]
        private bool requireMotion;

        private Door owner;

        public DoorBlockFlags BlockFlags => blockFlags;
        public Door Owner => owner;

        public void SetOwner(Door owner) => this.owner = owner;

        public bool HasBlockFlag(DoorBlockFlags flags) => (blockFlags & flags) != 0;

        /// <summary>
        /// A positive direction is checked against Open and a negative one against Close, so zero
        /// never blocks. Blockers are tested in the order they were added, and the first whose
        /// stored center passes WithinBlockAngle is returned; with no blocker data yet the result
        /// is false and blocker null.
        /// </summary>
        public bool TryGetBlocker(int direction, Vector3 motionCenter, Vector3 motionDirection, bool motion, out Collider blocker)
        {
            blocker = null;
            if (!HasBlockerData) return false;
            if (requireMotion && !motion) return false;
            if ((HasBlockFlag(DoorBlockFlags.Open) && direction > 0) ||
                (HasBlockFlag(DoorBlockFlags.Close) && direction < 0))
            {
                int count = blockerList.Count;
                for (int i = 0; i < count; i++)
                {
                    Vector3 center = blockerDict[blockerList[i]];
                    if (WithinBlockAngle(center, motionCenter, motionDirection))
                    {
                        blocker = blockerList[i];
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
