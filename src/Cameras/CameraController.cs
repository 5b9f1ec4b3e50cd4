using UnityEngine;
using Elnevel;

namespace Elnevel.Cameras
{
	/// <summary>
	/// A camera
	/// </summary>
	[RequireComponent(typeof(Camera))]
	public class CameraController : GameLoopComponent
	{
		#region Public Members

		/// <summary>
		/// The camera
		/// </summary>
		public Camera Camera
		{
			get { return camera; }
		}

		public Transform Transform
		{
			get { return tr; }
		}

		/// <summary>
		/// The current horizontal axis (left/right)
		/// </summary>
		public float CameraPitch
		{
			// Stored in the x component of the shared rotation vector; the clamp limits for this
			// axis are in the matching x components of the min and max vectors.
			get { return rotationAxis.x; }
			protected set { rotationAxis.x = value; }
		}
		/// <summary>
		/// The minimum horizontal axis
		/// </summary>
		public float CameraPitchMin
		{
			get { return rotationAxisMin.x; }
			protected set { rotationAxisMin.x = value; }
		}
		/// <summary>
		/// The maximum horizontal axis
		/// </summary>
		public float CameraPitchMax
		{
			get { return rotationAxisMax.x; }
			protected set { rotationAxisMax.x = value; }
		}
		/// <summary>
		/// The current vertical axis (up/down)
		/// </summary>
		public float CameraYaw
		{
			// Stored in the y component of the rotation vector and clamped against the y
			// components of the min and max vectors.
			get { return rotationAxis.y; }
			protected set { rotationAxis.y = value; }
		}
		/// <summary>
		/// The minimum vertical axis
		/// </summary>
		public float CameraYawMin
		{
			get { return rotationAxisMin.y; }
			protected set { rotationAxisMin.y = value; }
		}
		/// <summary>
		/// The maximum vertical axis
		/// </summary>
		public float CameraYawMax
		{
			get { return rotationAxisMax.y; }
			protected set { rotationAxisMax.y = value; }
		}
		/// <summary>
		/// The current roll axis (z)
		/// </summary>
		public float CameraRoll
		{
			// Stored in the z component of the rotation vector and clamped against the z
			// components of the min and max vectors.
			get { return rotationAxis.z; }
			protected set { rotationAxis.z = value; }
		}
		/// <summary>
		/// The minimum roll axis
		/// </summary>
		public float CameraRollMin
		{
			get { return rotationAxisMin.z; }
			protected set { rotationAxisMin.z = value; }
		}
		/// <summary>
		/// The maximum roll axis
		/// </summary>
		public float CameraRollMax
		{
			get { return rotationAxisMax.z; }
			protected set { rotationAxisMax.z = value; }
		}
		/// <summary>
		/// The current position offset
		/// </summary>
		public Vector3 PositionOffset
		{
			get { return positionOffset; }
		}
		/// <summary>
		/// The target position offset
		/// </summary>
		public Vector3 PositionOffsetTarget
		{
			get { return positionOffsetTarget; }
		}

		#endregion

		#region Private Members

		[SerializeField]
		[EnumMask]
		private CameraAxisFlags startClampAxisFlags;
		[SerializeField]
		private Vector3 startRotationAxisMin;
		[SerializeField]
		private Vector3 startRotationAxisMax;

		// Axis & rotation flags
		private				CameraAxisFlags		clampAxisFlags;
		private				CameraFXFlags		cameraFXFlags;

		// Temp
		protected			bool				isRendering;

		// Rotation
		private				Vector3			rotationAxis;
		private				Vector3			rotationAxisMin;
		private				Vector3			rotationAxisMax;
		private				Vector3			localPositionStart;
		private				Vector3			localPositionOffset;
		private const		float	pi = 3.14159f;				// PI
		private const		float	piOver2 = 1.570796f;		// PI over 2 (90 degrees)
		private const		float	axisWrapMax = 90f;			// Out of bounds when greater than this number (has to do with the unconventional rotation)
		protected			Vector3			rotationOffset;		// Internal offset to rotation
		protected			Vector3			rotationOffsetTarget;	// Where we want rotation offset to go to
		protected			Vector3			positionOffset;		// Internal offset to position
		protected			Vector3			positionOffsetTarget;   // Where we want position offset to go to
		protected			Vector3			localRotationStart;

