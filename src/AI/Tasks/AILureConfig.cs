/*
 * Holds the tuning for a lure task: the ranges for being drawn to a target, the path limits, the
 * act range, the timings for enter, action, out-of-reach and exit, the sound channel actions, the
 * combat sequences, and the satiation cooldown. Most distances also have a squared form so callers
 * can compare against squared distances. The sound channel actions are read by index, with
 * SoundChannelActionCount as the bound.
 */
using Elnevel.Entity.AI;
using Elnevel.Entity.Sound;
using UnityEngine;

namespace Elnevel.AI.Tasks
{
    [CreateAssetMenu(fileName = "AILure", menuName = "Entity/AI/Tasks/Lure")]
    public class AILureConfig : AITaskConfig
    {
        [SerializeField]
        private float lureRange = 15f;

        [SerializeField]
        private float newContactDistance = 10f;

        [SerializeField]
        private float stoppingDistance = 0.5f;

        /// <summary>
        /// Stored as a length, and PathLengthMaxSq squares it; the default 20 gives 400.
        /// </summary>
        [SerializeField]
        private float pathLengthMax = 20f;

        [SerializeField]
        private float partialPathRange = 5f;

        [SerializeField]
        private float enterDelayTime;
        
        [SerializeField]
        private float enterTime;

        [SerializeField]
        private LayerMask partialPathBlockLayer;
        
        [Header("Action")]
        [SerializeField]
        private float actionDelayTime = 0.5f;

        [SerializeField]
        private float actionTime = 1f;

        [SerializeField]
        private float actRange = 1f;

        /// <summary>
        /// Defaults to -1, which is exposed unchanged through OutOfReachDuration.
        /// </summary>
        [SerializeField]
        private float outOfReachDuration = -1f;
        
        [SerializeField]
        private EntitySoundChannelAction[] soundChannelActions;

        [SerializeField]
        private AICombatSequence actionSequence;

        [Header("Out of Reach")]
        [SerializeField]
        private AICombatSequence outOfReachSequence;
        
        [Header("Exit")]
        [SerializeField]
        private float exitTime;
        
        [SerializeField]
        private float targetCooldown = 5f;
        
        [Header("Satiation Cooldown")]
        [Tooltip("Can this AI be satiated by eating, or should they keep searching the scent targets")]
        [SerializeField]
        private bool canBeSatiated;
        
        [Tooltip("How long should they be satiated for")]
        [SerializeField]
        private float satiationCooldown = 60f;

        /// <summary>
        /// Defaults to true.
        /// </summary>
        [Tooltip("Should this AI chain scents before being satiated, or should they stop at the first one")]
        [SerializeField]
        private bool allowChaining = true;

        public float StoppingDistance => stoppingDistance;

        public float StoppingDistanceSq => stoppingDistance * stoppingDistance;

        public float LureRange => lureRange;

        /// <summary>
        /// With the default lureRange of 15, this gives 225.
        /// </summary>
        public float LureRangeSq => lureRange * lureRange;
        
        public LayerMask PartialPathBlockLayer => partialPathBlockLayer;

        public float PartialPathRange => partialPathRange;

        /// <summary>
        /// With the default of 5, this gives 25.
        /// </summary>
        public float PartialPathRangeSq => partialPathRange * partialPathRange;

        public float PathLengthMax => pathLengthMax;

        public float PathLengthMaxSq => pathLengthMax * pathLengthMax;

        public float ActionDelayTime => actionDelayTime;

        public float ActionTime => actionTime;
        
        public float ActRange => actRange;

        /// <summary>
        /// With the default actRange of 1, the squared value is also 1, so both forms match only at
        /// this value.
        /// </summary>
        public float ActRangeSq => actRange * actRange;

        public float EnterTime => enterTime;

        public float EnterDelayTime => enterDelayTime;

        public float NewContactDistance => newContactDistance;

        /// <summary>
        /// With the default of 10, this gives 100.
        /// </summary>
        public float NewContactDistanceSq => newContactDistance * newContactDistance;

        public float ExitTime => exitTime;

        public float TargetCooldown => targetCooldown;

        public bool CanBeSatiated => canBeSatiated;

        public float SatiationCooldown => satiationCooldown;

        public bool AllowLureChaining => allowChaining;

        public int SoundChannelActionCount => soundChannelActions.Length;

        public AICombatSequence ActionSequence => actionSequence;

        public AICombatSequence OutOfReachSequence => outOfReachSequence;

        public float OutOfReachDuration => outOfReachDuration;

        /// <summary>
        /// There is no bounds check. Keep index below SoundChannelActionCount, or the array access
        /// throws.
        /// </summary>
        public EntitySoundChannelAction GetSoundChannelAction(int index)
        {
            return soundChannelActions[index];
        }
    }
}
