/*
 * Player-specific weapon config asset that extends WeaponConfig with a grip type, a flag for
 * requiring release after draw, wielder settings and a crosshair sprite. CreateEntity narrows the
 * base class's generic factory to PlayerWeapon. Nested serializable classes group the wielder,
 * draw and holster settings so they show as foldouts in the inspector.
 */
using Elnevel.Cameras;
using Elnevel.Entity.Actors;
using Elnevel.Sound;
using Elnevel.VFX;
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
	[CreateAssetMenu(fileName = "PlayerWeapon", menuName = "Entity/Weapon/Weapon (Player)")]
	public class PlayerWeaponConfig : WeaponConfig
	{
		[Header("Player")]
		[SerializeField] private HandGripTypes gripType = HandGripTypes.Both;
		/// <summary>
		/// Defaults to true and is exposed read-only through RequireReleaseAfterDraw.
		/// </summary>
		[SerializeField] private bool requireReleaseAfterDraw = true;

		public WielderSettings wielder;
		/// <summary>
		/// WielderSettings has its own crosshair field, so this config holds two separate crosshair
		/// sprites.
		/// </summary>
		public Sprite crosshair;

		private SoundClip unloadClip;

		public bool RequireReleaseAfterDraw { get { return requireReleaseAfterDraw; } }

		/// <summary>
		/// Passes PlayerWeapon as the type argument to the base generic CreateEntity, so the caller
		/// gets a typed result without casting.
		/// </summary>
		public PlayerWeapon CreateEntity(Vector3 position, Quaternion rotation, Transform parent)
		{
			return CreateEntity<PlayerWeapon>(position, rotation, parent);
		}

		/// <summary>
		/// Per-wielder options covering scrolling, running, crosshair and a crouch pose with
		/// position and rotation offsets, sounds, a move speed value (default 1) and a crouch time
		/// (default 0.25).
		/// </summary>
		[System.Serializable]
		public class WielderSettings
		{
			public bool skipOnScroll;
			public bool allowRunning;
			public Sprite crosshair;

			[Header("Crouch")]
			public bool hasCrouchState;
			public Vector3 crouchPositionOffset;
			public Vector3 crouchRotationOffset;
			public SoundAsset crouchSound;
			public SoundAsset uncrouchSound;
			public float moveSpeedMod = 1.0f;
			public float crouchTime = 0.25f;
		}

		[System.Serializable]
		public class DrawSettings
		{
			public bool startDrawn;
			public bool specialDraw;
			public HandGripTypes gripType;
			public ViewBuckParams cameraBuck;
			public SoundAsset drawSound;
			public SoundAsset raiseSound;
			public float duration = 1.0f;
		}

		[System.Serializable]
		public class HolsterSettings
		{
			public bool canHolster = true;
			public bool showWhileHolstered;
			public bool canManuallyLower;
			public bool waitForAnimation;
			public HandGripTypes gripType;
			public ViewBuckParams cameraBuck;
			public SoundAsset holsterSound;
			public SoundAsset lowerSound;
			public float duration = 1.0f;
		}
	}
}