		// Height modifiers
		protected			float			heightModifier = 1f;
		protected			float			heightModifierTarget = 1f;
		protected			float			heightModifierLast = 1f;
		protected			float			heightModifierTimer;
		protected			float			heightModifierSpeed;

		// FOV
		protected			float			fovBase;				// Starting FOV
		protected			float			currentFOV;             // 'Horizontal' FOV as we'd like it to be
		protected			float			fovModifier = 1f;		// General modifier (applied to base value)
		protected			float			fovAnimationModifier = 1f;	// Specific to animations, multiplied by general modifier, applied to base value
		protected			float			fovTarget;				// Target is the value we want to change FOV towards.
		protected			float			fovLast;				// Last is where we came from.
		protected			float			fovTimer;				// Timer used to animate FOV
		protected			float			fovTime;
		protected			float			currentAspect;

		// Separate speeds for offsets; maintains seperation from time speed
		protected			float		positionOffsetSpeed;
		protected			float		rotationOffsetSpeed;

		// Yaw / head turning
		private				Transform	parentTrStart;
		private				Transform	parentTr;
		protected			Camera		camera;
		#endregion

		#region General

		/// <summary>
		/// On initialize
		/// </summary>
		protected override void OnInitialize()
		{
			// The camera, its FOV and aspect, the start parent and the start pose are all captured
			// once here, so later resets return to these values and not to defaults.
			camera = GetComponent<Camera>();

			currentFOV = camera.fieldOfView;
			currentAspect = camera.aspect;

			parentTrStart = tr.parent;
			parentTr = parentTrStart;

			localPositionStart = tr.localPosition;
			localRotationStart = tr.localRotation.eulerAngles;

			fovBase = camera.fieldOfView;

			rotationAxisMin = startRotationAxisMin;
			rotationAxisMax = startRotationAxisMax;
			// Runtime limits begin as copies of the serialized start values, so changes at runtime
			// never alter the serialized fields.
			clampAxisFlags = startClampAxisFlags;
		}
		/// <summary>
		/// Should this camera go to sleep
		/// </summary>
		/// <returns></returns>
		protected override bool ShouldSleep()
		{
			// The controller stays awake only while a height or FOV transition is running;
			// position and rotation offset speeds do not keep it awake here.
			if (heightModifierTimer > 0)
				return false;

			if (fovTimer > 0)
				return false;

			return true;
		}

		#endregion

		public void SetCameraRendering(bool rendering)
		{
			isRendering = rendering;
			// Disabling the Camera component stops it from rendering; the transform and all
			// offsets are left as they are.
			camera.enabled = isRendering;
        }

        public bool HasClampAxisFlag(CameraAxisFlags flags)
		{
			// True if any of the given bits is set, not only when all of them are.
			return (clampAxisFlags & flags) != 0;
		}
		public void SetClampAxisFlags(CameraAxisFlags flags)
		{
			clampAxisFlags = flags;
		}

		#region Attaching

		/// <summary>
		/// Assigns the camera to the specified transform.
		/// </summary>
		/// <param name="parent">Target transform this camera should attach to</param>
		public void SetParent(Transform parent)
		{
			parentTr = parent;
			// Passing true keeps the world pose, so the camera does not jump when it is
			// reparented.
			tr.SetParent(parentTr, true);
		}
		/// <summary>
		/// Attach camera to parent
		/// </summary>
		public void Attach()
		{
			// If no parent has been stored, Attach does nothing and the controller is not woken.
			if (parentTr)
			{
				tr.SetParent(parentTr, true);
				Wake();
			}
		}
		/// <summary>
		/// Detach camera from parent
		/// </summary>
		public void Detach()
		{
			tr.SetParent(null, true);
			// Sleeping while detached stops transitions from moving a camera that has no parent.
			SetSleeping(true);
		}
		/// <summary>
		/// Reset camera parent to its original
		/// </summary>
		public void ResetParent()
		{
			tr.SetParent(parentTrStart, true);
		}

		#endregion

		#region Axis limiting

