/*
 * Asset holding the tuning values for a search task, created from the Entity/AI/Tasks/Search menu
 * and edited in the inspector. Every field is private and read through a property. Most properties
 * return the stored value and the Sq properties return squares. ScanDelay, ScanCooldown,
 * SweepTime, SweepRadius and SweepAngle instead call MathHelper with a min and max field on every
 * access. The two Get methods add a per-group amount to a distance, capped at a configured
 * maximum, and task creation comes from the AITaskConfig base, which builds a plain AITask.
 */
using UnityEngine;
using UnityEngine.Serialization;
namespace Elnevel.AI.Tasks {
    [CreateAssetMenu(fileName = "AISearch", menuName = "Entity/AI/Tasks/Search")]
    public class AISearchTaskConfig : AITaskConfig {
        [SerializeField] private float searchTimeMax = 120.0f;
        
        [Header("Subtrees")]
        [SerializeField] private AIMoveConfig  moveConfig;
        [Header("New Contact")]
        [SerializeField] private float newContactDelay     = 2.5f;
        [SerializeField] private float newContactCooldown  = 0.5f;
        [SerializeField] private float newContactThinkDelay = 0.65f;
        /// <summary>
        /// Range only limits the inspector slider to 0–180; a value assigned by other means is not
        /// clamped by this class.
        /// </summary>
        [SerializeField, Range(0.0f, 180.0f)] private float newContactFaceAngle = 90.0f;
        [Header("Lost Contact")]
        [SerializeField] private float lostContactTimeMin = 30.0f;
        /// <summary>
        /// Min and max share a default of 30, so unless an asset changes one of them they describe
        /// a single time.
        /// </summary>
        [SerializeField] private float lostContactTimeMax = 30.0f;
        [SerializeField] private float lostContactTimeGroupModifier = 0.1f;
        [SerializeField] private float lostContactCombatModifier    = 1.0f;
        [SerializeField] private float lostContactCorpseModifier    = 1.0f;
        [SerializeField] private float lostTargetTime = 10.0f;
        [Header("Enroute")]
        [SerializeField] private float enrouteDelay = 0.5f;
        [SerializeField] private AIDetectLevel enrouteRunDetectLevel = AIDetectLevel.High;
        [SerializeField] private float enrouteExitDistance = 4.0f;
        /// <summary>
        /// Both group exit-distance fields default to 0, which makes GetEnrouteExitDistance return
        /// the plain enrouteExitDistance until they are set.
        /// </summary>
        [SerializeField] private float enrouteGroupExitDistanceAddAmount;
        [SerializeField] private float enrouteGroupExitDistanceAddMax;
        [SerializeField] private float rerouteDistance       = 12.0f;
        [SerializeField] private float lostContactDistance   = 12.0f;
        [Header("Alert")]
        [SerializeField] private float alertTime = 4.0f;
        [Header("Scan")]
        [FormerlySerializedAs("scanDelay")]
        [SerializeField] private float scanDelayMin = 0.2f;
        [SerializeField] private float scanDelayMax = 0.2f;
        [SerializeField] private float      scanTime = 3.75f;
        [SerializeField] private float      scanExitTime;
        [SerializeField] private float      scanCooldownMin = 15.0f;
        [SerializeField] private float      scanCooldownMax = 20.0f;
        [SerializeField] private float      scanCueCooldown = 10.0f;
        [SerializeField] private AISenseModifierConfig scanSenseModifier;

        [SerializeField] private float sweepDelay = 2.5f;
        [SerializeField] private float sweepTimeMin = 0.5f;
        [SerializeField] private float sweepTimeMax = 2.5f;
        [SerializeField] private float sweepRadiusMin = 4.0f;
        [SerializeField] private float sweepRadiusMax = 12.0f;
        /// <summary>
        /// Stored as int even though the Range bounds are floats; SweepAngle draws from these
        /// through MathHelper.RandomInt, so its result is a whole number.
        /// </summary>
        [SerializeField, Range(0.0f, 360.0f)] private int sweepAngleMin = 90;
        [SerializeField, Range(0.0f, 360.0f)] private int sweepAngleMax = 270;
        [SerializeField, Range(0.0f, 1.0f)] private float recenterChance = 0.25f;
        [Header("Sweep")]
        [SerializeField] private LayerMask sweepBlockLayer;
        [SerializeField] private float lostTargetSweepRadiusMod = 1.5f;
        [SerializeField] private float sweepGroupCountRadiusAddAmount;
        [SerializeField] private float sweepGroupCountRadiusAddMax;
        [SerializeField] private float groupRadiusModifier = 0.1f;
        [SerializeField] private float newContactCueCooldown = 8.0f;
        
        [Header("Sound Cues")] 
        [SerializeField] private bool allowAmbientBarks;
        
        [Header("Cancel")] 
        [SerializeField] private bool allowCancel = true;
        [SerializeField] private float exitTime = 1.0f;
        [SerializeField] private float cancelContactDelay = 1.0f;
        [SerializeField] private float cancelCooldown = 10.0f;
        
