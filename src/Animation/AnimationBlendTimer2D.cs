/*
 * Moves a Vector2 from lastValue toward targetValue over time seconds, optionally after a delay,
 * for use as a 2D blend parameter. A StartTransition overload sets the start, target, duration,
 * delay and completion callback. Update is then called each frame with the elapsed time: it first
 * runs down delay, then advances timer and lerps value. When the fraction reaches 1, value snaps
 * to targetValue and the stored callback fires. SetValue and Stop change the state directly
 * without running any callback.
 */
using System;
using UnityEngine;

namespace Elnevel.Animation
{
    [Serializable]
    public class AnimationBlendTimer2D
    {
        /// <summary>
        /// Seconds still to wait before timer advances; while positive, Update only subtracts from
        /// it and value does not change.
        /// </summary>
        public float delay;
        public Vector2 value;
        public Vector2 lastValue;
        public Vector2 targetValue;
        /// <summary>
        /// Elapsed seconds of the current transition; BlendTime and Update divide it by time.
        /// </summary>
        public float timer;
        /// <summary>
        /// Transition duration; zero or less makes Update treat the blend as already finished.
        /// </summary>
        public float time;

        /// <summary>    
        /// Use as callback when blend transition is complete. 
        /// This will be replaced when passed to StartTransition()
        /// </summary>
        public Action OnBlendComplete;

        /// <summary>
        /// Starts value, lastValue and targetValue at the zero vector; time is kept as the default
        /// duration that StartTransition(Vector2) reuses.
        /// </summary>
        public AnimationBlendTimer2D(float transitionTime)
        {
            value = default(Vector2);
            lastValue = value;
            targetValue = value;
            timer = 0.0f;
            time = transitionTime;
        }

        public AnimationBlendTimer2D(float transitionTime, Vector2 startValue)
        {
            value = startValue;
            lastValue = startValue;
            targetValue = startValue;
            timer = 0.0f;
            time = transitionTime;
        }

        public bool InDelay => delay > 0.0f;
        /// <summary>
        /// True while a delay is pending or while timer has not reached a positive time; a zero
        /// time with no delay reads false.
        /// </summary>
        public bool InTransition => (time > 0.0f && timer < time) || delay > 0.0f;

        public float BlendTime
        {
            get
            {
                // Example: timer 0.25 and time 1 gives 0.25; timer is not clamped, and Update
                // keeps adding to it after completion, so this can exceed 1.
                if (time > 0.0f) return timer / time;
                return 1.0f;
            }
        }

        public void Update(float deltaTime)
        {         
            // The frame that takes delay to zero or below does not also advance timer, and any
            // overshoot is not carried into timer.
            if (delay > 0.0f)
            {
                delay -= deltaTime;
                return;
            }

            float fraction;
            if (time > 0.0f)
            {
                timer += deltaTime;
                fraction = timer / time;
            }
            else
            {
                fraction = 1.0f;
            }

            // Once finished, every later Update snaps to targetValue; OnBlendComplete is cleared
            // before it runs, so it fires only once.
            if (fraction >= 1.0f)
            {               
                value = targetValue;
                Action callback = OnBlendComplete;
                OnBlendComplete = null;
                callback?.Invoke();
                return;
            }

            // Example: lastValue (0,0), targetValue (2,4), time 0.5 and timer 0.125 give fraction
            // 0.25 and value (0.5,1).
            value = Vector2.Lerp(lastValue, targetValue, fraction);
        }

        //
        // Starts a blend transition from the current value to the target value.
        //
        public void StartTransition(float valueX, float valueY, float duration)
        {
            StartTransition(valueX, valueY, duration, 0.0f, null);
        }

        /// <summary>
        /// delay and duration are stored before branching, so even the instant path leaves time set
        /// to the given duration.
        /// </summary>
        public void StartTransition(float valueX, float valueY, float duration, float delay, Action OnBlendComplete)
        {
            this.delay = delay;
            time = duration;

            // With no duration and no delay the value jumps at once and the callback runs now,
            // leaving lastValue and the stored callback as they were.
            if (duration <= 0.0f && delay <= 0.0f)
            {
                value.x = valueX;
                value.y = valueY;
                targetValue = value;
                timer = time;

                if (OnBlendComplete != null)
                {
                    OnBlendComplete.Invoke();
                }

                return;
            }

            // The current value, possibly mid-blend, becomes the start, so retargeting carries on
            // from where the blend is without a jump.
            lastValue = value;
            targetValue.x = valueX;
            targetValue.y = valueY;
            timer = 0.0f;
            // Replaces any previous callback; a callback still pending from an interrupted
            // transition is dropped without running.
            this.OnBlendComplete = OnBlendComplete;
        }

        public void StartTransition(Vector2 value)
        {
            // Reuses the stored time as duration and passes a null callback, so on the timed path
            // any pending callback is dropped.
            StartTransition(value, time, 0.0f);
        }

        public void StartTransition(Vector2 value, float duration)
        {
            StartTransition(value, duration, 0.0f);
        }

        public void StartTransition(Vector2 value, float duration, float delay)
        {
            StartTransition(value, duration, delay, null);
        }

        public void StartTransition(Vector2 value, float duration, float delay, Action OnBlendComplete)
        {
            this.delay = delay;
            time = duration;

            // Same instant path as the float overload: value jumps, lastValue is left alone and
            // the callback runs immediately instead of being stored.
            if (duration <= 0.0f && delay <= 0.0f)
            {
                this.value = value;
                targetValue = value;
                timer = time;

                if (OnBlendComplete != null)
                {
                    OnBlendComplete.Invoke();
                }

                return;
            }

            lastValue = this.value;
            targetValue = value;
            timer = 0.0f;
            this.OnBlendComplete = OnBlendComplete;
        }

        /// <summary>
        /// Unlike the other overloads, the lerp starts from startValue rather than the current
        /// value, so value jumps to startValue on the first Update after any delay; the instant
        /// path ignores startValue.
        /// </summary>
        public void StartTransition(Vector2 startValue, Vector2 targetValue, float duration, float delay, Action OnBlendComplete)
        {
            this.delay = delay;
            time = duration;

            if (duration <= 0.0f && delay <= 0.0f)
            {
                value = targetValue;
                this.targetValue = targetValue;
                timer = time;

                if (OnBlendComplete != null)
                {
                    OnBlendComplete.Invoke();
                }

                return;
            }

            lastValue = startValue;
            this.targetValue = targetValue;
            timer = 0.0f;
            this.OnBlendComplete = OnBlendComplete;
        }

        /// <summary>
        /// Zeroing time makes the next Update, once any pending delay has run out, snap to
        /// targetValue and run any stored OnBlendComplete, because this method clears neither.
        /// </summary>
        public void SetValue(Vector2 value)
        {
            this.value = value;
            lastValue = value;
            targetValue = value;
            timer = 0.0f;
            time = 0.0f;
        }

        /// <summary>
        /// value and targetValue are left as they are, so the next Update snaps value to
        /// targetValue and runs any stored callback, because time is now zero.
        /// </summary>
        public void Stop()
        {
            delay = 0.0f;
            timer = 0.0f;
            time = 0.0f;
        }
    }
}