		/// <summary>
		/// Sets pitch orientation of camera
		/// </summary>
		/// <param name="pitch">Pitch angle</param>
		public void SetCameraPitch(float pitch)
		{
			CameraPitch = pitch;

			// With no pitch clamp flag the value is stored as given, with no wrapping.
			if (HasClampAxisFlag(CameraAxisFlags.Pitch))
			{
				if (CameraPitch < CameraPitchMin)
					CameraPitch = CameraPitchMin;
				else if (CameraPitch > CameraPitchMax)
					CameraPitch = CameraPitchMax;
			}
        }
		/// <summary>
		/// Set yaw orientation of camera
		/// </summary>
		/// <param name="yaw">Yaw angle in degrees</param>
		public void SetCameraYaw(float yaw)
		{
			CameraYaw = yaw;

			if (HasClampAxisFlag(CameraAxisFlags.Yaw))
			{
				if (CameraYaw < CameraYawMin)
				{
					CameraYaw = CameraYawMin;
					// This early return skips the wrap in the else branch; a clamped yaw is never
					// wrapped.
					return;
				}		
				else if (CameraYaw > CameraYawMax)
				{
					CameraYaw = CameraYawMax;
					return;
				}
			}
			else
			{
				// Wrapping applies only when yaw is unclamped; the wrapped result comes from the
				// argument and replaces the value stored above.
				CameraYaw = MathHelper.ClampDegree(yaw);
			}
		}
		/// <summary>
		/// Sets roll orientation of camera
		/// </summary>
		/// <param name="roll">Roll angle</param>
		public void SetCameraRoll(float roll)
		{
			CameraRoll = roll;

			if (this.HasClampAxisFlag(CameraAxisFlags.Roll))
			{				
				if (CameraRoll < CameraRollMin)
					CameraRoll = CameraRollMin;
				else if (CameraRoll > CameraRollMax)
					CameraRoll = CameraRollMax;
			}
		}

		/// <summary>
		/// Set camera axis minimum
		/// </summary>
		/// <param name="pitch">Pitch in degrees</param>
		/// <param name="yaw">Yaw in degrees</param>
		/// <param name="roll">Roll in degrees</param>
		public void SetCameraMin(float pitch, float yaw, float roll)
		{
			// Each limit is written only when that axis is clamped, so limits on unclamped axes
			// keep their old values.
			if (HasClampAxisFlag(CameraAxisFlags.Pitch))
				rotationAxisMin.x = pitch;

			if (HasClampAxisFlag(CameraAxisFlags.Yaw))
				rotationAxisMin.y = yaw;

			if (HasClampAxisFlag(CameraAxisFlags.Roll))
				rotationAxisMin.z = roll;
		}
		/// <summary>
		/// Set camera axis maximum
		/// </summary>
		/// <param name="pitch">Pitch in degrees</param>
		/// <param name="yaw">Yaw in degrees</param>
		/// <param name="roll">Roll in degrees</param>
		public void SetCameraMax(float pitch, float yaw, float roll)
		{
			if (HasClampAxisFlag(CameraAxisFlags.Pitch))
				rotationAxisMax.x = pitch;

			if (HasClampAxisFlag(CameraAxisFlags.Yaw))
				rotationAxisMax.y = yaw;

			if (HasClampAxisFlag(CameraAxisFlags.Roll))
				rotationAxisMax.z = roll;
		}
		/// <summary>
		/// Sets the limit on the horizontal axis (left-right) based on the current axis orientation
		/// </summary>
		public void SetRelativeCameraPitchLimit(float limit)
		{
			// The window is centred on the current pitch. With pitch 10 and limit 20 the range is
			// -10 to 30. Pitch clamping is also switched on.
			CameraPitchMin = CameraPitch - limit;
			CameraPitchMax = CameraPitch + limit;

			clampAxisFlags |= CameraAxisFlags.Pitch;
		}
		/// <summary>
		/// Sets the limit on the vertical axis  (up-down) based on the current axis orientation
		/// </summary>
		public void SetRelativeCameraYawLimit(float limit)
		{
			CameraYawMin = CameraYaw - limit;
			CameraYawMax = CameraYaw + limit;

			clampAxisFlags |= CameraAxisFlags.Yaw;
		}
		/// <summary>
		/// Sets the limit on the roll axis based on the current axis orientation
		/// </summary>
		public void SetRelativeCameraRollLimit(float limit)
		{
			CameraRollMin = CameraRoll - limit;
			CameraRollMax = CameraRoll + limit;

			clampAxisFlags |= CameraAxisFlags.Roll;
		}

