/*
 * Holds the tuning for a chase task: how the goal is chosen and refreshed, stop distances,
 * close-range modifiers, move actions, and the entry, kill and predator/prey settings. It also
 * links the move and attack configs that the chase relies on. Distances are also offered squared
 * so callers can compare them against squared distances. The close-proximity checks share one
 * rule: they apply only when closeProximityRange is above zero.
 */
using System;
using Elnevel.Animation;
using Elnevel.Entity.AI;
using UnityEngine;

namespace Elnevel.AI.Tasks
{
    [CreateAssetMenu(fileName = "AIChase", menuName = "Entity/AI/Tasks/Chase")]
    public class AIChaseTaskConfig : AITaskConfig
    {
        [SerializeField]
        private bool returnToLeash;

        [SerializeField]
        private AIGoalTargetFlags goalTarget = AIGoalTargetFlags.Target;

        [SerializeField]
        private float delay;

        /// <summary>
        /// EnumMask lets the inspector set several bits at once, and HasGoalFlags tests them.
        /// </summary>
        [SerializeField, EnumMask]
        private AIGoalUpdateFlags goalFlags;

        [SerializeField]
        private AIMoveSpeedType goalSpeedType = AIMoveSpeedType.Fast;
        
        [SerializeField]
        private bool goalDistanceLOS;
        
        [SerializeField]
        private float goalStopDistance = 1.5f;

        [SerializeField]
        private float goalUpdateTimeMin = 0.5f; 

        [SerializeField]
        private float goalUpdateTimeMax = 0.75f; 

        /// <summary>
        /// Min(0f) stops the inspector from entering negative values. Values set from code are not
        /// clamped.
        /// </summary>
        [SerializeField, Min(0f)]
        private float goalDistanceMin;

        [SerializeField, Min(0f)]
        private float goalDistanceMax;

        /// <summary>
        /// A value of zero or less turns off InCloseProximity and the close-range speed modifier.
        /// </summary>
        [SerializeField]
        private float closeProximityRange;

        [SerializeField]
        private float targetLOSTime = 1f;

        [SerializeField]
        private int targetLOSSpeedTypeMod;

        /// <summary>
        /// The only close-range modifier applied by GetMoveSpeedModifier. The acceleration and turn
        /// modifiers are only exposed through properties.
        /// </summary>
        [SerializeField]
        private float closeProximityMoveSpeedMod = 1f;

        /// <summary>
        /// Velocity modifier to apply when within close proximity radius.
        /// </summary>
        [SerializeField]
        private float closeProximityMoveAccelerationMod = 1f;

        /// <summary>
        /// Turn speed modifier to apply when within close proximity radius.
        /// </summary>
        [SerializeField]
        private float closeProximityTurnSpeedMod = 1f;

        /// <summary>
        /// Each entry's OnValidate is called from this asset's OnValidate.
        /// </summary>
        [Header("Move Actions")]
        [SerializeField]
        private AIMoveActionCueProperty[] moveActionProperties = Array.Empty<AIMoveActionCueProperty>();

        [SerializeField]
        private AIMoveConfig moveConfig;

        [SerializeField]
        private AIAttackTaskConfig attackConfig;

        [Header("Entry")]
        [SerializeField]
        private bool entrySequenceIsDrawAction;

        [SerializeField]
        private AICombatSequence entrySequence;

        [SerializeField]
        private float entryDelay;

        [Header("Kill")]
        [SerializeField]
        private float corpseStopDistance = 3f;

        [SerializeField]
        private AICombatSequence killSequence;

        [SerializeField]
        private bool playKillAnimation;

        [SerializeField]
        private AIModel.Animations killAnimation;

        [SerializeField]
        private bool useHealthBasedTargeting;

        [Header("Predator/Prey")]
        [Tooltip("The time to wait if your target becomes hidden")]
        [SerializeField]
        private float waitAfterHiddenTime = 3f;

        [SerializeField]
        private float targetIsHiddenCueDelay = 0.5f;

        [Tooltip("If predator health is below this threshold, agent will attack the predator")]
        [SerializeField]
        private float predatorHealthAttackThreshold;

        [Tooltip("If player health is below this threshold, agent will attack the player")]
        [SerializeField]
        private float playerHealthAttackThreshold = 0.2f;
        
        [Header("Animation")]
        [SerializeField]
        private float gripLayerBlend;

        public bool ReturnToLeash => returnToLeash;

        public AIGoalTargetFlags GoalTarget => goalTarget;
        
        public AIGoalUpdateFlags GoalFlags => goalFlags;