        [Header("Factions")]
        [SerializeField] private AIFaction[] excludeFactions;
        
        public AIMoveConfig MoveConfig => moveConfig;
        public AISenseModifierConfig ScanSenseModifier => scanSenseModifier;
        public bool AllowAmbientBarks => allowAmbientBarks;
        public bool AllowCancel => allowCancel;
        public float SearchTimeMax => searchTimeMax;
        public float NewContactDelay => newContactDelay;
        public float NewContactCooldown => newContactCooldown;
        public float NewContactThinkDelay => newContactThinkDelay;
        public float NewContactCueCooldown => newContactCueCooldown;
        public float NewContactFaceAngle => newContactFaceAngle;
        public float LostContactTimeMin => lostContactTimeMin;
        public float LostContactTimeMax => lostContactTimeMax;
        public float LostTargetTime => lostTargetTime;
        public float LostContactTimeGroupModifier => lostContactTimeGroupModifier;
        public float LostContactCombatModifier => lostContactCombatModifier;
        public float LostContactCorpseModifier => lostContactCorpseModifier;
        public float LostTargetSweepRadiusMod => lostTargetSweepRadiusMod;
        public float EnrouteDelay => enrouteDelay;
        public AIDetectLevel EnrouteRunDetectLevel => enrouteRunDetectLevel;
        public float EnrouteExitDistance => enrouteExitDistance;
        public float LostContactDistance => lostContactDistance;
        public float RerouteDistance => rerouteDistance;
        /// <summary>
        /// The squared value lets callers compare against a squared distance without taking a
        /// square root; the default of 12 gives 144.
        /// </summary>
        public float RerouteDistanceSq => rerouteDistance * rerouteDistance;
        public float AlertTime => alertTime;
        /// <summary>
        /// Re-evaluated on every read, so a caller that needs the same delay twice has to keep the
        /// first result.
        /// </summary>
        public float ScanDelay => MathHelper.RandomFloat(scanDelayMin, scanDelayMax);
        public float ScanTime => scanTime;
        public float ScanExitTime => scanExitTime;
        public float ScanCooldown => MathHelper.RandomFloat(scanCooldownMin, scanCooldownMax);
        public float ScanCueCooldown => scanCueCooldown;
        public float SweepDelay => sweepDelay;
        public float SweepTime => MathHelper.RandomFloat(sweepTimeMin, sweepTimeMax) ;
        public float SweepRadiusMin => sweepRadiusMin;
        public float SweepRadiusMinSq => sweepRadiusMin * sweepRadiusMin;
        public float SweepRadiusMax => sweepRadiusMax;
        public float SweepRadius => MathHelper.RandomFloat(sweepRadiusMin, sweepRadiusMax);
        public int SweepAngle => MathHelper.RandomInt(sweepAngleMin, sweepAngleMax);
        public LayerMask SweepBlockLayer => sweepBlockLayer;
        public float SweepRecenterChance => recenterChance;
        public float GroupRadiusModifier => groupRadiusModifier;
        public float ExitTime => exitTime;
        public float CancelContactDelay => cancelContactDelay;
        public float CancelCooldown => cancelCooldown;

        /// <summary>
        /// Returns the serialized array itself, not a copy, so writes through it change the asset's
        /// data.
        /// </summary>
        public AIFaction[] ExcludeFactions => excludeFactions;

        /// <summary>
        /// Adds enrouteGroupExitDistanceAddAmount for each group member to enrouteExitDistance,
        /// with only the addition capped at enrouteGroupExitDistanceAddMax. A groupCount of zero or
        /// less returns the base unchanged. Example: base 4, amount 1, max 3 and groupCount 5 give
        /// an addition of 5, capped to 3, so the result is 7.
        /// </summary>
        public float GetEnrouteExitDistance(int groupCount) {
            float value = enrouteExitDistance;
            if (groupCount > 0) {
                float add = enrouteGroupExitDistanceAddAmount * groupCount;
                // The cap applies to the addition, never to the base; with the default max of 0,
                // any positive addition is cut to 0.
                if (add >= enrouteGroupExitDistanceAddMax) {
                    add = enrouteGroupExitDistanceAddMax;
                }
                value += add;
            }
            return value;
        }
        
        /// <summary>
        /// Returns only the group-based extra radius, not a full radius, so callers add it to a
        /// base such as SweepRadius themselves. Example: amount 0.5 and max 2 give 1.5 for
        /// groupCount 3, and 2 for groupCount 6 because 3 is capped; zero or negative counts give
        /// 0.
        /// </summary>
        public float GetSweepRadiusAddAmount(int groupCount) {
            float value = 0.0f;
            if (groupCount > 0) {
                value = sweepGroupCountRadiusAddAmount * groupCount;
                if (value >= sweepGroupCountRadiusAddMax) {
                    value = sweepGroupCountRadiusAddMax;
                }
            }
            return value;
        }
    }
}
