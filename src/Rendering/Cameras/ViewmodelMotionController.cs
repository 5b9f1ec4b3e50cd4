/*
 * Eases the first-person viewmodel's local position and rotation toward an offset pose built each
 * frame from input, movement state and the values in a ViewmodelMotionConfig. Nothing moves until
 * SetOwner has supplied a player, and OnUpdate returns early unless that player is in first-person
 * control. Each frame the position and rotation offsets are zeroed, then the bob, tilt, air and
 * land steps write into them in that order, so later steps build on earlier ones. OnLandGround
 * arms the landing animation that UpdateLandTilt plays out over later frames, and the tilt step
 * can play a cooldown-limited sound.
 */
using System;
using Elnevel.Input;
using Elnevel.Players;
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel.Rendering.Cameras
{
    public class ViewmodelMotionController : GameLoopComponent
    {
        [SerializeField] private ViewmodelMotionConfig config;
        [SerializeField] private SoundSource tiltSoundSource;

        private PlayerEntity playerEntity;
        private bool HasPlayerEntity { get; set; }

        /// <summary>
        /// Set only at initialization, and only when tilt motion is enabled and a tilt sound asset
        /// is assigned; while false, the sound cooldown and playback are skipped.
        /// </summary>
        private bool HasTiltSound { get; set; }

        /// <summary>
        /// Offsets from the rest pose, rebuilt from zero every OnUpdate; rotation values are Euler
        /// angles in degrees fed to Quaternion.Euler.
        /// </summary>
        private Vector3 deltaPosition;
        private Vector3 deltaRotation;

        private Vector3 startPosition, targetPosition;
        private Quaternion startRotation, targetRotation;

        private Vector3 moveDirection;

        /// <summary>
        /// A timer used for the landing animation.
        /// </summary>
        private float motionTimer;
        /// <summary>
        /// A cooldown timer for the tilt sound.
        /// </summary>
        private float tiltSoundTimer;

		private Vector2 idleBobTimer;

		/// <summary>
		/// Sign of the current horizontal look input (1 or -1, 0 without look input) and the sign
		/// when the tilt sound last played.
		/// </summary>
		private int tiltDirection, lastTiltDirection;

		private bool isTilting;

		private Vector3 tiltPosition;
		private Vector3 tiltRotation;

		private Vector3 positionOffset;

		private bool inLandAnimation, didLandTilt;
		private bool landTiltResetting;
		private float landTiltTimer;

		#region Lifetime
		protected override void OnInitialize()
        {
            startPosition = tr.localPosition;
            startRotation = tr.localRotation;
            
            if (config.BobMotion.Enabled && config.BobMotion.IdleMotionEnabled)
            {
                idleBobTimer.x = MathHelper.RandomFloat(0f, 1f);
                idleBobTimer.y = MathHelper.RandomFloat(0f, 1f);
            }
            
            if (config.TiltMotion.Enabled)
            {
	            HasTiltSound = config.TiltMotion.TiltSound;
            }
        }

        public void SetOwner(PlayerEntity playerEntity)
        {
            this.playerEntity = playerEntity;
            HasPlayerEntity = playerEntity != null;
        }

        protected override void OnUpdate(float deltaTime)
        {
            if (!HasPlayerEntity || playerEntity.Control.ControlMode != PlayerControlModes.FirstPerson)
            {
                return;
            }

            deltaPosition.x = 0;
            deltaPosition.y = 0;
            deltaRotation.x = 0;
            deltaRotation.y = 0;
            deltaRotation.z = 0;

            Vector2 lookInput = InputManager.LookAxis;
            Vector2 moveInput = InputManager.MoveAxis;
            
            _ = playerEntity.Control.ControlMode;
            _ = playerEntity.Camera.IsFreeLook;
            bool isGrounded = playerEntity.Mobility.IsGrounded;
            bool inWater = playerEntity.Mobility.IsSwimming;
            bool onClimbable = playerEntity.Mobility.OnClimbable;
            
            float interpSpeed = config.Smoothing;

            float crouchSwayMod = playerEntity.Mobility.CrouchSwayMod;

            // Bob and tilt apply only on ground or in water; air motion applies only when the
            // player is neither grounded, swimming nor on a climbable.
            if (config.BobMotion.Enabled && (isGrounded || inWater))
            {
                UpdateBobMotion(lookInput, moveInput, crouchSwayMod, deltaTime);
            }
			if (config.TiltMotion.Enabled && (isGrounded || inWater))
			{
				UpdateTiltMotion(lookInput, moveInput, crouchSwayMod, deltaTime);
			}

			if (config.AirMotion.Enabled && (!isGrounded && !inWater && !onClimbable))
			{
				UpdateAirTiltMotion(crouchSwayMod);
			}

			if (config.LandMotion.Enabled)
			{
				UpdateLandTilt(crouchSwayMod, deltaTime);
			}

			// Position

			targetPosition = startPosition + deltaPosition;

			// Lerp clamps its factor to 0..1, so Smoothing 10 at 30 fps closes a third of the
			// remaining gap each frame.
			tr.localPosition = Vector3.Lerp(tr.localPosition, targetPosition, (interpSpeed) * deltaTime);

			// Rotation
			targetRotation = startRotation * Quaternion.Euler(deltaRotation);

			tr.localRotation = Quaternion.Slerp(tr.localRotation, targetRotation, (interpSpeed) * deltaTime);
        }

		protected override bool ShouldSleep()
		{
			return false;
		}
        #endregion

        #region Motions
        private void UpdateBobMotion(Vector2 lookInput, Vector2 moveInput, float amountModifier, float deltaTime)
        {
            // While moving, the bob follows the camera's bob position; idle bob runs only with no
            // move input, no look input and no landing animation.
            if (moveInput.sqrMagnitude > 0)
            {
	            Vector3 bobPos = playerEntity.Camera.BobPosition;
	            
	            Vector2 motionAmount = config.BobMotion.MotionAmount;
	            
                deltaPosition.x += bobPos.x * motionAmount.x * amountModifier;
                deltaPosition.y += bobPos.y * motionAmount.y * amountModifier;
            }
            else if (config.BobMotion.IdleMotionEnabled && lookInput.sqrMagnitude <= 0 && !inLandAnimation)
            {
                Vector2 idleAmount = config.BobMotion.IdleAmount;
                Vector2 idleSpeed = config.BobMotion.IdleSpeed;

                idleBobTimer.x += idleSpeed.x * deltaTime;
                idleBobTimer.y += idleSpeed.y * deltaTime;

                // The sine is mapped to 0..1, so an IdleAmount.x of 1 swings the offset between
                // -0.1 and 0.1, passing 0 at phase 0.
                deltaPosition.x = Mathf.Lerp(-idleAmount.x / 10, idleAmount.x / 10, (Mathf.Sin(idleBobTimer.x) + 1f) / 2);
                deltaPosition.y = Mathf.Lerp(-idleAmount.y / 10, idleAmount.y / 10, (Mathf.Sin(idleBobTimer.y) + 1f) / 2);
            }

            Vector2 range = config.BobMotion.Range;
            // Clamping happens here, before the air and land offsets are added, so those can push
            // the final offset past Range.
            deltaPosition.x = Mathf.Clamp(deltaPosition.x, -range.x, range.x);
            deltaPosition.y = Mathf.Clamp(deltaPosition.y, -range.y, range.y);
        }

        private void UpdateTiltMotion(Vector2 lookInput, Vector2 moveInput, float amountModifier, float deltaTime)
        {
	        if (HasTiltSound)
	        {
		        if (tiltSoundTimer > 0f)
		        {
			        tiltSoundTimer -= deltaTime;
		        }
	        }
	        
	        if (config.TiltMotion.LookTiltEnabled)
            {
	            if (lookInput.sqrMagnitude > 0)
	            {
		            Vector3 lookTiltAmount = config.TiltMotion.LookTiltAmount;
		            
		            // Vertical look pitches against the input, while horizontal look yaws with it
		            // and rolls against it, each scaled by its config axis.
		            deltaRotation.x -= lookInput.y * lookTiltAmount.y * amountModifier;
		            deltaRotation.y += lookInput.x * lookTiltAmount.x * amountModifier;
		            deltaRotation.z -= lookInput.x * lookTiltAmount.z * amountModifier;

		            // Any horizontal value that is not positive, including 0 with purely vertical
		            // look, counts as -1.
		            tiltDirection = lookInput.x > 0 ? 1 : -1;

		            float i = Mathf.Abs(lookInput.x);
		            
		            // Plays once the cooldown has elapsed and horizontal look reaches the
		            // threshold; if a direction change is required, the direction must also differ
		            // from the one last sounded.
		            if (HasTiltSound && tiltSoundTimer <= 0 && i >= config.TiltMotion.TiltSoundThreshold && (!config.TiltMotion.TiltSoundRequireDirectionChange || tiltDirection == 0 || tiltDirection != lastTiltDirection))
		            {
			            tiltSoundSource.Play(config.TiltMotion.TiltSound);

			            tiltSoundTimer = config.TiltMotion.TiltSoundCooldown;
			            lastTiltDirection = tiltDirection;
		            }
	            }
	            else if (tiltDirection != 0)
	            {
		            tiltDirection = 0;
	            }
            }
			
			if (config.TiltMotion.MoveTiltEnabled && moveInput.sqrMagnitude > 0)
			{
				Vector3 moveTiltAmount = config.TiltMotion.MoveTiltAmount;
				
				deltaRotation.x += moveInput.y * moveTiltAmount.y * amountModifier;
				deltaRotation.y += moveInput.x * moveTiltAmount.x * amountModifier;
				deltaRotation.z += moveInput.x * moveTiltAmount.z * amountModifier;
			}
			
			Vector3 rotationRange = config.TiltMotion.Range;
			// Pitch is clamped by Range.y and yaw by Range.x, matching the swapped axes used for
			// the tilt amounts.
			deltaRotation.x = Mathf.Clamp(deltaRotation.x, -rotationRange.y, rotationRange.y);
			deltaRotation.y = Mathf.Clamp(deltaRotation.y, -rotationRange.x, rotationRange.x);
			deltaRotation.z = Mathf.Clamp(deltaRotation.z, -rotationRange.z, rotationRange.z);
        }

		private void UpdateAirTiltMotion(float amountModifier)
		{
			Vector3 gravityForce = playerEntity.Mobility.GetGravityForce();

			// Small vertical gravity forces are ignored: with a threshold of 0.05, a y of 0.03
			// adds nothing, and a positive y uses the rise values.
			if (Mathf.Abs(gravityForce.y) >= config.AirMotion.GravityThreshold)
			{
				if (gravityForce.y > 0)
				{
					deltaPosition.y += config.AirMotion.RiseAmount * amountModifier;
					deltaRotation.x += config.AirMotion.RiseAngle * amountModifier;
				}
				else
				{
					deltaPosition.y += config.AirMotion.FallAmount * amountModifier;
					deltaRotation.x += config.AirMotion.FallAngle * amountModifier;
				}
			}
		}

		private void UpdateLandTilt(float amountModifier, float deltaTime)
		{
			if (inLandAnimation)
			{
				float fallHeight = playerEntity.Mobility.FallHeight;
				
				float amount = config.LandMotion.TiltAmount;
				float angle = config.LandMotion.TiltAngle;
				float speed = config.LandMotion.TiltSpeed;
				
				if (motionTimer > 0f)
				{
					// The timer falls from 1 at TiltSpeed per second, so 12.5 holds the dip about
					// 0.08 seconds.
					motionTimer -= speed * deltaTime;

					// A fall height of 2 gives sizeMod 1.5, deepening the dip by half; the offset
					// is held constant while the timer runs, and OnUpdate's smoothing eases it.
					float sizeMod = 1f + (fallHeight * 0.25f);
					
					deltaPosition.y -= amount * sizeMod * amountModifier;
					deltaRotation.x -= angle * sizeMod * amountModifier;
				}
				else
				{
					inLandAnimation = false;
				}
			}
		}
		#endregion

		public void OnLandGround(float fallHeight)
		{
			// Falls shorter than the configured height are ignored; a landing during an animation
			// restarts the timer at 1.
			if (config.LandMotion.Enabled && fallHeight >= config.LandMotion.FallHeight)
			{
				inLandAnimation = true;
				motionTimer = 1f;
			}
		}

        [Serializable]
        public class Bob
        {
            public float rangeX = 1;
        	public float rangeY = 1;
        	[Header("Idle")]
        	public bool idleBob = true;
        	public float idleAmountX = 0.05f;
        	public float idleSpeedX = 0.6f;
        	public float idleAmountY = 0.12f;
        	public float idleSpeedY = 0.8f;
        	[Header("Move")]
        	public bool moveBob = true;
        	public float moveAmountX = 1;
        	public float moveAmountY = 1;
        }

        [Serializable]
        public class Sway
        {
        	public float moveRoll = 0;
			public float yawRange = 15f;
			public float pitchRange = 10f;
			public float rollRange = 3.5f;
			[Header("Look")]
			public bool lookSway = true;
			public float lookYaw = 1;
			public float lookPitch = 1;
			public float lookRoll = 0.5f;
			[Header("Move")]
			public bool moveSway = true;
			public float moveYaw = 1;
			public float movePitch = 1;
		}

		[Serializable]
		public class AirTilt
		{
			public bool enabled = true;
			public float gravityThreshold = 0.05f;
			public float riseAmount = -0.15f;
			public float riseAngle = 6.5f;
			public float fallAmount = 0.1f;
			public float fallAngle = 8.5f;
		}

		[Serializable]
		public class LandTilt
		{
			public bool enabled = true;
			public float fallHeight = 0.5f;
			public float tiltAmount = 0.2f;
			public float tiltAngle = -14f;
			public float tiltSpeed = 12.5f;
		}
	}
}