        public AIMoveSpeedType GoalSpeedType => goalSpeedType;

        public bool GoalDistanceLOS => goalDistanceLOS;

        public float Delay => delay;

        public float GoalStopDistance => goalStopDistance;

        /// <summary>
        /// Squared so it can be compared with squared distances, with no square root. For example,
        /// the default 1.5 gives 2.25.
        /// </summary>
        public float GoalStopDistanceSq => goalStopDistance * goalStopDistance;

        public float GoalUpdateTimeMin => goalUpdateTimeMin;

        public float GoalUpdateTimeMax => goalUpdateTimeMax;

        /// <summary>
        /// The value is not stored. Each read calls MathHelper.RandomFloat with the min and max
        /// again, so cache it if one value must be reused.
        /// </summary>
        public float GoalUpdateTime => MathHelper.RandomFloat(goalUpdateTimeMin, goalUpdateTimeMax);

        public float GoalDistanceMin => goalDistanceMin;

        public float GoalDistanceMax => goalDistanceMax;

        public float CorpseStoppingDistance => corpseStopDistance;

        /// <summary>
        /// With the default corpseStopDistance of 3, this gives 9.
        /// </summary>
        public float CorpseStoppingDistanceSq => corpseStopDistance * corpseStopDistance;

        public float TargetLOSTime => targetLOSTime;

        public bool PlayKillAnimation => playKillAnimation;
        
        public float CloseProximityMoveSpeedMod => closeProximityMoveSpeedMod;
        public float CloseProximityMoveAccelerationMod => closeProximityMoveAccelerationMod;
        public float CloseProximityTurnSpeedMod => closeProximityTurnSpeedMod;

        public int TargetLOSSpeedTypeMod => targetLOSSpeedTypeMod;

        /// <summary>
        /// The valid index range for GetMoveActionProperty is 0 up to this count minus one.
        /// </summary>
        public int MoveActionPropertyCount => moveActionProperties.Length;

        public AIModel.Animations KillAnimation => killAnimation;

        public AIMoveConfig MoveConfig => moveConfig;

        public AIAttackTaskConfig AttackConfig => attackConfig;

        public AICombatSequence KillSequence => killSequence;

        public bool UseHealthBasedTargeting => useHealthBasedTargeting;

        public float PlayerHealthAttackThreshold => playerHealthAttackThreshold;

        public float PredatorHealthAttackThreshold => predatorHealthAttackThreshold;

        public float WaitAfterHiddenTime => waitAfterHiddenTime;

        public float TargetHiddenCueDelay => targetIsHiddenCueDelay;

        public float GripLayerBlend => gripLayerBlend;

        public bool EntrySequenceIsDrawAction => entrySequenceIsDrawAction;

        public AICombatSequence EntrySequence => entrySequence;

        public float EntryDelay => entryDelay;

        /// <summary>
        /// Unity calls this in the editor when the asset changes or loads. It forwards to each move
        /// action property so each one can check its own values.
        /// </summary>
        private void OnValidate()
        {
            for (int i = 0, j = moveActionProperties.Length; i < j; i++)
            {
                moveActionProperties[i].OnValidate();
            }
        }

        /// <summary>
        /// True if any of the given bits is set, not all of them. For example, with goalFlags = A|B
        /// and flags = B|C the result is true. Passing no bits always returns false.
        /// </summary>
        public bool HasGoalFlags(AIGoalUpdateFlags flags)
        {
            return (goalFlags & flags) != 0;
        }

        /// <summary>
        /// The comparison is strict and squared. With a range of 2 the limit is 4, so
        /// distanceToTargetSq 3.9 is close and 4.0 is not. Callers must pass a squared distance.
        /// </summary>
        public bool InCloseProximity(float distanceToTargetSq)
        {
            if (closeProximityRange > 0f &&
                distanceToTargetSq < closeProximityRange * closeProximityRange)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Uses the same test as InCloseProximity, so change both together. Inside the range it
        /// returns closeProximityMoveSpeedMod, and outside or when the range is disabled it returns
        /// 1, which leaves the speed unchanged.
        /// </summary>
        public float GetMoveSpeedModifier(float distanceToTargetSq)
        {
            if (closeProximityRange > 0f &&
                distanceToTargetSq < closeProximityRange * closeProximityRange)
            {
                return closeProximityMoveSpeedMod;
            }

            return 1f;
        }

        /// <summary>
        /// There is no bounds check. An index outside the array throws IndexOutOfRangeException.
        /// </summary>
        public AIMoveActionCueProperty GetMoveActionProperty(int index)
        {
            return moveActionProperties[index];
        }
    }
}
