/*
 * Holds the tuning values for first-person viewmodel motion as an asset created from the Unity
 * asset menu. Each nested serializable class groups the settings of one motion (bob, tilt, air,
 * landing) behind read-only properties that ViewmodelMotionController reads.
 */
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel.Rendering.Cameras
{
    [CreateAssetMenu(fileName = "ViewmodelMotion", menuName = "Rendering/Camera/Viewmodel")]
    public class ViewmodelMotionConfig : ScriptableObject
    {
        /// <summary>
        /// Used as the per-second easing rate: multiplied by deltaTime, it is the Lerp and Slerp
        /// factor toward the target pose.
        /// </summary>
        [SerializeField] private float smoothing = 1;
        [Header("Motion")]
        [SerializeField] private BobProperties bobMotion;
		[SerializeField] private TiltProperties tiltMotion;
        [Header("Animation")]
		[SerializeField] private AirMotionProperties airMotion;
		[SerializeField] private LandMotionProperties landMotion;

		public float Smoothing => smoothing;

		public BobProperties BobMotion => bobMotion;
		public TiltProperties TiltMotion => tiltMotion;
		public AirMotionProperties AirMotion => airMotion;
		public LandMotionProperties LandMotion => landMotion;

		[System.Serializable]
		public class BobProperties
		{
			[SerializeField] private bool enabled = true;
			/// <summary>
			/// Symmetric clamp for the bob offset, -Range to Range on each axis.
			/// </summary>
			[SerializeField] private Vector2 range = Vector2.one;

			[Header("Idle")]
			[SerializeField] private bool idleMotionEnabled = true;
			/// <summary>
			/// Divided by 10 before use, so 1 gives idle sway of 0.1 either way.
			/// </summary>
			[SerializeField] private Vector2 idleAmount = Vector2.one;
			/// <summary>
			/// Radians per second added to the sine phase; 1 gives a full cycle about every 6.3
			/// seconds.
			/// </summary>
			[SerializeField] private Vector2 idleSpeed = Vector2.one;

			[Header("Motion")]
			[SerializeField] private Vector2 motionAmount = Vector2.one;

			public bool Enabled => enabled;
			public Vector2 Range => range;

			public Vector2 MotionAmount => motionAmount;

			public bool IdleMotionEnabled => idleMotionEnabled;
			public Vector2 IdleAmount => idleAmount;
			public Vector2 IdleSpeed => idleSpeed;
		}

		[System.Serializable]
		public class TiltProperties
		{
			[SerializeField] private bool enabled = true;
			/// <summary>
			/// X limits yaw and Y limits pitch, not the other way round; Z limits roll.
			/// </summary>
			[SerializeField] private Vector3 range = Vector3.one;

			[Header("Look")]
			[SerializeField] private bool lookTiltEnabled = true;
			[SerializeField] private Vector3 lookTiltAmount = Vector3.one;

			[Header("Motion")]
			[SerializeField] private bool moveTiltEnabled = true;
			[SerializeField] private Vector3 moveTiltAmount = Vector3.one;

			[Header("Sound")]
			[SerializeField] private SoundAsset tiltSound;
			/// <summary>
			/// Minimum absolute horizontal look input for the tilt sound to play.
			/// </summary>
			[SerializeField] private float tiltSoundThreshold;
			/// <summary>
			/// Seconds before the tilt sound can play again.
			/// </summary>
			[SerializeField] private float tiltSoundCooldown;
			/// <summary>
			/// When set, the sound replays only when the horizontal look direction differs from the
			/// one when it last played.
			/// </summary>
			[SerializeField] private bool tiltSoundRequireDirectionChange;

			public bool Enabled => enabled;
			public Vector3 Range => range;
			public bool LookTiltEnabled => lookTiltEnabled;
			public Vector3 LookTiltAmount => lookTiltAmount;
			public bool MoveTiltEnabled => moveTiltEnabled;
			public Vector3 MoveTiltAmount => moveTiltAmount;

			public SoundAsset TiltSound => tiltSound;
			public float TiltSoundThreshold => tiltSoundThreshold;
			public bool TiltSoundRequireDirectionChange => tiltSoundRequireDirectionChange;
			public float TiltSoundCooldown => tiltSoundCooldown;
		}

		[System.Serializable]
		public class AirMotionProperties
		{
			[SerializeField] private bool enabled;
			/// <summary>
			/// Absolute vertical gravity force needed before rise or fall offsets apply; a positive
			/// force selects the rise values.
			/// </summary>
			[SerializeField] private float gravityThreshold;
			[SerializeField] private float riseAmount;
			[SerializeField] private float riseAngle;
			[SerializeField] private float fallAmount;
			[SerializeField] private float fallAngle;

			public bool Enabled => enabled;
			public float GravityThreshold => gravityThreshold;

			public float RiseAmount => riseAmount;
			public float RiseAngle => riseAngle;
			public float FallAmount => fallAmount;
			public float FallAngle => fallAngle;
		}

		[System.Serializable]
		public class LandMotionProperties
		{
			[SerializeField] private bool enabled;
			/// <summary>
			/// Minimum fall height passed to OnLandGround that starts the landing dip.
			/// </summary>
			[SerializeField] private float fallHeight;
			[SerializeField] private float tiltAmount;
			[SerializeField] private float tiltAngle;
			[SerializeField] private float tiltSpeed;

			public bool Enabled => enabled;
			public float FallHeight => fallHeight;

			public float TiltAmount => tiltAmount;
			public float TiltAngle => tiltAngle;
			public float TiltSpeed => tiltSpeed;
		}
    }
}
