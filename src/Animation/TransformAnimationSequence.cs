/*
 * Plays an ordered list of transform animation segments on one Transform. Segments come from a
 * bare count filled by SetSegment, a chain of waypoints, or a TransformAnimationBuilder. Play
 * starts or resumes the list, and an owner must call Update each frame. Update waits out each
 * segment's delay and lerps its enabled properties. It holds for the exit time, then moves to the
 * next segment with the leftover time. Each segment plays its sound and start events as it begins,
 * and complete events fire once the last segment ends. SaveData and LoadData capture the state,
 * the index and the timer.
 */
using Elnevel.Sound;
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel.Animation
{
    public class TransformAnimationSequence
    {
        private AnimationSegment[] segments;
        /// <summary>
        /// Holds delay plus progress for the current segment; the overshoot carries into the next
        /// segment.
        /// </summary>
        private float segmentTimer;
        private int segmentIndex;
        private AnimationState currentState;

        /// <summary>
        /// A copy of the array entry, so SetSegment on the running index takes effect only when
        /// PlaySegment next loads that index.
        /// </summary>
        private AnimationSegment currentSegment;
        /// <summary>
        /// These keep their last computed values; each is recomputed only while its channel is
        /// enabled.
        /// </summary>
        private Vector3 currentPosition;
        private Vector3 currentScale;
        private Quaternion currentRotation;

        private Transform transform;
        private GameObject instigator;

        /// <summary>
        /// Entries start as default structs with a null speedCurve, so every index needs SetSegment
        /// before Play.
        /// </summary>
        public TransformAnimationSequence(Transform transform, int segmentCount)
        {
            this.transform = transform;
            this.segments = new AnimationSegment[segmentCount];
        }

        public TransformAnimationSequence(Transform transform, Transform[] transformPoints, float speed)
        {
            this.transform = transform;

            // N waypoints give N-1 segments, e.g. four points give A→B, B→C and C→D; fewer than
            // two give none, and Play then does nothing.
            int count = Mathf.Max(0, transformPoints.Length - 1);
            this.segments = new AnimationSegment[count];

            for (int i = 0; i < transformPoints.Length - 1; i++)
            {
                Transform t1 = transformPoints[i];
                Transform t2 = transformPoints[i + 1];
                this.segments[i] = new AnimationSegment(t1, t2, speed);
            }
        }

        public TransformAnimationSequence(Transform transform, TransformAnimationBuilder builder)
        {
            this.transform = transform;
            this.segments = new AnimationSegment[builder.SegmentCount];
            if (builder.SegmentCount > 0)
            {
                for (int i = 0; i < this.segments.Length; i++)
                {
                    this.segments[i] = new AnimationSegment(builder.GetSegment(i));
                }
            }
        }

        public bool IsRunning => currentState == AnimationState.Running;
        public int SegmentCount => segments.Length;

        public object SaveData()
        {
            // Returned boxed as object; LoadData expects the same type back.
            StateData data = new StateData
            {
                state = (int)currentState,
                segmentIndex = segmentIndex,
                segmentTimer = segmentTimer
            };
            return data;
        }

        public void LoadData(object dataIn)
        {
            // The cast throws if the data is not a StateData.
            StateData data = (StateData)dataIn;
            this.currentState = (AnimationState)data.state;
            this.segmentIndex = data.segmentIndex;
            this.segmentTimer = data.segmentTimer;
            // Restores the segment directly without PlaySegment, so no sound or start events
            // replay; an index past the end leaves currentSegment as it was.
            if (this.segmentIndex < segments.Length)
            {
                this.currentSegment = segments[this.segmentIndex];
            }
        }

        public void SetTransform(Transform transform)
        {
            this.transform = transform;
        }

        public void SetInstigator(GameObject instigator)
        {
            this.instigator = instigator;
        }

        public AnimationSegment GetSegment(int index)
        {
            return segments[index];
        }

        public void SetSegment(int index, AnimationSegment segment)
        {
            segments[index] = segment;
        }

        public void Play()
        {
            if (SegmentCount == 0)
            {
                return;
            }

            // From None, playback restarts at segment 0. From Paused it resumes at the same index
            // and timer, but the segment's sound and OnStart fire again.
            if (currentState == AnimationState.None)
            {
                segmentIndex = 0;
                segmentTimer = 0f;
            }

            currentState = AnimationState.Running;
            PlaySegment(segmentIndex);
        }

        public void Update(float deltaTime)
        {
            if (!IsRunning)
            {
                return;
            }

            if (segmentTimer < currentSegment.delayTime)
            {
                segmentTimer += deltaTime;
                return;
            }

            // As in the single tween, progress is read before the timer advances, so each pose
            // lags by one step.
            float percentage = segmentTimer - currentSegment.delayTime;
            segmentTimer += currentSegment.speed * currentSegment.speedCurve.Evaluate(percentage) * deltaTime;

            if (currentSegment.ApplyPosition)
            {
                // With useTargetStartPosition, the start is rebuilt from the moving transform's
                // current pose each frame.
                currentPosition = Vector3.Lerp(GetStartPosition(currentSegment), currentSegment.TargetPosition, percentage);
            }

            if (currentSegment.ApplyRotation)
            {
                currentRotation = Quaternion.Lerp(GetStartRotation(currentSegment), currentSegment.TargetRotation, percentage);
            }

            if (currentSegment.ApplyScale)
            {
                currentScale = Vector3.Lerp(currentSegment.StartScale, currentSegment.TargetScale, percentage);
            }

            // Both world-space channels are applied together in one SetPositionAndRotation call.
            if (currentSegment.ApplyPosition && currentSegment.PositionSpace == Space.World && currentSegment.ApplyRotation && currentSegment.RotationSpace == Space.World)
            {
                transform.SetPositionAndRotation(currentPosition, currentRotation);
            }
            else
            {
                if (currentSegment.ApplyPosition)
                {
                    switch (currentSegment.PositionSpace)
                    {
                        case Space.World:
                            transform.position = currentPosition;
                            break;
                        case Space.Self:
                            transform.localPosition = currentPosition;
                            break;
                    }
                }
                if (currentSegment.ApplyRotation)
                {
                    switch (currentSegment.RotationSpace)
                    {
                        case Space.World:
                            transform.rotation = currentRotation;
                            break;
                        case Space.Self:
                            transform.localRotation = currentRotation;
                            break;
                    }
                }
            }

            if (currentSegment.ApplyScale)
            {
                transform.localScale = currentScale;
            }

            if (percentage >= 1f)
            {
                // The exit hold keeps the segment at its end pose while progress runs on from 1
                // to 1 + exitTime, still scaled by speed and curve.
                if (currentSegment.exitTime > 0f && segmentTimer < currentSegment.delayTime + 1f + currentSegment.exitTime)
                {
                    return;
                }

                // Reached once progress and any exit hold are done.
                this.segmentIndex += 1;

                if (this.segmentIndex >= SegmentCount)
                {
                    // Only the last segment's complete events fire; earlier segments never invoke
                    // OnComplete.
                    this.currentState = AnimationState.None;

                    currentSegment.OnComplete?.Invoke(this.instigator);
                    currentSegment.OnCompleteDynamic?.Invoke(this.instigator);
                }
                else
                {
                    // Subtracting the full segment length carries the overshoot forward, e.g.
                    // delay 0.2 and exit 0.3 make a length of 1.5, so a timer of 1.55 starts the
                    // next segment 0.05 into its delay.
                    this.segmentTimer -= this.currentSegment.delayTime + 1f + this.currentSegment.exitTime;
                    PlaySegment(this.segmentIndex);
                }
            }
        }

        private void PlaySegment(int segmentIndex)
        {
            currentSegment = this.segments[segmentIndex];

            // Sound plays only when both a source and an asset are assigned.
            if (currentSegment.soundSource && currentSegment.soundAsset)
            {
                currentSegment.soundSource.Play(currentSegment.soundAsset);
            }

            currentSegment.OnStart?.Invoke(this.instigator);
            currentSegment.OnStartDynamic?.Invoke(this.instigator);
        }

        /// <summary>
        /// With the flag set, startPosition is local to the animated transform; otherwise
        /// StartPosition applies startPositionTransform if there is one.
        /// </summary>
        private Vector3 GetStartPosition(AnimationSegment segment)
        {
            if (segment.useTargetStartPosition)
            {
                return this.transform.TransformPoint(segment.startPosition);
            }

            return segment.StartPosition;
        }

        private Quaternion GetStartRotation(AnimationSegment segment)
        {
            if (segment.useTargetStartRotation)
            {
                return this.transform.rotation * segment.startRotation;
            }

            return segment.StartRotation;
        }

        /// <summary>
        /// The first Stop pauses and keeps progress for resuming. Stopping again, or stopping while
        /// idle, sets None, so the next Play restarts from segment 0.
        /// </summary>
        public void Stop()
        {
            if (currentState == AnimationState.Running)
            {
                currentState = AnimationState.Paused;
            }
            else
            {
                currentState = AnimationState.None;
            }
        }

        /// <summary>
        /// propertyFlags decide which of position, rotation and scale Update writes.
        /// </summary>
        public struct AnimationSegment
        {
            [EnumMask]
            public TransformPropertyFlags propertyFlags;
            public bool useTargetStartPosition;
            public bool useTargetStartRotation;
            public Transform startPositionTransform;
            public Transform targetPositionTransform;
            public Transform startRotationTransform;
            public Transform targetRotationTransform;
            public Space positionSpace;
            public Space rotationSpace;
            public Vector3 startPosition;
            public Vector3 targetPosition;
            public Quaternion startRotation;
            public Quaternion targetRotation;
            public Vector3 startScale;
            public Vector3 targetScale;
            public float delayTime;
            public float speed;
            public AnimationCurve speedCurve;
            public float exitTime;
            public SoundSource soundSource;
            public SoundAsset soundAsset;
            public UnityEvent<GameObject> OnStart;
            public UnityEvent<GameObject> OnComplete;
            public UnityAction<GameObject> OnStartDynamic;
            public UnityAction<GameObject> OnCompleteDynamic;

            /// <summary>
            /// Waypoint segments always animate position and rotation but never scale. With zero
            /// offsets they run from t1's world pose to t2's.
            /// </summary>
            public AnimationSegment(Transform t1, Transform t2, float speed)
            {
                propertyFlags = TransformPropertyFlags.None;
                delayTime = 0f;
                this.speed = speed;
                speedCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
                exitTime = 0f;
                positionSpace = Space.World;
                useTargetStartPosition = false;
                startPositionTransform = t1;
                targetPositionTransform = t2;
                startPosition = Vector3.zero;
                targetPosition = Vector3.zero;
                rotationSpace = Space.World;
                useTargetStartRotation = false;
                startRotationTransform = t1;
                targetRotationTransform = t2;
                startRotation = Quaternion.Euler(Vector3.zero);
                targetRotation = Quaternion.Euler(Vector3.zero);
                startScale = Vector3.one;
                targetScale = Vector3.one;
                soundSource = null;
                soundAsset = null;
                OnStart = null;
                OnComplete = null;
                OnStartDynamic = null;
                OnCompleteDynamic = null;

                propertyFlags |= TransformPropertyFlags.Position;
                propertyFlags |= TransformPropertyFlags.Rotation;
            }

            public AnimationSegment(TransformAnimationBuilder.AnimationSegment segment)
            {
                propertyFlags = TransformPropertyFlags.None;
                delayTime = segment.delay;
                speed = segment.speed;
                speedCurve = segment.speedCurve;
                exitTime = segment.exitTime;
                positionSpace = segment.positionSpace;
                useTargetStartPosition = segment.useTargetStartPosition;
                useTargetStartRotation = segment.useTargetStartRotation;
                startPositionTransform = segment.startPositionTransform;
                targetPositionTransform = segment.targetPositionTransform;
                startPosition = segment.startPosition;
                targetPosition = segment.targetPosition;
                rotationSpace = segment.rotationSpace;
                startRotationTransform = segment.startRotationTransform;
                targetRotationTransform = segment.targetRotationTransform;
                startRotation = Quaternion.Euler(segment.startRotation);
                targetRotation = Quaternion.Euler(segment.targetRotation);
                startScale = segment.startScale;
                targetScale = segment.targetScale;
                soundSource = segment.soundSource;
                soundAsset = segment.soundAsset;
                OnStart = segment.events.OnStart;
                OnComplete = segment.events.OnComplete;
                OnStartDynamic = null;
                OnCompleteDynamic = null;

                // Position is enabled by any non-default input, so a segment moving exactly from
                // origin to origin with no transforms is not written at all.
                if (useTargetStartPosition || startPosition != Vector3.zero || targetPosition != Vector3.zero || (startPositionTransform || targetPositionTransform))
                {
                    propertyFlags |= TransformPropertyFlags.Position;
                }
                if (useTargetStartRotation || startRotation != Quaternion.identity || targetRotation != Quaternion.identity || (startRotationTransform || targetRotationTransform))
                {
                    propertyFlags |= TransformPropertyFlags.Rotation;
                }
                // Scale is enabled only when a value differs from one, so the builder's default
                // (0,0,0) scale does enable it.
                if (startScale != Vector3.one || targetScale != Vector3.one)
                {
                    propertyFlags |= TransformPropertyFlags.Scale;
                }
            }

            public bool ApplyPosition => (propertyFlags & TransformPropertyFlags.Position) != 0;
            public bool ApplyRotation => (propertyFlags & TransformPropertyFlags.Rotation) != 0;
            public bool ApplyScale => (propertyFlags & TransformPropertyFlags.Scale) != 0;
            /// <summary>
            /// With a start transform, startPosition is a local offset, e.g. an unrotated, unscaled
            /// transform at (5,0,0) with offset (0,1,0) gives (5,1,0).
            /// </summary>
            public Vector3 StartPosition => startPositionTransform ? startPositionTransform.TransformPoint(startPosition) : startPosition;
            public Quaternion StartRotation => startRotationTransform ? startRotationTransform.rotation * startRotation : startRotation;
            public Vector3 StartScale => startScale;
            public Vector3 TargetPosition => targetPositionTransform ? targetPositionTransform.TransformPoint(targetPosition) : targetPosition;
            public Quaternion TargetRotation => targetRotationTransform ? targetRotationTransform.rotation * targetRotation : targetRotation;
            public Vector3 TargetScale => targetScale;
            public Space PositionSpace => positionSpace;
            public Space RotationSpace => rotationSpace;
        }

        public enum AnimationState
        {
            /// <summary>
            /// None means never started, finished or fully stopped; Paused is set only by Stop.
            /// </summary>
            None = 0,
            Running = 1,
            Paused = 2,
        }

        [System.Serializable]
        public struct StateData
        {
            /// <summary>
            /// The state is stored as an int and cast back to AnimationState on load.
            /// </summary>
            public int state;
            public int segmentIndex;
            public float segmentTimer;
        }
    }
}
