/*
 * Serializable description of one timed animation step that AnimationController plays: the
 * animator parameter to set, a start delay and a duration, two position offsets to move a
 * transform between, a camera position offset and an optional sound.
 */
using Elnevel.Sound;
using System;
using UnityEngine;
using UnityEngine.Playables;

namespace Elnevel.Animation
{
	[Serializable]
	public class AnimationSequence
	{
        [Serializable]
        public class TransformVariables
        {
            /// <summary>
            /// Start of the transform move, as a point local to the controller's parent transform.
            /// </summary>
            [SerializeField] private Vector3 lastPositionOffset;
            /// <summary>
            /// End of the transform move, reached when the controller's elapsed time equals
            /// duration.
            /// </summary>
            [SerializeField] private Vector3 targetPositionOffset;

            public Vector3 LastPositionOffset => lastPositionOffset;
            public Vector3 TargetPositionOffset => targetPositionOffset;
        }

        [Serializable]
        public class CameraVariables
        {
            [SerializeField] private Vector3 positionOffset;

            public Vector3 PositionOffset => positionOffset;
        }

        [SerializeField] private string sequenceId;
		[SerializeField] private AnimatorPlayParameters playParams;

		[SerializeField] private float delay;
		/// <summary>
		/// AnimationController divides elapsed time by this for both the transform blend and
		/// Percentage.
		/// </summary>
		[SerializeField] private float duration;

		[Header("Transform")]
		[SerializeField] private TransformVariables transform;

		[Header("Camera")]
        [SerializeField] private CameraVariables camera;

		[Header("Sound")]
		[SerializeField] private SoundAsset soundAsset;

		public string SequenceId => sequenceId;
		public AnimatorPlayParameters PlayParams => playParams;
		public float Delay => delay;
		public float Duration => duration;
        public TransformVariables Transform => transform;
        public CameraVariables Camera => camera;
        public SoundAsset SoundAsset => soundAsset;
	}
}
