/*
 * Holds the settings for carrying and throwing a physics object as an editor-created asset,
 * exposed through read-only properties. The fields cover how the object attaches and is shown
 * while held, and how it slows or hinders the carrier. They also set how hard it is thrown, and
 * with what damage, effect and sound.
 */
using Elnevel.Entity;
using Elnevel.Entity.Actors;
using Elnevel.Entity.Effects;
using Elnevel.Players;
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel.World
{
	/// <summary>
	/// Adds the asset under Configs, Physics, Carry in the editor's create menu.
	/// </summary>
	[CreateAssetMenu(fileName = "Carry", menuName = "Configs/Physics/Carry", order = 40)]
	public class PhysicsCarryConfig: ScriptableObject
	{
		[SerializeField] private bool carryEnabled = true;
		[SerializeField] private PlayerAttachmentTypes attachType;
		[SerializeField] private HandGripTypes gripType = HandGripTypes.Both;
		[SerializeField] private EntityViewmodel viewmodel;
		[SerializeField] private bool playAnimation;
		/// <summary>
		/// Min only clamps values in the inspector; values set from code are not limited by it.
		/// </summary>
		[SerializeField, Min(0.0f)] private float selectDelay = 0.1f;
		[SerializeField] private bool applyBoundsCenter;
		[SerializeField] private bool requireCenterCheck;
		[SerializeField] private bool ignoreRotation;
		[SerializeField] private Vector3 positionOffset;
		[SerializeField] private Vector3 rotationOffset;
		[SerializeField] private Vector3 dropPositionOffset;
		[SerializeField] private SoundAsset liftSound;
		[SerializeField] private SoundAsset dropSound;

		[Header("Carrier")]
		[SerializeField, Min(0.0f)] private float cooldown;
		[SerializeField, Min(0.0f)] private float moveSpeed = 1.0f;
		[SerializeField, Min(0.0f)] private float jumpHeight = 1.0f;
		[SerializeField, Min(0.0f)] private float limpAmount;
		[SerializeField] private bool exertVocal;
		[SerializeField] private bool alwaysThrow;
		[SerializeField] private float throwCooldown;
		[SerializeField] private DamageConfig throwDamage;
		/// <summary>
		/// throwSelfDamage and throwSelfDamageAI are separate values with no clamp, unlike the
		/// Min-marked fields.
		/// </summary>
		[SerializeField] private int throwSelfDamage;
		[SerializeField] private int throwSelfDamageAI;
		[SerializeField] private EntityEffect throwEffect;
		[SerializeField] private PhysicsForceConfig throwForce;
		[SerializeField] private SoundAsset throwSound;

		/// <summary>
		/// Both headers are drawn above canThrow, so the Physics section opens with the Throw
		/// group.
		/// </summary>
		[Header("Physics")]
		[Header("Throw")]
		[SerializeField] private bool canThrow = true;
		[SerializeField] private bool allowCrouchThrow = true;
		[SerializeField] private bool destroyOnAIHit = true;
		[SerializeField, Min(0.0f)] private float throwStrength = 1.0f;
		[SerializeField] private float throwMoveStrength = 1.0f;
		[SerializeField] private float throwTorqueAmount = 1.0f;
		/// <summary>
		/// Defaults to zero, so the torque direction stays zero unless it is set in the asset.
		/// </summary>
		[SerializeField] private Vector3 throwTorque = Vector3.zero;

		/// <summary>
		/// Each property returns its field unchanged. The class itself has no setters.
		/// </summary>
		public bool CarryEnabled => carryEnabled;
		public PlayerAttachmentTypes AttachType => attachType;
		public HandGripTypes GripType => gripType;
		public EntityViewmodel Viewmodel => viewmodel;
		public bool PlayAnimation => playAnimation;
		public bool ApplyBoundsCenter => applyBoundsCenter;
		public bool RequireCenterCheck => requireCenterCheck;
		public bool IgnoreRotation => ignoreRotation;
		public bool ExertVocal => exertVocal;
		public bool CanThrow => canThrow;
		public bool AlwaysThrow => alwaysThrow;
		public bool AllowCrouchThrow => allowCrouchThrow;
		public bool DestroyOnAIHit => destroyOnAIHit;
		public float SelectDelay => selectDelay;
		public float Cooldown => cooldown;
		public float ThrowCooldown => throwCooldown;
		public float MoveSpeed => moveSpeed;
		public float JumpHeight => jumpHeight;
		public float LimpAmount => limpAmount;
		public float ThrowStrength => throwStrength;
		public float ThrowMoveStrength => throwMoveStrength;
		/// <summary>
		/// The scalar amount is exposed as ThrowTorque, while the vector field throwTorque is
		/// exposed as ThrowTorqueDirection.
		/// </summary>
		public float ThrowTorque => throwTorqueAmount;
		public int ThrowSelfDamage => throwSelfDamage;
		public int ThrowSelfDamageAI => throwSelfDamageAI;
		public EntityEffect ThrowEffect => throwEffect;
		public Vector3 PositionOffset => positionOffset;
		public Vector3 RotationOffset => rotationOffset;
		public Vector3 DropPositionOffset => dropPositionOffset;
		public Vector3 ThrowTorqueDirection => throwTorque;
		public DamageConfig ThrowDamage => throwDamage;
		public SoundAsset LiftSound => liftSound;
		public SoundAsset DropSound => dropSound;
		public SoundAsset ThrowSound => throwSound;
	}
}
