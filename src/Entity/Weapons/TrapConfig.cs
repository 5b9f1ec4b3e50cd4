/*
 * Holds the designer-set data for a trap asset, created from the Entity/Weapon/Trap asset menu. It
 * covers the pickup, the action limit, the arming, disarming and release-cooldown times, the
 * ground placement rules, damage and force, the damage types that set the trap off, the layers and
 * surfaces it affects, and its sounds. Most values are private serialized fields behind read-only
 * getters. The effect, immobilize and hit-layer settings are public fields that callers read
 * directly. TryGetTargetProperty picks the per-target settings that apply to a given target and
 * instigator.
 */
using System;
using Elnevel.Entity.Effects;
using Elnevel.Entity.Items;
using Elnevel.Players;
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
	[CreateAssetMenu(fileName = "Trap", menuName = "Entity/Weapon/Trap")]
	public class TrapConfig : EntityConfig
	{
		public PickupConfig Pickup
		{
			get
			{
				return this.pickup;
			}
		}

		public int ActionCountMax
		{
			get
			{
				return this.actionCountMax;
			}
		}

		public float ArmingTime
		{
			get
			{
				return this.armTime;
			}
		}

		public float DisarmingTime
		{
			get
			{
				return this.disarmTime;
			}
		}

		public float ReleaseCooldownTime
		{
			get
			{
				return this.releaseCooldown;
			}
		}

		public bool RequireGrounded
		{
			get
			{
				return this.requireGrounded;
			}
		}

		public float GroundDistanceMax
		{
			get
			{
				return this.groundDistanceMax;
			}
		}

		public float GroundNormalAngleMax
		{
			get
			{
				return this.groundNormalAngleMax;
			}
		}

		public LayerMask GroundLayer
		{
			get
			{
				return this.groundLayer;
			}
		}

		public DamageConfig Damage
		{
			get
			{
				return this.damage;
			}
		}

		public PhysicsForceConfig Force
		{
			get
			{
				return this.force;
			}
		}

		public DamageTypeConfig[] TriggerDamageTypes
		{
			get
			{
				return this.triggerDamageTypes;
			}
		}

		public SurfaceTypesBitmask EffectSurfaceMask
		{
			get
			{
				return this.effectSurfaceMask;
			}
		}

		public SoundAsset ArmingSound
		{
			get
			{
				return this.armSound;
			}
		}

		public SoundAsset DisarmSound
		{
			get
			{
				return this.disarmSound;
			}
		}

		public SoundAsset TriggerSound
		{
			get
			{
				return this.triggerSound;
			}
		}

		/// <summary>
		/// Tells whether a damage of this type is one of the types that set the trap off, using
		/// DamageHelper.Contains over triggerDamageTypes.
		/// </summary>
		public bool HasTriggerDamageType(DamageTypeConfig damageType)
		{
			return DamageHelper.Contains(this.triggerDamageTypes, damageType);
		}

		/// <summary>
		/// Scans targetProperties in array order and returns the first entry whose
		/// AllowEntityTarget accepts this target and instigator, so an earlier entry wins when
		/// several would match. With an empty array, or no match, property is set to null and the
		/// result is false.
		/// </summary>
		public bool TryGetTargetProperty(EntityBehaviour target, EntityBehaviour instigator, out TrapTargetProperty property)
		{
			int propertyCount = this.targetProperties.Length;
			for (int i = 0; i < propertyCount; i++)
			{
				property = this.targetProperties[i];
				if (property.AllowEntityTarget(target, instigator))
				{
					return true;
				}
			}
			property = null;
			return false;
		}

		[SerializeField]
		[Header("Trap")]
		private PickupConfig pickup;

		[SerializeField]
		private int actionCountMax = 1;

		[SerializeField]
		private float armTime = 1.5f;

		[SerializeField]
		private float disarmTime = 0.5f;

		[SerializeField]
		private float releaseCooldown = 3f;

		/// <summary>
		/// These public fields have no getters, so other code reads and writes them directly.
		/// </summary>
		public bool clearEffectOnRelease;

		public EntityEffect effect;

		public bool immobilize;

		public float immobilizeResetTime;

		[SerializeField]
		[Header("Conditions")]
		private bool requireGrounded;

		[SerializeField]
		private float groundDistanceMax = 1f;

		/// <summary>
		/// The inspector limits this angle to the range 0 to 180, and the default is 90.
		/// </summary>
		[SerializeField]
		[Range(0f, 180f)]
		private float groundNormalAngleMax = 90f;

		/// <summary>
		/// Defaults to a mask that contains only the World layer.
		/// </summary>
		[SerializeField]
		private LayerMask groundLayer = LayerHelper.CreateMask(new int[]
		{
			(int)LayerHelper.World
		});

		[SerializeField]
		private DamageConfig damage;

		[SerializeField]
		private PhysicsForceConfig force;

		/// <summary>
		/// Starts as an empty array rather than null, so a new asset has no trigger damage types
		/// until some are added.
		/// </summary>
		[SerializeField]
		private DamageTypeConfig[] triggerDamageTypes = Array.Empty<DamageTypeConfig>();

		/// <summary>
		/// Order matters here, because TryGetTargetProperty returns the first matching entry.
		/// </summary>
		[SerializeField]
		[Header("Target")]
		private TrapTargetProperty[] targetProperties = Array.Empty<TrapTargetProperty>();

		/// <summary>
		/// Defaults to the Player and AI layers; this public field has no getter.
		/// </summary>
		[Header("Targets")]
		public LayerMask hitLayer = LayerHelper.CreateMask(new int[]
		{
			(int)LayerHelper.Player,
			(int)LayerHelper.AI
		});

		/// <summary>
		/// Defaults to every surface type.
		/// </summary>
		[SerializeField]
		private SurfaceTypesBitmask effectSurfaceMask = SurfaceTypesBitmask.All;

		[SerializeField]
		[Header("FX")]
		private SoundAsset armSound;

		[SerializeField]
		private SoundAsset disarmSound;

		[SerializeField]
		private SoundAsset triggerSound;
	}
}
