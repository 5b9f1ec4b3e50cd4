/*
 * Holds an AI's movement settings as a ScriptableObject asset: per-speed-type speeds and
 * accelerations, facing speeds by alert level, ordered move stances, named move actions, crouch
 * probing, NavMesh link traversal, force damage and avoidance options. Runtime code reads the
 * asset through getters and lookup methods, and the methods here only read the serialized fields.
 * The exception is a dictionary of move actions keyed by action id, which is built on the first id
 * lookup and dropped in OnValidate so inspector edits are picked up on the next lookup. Move
 * stances are fetched by index, and indices past either end are clamped rather than rejected.
 */
using System;
using System.Collections.Generic;
using Elnevel.Entity;
using Elnevel.Entity.Sound;
using Elnevel.Sound;
using Elnevel.VFX;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Assertions;

namespace Elnevel.AI
{
    [CreateAssetMenu(fileName = "AIMobility", menuName = "Entity/AI/Mobility")]
    public class AIMobilityConfig : EntityMobilityConfig
    {
        [Header("AI")]
        [SerializeField] private AIUprightOrientation uprightOrientation;

        [Header("Motion")]
        [Tooltip("Modifiers for combat situations where your target is an AI or a Player and you need agent specific motion modifiers.")]
        [SerializeField] private AgentSpecificModifier[] perAgentCombatModifiers;
        /// <summary>
        /// Ordered list; lookups index it by the integer value of an AIMoveSpeedType, and
        /// TryGetBestAllowedMoveStance walks it from a desired index down to zero, so later entries
        /// stand for faster speed types.
        /// </summary>
        [SerializeField] private AIMobilityMoveStance[] motionStances;
        [SerializeField] private bool useBezierPathSmoothing;
        [SerializeField] private NavMeshLinkMotion navMeshLinkMotion;
        /// <summary>
        /// Start, loop and land sounds, plus the VFX below, are only exposed through getters here;
        /// nothing in this class plays them.
        /// </summary>
        [SerializeField] private SoundAsset navMeshLinkStartSound;
        [SerializeField] private SoundAsset navMeshLinkLoopSound;
        [SerializeField] private SoundAsset navMeshLinkLandSound;
        [SerializeField] private VFXSystem navMeshLinkVFX;
        [SerializeField] private CrouchSettings crouch;
        
        [Header("Actions")]
        [SerializeField] private AIMoveActionProperty[] moveActions;

        [Header("Physics")]
        [SerializeField][EnumMask] private AIMobilityForceDamageFlags forceDamageFlags;
        [SerializeField] private LayerMask forceDamageLayers;
        [SerializeField] private DamageConfig forceDamage;
        [SerializeField] private bool bypassPlayerBlock;
        
        [Header("Obstacle Avoidance")]
        [SerializeField] private bool overrideAvoidance;
        [SerializeField] private ObstacleAvoidanceType avoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        [SerializeField] private int avoidancePriority = 50;
        
        [Header("Legacy")]
        public Motion motion;
        public Facing facing;

        /// <summary>
        /// Built lazily from moveActions; null until the first id lookup, and null again after
        /// OnValidate clears it.
        /// </summary>
        private Dictionary<PropertyName, AIMoveActionProperty> moveActionDict;

        public AIUprightOrientation UprightOrientation => uprightOrientation;

        public AIMobilityForceDamageFlags ForceDamageFlags => forceDamageFlags;
        
        public int MotionStanceCount => motionStances.Length;
        public int MoveActionCount => moveActions.Length;
        
        public bool UseBezierPathSmoothing => useBezierPathSmoothing;

        public float AngularSpeed => facing.angularSpeed;

        public float WadeSpeedMod => motion.wadeSpeedMod;

        public LayerMask ForceDamageLayers => forceDamageLayers;
        public bool BypassPlayerBlocking => bypassPlayerBlock;
        public DamageConfig ForceDamage => forceDamage;
        public NavMeshLinkMotion NavMeshLinkMotionSettings => navMeshLinkMotion;

