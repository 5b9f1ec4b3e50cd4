/*
 * Combat data: damage condition, hit, target-hit, damage type and critical bits, a sequential
 * damage type list, and modifiers for damage amount and poise damage per critical kind and per
 * entity group.
 */
using UnityEngine;

namespace Elnevel
{
	public enum DamageConditionFlags
	{
		None		= 0,
		Surprise	= 1,
		Silent		= 2,
		Flinch		= 4,
		Decapitation= 8,
		Gib         = 16,
		Gravity     = 32,
		Backstab    = 64
	}
	
	public enum AttackHitFlags
	{
		None        = 0,
		Guardable   = 1 << 0,
		Headshot    = 1 << 1,
		Backstab    = 1 << 2,
		Silent      = 1 << 3
	}

	public enum AttackTargetHitFlags
	{
		None = 0,
		Enemies = 1 << 0,
		Allies = 1 << 1,
		Self	= 1 << 2
	}

	/// <summary>
	/// Bits start at 1 &lt;&lt; 1 and do not line up with DamageTypes values, so conversion must go
	/// by name; for example, Poison is 3 there but 64 here.
	/// </summary>
	public enum DamageTypeFlags
	{
		None        = 0,
		Kinetic     = 1 << 1,
		Ballistic   = 1 << 2,
		Bleed       = 1 << 3,
		Fire        = 1 << 4,
		Explosive   = 1 << 5,
		Poison      = 1 << 6,
		Electric    = 1 << 7,
		Oxygen      = 1 << 8,
		Magic       = 1 << 9,
		Silver      = 1 << 10,
		Crush       = 1 << 11
	}
	public enum DamageTypes
	{
		None,
		Kinetic,
		Ballistic,
		Poison,
		Fire,
		Drown,
		Bleed,
		Crush
	}

	public enum DamageCriticalFlags
	{
		None        = 0,
		Backstab	= 1 << 1,
		Headshot    = 1 << 2,
		Gib         = 1 << 3,
		PoiseBreak  = 1 << 4
	}
    public struct DamageCriticalModifier
    {
        public DamageCriticalFlags criticalFlags;
        public float amountModifier;
        public float poiseDamageModifier;
    }
	public struct DamageTargetModifier
	{
		public Elnevel.Entity.EntityGroupFlags entityGroupFlags;
		public float amountModifier;
		public float poiseDamageModifier;
		/// <summary>
		/// Each target modifier can hold further modifiers keyed by critical flags.
		/// </summary>
		public DamageCriticalModifier[] criticalModifiers;
    }
}
