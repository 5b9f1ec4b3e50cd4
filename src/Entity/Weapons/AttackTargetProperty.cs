/*
 * Serializable settings naming the entity groups and hit categories an attack affects, plus the
 * damage, physics force and effect it applies; the two Has methods test the stored flag masks.
 */
using System;
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
	[Serializable]
	public class AttackTargetProperty
	{
		[SerializeField]
		[EnumMask]
		private EntityGroupFlags entityGroupFlags = default;
		[SerializeField]
		[EnumMask]
		private AttackTargetHitFlags targetFlags = default;
		[Header("Effect")]
		[SerializeField]
		private DamageConfig damage = default;
		[SerializeField]
		private PhysicsForceConfig force = default;
		[SerializeField]
		private Elnevel.Entity.Effects.EntityEffect effect = default;

		public EntityGroupFlags EntityGroupFlags => entityGroupFlags;
		public AttackTargetHitFlags TargetFlags => targetFlags;
		public DamageConfig Damage => damage;
		public PhysicsForceConfig Force => force;
		public Elnevel.Entity.Effects.EntityEffect Effect => effect;

		public bool HasEntityGroupFlags(EntityGroupFlags flags)
		{
			// True when any bit of the argument overlaps the stored mask, not only when all do: a
			// stored mask 0b0101 with argument 0b0100 gives true, and an argument of zero always
			// gives false.
			return (entityGroupFlags & flags) != 0;
		}

		public bool HasTargetHitFlags(AttackTargetHitFlags flags)
		{
			return (targetFlags & flags) != 0;
		}
	}
}