        public bool OverrideAvoidance => overrideAvoidance;
        public ObstacleAvoidanceType ObstacleAvoidanceType => avoidanceType;
        public int AvoidancePriority => avoidancePriority;

        public SoundAsset NavMeshLinkStartSound => navMeshLinkStartSound;
        public SoundAsset NavMeshLinkLoopSound => navMeshLinkLoopSound;
        public SoundAsset NavMeshLinkLandSound => navMeshLinkLandSound;

        public VFXSystem NavMeshLinkVFX => navMeshLinkVFX;

        public AgentSpecificModifier[] PerAgentCombatModifiers => perAgentCombatModifiers;
        public CrouchSettings Crouch => crouch;


        /// <summary>
        /// Guards moveActionDict; true only between CacheMoveActions and ClearMoveActionCache, so
        /// every id lookup checks it before touching the dictionary.
        /// </summary>
        private bool HasCachedMoveActions { get; set; }

        /// <summary>
        /// Runs when the asset changes in the editor: the cache is dropped first so the next id
        /// lookup rebuilds from the edited array, then each move action validates itself.
        /// </summary>
        private void OnValidate()
        {
            if (HasCachedMoveActions)
            {
                ClearMoveActionCache();
            }

            int actionCount = moveActions.Length;
            for (int i = 0; i < actionCount; i++)
            {
                moveActions[i].OnValidate();
            }
        }

        /// <summary>
        /// Converts the speed type to its integer value and defers to the clamping index overload,
        /// so a speed type past the end of motionStances yields the last stance.
        /// </summary>
        public bool TryGetMoveStance(AIMoveSpeedType speedType, out AIMobilityMoveStance moveStance)
        {
            return TryGetMoveStance((int) speedType, out moveStance);
        }

        /// <summary>
        /// Steps down from the desired speed index until the mobility allows a stance. E.g. with
        /// two stances and a desired index of 2, it tries stance 1 (clamped), then stance 1 again,
        /// then stance 0; if none is allowed, the out value is null and the result false.
        /// </summary>
        public bool TryGetBestAllowedMoveStance(AIMobility mobility, AIMoveSpeedType desiredSpeedType, out AIMobilityMoveStance moveStance)
        {
            for (int i = (int) desiredSpeedType; i >= 0; i--)
            {
                if (TryGetMoveStance(i, out moveStance) && mobility.IsMoveStanceAllowed(moveStance))
                {
                    return true;
                }
            }

            moveStance = null;
            return false;
        }

        /// <summary>
        /// Replaces any previous dictionary outright, so calling it twice leaves only the entries
        /// of the current array.
        /// </summary>
        private void CacheMoveActions()
        {
            moveActionDict = new Dictionary<PropertyName, AIMoveActionProperty>();

            int actionCount = moveActions.Length;
            for (int i = 0; i < actionCount; i++)
            {
                var action = moveActions[i];
                PropertyName actionId = action.ActionId;
                moveActionDict.Add(actionId, action);
            }

            HasCachedMoveActions = true;
        }
        
        /// <summary>
        /// Builds the cache on first use; with an empty moveActions array this still builds an
        /// empty dictionary and returns false.
        /// </summary>
        public bool HasMoveAction(PropertyName actionId)
        {
            if (!HasCachedMoveActions)
            {
                CacheMoveActions();
            }

            return moveActionDict.ContainsKey(actionId);
        }

        /// <summary>
        /// No bounds check: an out-of-range index throws from the array, unlike the
        /// TryGetMoveAction index overload.
        /// </summary>
        public AIMoveActionProperty GetMoveAction(int index)
        {
            return moveActions[index];
        }