		/// <summary>
		/// Reset camera input limits
		/// </summary>
		public void ResetCameraLimits()
		{
			// Flags go back to the serialized start set, but the limits become plus or minus 90
			// and not the serialized start limits.
			this.clampAxisFlags = this.startClampAxisFlags;

			// -90 and 90 is just the default, to be overriden by unity when clamp axis are not set
			float min = -axisWrapMax;
			float max = axisWrapMax;

			Vector3 axisMin = new Vector3();
			Vector3 axisMax = new Vector3();

			// Axes that are not clamped are left at 0 in both min and max.
			if (this.clampAxisFlags != CameraAxisFlags.None)
			{
				if (this.HasClampAxisFlag(CameraAxisFlags.Pitch))
				{
					axisMin.x = min;
					axisMax.x = max;
				}
				if (this.HasClampAxisFlag(CameraAxisFlags.Yaw))
				{
					axisMin.y = min;
					axisMax.y = max;
				}
				if (this.HasClampAxisFlag(CameraAxisFlags.Roll))
				{
					axisMin.z = min;
					axisMax.z = max;
				}
			}

			rotationAxisMin = axisMin;
			rotationAxisMax = axisMax;
		}

		#endregion

		#region Height modifier

		/// <summary>
		/// Set a height scale factor applied to the camera Y position
		/// </summary>
		/// <param name="value">Scale amount</param>
		public void SetHeightModifier(float value)
		{
			heightModifier = value;
			heightModifierLast = value;
			heightModifierTarget = value;

			ApplyPosition();
		}
		/// <summary>
		/// Set a height scale factor applied to the camera Y position with specified transition speed
		/// </summary>
		/// <param name="value">Scale amount</param>
		/// <param name="speed">Time in seconds over which to transition</param>
		public void SetHeightModifier(float value, float speed)
		{
			// The transition starts from the current modifier, which may be partway through an
			// earlier transition.
			heightModifierLast = heightModifier;
			heightModifierTarget = value;
			heightModifierSpeed = speed;

			// A speed of zero or less applies the value at once and does not wake the controller.
			if (speed > 0)
			{
				heightModifierTimer = 0f;
				Wake();
			}
			else
			{
				heightModifierLast = value;
				heightModifier = value;
				heightModifierTarget = value;

				ApplyPosition();
			}
		}
		/// <summary>
		/// Update the height modifier
		/// </summary>
		/// <param name="deltaTime">Delta time</param>
		protected void UpdateHeightModifier(float deltaTime)
		{
			heightModifierTimer += deltaTime;
			// The timer is multiplied by speed, so speed acts as a rate: 2 finishes in 0.5 s. Lerp
			// clamps the factor at 1, but the timer is not reset here.
			heightModifier = Mathf.Lerp(heightModifierLast, heightModifierTarget, heightModifierTimer * heightModifierSpeed);
		}

		#endregion

		#region Position & rotation offsets

