/*
 * Moves one float Animator parameter from its current value to a target over a fixed time, writing
 * each step to the Animator. StartTransition reads the parameter's current value as the start and
 * sets timer to time. Update then counts timer down and writes the interpolated value. Magnitudes
 * below Mathf.Epsilon are written as exactly 0.
 */
using UnityEngine;
using System;

namespace Elnevel.Animation
{
    [Serializable]
    public class AnimatorBlendTimer
    {
        public Animator animator;
        public int animationId;
        public float value;
        public float lastValue;
        public float targetValue;
        public float timer;
        /// <summary>
        /// Duration of each transition; Update divides by it, so it must be nonzero.
        /// </summary>
        public float time;

        /// <summary>
        /// animator is left unset here, so it must be assigned before Update, StartTransition or
        /// SetValue is called.
        /// </summary>
        public AnimatorBlendTimer(float transitionTime, float startValue)
        {
            value = startValue;
            lastValue = startValue;
            targetValue = startValue;
            timer = 0.0f;
            time = transitionTime;
        }

        public AnimatorBlendTimer(Animator animator, int animationId, float transitionTime)
        {
            this.animator = animator;
            this.animationId = animationId;
            value = 0;
            lastValue = 0;
            targetValue = 0;
            timer = 0.0f;
            time = transitionTime;
        }

        public AnimatorBlendTimer(Animator animator, int animationId, float transitionTime, float startValue)
        {
            this.animator = animator;
            this.animationId = animationId;
            value = startValue;
            lastValue = startValue;
            targetValue = startValue;
            timer = 0.0f;
            time = transitionTime;
        }

        /// <summary>
        /// timer counts down, so a transition is in progress while it is above zero.
        /// </summary>
        public bool InTransition => timer > 0.0f;

        /// <summary>
        /// InTransition is not checked here; after the timer runs out, timer keeps falling, but
        /// Mathf.Lerp clamps the fraction, so value stays at targetValue. Example: time 0.5 and
        /// timer 0.4 give fraction 0.2, so a blend from 0 to 1 writes 0.2.
        /// </summary>
        public void Update(float deltaTime)
        {
            timer -= deltaTime;
            float fraction = (time - timer) / time;
            value = Mathf.Lerp(lastValue, targetValue, fraction);
            if (Mathf.Abs(value) < Mathf.Epsilon)
            {
                value = 0.0f;
            }
            animator.SetFloat(animationId, value);
        }

        public void StartTransition(float targetValue)
        {
            // The start comes from the Animator's current parameter value rather than from the
            // value field.
            lastValue = animator.GetFloat(animationId);
            if (Mathf.Abs(lastValue) < Mathf.Epsilon)
            {
                lastValue = 0.0f;
            }

            this.targetValue = targetValue;
            timer = time;
        }

        public void SetValue(float value)
        {
            if (Mathf.Abs(value) < Mathf.Epsilon)
            {
                value = 0.0f;
            }

            this.value = value;
            targetValue = value;
            // Zeroing timer ends any running transition; lastValue is left unchanged.
            timer = 0.0f;
            animator.SetFloat(animationId, value);
        }

        public void StopTransition()
        {
            timer = 0;
        }
    }
}
