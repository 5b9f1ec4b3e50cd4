using UnityEngine;

namespace Elnevel
{
    /// <summary>
    /// What an attack or aim is directed at: an object, the bone on it to aim for, a point, and an
    /// offset (lead) added to that point.
    /// </summary>
    public struct TargetInfo
    {
        public GameObject target;
        public AimTarget aimTarget;
        public Vector3 targetPosition;
        public Vector3 targetOffset;

        public TargetInfo(Vector3 targetPosition)
        {
            target = null;
            aimTarget = null;
            this.targetPosition = targetPosition;
            targetOffset = Vector3.zero;
        }

        /// <summary>
        /// The aim bone's current point when there is one, else the stored point; the offset is
        /// added either way.
        /// </summary>
        public Vector3 GetPosition()
        {
            Vector3 position = aimTarget != null ? aimTarget.TargetPoint : targetPosition;
            return position + targetOffset;
        }

        public void Clear()
        {
            target = null;
            aimTarget = null;
            targetPosition = Vector3.zero;
            targetOffset = Vector3.zero;
        }
    }
}