		/// <summary>
		/// Set a height offset in world units
		/// </summary>
		/// <param name="height"></param>
		public void SetHeightOffset(float height)
		{
			positionOffset.y = height;
			positionOffsetTarget.y = height;

			ApplyPosition();
		}
		/// <summary>
		/// Set a height offset in world units
		/// </summary>
		/// <param name="height"></param>
		/// <param name="speed">Time in seconds over which to transition</param>
		public void SetHeightOffset(float height, float speed)
		{
			positionOffsetTarget.y = height;
			// Only the y target changes; the x and z targets remain as they were.
			positionOffsetSpeed = speed;

			if (speed > 0)
			{
				Wake();
			}
			else
			{
				positionOffset.y = height;
				ApplyPosition();
			}
		}
		/// <summary>
		/// Set a local space position offset from original position
		/// </summary>
		/// <param name="offset"></param>
		public void SetLocalPositionOffset(Vector3 offset)
		{
			localPositionOffset = offset;
			ApplyPosition();
		}
		/// <summary>
		/// Set a position offset from original position
		/// </summary>
		/// <param name="x"></param>
		/// <param name="y"></param>
		/// <param name="z"></param>
		public void SetPositionOffset(float x, float y, float z)
		{
			positionOffset.Set(x, y, z);
			positionOffsetTarget.Set(x, y, z);

			ApplyPosition();
		}
		/// <summary>
		/// Set a position offset from original position
		/// </summary>
		/// <param name="offset"></param>
		public void SetPositionOffset(Vector3 offset)
		{
			positionOffset = offset;
			positionOffsetTarget = offset;

			ApplyPosition();
		}
		/// <summary>
		/// Set a position offset from original position with specified transition speed
		/// </summary>
		/// <param name="offset">Offset to apply</param>
		/// <param name="speed">Time in seconds over which to transition</param>
		public void SetPositionOffset(Vector3 offset, float speed)
		{
			positionOffsetTarget = offset;
			positionOffsetSpeed = speed;

			if (speed > 0)
			{
				Wake();
			}
			else
			{
				positionOffset = offset;
				ApplyPosition();
			}
		}
		/// <summary>
		/// Apply current offsetted position to transform
		/// </summary>
		protected virtual void ApplyPosition()
		{
			TryInitialize();

			// The start position and local offset are turned into world space through the parent
			// transform, and then the world offset is added.
			Vector3 calcLocalPosition = (tr.parent != null ? tr.parent.TransformPoint(localPositionStart + localPositionOffset) : localPositionStart + localPositionOffset) + positionOffset;
			// The height modifier scales world y, so it also scales any world height offset. For
			// example, y 2 with modifier 0.5 gives 1.
			tr.position = new Vector3(calcLocalPosition.x, calcLocalPosition.y * heightModifier, calcLocalPosition.z);
		}
		/// <summary>
		/// Set camera axis orientation
		/// </summary>
		/// <param name="axis"></param>
		public void SetRotationAxis(Vector3 axis)
		{
			rotationAxis = axis;

			ApplyRotationAxis();
		}
		/// <summary>
		/// Apply rotation axis to the transform
		/// </summary>
		private void ApplyRotationAxis()
		{
			TryInitialize();

			// Setting local euler angles overwrites the whole local rotation, including any offset
			// applied by ApplyRotation.
			tr.localEulerAngles = rotationAxis;
		}
		/// <summary>
		/// Apply local rotation offset
		/// </summary>
		/// <param name="offset"></param>
		public void SetRotationOffset(Quaternion offset)
		{
			// Quaternion euler angles come back in the 0 to 360 range, so -10 is stored as 350.
			rotationOffset = offset.eulerAngles;
			rotationOffsetTarget = rotationOffset;
			ApplyRotation();
		}
		/// <summary>
		/// Apply local rotation offset with specified transition speed
		/// </summary>
		/// <param name="offset">IEuler angles to apply to camera</param>
		/// <param name="speed">Time in seconds over which to transition</param>
		public void SetRotationOffset(Vector3 offset, float speed)
		{
			rotationOffsetTarget = offset;
			rotationOffsetSpeed = speed;

			if (speed > 0)
			{
				Wake();
			}
			else
			{
				rotationOffset = offset;
				ApplyRotation();
			}
		}
		/// <summary>
		/// Apply current offsetted rotation to transform
		/// </summary>
		protected virtual void ApplyRotation()
		{
			TryInitialize();

			// The offset is added to the euler angles captured at initialize, not to the current
			// rotation.
			Vector3 eulerRotation = localRotationStart + rotationOffset;
			tr.localRotation = Quaternion.Euler(eulerRotation);
		}
		/// <summary>
		/// Clear all local position & rotation offsets
		/// </summary>
		public void ClearOffsets()
		{
			// Position
			positionOffset = Vector3.zero;
			positionOffsetTarget = Vector3.zero;
			positionOffsetSpeed = 0f;

			// Rotation
			rotationOffset = Vector3.zero;
			rotationOffsetTarget = Vector3.zero;
			rotationOffsetSpeed = 0f;
		}

		public float GetFOVAngle(Vector3 direction)
		{
			// Returns the unsigned angle in degrees, from 0 to 180, between the camera's forward
			// and the direction.
			return Vector3.Angle(tr.forward, direction);
		}

		#endregion

		#region FOV

