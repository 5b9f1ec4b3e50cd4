/*
 * Declares the shared animation vocabulary. String constants name animator states and parameters
 * for AI, weapons, the hand lantern, doors, levers, padlocks and bolts, and enums cover node
 * types, weights, ordering, play commands, node parameters, wrapping, parameter kinds and update
 * rates. Nothing here runs: the values carry meaning only where other code compares or passes
 * them. Most enums give each member one bit so values can be OR-ed. AnimationPlayFlags,
 * AnimationPlayPropertyMode, AnimatorParameterType and AnimatorUpdateEfficiency count upward
 * instead and must be matched whole.
 */
namespace Elnevel.Animation
{
    /// <summary>
    /// These are const, so each use is copied into the calling code at compile time, and changing a
    /// value means rebuilding every assembly that reads it. Several groups share the same text, for
    /// example AI_ATTACK and WEAPON_ATTACK are both "Attack", so a string alone cannot tell which
    /// group it came from.
    /// </summary>
    public static class AnimationNames
    {
        public const string AI_IDLE = "Idle";
        public const string AI_ALERT = "Alert";
        public const string AI_SPEED_TYPE = "SpeedType";
        public const string AI_FLINCH = "Flinch";
        public const string AI_FLINCH_SPEED = "FlinchSpeed";
        public const string AI_STUNNED = "Stunned";
        public const string AI_ATTACK = "Attack";
        public const string AI_ATTACK_TYPE = "AttackType";
        public const string AI_ATTACK_SEQ = "AttackSequence";
        public const string AI_ATTACK_WINDUP = "AttackWindup";
        public const string AI_ATTACK_ACTIVE = "AttackActive";
        public const string AI_ATTACK_RECOVERY = "AttackRecovery";
        public const string AI_ATTACK_SPEED = "AttackSpeed";
        public const string AI_SURPRISED = "Surprised";
        public const string AI_SEARCH = "Search";
        public const string AI_SCAN = "Scan";
        public const string AI_DEATH = "Death";
        public const string AI_CORPSE = "Corpse";
        public const string AI_CORPSE_STATE = "CorpseState";
        public const string AI_STOP = "Stop";
        public const string WEAPON_STATE = "WeaponState";
        public const string WEAPON_DRAWN = "Drawn";
        public const string WEAPON_HOLSTERED = "Holstered";
        public const string WEAPON_DRAW = "Draw";
        public const string WEAPON_HOLSTER = "Holster";
        public const string WEAPON_ATTACK = "Attack";
        public const string WEAPON_ATTACK_TYPE = "AttackType";
        public const string WEAPON_ATTACK_SEQ = "AttackSequence";
        public const string WEAPON_ATTACK_HOLD = "AttackHold";
        public const string WEAPON_ATTACK_DRY = "AttackDry";
        public const string WEAPON_GUARD_WINDUP = "GuardWindup";
        public const string WEAPON_GUARD_HOLD = "GuardHold";
        public const string WEAPON_GUARD_RELEASE = "GuardRelease";
        public const string WEAPON_CHECK_OPEN = "CheckOpen";
        public const string WEAPON_CHECK_CLOSE = "CheckClose";
        public const string WEAPON_RELOAD = "Reload";
        public const string WEAPON_RELOAD_OPEN = "ReloadOpen";
        public const string WEAPON_RELOAD_CLOSE = "ReloadClose";
        public const string WEAPON_RELOAD_EJECT = "ReloadEject";
        public const string WEAPON_RELOAD_FEED = "ReloadFeed";
        /// <summary>
        /// The hand lantern names repeat existing text: HANDLANTERN_DRAW and HANDLANTERN_HOLSTER
        /// equal WEAPON_DRAW and WEAPON_HOLSTER, and HANDLANTERN_IDLE equals AI_IDLE.
        /// </summary>
        public const string HANDLANTERN_DRAW = "Draw";
        public const string HANDLANTERN_IDLE = "Idle";
        public const string HANDLANTERN_HOLSTER = "Holster";
        public const string DOOR_OPEN = "Open";
        public const string DOOR_CLOSE = "Close";
        public const string LEVER_ON = "On";
        public const string LEVER_OFF = "Off";
        public const string LEVER_TURN_ON = "TurnOn";
        public const string LEVER_TURN_OFF = "TurnOff";
        public const string PADLOCK_LOCK = "Lock";
        public const string PADLOCK_UNLOCK = "Unlock";
        public const string BOLT_LATCH = "Latch";
        public const string BOLT_LATCHED = "Latched";
        public const string BOLT_UNLATCH = "Unlatch";
        public const string BOLT_UNLATCHED = "Unlatched";
    }

    /// <summary>
    /// Each node type is a single bit, so Queue | BlendTree1D is 3 and a mask test such as (type
    /// &amp; BlendTree2D) != 0 checks one kind.
    /// </summary>
    public enum AnimationNodeTypes
    {
        None = 0,
        Queue = 1 << 0,
        BlendTree1D = 1 << 1,
        BlendTree2D = 1 << 2,
    }

    public enum AnimationNodeWeightFlags
    {
        None = 0,
        Input = 1 << 0,
        Output = 1 << 1,
    }

    public enum AnimationOrderFlags
    {
        None = 0,
        Queue = 1 << 0,
        Interrupt = 1 << 1,
    }

    /// <summary>
    /// Members count from 0 to 3 instead of using bits, so two commands cannot be combined. An
    /// unset field of this type is 0, which is Play.
    /// </summary>
    public enum AnimationPlayFlags
    {
        Play = 0,
        Queue = 1,
        Pause = 2,
        Stop = 3,
    }

    public enum AnimationPlayPropertyMode
    {
        Animation = 0,
        Layer = 1,
    }

    /// <summary>
    /// Each parameter is its own bit, so one value can mark several parameters at once, for example
    /// BlendSpeed | AnimationSpeed = 4 | 8 = 12.
    /// </summary>
    public enum AnimationPlayableNodeParamFlags
    {
        None = 0,
        BlendPosition = 1 << 0,
        BlendClip = 1 << 1,
        BlendSpeed = 1 << 2,
        AnimationSpeed = 1 << 3,
        AnimationTime = 1 << 4,
    }

    /// <summary>
    /// Both flags are false in a default-constructed value.
    /// </summary>
    public struct AnimationQueueData
    {
        public bool enabled;
        public bool layerOutputControl;
    }

    public enum AnimationWrapFlags
    {
        None = 0,
        Loop = 1 << 0,
        Wait = 1 << 1,
    }

    /// <summary>
    /// Counted kinds, so a parameter has exactly one type; an unset field reads as Float.
    /// </summary>
    public enum AnimatorParameterType
    {
        Float = 0,
        Int = 1,
        Bool = 2,
        Trigger = 3,
        Play = 4,
    }

    /// <summary>
    /// None is 0, so a field of this type left unset selects None rather than Always.
    /// </summary>
    public enum AnimatorUpdateEfficiency
    {
        None = 0,
        Always = 1,
        Half = 2,
        Quarter = 3,
    }
}
