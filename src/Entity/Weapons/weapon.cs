/*
 * Declares the weapon vocabulary: actions, draw and reload states, chamber states and kinds,
 * attack modes, event triggers, and interrupt, eject, exit, inspect and show flags. Serializable
 * structs hold attack cooldowns, attack links, chambers and loaders. Nothing here runs. A chamber
 * kind n pairs with flag 1 << n, so Storage 1 matches WeaponChamberFlags.Storage 2.
 */
using Elnevel.Saving;

namespace Elnevel.Entity.Weapons
{
    public enum AttackReleaseTypes
    {
        None = 0,
        Activate = 1,
        Exit = 2,
        Cancel = 3,
        State = 4
    }

    public enum WeaponActions
    {
        None = 0,
        Idle = 1,
        Holster = 2,
        Draw = 3,
        Lower = 4,
        Raise = 5,
        Windup = 6,
        Attack = 7,
        Guard = 8,
        Inspect = 9,
        AmmoCheckOpen = 10,
        AmmoCheckClose = 11,
        AmmoTypeChange = 12,
        Reload = 13,
        GuardBreak = 14,
        Zoom = 15,
        SwimStroke = 16,
        Jump = 17,
        Exit = 18,
    }

    [System.Serializable]
    public struct WeaponAttackData
    {
        public float cooldownTimer;
    }

    /// <summary>
    /// Points into a weapon's attacks by position: the weapon's save id, then attack, sequence and
    /// state indices.
    /// </summary>
    [System.Serializable]
    public struct WeaponAttackLink
    {
        public SaveObjectId weaponId;
        public int attackIndex;
        public int sequenceIndex;
        public int stateIndex;
    }

    public enum WeaponAttackModes
    {
        Primary = 0,
        Secondary = 1
    }

    [System.Serializable]
    public struct WeaponChamberData
    {
        public WeaponChamberStates state;
        public int ammoCount;
    }

    public enum WeaponChamberFlags
    {
        None = 0,
        Firing = 1 << 0,
        Storage = 1 << 1,
    }

    /// <summary>
    /// Hidden is 0, so a default chamber reads as Hidden with zero ammo.
    /// </summary>
    public enum WeaponChamberStates
    {
        Hidden = 0,
        Empty = 1,
        Casing = 2,
        Loaded = 3
    }

    public enum WeaponChamberTypes
    {
        Firing = 0,
        Storage = 1,
    }

    public enum WeaponDrawStates
    {
        None = 0,
        Holstered = 1,
        Lowered = 2,
        Drawn = 3
    }

    public enum WeaponEjectFlags
    {
        None = 0,
        Casings = 1 << 0,
        Loaded = 1 << 1,
    }

    public enum WeaponEjectTargetFlags
    {
        World = 0,
        Inventory = 1,
    }

    public enum WeaponEventTriggerTypes
    {
        Start = 0,
        Time = 1,
        Frame = 2,
        End = 3
    }

    public enum WeaponExitFlags
    {
        None = 0,
        Manual = 1 << 0,
        Always = 1 << 1,
    }

    public enum WeaponGuardResult
    {
        None = 0,
        Fail = 1,
        Partial = 2,
        Success = 3,
    }

    public enum WeaponInputInterruptFlags
    {
        None = 0,
        ShareAttack = 1 << 0,
        ShareSequence = 1 << 1,
        ShareState = 1 << 2,
    }

    public enum WeaponInspectFlags
    {
        None = 0,
        FirstTime = 1 << 0,
        Always = 1 << 1,
        Manual = 1 << 2,
    }

    /// <summary>
    /// Bits start at 2 and no member is 0, so a cleared value has no name.
    /// </summary>
    public enum WeaponInterruptFlags
    {
        Input = 1 << 1,
        LOS = 1 << 2,
        Damage = 1 << 3,
        Flinch = 1 << 4
    }

    /// <summary>
    /// The array is null in a default value, and copies of the struct share it.
    /// </summary>
    [System.Serializable]
    public struct WeaponLoaderData
    {
        public WeaponChamberData[] chambers;
    }

    /// <summary>
    /// NumStates follows TurnEnd and so equals 9, the number of states including None; it can size
    /// arrays indexed by state, and to keep that count right it must stay last.
    /// </summary>
    public enum WeaponReloadStates
    {
        None = 0,
        Eject = 1,
        Open = 2,
        Feed = 3,
        Close = 4,
        CloseCycle = 5,
        TurnStart = 6,
        Turn = 7,
        TurnEnd = 8,

        NumStates,
    }

    public enum WeaponShowFlags
    {
        None = 0,
        Show = 1 << 0,
        Hide = 1 << 1,
    }

    /// <summary>
    /// Continue is 0, so an unset result means continue.
    /// </summary>
    public enum WeaponStateCompleteFlags
    {
        Continue = 0,
        Wait = 1,
        Complete = 2,
    }

    public enum WeaponAmmoUpdateFlags
    {
        None = 0,
        LoadedAmmo = 1 << 0,
        Model = 1 << 1,
        Item = 1 << 2,
    }
}