		/// <summary>
		/// Set base field of view in degrees
		/// </summary>
		/// <param name="fov">Base field of view in degrees from which other positive effects are offset from, e.g. FOV change, transitioning speed, multipliers etc.</param>
		public void SetBaseFOV(float fov)
		{
			fovBase = fov;

			// This product is passed on as a horizontal FOV even though the variable is named
			// vertical.
			float verticalFOV = fovBase * fovModifier * fovAnimationModifier;
			SetCameraFOV(verticalFOV, currentAspect);
		}
		/// <summary>
		/// Set camera field of view
		/// </summary>
		/// <param name="horizontalFOV">Horizontal field of view</param>
		public void SetCameraFOV(float horizontalFOV)
		{
			SetCameraFOV(horizontalFOV, currentAspect);
		}
		/// <summary>
		/// Set camera field of view using a specified aspect ratio
		/// </summary>
		/// <param name="aspect"> Aspect ratio for conversion when setting the field of view using horizontal FOV </param>
		public void SetCameraFOV(float horizontalFOV, float aspect)
		{
			currentFOV = horizontalFOV;
			// The aspect is stored and used for every later conversion that does not pass an
			// aspect.
			currentAspect = aspect;

			ApplyCameraFOV();
		}
		/// <summary>
		/// Animate camera field of view
		/// </summary>
		/// <param name="horizontalFOV"></param>
		public void SetCameraTargetFOV(float horizontalFOV, float duration)
		{
			// A request that matches the current FOV is ignored, so any running transition keeps
			// its target.
			if (Mathf.Approximately(currentFOV, horizontalFOV))
				return;

			// Transition FOV over time
			if (duration > 0f)
			{
				fovLast = currentFOV;
				fovTarget = horizontalFOV;
				// The timer counts down from the duration; ShouldSleep keeps the controller awake
				// while it is above 0.
				fovTimer = duration;
				fovTime = duration;

				Wake();
			}
			// Immediately apply FOV
			else
			{
				SetCameraFOV(horizontalFOV);
			}
		}
		/// <summary>
		/// Reset Field of view
		/// </summary>
		/// <param name="duration"></param>
		public void ResetCameraFOV(float duration)
		{
			SetCameraTargetFOV(fovBase, duration);
		}
		/// <summary>
		/// Reset camera FOV immediately
		/// </summary>
		public void ResetCameraFOV()
		{
			// fovBase is treated as vertical here, while ResetCameraFOV(duration) passes it as a
			// horizontal target.
			SetCameraFOV(Camera.VerticalToHorizontalFieldOfView(fovBase, currentAspect));
		}
		/// <summary>
		/// Apply camera field of view to the camera
		/// </summary>
		protected virtual void ApplyCameraFOV()
		{
			TryInitialize();

			float verticalFOV = HorizontalToVerticalFOV(currentFOV, currentAspect);
			camera.fieldOfView = verticalFOV;
		}
		/// <summary>
		/// Convert horizontal FOV to vertical FOV
		/// </summary>
		/// <param name="horizontalFov">Horizontal FOV in degrees</param>
		/// <param name="aspect">Aspect ratio</param>
		/// <returns></returns>
		protected float HorizontalToVerticalFOV(float horizontalFov, float aspect)
		{
			// Aspect is width divided by height. For example, horizontal 90 at 16:9 gives about
			// 58.7 vertical.
			return 2.0f * Mathf.Atan(Mathf.Tan(horizontalFov * Mathf.Deg2Rad * 0.5f) / aspect) * Mathf.Rad2Deg;
		}
		/// <summary>
		/// convert vertical fov to horizontal fov
		/// </summary>
		/// <param name="verticalFov">vertical fov</param>
		/// <returns></returns>
		public float VerticalToHorizontalFOV(float verticalFov)
		{
			return Camera.VerticalToHorizontalFieldOfView(verticalFov, currentAspect);
		}

		#endregion

		#region Camera FX

		/// <summary>
		/// Check whether a specified camera FX flag is set
		/// </summary>
		/// <param name="flags"></param>
		/// <returns></returns>
		public bool HasCameraFXFlags(CameraFXFlags flags)
		{
			return (cameraFXFlags & flags) != 0;
		}
		/// <summary>
		/// Set or clear an additive camera FX flag
		/// </summary>
		/// <param name="flags"></param>
		/// <param name="value"></param>
		public void SetCameraFXFlags(CameraFXFlags flags, bool value)
		{
			if (value)
				cameraFXFlags |= flags;
			else
				cameraFXFlags &= ~flags;
		}
		/// <summary>
		/// Set the CameraFX mask (overwrites all flags)
		/// </summary>
		/// <param name="flags"></param>
		public void SetCameraFXFlags(CameraFXFlags flags)
		{
			cameraFXFlags = flags;
		}
		/// <summary>
		/// Clear all camera FX flags
		/// </summary>
		public void ClearCameraFXFlags()
		{
			cameraFXFlags = CameraFXFlags.None;
		}

		#endregion
	}
}
