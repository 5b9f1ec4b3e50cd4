/*
 * Tracks one Animator layer's weight and pushes each change to the Animator. A timed change sets a
 * weight, and when its duration runs out in Update the channel restores the weight that was in
 * place before that change.
 */
using System;
using UnityEngine;
using UnityEngine.Playables;

namespace Elnevel.Animation
{
    [Serializable]
    public class AnimatorLayerChannel
    {
        public string layerId;
        public int layerIndex;

        [Range(0f, 1f)]
        public float weight;

        /// <summary>
        /// Seconds left on the current timed weight; zero or less means no timed change is active.
        /// </summary>
        private float activeTimer = 0f;
        private float lastWeight;

        private Animator animator;

        public AnimatorLayerChannel(Animator animator) {
            this.animator = animator;
        }

        public AnimatorLayerChannel(AnimatorLayerChannelSettings settings, Animator animator)
        {
            this.animator = animator;
            this.layerId = settings.LayerId;
            this.layerIndex = settings.LayerIndex;
            this.weight = settings.Weight;
        }

        public bool InTimedAction => activeTimer > 0;

        public void Update(float deltaTime)
        {
            if (activeTimer > 0f)
            {
                activeTimer -= deltaTime;
                if (activeTimer <= 0f)
                {
                    // This call also records lastWeight, so after the restore lastWeight holds the
                    // timed weight.
                    SetLayerWeight(lastWeight);
                }
            }
        }

        public void SetLayerWeight(float weight)
        {
            // Example: with weight 1, SetLayerWeight(0.3, 2) stores lastWeight 1, and after 2 s of
            // Update the weight goes back to 1.
            lastWeight = this.weight;
            this.weight = weight;

            // Without an animator, only the stored weight changes.
            if (animator)
            {
                animator.SetLayerWeight(layerIndex, weight);
            }
        }

        public void SetLayerWeight(float weight, float duration)
        {
            SetLayerWeight(weight);
            // A second timed call before expiry overwrites both the timer and lastWeight, so the
            // restore goes to the weight set by the first timed call.
            activeTimer = duration;
        }
    }
}
