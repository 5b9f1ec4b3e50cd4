/*
 * Each frame, this sphere-casts from a point above the AI to find overhead obstacles and passes
 * the resulting crouch state to the entity's mobility. A hit sets crouching and restarts a hold
 * timer. Crouching clears only when that timer runs out, so the AI stays crouched for at least
 * minimumCrouchTime after the last hit.
 */
using Elnevel.Entity;
using Elnevel.Rendering;
using UnityEngine;

namespace Elnevel.AI
{
    public class AICrouch : MonoBehaviour
    {
        [SerializeField] private AIEntity entity;
        [Tooltip("The SphereCast's local positional offset, relative to this component's transform.")] [SerializeField] private Vector3 castOffset = new Vector3(0.0f, 2.5f, 0.5f);

        [Tooltip("The local angle offset (in degrees) to rotate the cast direction by. At 0, the cast direction will be equal to transform.up. At 90, the cast direction will be equal to transform.forward.")] [SerializeField] private float castAngleOffset = 30.0f;
        [SerializeField] private float castDistance = 3.00f;
        [SerializeField] private float castRadius = 1.00f;
        [SerializeField] private LayerMask obstacleMask;

        [Tooltip("The minimum amount of time (in seconds) that the AI should remain crouched if an obstacle is detected.")] [SerializeField] private float minimumCrouchTime = 0.4f;
        private bool crouching;
        private float crouchTimer;

        private bool DetectObstacle()
        {
            // Rotates transform.up about transform.right by castAngleOffset. With the default 30
            // degrees, the cast points mostly up and leans 30 degrees toward the facing direction.
            var dir = Quaternion.AngleAxis(castAngleOffset, transform.right) * transform.up;
            // castOffset is rotated into world space, so the cast origin follows the AI's
            // orientation; trigger colliders are ignored.
            if (UnityEngine.Physics.SphereCast(transform.position + transform.rotation * castOffset, castRadius, dir, out var hit,
                castDistance, obstacleMask, QueryTriggerInteraction.Ignore))
            {
                crouching = true;
                crouchTimer = minimumCrouchTime;
                return true;
            }

            return false;
        }

        private void Update()
        {
            DetectObstacle();

            // A hit on every frame keeps resetting the timer. It only counts down once hits stop,
            // and crouching ends on the first frame the timer reaches zero.
            if (crouchTimer > 0.00f)
            {
                crouchTimer -= Time.deltaTime;
                if (crouchTimer <= 0.00f) crouching = false;
            }

            // The state is pushed every frame, even when it has not changed; entity must be
            // assigned.
            entity.Mobility.SetCrouched(crouching);
        }
    }
}
