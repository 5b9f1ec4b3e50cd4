using System;
using UnityEngine;

namespace Elnevel.AI
{
    /// <summary>
    /// Flag values for different types of targets
    /// </summary>
    public enum AITargetTypes
    {
        /// <summary>
        /// Bits start at 1 &lt;&lt; 1; All is 30, the four target bits together.
        /// </summary>
        None            = 0,
        Player          = 1 << 1,
        AI              = 1 << 2,
        Door            = 1 << 3,
        Object          = 1 << 4,
        All             = Player | AI | Door | Object
    }

    /// <summary>
    /// Flags for different sizes of targets
    /// </summary>
    public enum AITargetSize
    {
        /// <summary>
        /// All is 14, Small | Medium | Large.
        /// </summary>
        None            = 0,
        Small           = 1 << 1,
        Medium          = 1 << 2,
        Large           = 1 << 3,
        All             = Small | Medium | Large
    }

    public enum AITargetInstigatorFlags
	{
		None            = 0,
		Self            = 1 << 0,
		DamageSource    = 1 << 1,
		DamageInstigator = 1 << 2,
		MostDetected    = 1 << 3,
		CombatTarget    = 1 << 4
	}

    /// <summary>
    /// Values rise with priority, from None 0 to High 3.
    /// </summary>
    public enum AITargetPriority
    {
        None,
        Low,
        Moderate,       // Default
        High            // Threatened
    }

    public enum AIDistanceResult
    {
        None,
        Closer,
        Equal,
        Farther
    }

    public struct AITargetInfo
    {
        public GameObject obj;
        /// <summary>
        /// Squared distance skips a square root; compare it with range squared, e.g. a 10 m range
        /// is 100.
        /// </summary>
        public float distanceSq;
        public AITargetPriority priority;
        public AIRelationType relation;
    }

    /// <summary>
    /// Signifies something the AI is aware of, has threatened them, intruded, or damaged them, interrupted, etc
    /// </summary>
    public struct AIThreatInfo
    {
        public GameObject obj;
        public AIThreatLevel level;
        public AIThreatLevel peak;
        public AIThreatLevel assess;
        /// <summary>
        /// Squared, like AITargetInfo.distanceSq.
        /// </summary>
        public float distanceSq;
        public bool weaponDrawn;
        public bool damagedSelf;
        public bool damagedAlly;
        public bool inTerritory;
    }

    public enum AIThreatFlags
    {
        None            = 0,
        Weapon          = 1 << 1,
        Territory       = 1 << 2,
        Combat          = 1 << 3
    }
}
