/*
 * Sense data for AI: sense kinds both as a list and as bits, operations on sense sets, detection,
 * sorting and filtering flags, graded alert, detect, sight, hearing and threat levels, and the
 * serializable sight cone plus sight modifier values that describe what an AI can see and how
 * well.
 */
using System;
using UnityEngine;

namespace Elnevel.AI
{
    /// <summary>
    /// Explicit definition list for each type of sense
    /// </summary>
    public enum AISensoryTypes
    {
        None,
        Touch,
        Sight,
        Sound,
        Smell,
        Taste,
        Memory
    }

    /// <summary>
    /// Each flag is 1 &lt;&lt; (AISensoryTypes value - 1); for example, Smell is 4 in the list and
    /// 1 &lt;&lt; 3 = 8 here, and AISensoryTypes.None has no bit.
    /// </summary>
    public enum AISensoryTypeFlags
    {
        None            = 0,
        Touch           = (1 << 0),
        Sight           = (1 << 1),
        Sound           = (1 << 2),
        Smell           = (1 << 3),
        Taste           = (1 << 4),
        Memory          = (1 << 5),
    }

    public enum AISenseOperationFlags
    {
        None            = 0,
        Add             = 1 << 0,
        Set             = 1 << 1,
        Remove          = 1 << 2,
        Clear           = 1 << 3,
    }

    public enum AISenseHitFlags
    {
        None            = 0,
        Direct          = 1 << 0,
        Indirect        = 1 << 1
    }

    public enum AISenseProficiency
    {
        None,               // Cannot sense at all
        Low,                // Below average ability
        Normal,             // Average ability, what all AI use by default
        High,               // High ability sense
    }

    /// <summary>
    /// Levels rise from None at 0 to High at 3, so ordering comparisons rank severity.
    /// </summary>
    public enum AIAlertLevel
    {
        None,
        Low,
        Moderate,
        High
    }

    public enum AIDetectSenseFlags
    {
        None			= 0,
        LOS				= 1 << 0,
        FOV				= 1 << 1,
        /// <summary>
        /// Sightcast is 3; testing (flags &amp; Sightcast) == Sightcast needs both LOS and FOV,
        /// while a nonzero AND needs only one of them.
        /// </summary>
        Sightcast       = (LOS | FOV),
        Seen			= 1 << 2,
        Heard			= 1 << 3,
        Smelled			= 1 << 4,
        Attacked		= 1 << 5,
        FirstHand		= 1 << 6,
        DirectContact	= 1 << 7,
        SenseCombat		= 1 << 8
    }

    public enum AIDetectModifierFlags
    {
        None            = 0,
        Direct          = 1 << 0,
        Memory          = 1 << 1
    }

    /// <summary>
    /// Sort flags are bits, so Alive | Enemy is 9.
    /// </summary>
    public enum AIDetectSortFlags
    {
        None            = 0,
        Alive           = 1 << 0,
        Dead            = 1 << 1,
        Allied          = 1 << 2,
        Enemy           = 1 << 3,
        FirstHand       = 1 << 4,
        Alerting        = 1 << 5,
        Reactors        = 1 << 6,
        Players         = 1 << 7,
        AI              = 1 << 8
    }

    public enum AIFilterFlags
    {
        None            = 0,
        Mode            = 1 << 0,
        Alive           = 1 << 1,
        Dead            = 1 << 2,
        Allied          = 1 << 3,
        Enemy           = 1 << 4,
        Detectable      = 1 << 5,
        LOS             = 1 << 6,
        Searching       = 1 << 7,
        Combat          = 1 << 8
    }

    /// <summary>
    /// AIDetectLevel, AISightLevel and AIHearLevel share the same four names at 0 to 3, so casts
    /// between them keep the names.
    /// </summary>
    public enum AIDetectLevel
    {
        None,
        Low,
        Moderate,
        High
    }

    public enum AISightLevel
    {
        None,
        Low,
        Moderate,
        High
    }

    public enum AIHearLevel
    {
        None,
        Low,
        Moderate,
        High
    }

    /// <summary>
    /// Only three members, so High is 2, and casting a four-level High of 3 to this enum gives an
    /// unnamed value.
    /// </summary>
    public enum AIThreatLevel
    {
        None,
        Low,
        High
    }

    /// <summary>
    /// Bits begin at 1 &lt;&lt; 1, so Detectable is 2 and Searched is 4.
    /// </summary>
    public enum AISuspiciousFlags
    {
        Detectable      = 1 << 1,
        Searched        = 1 << 2
    }

    /// <summary>
    /// Snapshot of a suspicious object, whoever caused it, the alert level it raises, and its
    /// distance.
    /// </summary>
    public struct AISuspiciousInfo
    {
        public GameObject obj;
        public GameObject instigator;
        public AIAlertLevel alertLevel;
        public float distance;
    }

    /// <summary>
    /// The cone segment of the sight for determining visibility of targets
    /// </summary>
    public enum AISightConeTypes
    {
        Direct      = 1 << 0,
        Peripheral  = 1 << 1,
        DarkVision  = 1 << 2
    }

    [Serializable]
    public struct AISightCone
    {
        public AISightConeTypes coneType;
        public AIAlertLevel alertLevel;
        /// <summary>
        /// Range limits only the Inspector slider; code can still assign angles outside 0 to 360.
        /// </summary>
        [Range(0, 360)]
        public float angleXZ;
        [Range(0, 360)]
        public float angleY;
        public float range;
        /// <summary>
        /// Acuity is held between 0 and 1 only in the Inspector.
        /// </summary>
        [Range(0f, 1f)]
        public float acuity;
        public float heightAdvantage;
        public float heightPenalty;
    }

    /// <summary>
    /// Each base value pairs with a modifier, for light, exposure and motion.
    /// </summary>
    public struct AISightModifiers
    {
        public float baseLight;
        public float lightMod;
        public float baseExposure;
        public float exposureMod;
        public float baseMotion;
        public float motionMod;
    }
}
