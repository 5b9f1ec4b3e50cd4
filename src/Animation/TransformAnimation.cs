/*
 * A value-type tween that moves, rotates and scales one Transform from start values to target
 * values. After Play, an owner must call Update each frame on the stored instance. As a struct, a
 * copy has its own timer and flags. Update first waits out the delay. It then advances a timer by
 * speed times the speed curve and lerps each property whose start and target differ. Start and
 * target may be relative to reference transforms. An optional exit hold counts down before
 * OnComplete fires.
 */
using UnityEngine;

namespace Elnevel.Animation
{
    [System.Serializable]
    public struct TransformAnimation
    {
        /// <summary>
        /// Fires once when the animation ends, after the exit hold if there is one; Stop and Clear
        /// never fire it.
        /// </summary>
        public System.Action OnComplete;
        public Transform transform;
        /// <summary>
        /// When set, startPosition is read as a local point of this transform and re-evaluated each
        /// frame; the other reference transforms work the same way.
        /// </summary>
        public Transform positionStartTransform;
        public Transform positionTargetTransform;
        public Transform rotationStartTransform;
        public Transform rotationTargetTransform;
        /// <summary>
        /// When set, scale is written here instead of on the animated transform.
        /// </summary>
        public Transform scaleTransform;
        public Space positionSpace;
        public Space rotationSpace;
        public Vector3 startPosition;
        public Vector3 targetPosition;
        public Quaternion startRotation;
        public Quaternion targetRotation;
        public Vector3 startLocalScale;
        public Vector3 targetLocalScale;
        /// <summary>
        /// Delay and exit time pass in raw deltaTime, unaffected by speed or curve.
        /// </summary>
        public float delay;
        public float speed;
        public AnimationCurve speedCurve;
        public float exitTime;
        private bool isRunning;
        private bool isExiting;
        /// <summary>
        /// Holds delay plus progress while running, then the remaining exit time during the hold.
        /// </summary>
        private float timer;
        /// <summary>
        /// Captures the current world pose and local scale as both start and target, so nothing
        /// visibly changes until targets are edited. A null transform throws here.
        /// </summary>
        public TransformAnimation(Transform transform)
        {
            this.transform = transform;
            positionStartTransform = null;
            positionTargetTransform = null;
            rotationStartTransform = null;
            rotationTargetTransform = null;
            scaleTransform = null;
            positionSpace = Space.World;
            startPosition = transform.position;
            targetPosition = startPosition;
            rotationSpace = Space.World;
            startRotation = transform.rotation;
            targetRotation = startRotation;
            startLocalScale = transform.localScale;
            targetLocalScale = startLocalScale;
            delay = 0;
            speed = 1f;
            speedCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
            OnComplete = null;
            isRunning = false;
            isExiting = false;
            timer = 0;
            exitTime = 0f;
        }
        public bool IsPlaying => isRunning;
        /// <summary>
        /// Returns the raw timer, so it includes the delay and, during the exit hold, counts down.
        /// </summary>
        public float Percentage => timer;
        public void Play()
        {
            if (transform == null)
            {
                Debug.LogError("Transform animation must have an assigned transform.");
                return;
            }
            // Calling Play again restarts from zero, including the delay.
            timer = 0;
            isRunning = true;
            isExiting = false;
        }
        public void Stop()
        {
            isRunning = false;
            isExiting = false;
        }
        public void Update(float deltaTime)
        {
            if (!isRunning)
            {
                return;
            }
            if (isExiting)
            {
                // During the exit hold the pose is left alone and only the countdown runs.
                timer -= deltaTime;
                if (timer <= 0)
                {
                    isRunning = false;
                    isExiting = false;
                    OnComplete?.Invoke();
                }
            }
            else
            {
                if (timer < delay)
                {
                    timer += deltaTime;
                    return;
                }
                bool hasPosition = false;
                bool hasRotation = false;
                bool hasScale = false;
                Vector3 startPosition;
                Quaternion startRotation;
                Vector3 targetPosition;
                Quaternion targetRotation;
                Vector3 localScale = Vector3.one;
                // Progress is read before the timer advances, so the pose applied this frame lags
                // by one step, e.g. speed 2 and dt 0.1 apply 0, then 0.2, then 0.4.
                float percentage = timer - delay;
                timer += speed * speedCurve.Evaluate(percentage) * deltaTime;
                Vector3 position = Vector3.zero;
                Quaternion rotation = Quaternion.identity;
                // Reference transforms are resolved every frame, so the tween follows them if they
                // move.
                if (positionStartTransform)
                {
                    startPosition = positionStartTransform.TransformPoint(this.startPosition);
                }
                else
                {
                    startPosition = this.startPosition;
                }
                if (rotationStartTransform)
                {
                    startRotation = rotationStartTransform.rotation * this.startRotation;
                }
                else
                {
                    startRotation = this.startRotation;
                }
                if (positionTargetTransform)
                {
                    targetPosition = positionTargetTransform.TransformPoint(this.targetPosition);
                }
                else
                {
                    targetPosition = this.targetPosition;
                }
                if (rotationTargetTransform)
                {
                    targetRotation = rotationTargetTransform.rotation * this.targetRotation;
                }
                else
                {
                    targetRotation = this.targetRotation;
                }
                // Only properties whose start and target differ are written, so other systems may
                // drive the rest.
                if (startPosition != targetPosition)
                {
                    position = Vector3.Lerp(startPosition, targetPosition, percentage);
                    hasPosition = true;
                }
                if (startRotation != targetRotation)
                {
                    rotation = Quaternion.Lerp(startRotation, targetRotation, percentage);
                    hasRotation = true;
                }
                if (targetLocalScale != startLocalScale)
                {
                    localScale = Vector3.Lerp(startLocalScale, targetLocalScale, percentage);
                    hasScale = true;
                }
                // Both world-space channels are applied together in one SetPositionAndRotation
                // call.
                if (hasPosition && positionSpace == Space.World && hasRotation && rotationSpace == Space.World)
                {
                    transform.SetPositionAndRotation(position, rotation);
                }
                else
                {
                    if (hasPosition)
                    {
                        switch (positionSpace)
                        {
                            case Space.World:
                                transform.position = position;
                                break;
                            case Space.Self:
                                transform.localPosition = position;
                                break;
                        }
                    }
                    if (hasRotation)
                    {
                        switch (rotationSpace)
                        {
                            case Space.World:
                                transform.rotation = rotation;
                                break;
                            case Space.Self:
                                transform.localRotation = rotation;
                                break;
                        }
                    }
                }
                if (hasScale)
                {
                    if (scaleTransform)
                    {
                        scaleTransform.localScale = localScale;
                    }
                    else
                    {
                        transform.localScale = localScale;
                    }
                }
                // Lerp clamps t to 1, so the frame with progress at or past 1 applies the end pose
                // and also ends the run.
                if (percentage >= 1f)
                {
                    if (exitTime > 0f)
                    {
                        // The timer is reused as the countdown, e.g. exitTime 0.5 holds the end
                        // pose for about half a second before OnComplete.
                        timer = exitTime;
                        isExiting = true;
                    }
                    else
                    {
                        isRunning = false;
                        OnComplete?.Invoke();
                    }
                }
            }
        }
        /// <summary>
        /// Resets everything to defaults and detaches the transform without firing OnComplete; Play
        /// then logs an error until a transform is assigned.
        /// </summary>
        public void Clear()
        {
            isRunning = false;
            isExiting = false;
            transform = null;
            positionStartTransform = null;
            positionTargetTransform = null;
            rotationStartTransform = null;
            rotationTargetTransform = null;
            scaleTransform = null;
            positionSpace = Space.World;
            rotationSpace = Space.World;
            startPosition = Vector3.zero;
            targetPosition = startPosition;
            startRotation = Quaternion.identity;
            targetRotation = startRotation;
            startLocalScale = Vector3.one;
            targetLocalScale = startLocalScale;
            delay = 0f;
            speed = 1f;
            exitTime = 0f;
            speedCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
            OnComplete = null;
        }
    }
}
