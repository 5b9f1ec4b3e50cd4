/*
 * Relation, faction, hostility and betrayal enums for AI. The flag enums use single bits so that
 * values combine into masks, and each Everything member is a precomputed union of its enum's bits.
 */
using System;
using UnityEngine;

namespace Elnevel.AI
{
    /// <summary>
    /// Flags for various groups of entity targets
    /// </summary>
	public enum AIRelationType
	{
		/// <summary>
		/// None is 0, so Enum.HasFlag(AIRelationType.None) is true for every value.
		/// </summary>
		None            = 0,
		Neutral         = 1 << 0,
		Allied          = 1 << 1,
		Enemy           = 1 << 2,
        Prey            = 1 << 3,
        Predator        = 1 << 4,
        Vermin          = 1 << 5,
		Opportunity     = 1 << 6
	}

    /// <summary>
    /// Which direction the relation goes
    /// </summary>
    public enum AIRelationDirection
    {
        ATowardsB,
        BTowardsA,
        Both
    }

    /// <summary>
    /// Bit 0 is unused here, so Player is 2.
    /// </summary>
    public enum AIFactionFlags
    {
        Player          = 1 << 1,
        Civilian        = 1 << 2,
        Trader          = 1 << 3,
        Guard           = 1 << 4,
        Monster         = 1 << 5,
        Minion          = 1 << 6,
        Vermin          = 1 << 7
    }

    /// <summary>
    /// Values match AIFactionFlags bit for bit, so a cast between the two keeps member names; for
    /// example, Guard is 16 in both.
    /// </summary>
    public enum AIFactionGroupFlags
    {
        Player          = 1 << 1,
        Civilian        = 1 << 2,
        Trader          = 1 << 3,
        Guard           = 1 << 4,
        Monster         = 1 << 5,
        Minion          = 1 << 6,
        Vermin          = 1 << 7
    }

    /// <summary>
    /// Never is 0, which means no hostility bit is set.
    /// </summary>
    public enum AIHostilityFlags
    {
        Never           = 0,
        Threat          = 1 << 0,
        Damage          = 1 << 1,
        Always          = 1 << 2
    }

    public enum AIBetrayalEntityFlag
    {
        None            = 0,
        AI              = 1 << 0,
        Player          = 1 << 1,
        /// <summary>
        /// Everything is 3, AI | Player.
        /// </summary>
        Everything      = AI | Player
    }

    public enum AIBetrayalStatusFlag
    {
        None            = 0,
        Complete        = 1 << 0,
        InProgress      = 1 << 1,
        /// <summary>
        /// Everything is 3, Complete | InProgress.
        /// </summary>
        Everything      = Complete | InProgress
    }

    public enum AIBetrayalTypeFlags
    {
        None            = 0,
        Damage          = 1 << 0,
        Inherited       = 1 << 1,
        Area            = 1 << 2,
        ReactTarget     = 1 << 3,
        Sound           = 1 << 4,
        /// <summary>
        /// Everything is 31, all five type bits.
        /// </summary>
        Everything      = Damage | Inherited | Area | ReactTarget | Sound
    }
}