        /// <summary>
        /// A stance matches only if it has every bit of navigationFlags set; asking for two flags
        /// fails on a stance that has only one of them. Passing no flags matches the first stance
        /// whenever any stance exists.
        /// </summary>
        public bool HasMoveStanceWithNavigationFlag(AINavigationTypes navigationFlags)
        {
            int moveStanceCount = motionStances.Length;
            for (int i = 0; i < moveStanceCount; i++)
            {
                if ((motionStances[i].NavigationFlags & navigationFlags) == navigationFlags)
                {
                    return true;
                }
            }

            return false;
        }
        
        /// <summary>
        /// Bounds-checked counterpart of GetMoveAction; any index outside 0 to MoveActionCount - 1
        /// gives false with a null action.
        /// </summary>
        public bool TryGetMoveAction(int index, out AIMoveActionProperty action)
        {
            if (MoveActionCount > 0 && index >= 0 && index < MoveActionCount)
            {
                action = moveActions[index];
                return true;
            }

            action = null;
            return false;
        }

        /// <summary>
        /// Skips building the cache when there are no move actions, so an empty array returns false
        /// without allocating a dictionary.
        /// </summary>
        public bool TryGetMoveAction(PropertyName actionId, out AIMoveActionProperty action)
        {
            if (MoveActionCount > 0)
            {
                if (!HasCachedMoveActions)
                {
                    CacheMoveActions();
                }

                return moveActionDict.TryGetValue(actionId, out action);
            }

            action = null;
            return false;
        }
        
        private void ClearMoveActionCache()
        {
            moveActionDict = null;
            HasCachedMoveActions = false;
        }

        /// <summary>
        /// Unlike TryGetMoveStance, this does not clamp, so an index outside the array throws.
        /// </summary>
        public AIMobilityMoveStance GetMotionStance(int index)
        {
            return motionStances[index];
        }
        
        public bool TryGetMoveStance(int index, out AIMobilityMoveStance moveStance)
        {
            // Safety + Forgiveness -> allow fetching even when the index does not exist (instead, return first or last).
            if (MotionStanceCount > 0)
            {
                // Out-of-range indices snap to the nearest end: with three stances, index 5
                // returns the stance at index 2 and index -1 returns the one at index 0.
                index = Mathf.Clamp(index, 0, motionStances.Length - 1);
                moveStance = motionStances[index];
                return true;
            }

            moveStance = null;
            return false;
        }
        
        /// <summary>
        /// Indexes the legacy speed range by the speed type's integer value; GetMoveAcceleration
        /// and GetMoveStepVolume use the same indexing on their own ranges.
        /// </summary>
        public float GetMoveSpeed(AIMoveSpeedType speedType)
        {
            return motion.speed[(int) speedType];
        }

        public float GetMoveAcceleration(AIMoveSpeedType speedType)
        {
            return motion.acceleration[(int) speedType];
        }

        public float GetMoveStepVolume(AIMoveSpeedType speedType)
        {
            return motion.stepVolume[(int) speedType];
        }

        /// <summary>
        /// No alert and any level not listed give 1, leaving facing speed unchanged; Low, Moderate
        /// and High pick the slow, normal and fast values of facing.speed.
        /// </summary>
        public float GetFaceSpeedModifier(AIAlertLevel alertLevel)
        {
            return alertLevel switch
            {
                AIAlertLevel.None => 1.0f,
                AIAlertLevel.Low => facing.speed.slow,
                AIAlertLevel.Moderate => facing.speed.normal,
                AIAlertLevel.High => facing.speed.fast,
                _ => 1.0f
            };
        }

        [Serializable]
        public class Motion
        {
            public bool enabled = true;

            public AISpeedRange speed = new AISpeedRange(3.0f, 5.0f, 12.0f);
            public AISpeedRange acceleration = new AISpeedRange(8.0f, 12.0f, 18.0f);

            public float transitionTime = 0.1f;
            
            [Header("Obstacle Avoidance")]
            public bool avoidObstacles = true;
            public LayerMask obstacleLayer;

            public LayerMask forceDamageLayers;
            public DamageConfig forceDamage;
            [Header("Physics")]
            public float wadeSpeedMod = 0.8f;

