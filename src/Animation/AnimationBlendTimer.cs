/*
 * Tweens a single float from lastValue to targetValue over time, after an optional delay, and can
 * invoke a callback when it finishes. Callers start a transition, call Update each frame and read
 * value. Because this is a struct, a copy keeps its own timer, so it must be stored in a field and
 * updated in place.
 */
using System;
using UnityEngine;

namespace Elnevel.Animation
{
    [Serializable]
    public struct AnimationBlendTimer
    {
        public float delay;
        public float value;
        public float lastValue;
        public float targetValue;
        public float timer;
        public float time;
        public Action OnBlendComplete;

        public AnimationBlendTimer(float transitionTime)
        {
            this.delay = 0;
            this.value = 0;
            this.lastValue = 0;
            this.targetValue = 0;
            this.timer = 0;
            this.time = transitionTime;
            this.OnBlendComplete = null;
        }

        public AnimationBlendTimer(float transitionTime, float startValue)
        {
            this.delay = 0;
            this.value = startValue;
            this.lastValue = startValue;
            this.targetValue = startValue;
            this.timer = 0;
            this.time = transitionTime;
            this.OnBlendComplete = null;
        }

        public bool InDelay => delay > 0;

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this reads as (time &gt; 0 and timer &lt; time) or
        /// a delay is pending.
        /// </summary>
        public bool InTransition => time > 0 && timer < time || delay > 0;

        public float BlendTime
        {
            get
            {
                if (time > 0)
                    return timer / time;
                else
                    return 1;
            }
        }

        public void Update(float deltaTime)
        {
            if(delay > 0)
            {
                // The frame on which the delay runs out does not advance the timer, and any
                // negative remainder is dropped.
                delay -= deltaTime;
                return;
            }

            float blendTime;
            if (time > 0)
            {
                timer += deltaTime;
                blendTime = timer / time;
            }
            else
            {
                blendTime = 1;
            }
            // Once the ratio reaches 1, the value snaps to the target and the callback runs. The
            // callback is not cleared here, so each later Update invokes it again until a new
            // transition replaces it. For example, lastValue 0, targetValue 1, time 0.5 and timer
            // 0.25 give 0.5.
            if (blendTime >= 1)
            {
                value = targetValue;
                OnBlendComplete?.Invoke();
            }
            else
            {
                value = Mathf.Lerp(lastValue, targetValue, blendTime);
            }
        }

        public void StartTransition(float value)
        {
            // This overload reuses the duration stored from the last transition or from the
            // constructor.
            StartTransition(value, time);
        }

        public void StartTransition(float value, float duration)
        {
            StartTransition(value, duration, 0);
        }

        public void StartTransition(float value, float duration, float delay)
        {
            StartTransition(value, duration, delay, null);
        }

        public void StartTransition(float value, float duration, float delay, Action OnBlendComplete)
        {
            this.delay = delay;
            this.time = duration;
            // With no duration and no delay, the value snaps and the callback runs at once without
            // being stored.
            if (duration <= 0 && delay <= 0)
            {
                this.value = lastValue = targetValue = value;
                timer = time;
                OnBlendComplete?.Invoke();
            }
            else
            {
                // The new blend starts from the current value, so a transition restarted partway
                // has no jump.
                lastValue = this.value;
                targetValue = value;
                timer = 0;
                this.OnBlendComplete = OnBlendComplete;
            }
        }

        public void StartTransition(float startValue, float targetValue, float duration, float delay, Action OnBlendComplete)
        {
            this.delay = delay;
            this.time = duration;
            if (duration <= 0 && delay <= 0)
            {
                value = lastValue = this.targetValue = targetValue;
                timer = time;
                OnBlendComplete?.Invoke();
            }
            else
            {
                // This overload starts from a given value instead of the current one.
                lastValue = startValue;
                this.targetValue = targetValue;
                timer = 0;
                this.OnBlendComplete = OnBlendComplete;
            }
        }

        public void SetValue(float value)
        {
            this.value = value;
            lastValue = value;
            // All three values are set and time zeroed, so BlendTime reads 1 and InTransition
            // reads false.
            targetValue = value;
            timer = 0;
            time = 0;
        }

        public void Stop()
        {
            delay = 0;
            timer = 0;
            // value is left where it is, but a later Update sees time 0 and snaps value to
            // targetValue.
            time = 0;
        }
    }
}
