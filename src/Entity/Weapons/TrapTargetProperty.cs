/*
 * Serializable per-target settings for a trap: a filter deciding which entities it may act on,
 * delay times and action cost, optional snapping of the target to a bone with an offset, the self
 * and target damage, effect, component modifiers, force and sound to apply, and release behaviour.
 * Apart from getters it holds the filter check and a surface-type test against a bitmask.
 */
using System;
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
	[Serializable]
	public class TrapTargetProperty
	{
		/// <summary>
		/// Kept as a plain string and exposed as-is, unlike WeaponAttack, which turns its id into a
		/// cached PropertyName.
		/// </summary>
		[SerializeField]
		private string propertyId = default;
		[Header("Target")]
		[SerializeField]
		private EntityTargetFilterProperty targetFilter = default;
		[SerializeField]
		private bool ignoreCarryTarget = default;
		[Header("Effect")]
		[SerializeField]
		private float delayTimeMin = default;
		[SerializeField]
		private float delayTimeMax = default;
		[SerializeField]
		private int actionCost = default;
		[SerializeField]
		private bool snapTarget = default;
		[SerializeField]
		private Vector3 snapPositionOffset = default;
		[SerializeField]
		private EntityBoneConfig snapTargetBone = default;
		[SerializeField]
		private DamageConfig selfDamage = default;
		[SerializeField]
		private DamageConfig targetDamage = default;
		[SerializeField]
		private Elnevel.Entity.Effects.EntityEffect targetEffect = default;
		[SerializeField]
		[EnumMask]
		private SurfaceTypesBitmask targetEffectSurfaceMask = SurfaceTypesBitmask.All;
		[SerializeField]
		private EntityComponentModifier[] targetComponentModifiers = Array.Empty<EntityComponentModifier>();
		[SerializeField]
		private PhysicsForceConfig targetForce = default;
		[SerializeField]
		private float targetSoundDelayTime = default;
		[SerializeField]
		private Elnevel.Entity.Sound.EntitySoundCueParams targetSoundCue = default;
		[SerializeField]
		private float aiExitThinkDelay = default;
		[SerializeField]
		private float releaseTime = default;
		[SerializeField]
		private bool removeEffectOnRelease = default;

		public string PropertyId => propertyId;
		public bool IgnoreCarryTarget => ignoreCarryTarget;
		public float DelayTimeMin => delayTimeMin;
		public float DelayTimeMax => delayTimeMax;
		public int ActionCost => actionCost;
		public bool SnapTarget => snapTarget;
		public float AIExitThinkDelay => aiExitThinkDelay;
		public Vector3 SnapPositionOffset => snapPositionOffset;
		public EntityBoneConfig SnapTargetBone => snapTargetBone;
		public DamageConfig SelfDamage => selfDamage;
		public DamageConfig TargetDamage => targetDamage;
		public Elnevel.Entity.Effects.EntityEffect TargetEffect => targetEffect;

		public EntityComponentModifier[] TargetComponentModifiers => targetComponentModifiers;
		public PhysicsForceConfig TargetForce => targetForce;
		public float TargetSoundDelayTime => targetSoundDelayTime;
		public Elnevel.Entity.Sound.EntitySoundCueParams TargetSoundCue => targetSoundCue;
		public float ReleaseTime => releaseTime;
		public bool RemoveEffectOnRelease => removeEffectOnRelease;

		/// <summary>
		/// Delegates wholly to the configured EntityTargetFilterProperty, passing the same target
		/// and instigator.
		/// </summary>
		public bool AllowEntityTarget(EntityBehaviour target, EntityBehaviour instigator)
		{
			return targetFilter.AllowEntityTarget(target, instigator);
		}

		/// <summary>
		/// A mask of None here accepts every surface, even None. Otherwise the surface passes only
		/// if it is not None and all of its bits lie inside the mask: a mask of A|B accepts A and
		/// A|B but rejects A|C.
		/// </summary>
		public bool AllowSurfaceType(SurfaceTypesBitmask surfaceType)
		{
			return (targetEffectSurfaceMask == SurfaceTypesBitmask.None) ||
					(surfaceType != SurfaceTypesBitmask.None &&
					(targetEffectSurfaceMask & surfaceType) == surfaceType);
		}
	}
}
