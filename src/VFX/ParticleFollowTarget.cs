using UnityEngine;

namespace Elnevel.VFX
{
    /// <summary>
    /// Moves this object to its target's position every frame, so particle volumes such as rain
    /// and snow stay around the camera without turning with it.
    /// </summary>
    public class ParticleFollowTarget : MonoBehaviour
    {
        private Transform target;

        public void InitTarget(Transform target)
        {
            this.target = target;
            LateUpdate();
        }

        private void LateUpdate()
        {
            if (target)
            {
                transform.position = target.position;
            }
        }
    }
}
