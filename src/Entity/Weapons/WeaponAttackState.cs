/*
 * Weapon-state asset configuring one attack. It sets which targets and layers it may hit, and the
 * per-hit damage, effect, force, contact effects and attachments. It also sets the origin, offset,
 * direction and spread, the auto-hit range and angle, and placement rules with a highlight and
 * layers. Arrays hold hitscan, projectile, hitbox, trap, fire, guard and spawn events. It has no
 * behaviour beyond getters and an indexed guard lookup.
 */
using System;
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
	[CreateAssetMenu(fileName = "WeaponState", menuName = "Entity/Weapon/States/Attack")]
	public class WeaponAttackState : WeaponState
	{
		[Header("Target")]
		[SerializeField]
		[EnumMask]
		private AttackTargetHitFlags targetFlags = AttackTargetHitFlags.Enemies;
		[SerializeField]
		private LayerMask hitLayer = LayerHelper.CreateMask(LayerTypes.World, LayerTypes.Hitbox);
		[SerializeField]
		[EnumMask]
		private AttackHitFlags hitFlags = default;
		/// <summary>
		/// Defaults to one hit; ClearHitCount is exposed beside it as a separate flag.
		/// </summary>
		[SerializeField]
		private int hitCountMax = 1;
		[SerializeField]
		private bool clearHitCount = default;
		[SerializeField]
		private DamageConfig damage = default;
		[SerializeField]
		private Elnevel.Entity.Effects.EntityEffect effect = default;
		[SerializeField]
		private PhysicsForceConfig force = default;
		[SerializeField]
		private Elnevel.World.SurfaceContactFXTable contactTable = default;
		/// <summary>
		/// Defaults to 1, like hitCountMax.
		/// </summary>
		[SerializeField]
		private int contactSoundCountMax = 1;
		[SerializeField]
		private EntityBoneAttachParams[] contactAttachment = default;
		[SerializeField]
		private bool gibCorpse = default;

		[Header("Attack")]
		[SerializeField]
		private bool useOwnerModel = default;
		[SerializeField]
		private EntityBoneAttachParams origin = default;
		[SerializeField]
		[Range(0f, 360)]
		private int autoHitAngle = 360;
		[SerializeField]
		private float autoHitRange = default;
		[SerializeField]
		private Vector3 offset = default;
		[SerializeField]
		private Vector3 direction = default;
		[SerializeField]
		private Vector2 spread = default;

		[Header("Placement")]
		[SerializeField]
		private Rendering.PlaceHighlight highlight = default;
		/// <summary>
		/// Placement defaults: normal Vector3.up, clearance Vector3.one, and a maximum angle of
		/// 360.
		/// </summary>
		[SerializeField]
		private Vector3 placeAngleNormal = Vector3.up;
		[SerializeField]
		private Vector3 placeClearance = Vector3.one;
		[SerializeField]
		private float placeAngleMax = 360;
		[SerializeField]
		private LayerMask placeLayer = default;
		[SerializeField]
		private LayerMask placeBlockLayer = default;
		[SerializeField]
		private bool clearPlacement = default;

		[Header("Events")]
		[SerializeField]
		private WeaponHitscanEvent[] hitscans = Array.Empty<WeaponHitscanEvent>();
		[SerializeField]
		private WeaponProjectileEvent[] projectiles = Array.Empty<WeaponProjectileEvent>();
		[SerializeField]
		private WeaponHitboxEvent[] hitboxes = Array.Empty<WeaponHitboxEvent>();
		[SerializeField]
		private WeaponTrapEvent[] traps = Array.Empty<WeaponTrapEvent>();
		[SerializeField]
		private WeaponFireEvent[] fire = Array.Empty<WeaponFireEvent>();
		[SerializeField]
		private WeaponGuardProperty[] guards = Array.Empty<WeaponGuardProperty>();
		[SerializeField]
		private WeaponSpawnEvent[] spawn = Array.Empty<WeaponSpawnEvent>();


		public AttackTargetHitFlags TargetFlags => targetFlags;
		public AttackHitFlags HitFlags => hitFlags;
		public LayerMask HitLayer => hitLayer;
		public DamageConfig Damage => damage;
		public Elnevel.Entity.Effects.EntityEffect Effect => effect;
		public PhysicsForceConfig Force => force;
		public int HitCountMax => hitCountMax;
		public int GuardCount => guards.Length;
		public bool UseOwnerModel => useOwnerModel;
		/// <summary>
		/// DirectionOffset exposes the field named offset; the names differ but the value is the
		/// same.
		/// </summary>
		public Vector3 DirectionOffset => offset;
		public Vector3 Direction => direction;
		public Vector2 Spread => spread;
		public EntityBoneAttachParams Origin => origin;
		public WeaponHitscanEvent[] Hitscans => hitscans;
		public WeaponProjectileEvent[] Projectiles => projectiles;
		public WeaponHitboxEvent[] Hitboxes => hitboxes;
		public WeaponTrapEvent[] Traps => traps;
		public WeaponFireEvent[] Fire => fire;
		public WeaponGuardProperty[] Guards => guards;
		public WeaponSpawnEvent[] Spawns => spawn;
		public float AutoHitRange => autoHitRange;
		public float AutoHitAngle => autoHitAngle;
		public Elnevel.World.SurfaceContactFXTable ContactTable => contactTable;
		public int ContactSoundCountMax => contactSoundCountMax;
		public EntityBoneAttachParams[] ContactAttachment => contactAttachment;
		public Rendering.PlaceHighlight Highlight => highlight;
		public Vector3 PlaceNormal => placeAngleNormal;
		public Vector3 PlaceClearance => placeClearance;
		public float PlaceAngleMax => placeAngleMax;
		public LayerMask PlaceLayer => placeLayer;
		public LayerMask PlaceBlockLayer => placeBlockLayer;
		public bool ClearPlacement => clearPlacement;
		public bool ClearHitCount => clearHitCount;

		/// <summary>
		/// There is no bounds check here: an index outside 0..GuardCount-1 throws
		/// IndexOutOfRangeException.
		/// </summary>
		public WeaponGuardProperty GetGuardProperty(int index)
		{
			return guards[index];
		}
	}
}
