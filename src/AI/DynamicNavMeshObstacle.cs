/*
 * Grows a NavMeshObstacle from its current size toward targetSize when switched on; when switched
 * off, it restores the original size and disables the obstacle. SetActive applies a change at once
 * or, with a delay, stores the wanted state for OnUpdate to apply when the delay runs out.
 * OnUpdate runs both countdowns, and ShouldSleep reports true once neither countdown is running.
 * With requireStationary set, movement restarts the growth timer and snaps the size back to the
 * original.
 */
using UnityEngine;
using UnityEngine.AI;

namespace Elnevel.AI
{
    public class DynamicNavMeshObstacle : GameLoopComponent
    {
        [SerializeField] private Vector3 targetSize;
        [SerializeField] private float duration = 2.0f;
        [SerializeField] private bool requireStationary;

        [SerializeField] private NavMeshObstacle obstacle;

        private float timer;
        private float delayTimer;
        private bool isObstructing;

        private Vector3 startSize;
        /// <summary>
        /// Size read from the obstacle at initialization; switching off and movement restore it.
        /// </summary>
        private Vector3 baseSize;

        private Vector3 previousPosition;
        private const float stationaryThresholdSq = 0.01f; // 0.1^2

        protected override void OnInitialize()
        {
            base.OnInitialize();

            // Replaces any inspector reference with the NavMeshObstacle on this object.
            obstacle = GetComponent<NavMeshObstacle>();

            if (obstacle)
            {
                baseSize = obstacle.size;
            }

            previousPosition = tr.position;
        }

        protected override bool ShouldSleep()
        {
            if (timer > 0f)
            {
                return false;
            }

            if (delayTimer > 0f)
            {
                return false;
            }

            return true;
        }

        protected override void OnUpdate(float deltaTime)
        {
            if (delayTimer > 0f)
            {
                delayTimer -= deltaTime;

                // The delayed request is applied once, on the frame the countdown reaches zero or
                // below.
                if (delayTimer <= 0f)
                {
                    if (isObstructing)
                    {
                        SetActive(true);
                    }
                    else
                    {
                        SetActive(false);
                    }
                }
            }

            if (timer > 0f)
            {
                // Movement is measured from the position stored at init or at the last restart, so
                // slow drift adds up until it passes 0.1 units in total.
                if (requireStationary && Vector3.SqrMagnitude(previousPosition - tr.position) > stationaryThresholdSq)
                {
                    timer = duration;
                    obstacle.size = baseSize;
                    previousPosition = tr.position;
                    return;
                }

                timer -= deltaTime;
                // Lerps from targetSize to startSize by timer / duration. With duration 2 and 0.5
                // elapsed, timer is 1.5, so the size is 75 percent startSize and 25 percent
                // targetSize. Vector3.Lerp clamps t, so a negative timer gives exactly targetSize.
                obstacle.size = Vector3.Lerp(targetSize, startSize, timer / duration);
            }
        }

        public void SetActive(bool enabled)
        {
            if (enabled)
            {
                isObstructing = true;
                obstacle.enabled = true;
                timer = duration;
                // Captures the size at this moment, so switching on again mid-growth starts from
                // the partly grown size.
                startSize = obstacle.size;
            }
            else
            {
                isObstructing = false;
                timer = 0f;
                obstacle.size = baseSize;
                obstacle.enabled = false;
            }
        }

        /// <summary>
        /// A positive delay only records the request and starts delayTimer; a second call before it
        /// ends overwrites both.
        /// </summary>
        public void SetActive(bool enabled, float delay)
        {
            if (delay > 0f)
            {
                delayTimer = delay;
                isObstructing = enabled;
            }
            else
            {
                SetActive(enabled);
            }
        }

        private void OnDrawGizmosSelected()
        {
            if (obstacle && obstacle.shape == NavMeshObstacleShape.Box)
            {
                Gizmos.color = Color.red;
                // Draws targetSize at the position plus the obstacle center, without rotation or
                // scale.
                Gizmos.DrawWireCube(transform.position + obstacle.center, targetSize);
            }
        }
    }
}