            [Header("Sound")]
            public AISpeedRange stepVolume = new AISpeedRange(1.0f, 1.0f, 1.0f);

            [Header("Debug")]
            public bool logMoveGoal;
            public bool showMoveGoal;
            public Color moveGoalColor = Color.white;
            public bool drawMovePath;
            public bool drawDoorPath;
            public Color movePathColor = Color.red;
        }

        [Serializable]
        public class Facing
        {
            public bool enabled = true;
            public Vector3 offset;
            public float angularSpeed = 180.0f;
            public AISpeedRange speed = new AISpeedRange(2.0f, 5.0f, 7.0f);
            
            [Header("Debug")]
            public bool logFaceGoal;
            public bool showFaceGoal;
            public Color faceGoalColor = Color.blue;
        }


        [Serializable]
        public class CrouchSettings
        {
            [SerializeField] private bool enabled;
            [Tooltip("The SphereCast's local positional offset, relative to this component's transform.")]
            [SerializeField] private Vector3 castPositionOffset = new Vector3(0, 2.5f, 0.5f);
            [Tooltip("The local angle offset (in degrees) to rotate the cast direction by. At 0, the cast direction will be equal to transform.up. At 90, the cast direction will be equal to transform.forward.")]
            [SerializeField][Range(0, 180)] private float castAngleOffset = 30.0f;
            [SerializeField] private float castDistance = 3.0f;
            [SerializeField] private float castRadius = 1.0f;
            [SerializeField] private LayerMask obstacleLayer;
            [Tooltip("The minimum amount of time (in seconds) that the AI should remain crouched if an obstacle is detected.")]
            [SerializeField] private float minimumCrouchTime = 0.4f;

            public bool Enabled => enabled;
            public LayerMask ObstacleLayer => obstacleLayer;
            public Vector3 CastPositionOffset => castPositionOffset;
            public float CastAngleOffset => castAngleOffset;
            public float CastDistance => castDistance;
            public float CastRadius => castRadius;
            public float MinimumCrouchTime => minimumCrouchTime;
        }
        
        
        [Serializable]
        public class NavMeshLinkMotion
        {
            [SerializeField] private bool hasCustomMotion;

            [Space]
            [SerializeField] private float gravityAccumulationFactor = 0.5f;
            [SerializeField] private float startPauseDelay = 0.35f;
            [SerializeField] private float endPauseDelay = 0.35f;
            [SerializeField] private float parabolaHeight = 4.0f;
            [SerializeField] private float holeEntryDuration = 1.00f;
            
            public bool HasCustomMotion => hasCustomMotion;
            public float GravityAccumulationFactor => gravityAccumulationFactor;
            public float StartPauseDelay => startPauseDelay;
            public float EndPauseDelay => endPauseDelay;
            public float ParabolaHeight => parabolaHeight;
            public float HoleEntryDuration => holeEntryDuration;
        }
    }


    /// <summary>
    /// Struct to store agent type, its stopping distance, perhaps later include modifiers and bools to indicate
    /// whether or not they are forcing motion or not when considering force damage within monster encounters.
    /// </summary>
    [Serializable]
    public class AgentSpecificModifier
    {
        [Tooltip("Supply the Navmesh Agent Type, if player then enter Player, if all then enter All")]
        public string agentType; // E.g "Scav, "Player"
        public AgentSpecificModifierData modifierData;

        /// <summary>
        /// For building entries in code; Unity fills serialized entries through its own
        /// deserialization rather than this constructor.
        /// </summary>
        public AgentSpecificModifier(string agentType, AgentSpecificModifierData modData)
        {
            this.agentType = agentType;
            modifierData = modData;
        }
    }

    [Serializable]
    public class AgentSpecificModifierData
    {
        public float stoppingDistance;
        public AgentSpecificModifierData(float sd)
        {
            stoppingDistance = sd;
        }
    }
}
