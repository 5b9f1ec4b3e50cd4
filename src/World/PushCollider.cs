/*
 * Drives a rigidbody toward a target position on each physics step by setting its velocity
 * directly. Callers move it with SetTargetPosition and can exclude colliders from its collisions
 * with SetIgnoreCollider.
 */
using UnityEngine;

namespace Elnevel.World
{
    [RequireComponent(typeof(Collider))]
    [RequireComponent(typeof(Rigidbody))]
    public class PushCollider : MonoBehaviour
    {
        private const float pushBaseStrength = 700f;
        /// <summary>
        /// This is a squared distance, so the body is stopped once it is within about 0.03 units of
        /// the target.
        /// </summary>
        private const float distanceDeltaMinSq = 0.001f;

        [SerializeField] private float pushStrength = 1f;

        // State 
        private Vector3 targetPosition;

        // Components
        private Collider col;
        private Rigidbody rb;

        private void Awake()
        {
            col = GetComponent<Collider>();
            rb = GetComponent<Rigidbody>();
        }

        private void FixedUpdate()
        {
            Vector3 distance = targetPosition - rb.position;
            if (Vector3.SqrMagnitude(distance) > distanceDeltaMinSq)
            {
                // Velocity grows with the remaining offset. For example, 0.5 units away with
                // pushStrength 1 and fixedDeltaTime 0.02 gives 0.5*700*0.02 = 7 units per second.
                rb.velocity = distance * pushBaseStrength * pushStrength * Time.fixedDeltaTime;
            }
            else
            {
                rb.velocity = Vector3.zero;
            }
        }

        public void SetTargetPosition(Vector3 position)
        {
            targetPosition = position;
        }

        public void SetIgnoreCollider(Collider other, bool ignore)
        {
            UnityEngine.Physics.IgnoreCollision(col, other, ignore);
        }
    }
}
