/*
 * Asset holding sniping-task tuning, grouped into start and exit delays, forgiveness times for low
 * and moderate detection, crouching conditions, the distance, size and relation a target must
 * have, the ranged attack with its cooldown and crouched variant, a melee fallback with its own
 * range and cooldown, and timing for target-lost cues. All values are exposed unchanged through
 * read-only properties, and task creation is inherited from the base class.
 */
using Elnevel.Entity.AI;
using UnityEngine;
namespace Elnevel.AI.Tasks {
    [CreateAssetMenu(fileName = "AISniping", menuName = "Entity/AI/Tasks/Sniping")]
    public class AISniperConfig : AITaskConfig {
        [Header("General")]
        [SerializeField] private bool  requireImmobile = true;
        [SerializeField] private float startDelay      = 2.0f;
        [SerializeField] private float exitDelay       = 2.0f;
        [Header("Alert Subroutine")]
        [SerializeField] private float lowDetectForgivenessTime      = 3.0f;
        [SerializeField] private float moderateDetectForgivenessTime = 2.0f;
        [Header("Crouching")]
        [SerializeField] private bool  enterCrouching   = true;
        [SerializeField] private float crouchingRangeMin = 20.0f;
        /// <summary>
        /// The default of -45 is negative; nothing in this class limits the field to positive
        /// values.
        /// </summary>
        [SerializeField] private float crouchingAngleMin = -45.0f;
        [Header("Target Conditions")]
        [SerializeField] private float targetDistanceMax = 100.0f;
        /// <summary>
        /// A flag set whose default combines Medium and Large, while relationType below defaults to
        /// Enemy alone.
        /// </summary>
        [SerializeField, EnumMask] private AITargetSize targetSize = AITargetSize.Medium | AITargetSize.Large;
        [SerializeField, EnumMask] private AIRelationType relationType = AIRelationType.Enemy;
        
        [Header("Sniper Attack")]
        [SerializeField] private float cooldown = 5.0f;
        /// <summary>
        /// The three combat sequence references have no default and stay null until assigned on the
        /// asset.
        /// </summary>
        [SerializeField] private AICombatSequence attackSequence;
        [SerializeField] private AICombatSequence crouchAttackSequence;
        [Header("Attack Conditions")]
        [SerializeField] private bool  requireLOS = true;
        [Header("Fallback Melee Attack")]
        [SerializeField] private float meleeRangeMax = 3.0f;
        [SerializeField] private float meleeCooldown = 3.0f;
        [SerializeField] private AICombatSequence meleeSequence;
        [Header("Sound")]
        [SerializeField] private float targetLostCueDelay = 1.0f;
        [SerializeField] private float targetLostCueCooldown = 10.0f;
        
        public float LowDetectForgivenessTime => lowDetectForgivenessTime;
        public float ModerateDetectForgivenessTime => moderateDetectForgivenessTime;
        public bool RequireImmobile => requireImmobile;
        public float TargetDistanceMax => targetDistanceMax;
        public AITargetSize TargetSize => targetSize;
        public AIRelationType RelationType => relationType;
        public bool RequireLOS => requireLOS;
        public bool EnterCrouching => enterCrouching;
        public float CrouchingRangeMin => crouchingRangeMin;
        public float CrouchingAngleMin => crouchingAngleMin;
        public float StartDelay => startDelay;
        public float ExitDelay => exitDelay;
        public float Cooldown => cooldown;
        public AICombatSequence AttackSequence => attackSequence;
        public AICombatSequence CrouchAttackSequence => crouchAttackSequence;
        public float MeleeRangeMax => meleeRangeMax;
        public float MeleeCooldown => meleeCooldown;
        public AICombatSequence MeleeSequence => meleeSequence;
        public float TargetLostCueDelay => targetLostCueDelay;
        public float TargetLostCueCooldown => targetLostCueCooldown;
    }
}
