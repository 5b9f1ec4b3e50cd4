/*
 * Describes a multi-step transform animation for the inspector. It holds an array of segments,
 * each with timing, position, rotation and scale endpoints, optional reference transforms, a sound
 * and start/complete events. It keeps no runtime state. TransformAnimationSequence copies each
 * segment into its own runtime struct.
 */
using Elnevel.Sound;
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel.Animation
{
    [System.Serializable]
    public class TransformAnimationBuilder
    {
        [SerializeField]
        private AnimationSegment[] segments;

        /// <summary>
        /// A null array reports zero segments; GetSegment does no bounds check.
        /// </summary>
        public int SegmentCount => segments == null ? 0 : segments.Length;

        public AnimationSegment GetSegment(int index)
        {
            return segments[index];
        }

        [System.Serializable]
        public class AnimationSegment
        {
            public string name;
            public float delay;
            public float exitTime = 0f;
            [Header("Position")]
            public Space positionSpace;
            /// <summary>
            /// When set, startPosition becomes an offset from the animated transform's current pose
            /// rather than a fixed value.
            /// </summary>
            public bool useTargetStartPosition;
            public Transform startPositionTransform;
            public Transform targetPositionTransform;
            public Vector3 startPosition;
            public Vector3 targetPosition;
            [Header("Rotation")]
            public Space rotationSpace;
            public bool useTargetStartRotation;
            public Transform startRotationTransform;
            public Transform targetRotationTransform;
            /// <summary>
            /// Rotations are authored as Euler angles and turned into quaternions when a segment is
            /// copied.
            /// </summary>
            public Vector3 startRotation;
            public Vector3 targetRotation;
            [Header("Scale")]
            public Vector3 startScale;
            public Vector3 targetScale;
            public float speed = 1f;
            public AnimationCurve speedCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
            [Header("Sound")]
            public SoundSource soundSource;
            public SoundAsset soundAsset;
            [Header("Events")]
            public AnimationEvents events;
        }

        [System.Serializable]
        public class AnimationEvents
        {
            public UnityEvent<GameObject> OnStart;
            public UnityEvent<GameObject> OnComplete;
        }
    }
}
