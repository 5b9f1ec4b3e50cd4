/*
 * Holds the tuning for a flee task: when to flee, how far and how long the flee goal reaches, and
 * the predator, ally and safety settings. All of it is exposed read-only. The goal time and radius
 * are given as raw min/max pairs, so each caller picks its own value within them.
 */
using UnityEngine;

namespace Elnevel.AI.Tasks
{
    [CreateAssetMenu(fileName = "AIFlee", menuName = "Configs/AI/Tasks/Flee", order = 40)]
    public class AIFleeConfig : AITaskConfig
    {
        [SerializeField]
        private bool fleeIfOnFire = true;

        [SerializeField]
        private bool ignoreIfEnraged = true;

        [SerializeField]
        private float goalTimeMin = 3f;

        [SerializeField]
        private float goalTimeMax = 5f;

        /// <summary>
        /// The default radius band is 7 to 10, and the default time band is 3 to 5.
        /// </summary>
        [SerializeField]
        private float goalRadiusMin = 7f;

        [SerializeField]
        private float goalRadiusMax = 10f;

        [Header("Ally")]
        [SerializeField]
        private bool tryFindAlly;

        [SerializeField]
        private float allyDistanceMax = 10f;

        [Header("Predators")]
        [SerializeField]
        private bool runFromPredators;

        /// <summary>
        /// The inspector clamps this to a fraction from 0 to 1, not a 0–100 percentage. The default
        /// of 1 is the top of that range.
        /// </summary>
        [Tooltip("If the player health is above this percentage, the AI will attempt to flee")]
        [SerializeField, Range(0f, 1f)]
        private float playerHealthFleeThreshold = 1f;

        [Tooltip("If the predator health is above this percentage, the AI will attempt to flee")]
        [SerializeField, Range(0f, 1f)]
        private float predatorHealthFleeThreshold = 1f;

        [SerializeField]
        private float fleeRefreshTime = 1f;

        /// <summary>
        /// An int count, not a time. It defaults to 3 bounces.
        /// </summary>
        [Tooltip("Amount of times the agent bounces against walls before going to safety or being cornered, whichever applies")]
        [SerializeField]
        private int maxBounceCount = 3;

        [SerializeField]
        private float safetyTimer = 20f;

        /// <summary>
        /// Defaults to 4 allies.
        /// </summary>
        [SerializeField]
        private int allyCountToFightBack = 4;

        public bool FleeIfOnFire => fleeIfOnFire;

        public bool IgnoreIfEnraged => ignoreIfEnraged;

        public float GoalTimeMin => goalTimeMin;

        public float GoalTimeMax => goalTimeMax;

        public float GoalRadiusMin => goalRadiusMin;

        public float GoalRadiusMax => goalRadiusMax;

        public bool RunFromPredators => runFromPredators;

        public float PlayerHealthFleeThreshold => playerHealthFleeThreshold;

        public float PredatorHealthFleeThreshold => predatorHealthFleeThreshold;

        public float FleeRefreshTime => fleeRefreshTime;

        public int MaxBounceCount => maxBounceCount;
        
        public float SafetyTimer => safetyTimer;

        public int AllyCountToFightBack => allyCountToFightBack;

        /// <summary>
        /// Exposes allyDistanceMax under a shorter name.
        /// </summary>
        public float AllyDistance => allyDistanceMax;
    }
}
