using UnityEngine;

namespace Elnevel.VFX
{
    /// <summary>
    /// Keeps an effect at a point on a moving target while holding a fixed world facing, so
    /// flames stay upright on a tumbling object.
    /// </summary>
    public class LockOrientation : MonoBehaviour
    {
        private Transform target;
        private Vector3 localOffset;
        private Quaternion lockedRotation = Quaternion.identity;

        /// <summary>
        /// The offset is in the target's local space; forward is the world direction to face.
        /// </summary>
        public void SetTarget(Transform target, Vector3 localOffset, Vector3 forward)
        {
            this.target = target;
            this.localOffset = localOffset;
            lockedRotation = Quaternion.LookRotation(forward);
            LateUpdate();
        }

        private void LateUpdate()
        {
            if (!target)
            {
                return;
            }

            transform.SetPositionAndRotation(target.TransformPoint(localOffset), lockedRotation);
        }
    }
}
