/*
 * Decides whether a weapon's guard blocks an incoming hit and changes the damage event in place.
 * TryGuardHit checks in order: the damage type must be listed, the hit direction must be within
 * angleMax, and the guard damage must stay within guardDamageLimit. Failing either of the first
 * two checks returns Fail at once. Exceeding the limit applies the break modifier and returns
 * Partial. Otherwise every damage-type property may modify the event and the result is Success.
 */
using Elnevel.VFX;
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
	[System.Serializable]
	public class WeaponGuardProperty
	{
		public float Duration { get { return duration; } }
		public int AngleMax { get { return angleMax; } }
		public SurfaceTypes GuardSurfaceType { get { return guardSurfaceType; } }
		public EntityModelFX GuardModelFX { get { return guardModelFX; } }
		public WeaponState BreakState { get { return breakState; } }
		public int BreakStateIndex { get { return breakStateIndex; } }

		[SerializeField] private float duration;
		[SerializeField, Range(0.0f, 360.0f)] private int angleMax = 180;
		[SerializeField] private EntityDamageTypeProperty[] damageTypeProperty;
		[SerializeField] private float autoHitRange;
		[SerializeField] private SurfaceTypes guardSurfaceType = SurfaceTypes.Metal;
		[SerializeField] private int breakThreshold = 1;
		[SerializeField] private int guardDamageLimit;
		[SerializeField] private EntityDamageModifierProperty guardDamageBreakModifier;
		[SerializeField] private EntityModelFX guardModelFX;
		[SerializeField] private WeaponState breakState;
		[SerializeField] private int breakStateIndex;

		public WeaponGuardResult TryGuardHit(WeaponEntity weapon, AttackHitInfo hitInfo, DamageEventInfo damageEvent)
		{
			DamageTypeConfig damageType = damageEvent.DamageType;
			DamageCriticalFlags damageCriticalFlags = damageEvent.criticalFlags;
			EntityDamageModifierGroup damageModifiers = damageEvent.ModifierGroup;
			Vector3 weaponPos = weapon.Position;
			Vector3 damageDir = hitInfo.direction;

			bool isGuardBreak = false;
			WeaponGuardResult result = WeaponGuardResult.None;

			// Check damage type.
			if (!HasDamageType(damageType))
			{
				result = WeaponGuardResult.Fail;
				return result;
			}

			// Check in-angle.
			if (angleMax < 360)
			{
				float angle = 0.0f;

				if (weapon.HasOwner)
				{
					EntityMobility mobility;
					if (weapon.Owner.TryGetComponent(EntityComponentFlags.Mobility, out mobility))
					{
						angle = mobility.GetFaceDirAngle(damageDir);
					}
					else
					{
						angle = MathHelper.Angle360(weapon.Owner.Transform.forward, damageDir);
					}
				}

				if (angle > angleMax)
				{
					result = WeaponGuardResult.Fail;
					return result;
				}
			}

			// Check guard damage.
			if (guardDamageLimit > 0)
			{
				isGuardBreak = damageEvent.GetGuardDamageAmount() > guardDamageLimit;
				if (isGuardBreak)
				{
					damageModifiers.Apply(guardDamageBreakModifier);
				}
			}

			result = isGuardBreak ? WeaponGuardResult.Partial : WeaponGuardResult.Success;

			// Apply damage modifiers.
			if (!isGuardBreak)
			{
				int damageTypeCount = damageTypeProperty.Length;
				if (damageTypeCount > 0)
				{
					for (int i = 0; i < damageTypeCount; i++)
					{
						damageTypeProperty[i].TryApplyModifier(damageEvent);
					}
				}
			}

			return result;
		}

		/// <summary>
		/// A linear scan of the damage-type properties; with an empty array it returns false, so
		/// every hit fails the guard.
		/// </summary>
		private bool HasDamageType(DamageTypeConfig damageType)
		{
			int count = damageTypeProperty.Length;
			if (count > 0)
			{
				for (int i = 0; i < count; i++)
				{
					if (damageTypeProperty[i].HasDamageType(damageType))
					{
						return true;
					}
				}
			}
			return false;
		}
	}
}
