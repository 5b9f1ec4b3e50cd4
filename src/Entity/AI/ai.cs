/*
 * Declares AI animation-event kinds, combat condition and component bit flags, crouch conditions,
 * and morale reasons and levels; nothing here runs.
 */
namespace Elnevel.Entity.AI
{
    public enum AIAnimEventTypes
    {
        Sound = 0,
        Equipment = 1,
    }

    /// <summary>
    /// No member is 0, so a default or cleared value has no name and means no condition bit is set.
    /// </summary>
    public enum AICombatConditionFlags
    {
        LOS = 1 << 0,
        Unreachable = 1 << 1,
        Enraged = 1 << 2,
        NoEnrage = 1 << 3,
        CanMove = 1 << 4,
        CombatTime = 1 << 5,
        Item = 1 << 6,
    }

    public enum AICombatCrouchCondition
    {
        None = 0,
        Crouched = 1,
        Standing = 2,
    }

    public enum AIComponentFlags
    {
        None = 0,
        Health = 1 << 0,
        Mobility = 1 << 1,
        Interact = 1 << 2,
        Sense = 1 << 3,
        Targeting = 1 << 4,
        Think = 1 << 5,
        Combat = 1 << 6,
        Status = 1 << 7,
        Sound = 1 << 8,
        Equipment = 1 << 9,
        Inventory = 1 << 10,
        Flammable = 1 << 11,
        Sentry = 1 << 12,
    }

    /// <summary>
    /// These values count from 0 to 8 rather than using bits, so they must be compared whole:
    /// OR-ing LowHealth (1) and RecieveDamage (2) gives 3, which is AllyDamage.
    /// </summary>
    public enum AIMoraleFlags
    {
        None = 0,
        LowHealth = 1,
        RecieveDamage = 2,
        AllyDamage = 3,
        AllyDeath = 4,
        Trapped = 5,
        Incapacitated = 6,
        DealDamage = 7,
        TargetLowHealth = 8,
    }

    public enum AIMoraleLevel
    {
        None = 0,
        Low = 1,
        Normal = 2,
        High = 3
    }
}
