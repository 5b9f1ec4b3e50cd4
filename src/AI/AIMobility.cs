/*
 * Drives an AI entity's movement on top of a Unity NavMeshAgent. It turns move goals into agent
 * destinations, speeds, stopping distances and area masks, steers facing and upright alignment,
 * and takes manual control of the agent for off-mesh links (parabolic jumps and hole links),
 * scripted move actions and timed lerps. OnUpdate runs timers, goal motion, facing, move actions,
 * link traversal, crouching and lerps. FixedUpdate handles ground and platform detection, ragdoll
 * gravity, knockback, stop damping and death checks. Goals flow SetMoveGoal → ApplyGoal →
 * SetMoveSpeed → ApplyMoveSpeed, obstacle avoidance swaps a goal in and restores it, and
 * AIMobilityData carries state across save and load.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Serialization;
using Elnevel.Animation;
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Players;
using Elnevel.Sound;
using Elnevel.Utility;
using Elnevel.VFX;
using Elnevel.World;
using Elnevel.Physics;
using Elnevel.AI.Tasks;

namespace Elnevel.AI
{
    public class AIMobility : EntityMobility
    {
        /// <summary>
        /// Static, so this one 512-entry corner buffer is shared by every AIMobility instance
        /// rather than allocated per agent.
        /// </summary>
        private static readonly Vector3[] _reusableCorners = new Vector3[512];
        /// <summary>
        /// Shared transition settings: OnJumpEnter uses them as the enter transition of the
        /// jump-enter clip and OnJumpStopMoving as the exit transition of the jump-exit clip.
        /// </summary>
        private static readonly AnimationPlayableTransitionParams jumpBlendTransition = new (true,0.15f, true);

        /// <summary>
        /// Yaw offsets in degrees, indexed by (int)RelativeDirection: Forward 0, Right 90, Left
        /// -90. TryAvoid starts its loop at index 1, so it only tries Right and then Left;
        /// CheckDirection and MoveDirection rotate the obstacle direction by these values.
        /// </summary>
        private static float[] FaceAngles = new float[]
        {
            0,                  //Forward
            90,                 //Right
            -90,                //Left
        };

        /// <summary>
        /// Timed straight-line move used by LerpPositionOverTime. OnUpdate calls Update and then
        /// warps to GetPosition each frame while IsActive; timer and isActive are serialized so an
        /// in-progress lerp survives through AIMobilityData.
        /// </summary>
        [Serializable]
        public struct LerpData
        {
            public readonly Vector3 Start;
            public readonly Vector3 End;
            public readonly float Duration;
            
            [SerializeField] private float timer;
            [SerializeField] private bool isActive;
            
            /// <summary>
            /// Ratio of elapsed time to Duration. It goes above 1 once the timer passes Duration;
            /// GetPosition still lands on End because Vector3.Lerp clamps its t to the 0..1 range.
            /// </summary>
            public float Completion => timer/Duration;
            public bool IsActive => isActive;

            public LerpData(Vector3 startPos, Vector3 endPos, float duration)
            {
                Start = startPos;
                End = endPos;
                Duration = duration;

                timer = 0f;
                isActive = true;
            }

            public Vector3 GetPosition()
            {
                return Vector3.Lerp(Start, End, Completion);
            }

            /// <summary>
            /// isActive is cleared only on the call after timer has reached Duration. With Duration
            /// 0.5 and steps of 0.2, the timer reads 0.2, 0.4 and 0.6, and the OnUpdate warps go to
            /// 40%, 80% and then End (1.2 clamped). The fourth call sees 0.6 ≥ 0.5 and deactivates,
            /// so no further warp happens.
            /// </summary>
            public void Update(float deltaTime)
            {
                if (!isActive)
                {
                    return;
                }

                if (timer >= Duration) isActive = false;
                timer += deltaTime;
            }
        }

        /// <summary>
        /// Snapshot returned by SaveData and read back by LoadData. delayMoveTime holds
        /// stopMoveTimer. The current move goal is not part of it, so LoadData reapplies whatever
        /// goal the component holds at load time.
        /// </summary>
        public struct AIMobilityData
        {
            public Vector3 navMeshPosition;
            public AIMoveGoal leashGoal;
            public NavMeshLinkData navLinkData;
            public LerpData lerpData;
            public bool immobile;
            public float delayMoveTime;
            public float immobilityTime;
            public float stopDistance;
            public bool isInSafeSpace;
            public Vector3 hidingPosition;
        }

        /// <summary>
        /// Per-link traversal state. It is rebuilt on the first frame of a link, detected by
        /// WasOnLink being false. OnLink is the manual "still traversing" flag, needed because the
        /// handlers disable the agent, which clears the agent's own off-mesh-link flag.
        /// </summary>
        [Serializable]
        public struct NavMeshLinkData
        {
            public NavMeshLinkState State;
            public AINavMeshLinkType Type;
            public NavMeshLinkHoleState HoleState;
            public Vector3 StartPos;
            public Vector3 EndPos;
            public Vector3 Center;
            public float Duration;
            public float Timer;
            public float ParabolaHeight;
            public bool OnLink;
            public bool WasOnLink;
        }

        /// <summary>
        /// Phases used by the jump handler only, in order StartPause → Moving → EndPause → None.
        /// Hole links use HoleState and Timer instead.
        /// </summary>
        public enum NavMeshLinkState
        {
            None,
            StartPause,
            Moving,
            EndPause
        }

        /// <summary>
        /// Chosen on link entry by which of the hole link's two points the entity is closer to.
        /// </summary>
        public enum NavMeshLinkHoleState
        {
            Entering,
            Exiting,
        }

        /// <summary>
        /// Cast to int to index FaceAngles.
        /// </summary>
        private enum RelativeDirection
        {
            Forward,
            Right,
            Left,
            Backward,
        }

        /// <summary>
        /// OnSetGoal fires from ApplyGoal when asked to. OnReachGoal fires at most once per applied
        /// goal, when UpdateMotion first sees the remaining distance within stopping distance;
        /// ApplyGoal re-arms it.
        /// </summary>
        public Action OnSetGoal;
        public Action OnReachGoal;

        /// <summary>
        /// Uses Unity's overloaded bool check, so a missing or destroyed agent reads as inactive
        /// instead of throwing.
        /// </summary>
        public bool IsAgentActive
        {
            get
            {
                if(!agent)
                    return false;

                return agent.isActiveAndEnabled;
            }
        }
        public bool PathPending => agent && agent.pathPending;
        public bool IsCrouched => isCrouched;
        /// <summary>
        /// Requires the base-class immobility to be off and motion enabled in the config; the
        /// stop-move delay timer is not part of this check.
        /// </summary>
        public bool CanMove => !IsImmobile && config.motion.enabled;
        /// <summary>
        /// Facing is locked while stopRotateTimer is positive; UpdateFacing counts it down.
        /// </summary>
        public bool AllowFacing => stopRotateTimer <= 0f;
        public bool InMoveAction { get => inMoveAction; private set => inMoveAction = value;}
        public bool HasGoal => HasMoveGoal;
        public bool HasLeashGoal => hasLeashGoal;
        public bool HasReachedGoal => hasReachedGoal;
        /// <summary>
        /// Reads the agent directly, so it is false whenever the agent is disabled, including
        /// during manual link traversal and platform riding.
        /// </summary>
        public bool IsOnPathableArea => agent.isOnNavMesh;
        public bool IsPathPartial => agent.pathStatus == NavMeshPathStatus.PathPartial;
        public bool HasObstacle => obstacleResult != AIPathObstacleResults.None;
        public float FaceAngle => faceRotation.eulerAngles.y;
        public float FaceStopAngle => faceStopAngle;
        public float AgentRadius => agent.radius;
        public int AgentTypeID => agent.agentTypeID;
        /// <summary>
        /// Setting a positive delay forces an instant Stopped speed. OnUpdate counts it down and
        /// restores currentMoveSpeedType when it and immobilityTimer both reach zero. Setting zero
        /// by hand does not restore speed by itself.
        /// </summary>
        public float StopMoveTime { get => stopMoveTimer; set { stopMoveTimer = value; if (stopMoveTimer > 0f) { ApplyMoveSpeed(AIMoveSpeedType.Stopped, true); } } }
        /// <summary>
        /// Routes through LockFaceDirection, so a positive value also turns off the agent's own
        /// rotation.
        /// </summary>
        public float StopRotateTime { get=>stopRotateTimer; set => LockFaceDirection(value); }
        public float StoppingDistance { get => agent.stoppingDistance; set => agent.stoppingDistance = value; }
        /// <summary>
        /// Squared so callers can compare against sqrMagnitude without a square root, as
        /// IsWithinStoppingDistance(Vector3) does.
        /// </summary>
        public float StoppingDistanceSq => agent.stoppingDistance * agent.stoppingDistance;
        /// <summary>
        /// Returns 0 instead of querying remainingDistance while the agent is off the navmesh.
        /// </summary>
        public float RemainingPathDistance
        {
            get
            {
                if (!agent.isOnNavMesh)
                    return 0;

                return agent.remainingDistance;
            }
        }
        public float Height => agent.height;
        public int MoveActionCount => config.MoveActionCount;
        public int AreaMask => agent.areaMask;
        public int BlockLayer => (int)config.blockLayer;
        /// <summary>
        /// Combines the agent flag with the manual OnLink flag because the custom link handlers
        /// disable the agent mid-traversal, which makes agent.isOnOffMeshLink false while the
        /// entity is still on the link.
        /// </summary>
        public bool IsOnNavMeshLink => agent.isOnOffMeshLink || navLinkData.OnLink;
        /// <summary>
        /// A hiding entity only counts as in the safe space once it has finished the hole link that
        /// took it there.
        /// </summary>
        public bool IsInSafeSpace => isInSafeSpace && !IsOnNavMeshLink;
        public bool HasNavAvoidance => hasNavAvoidance;
        public Vector3 currentPathGoal => currentGoal;
        public AIMoveSpeedType MoveSpeed => currentMoveGoal.speed;
        public AIMoveGoal MoveGoal => currentMoveGoal;
        public AIMoveGoal LastMoveGoal => lastMoveGoal;
        public AIMoveGoal LeashGoal => leashGoal;
        public AIFaceGoal FaceGoal => currentMoveGoal.face;
        public Vector3 AgentDestination => agent.destination;
        public AIPathObstacleResults ObstacleResult => obstacleResult;
        public bool BypassPlayerBlocking => config.BypassPlayerBlocking;
        public Collider Collider => col;
        /// <summary>
        /// Null when the agent holds no path, so callers must check before reading corners.
        /// </summary>
        public NavMeshPath CurrentPath
        {
            get
            {
                if (!agent.hasPath)
                    return null;

                return agent.path;
            }
        }


        private DifficultyPreset DifficultyPreset => GameManager.DifficultySettings.GetDifficultyPreset();
        /// <summary>
        /// Casts the inherited `of` to AIMobilityConfig; the result is null if it holds another
        /// type.
        /// </summary>
        private AIMobilityConfig config => of as AIMobilityConfig;
        /// <summary>
        /// Set by ApplyMoveSpeed once a move stance is found; from then on UpdateFacing takes
        /// angular speed from that stance instead of the config default.
        /// </summary>
        private bool HasMotionStance { get; set; } = false;

        /// <summary>
        /// Set by the SetMoveGoal overload that takes an agent type ID and cleared at the end of
        /// every ApplyMoveSpeed call, so the per-agent stopping distance applies to one speed
        /// application only.
        /// </summary>
        public bool UseTargetAgentID => useTargetSpecificMoveStances;
        public int TargetAgentID => targetAgentTypeID;
        private bool HasMoveGoal { get; set; } = false;
        private bool HasCreatedMoveActionData { get; set; } = false;
        /// <summary>
        /// Lets UpdateMoveActions skip the cooldown scan when no cooldown is running; the
        /// dictionary behind it is created lazily by CreateMoveActionData.
        /// </summary>
        private bool HasMoveActionCooldown { get; set; } = false;
        public override bool ShouldSave => self.IsActive;

        /// <summary>
        /// Gets the upright (surface-aligned) rotation in UpdateFacing. Start makes it default to
        /// this transform when the orientation is not Global and no controller was assigned.
        /// </summary>
        [SerializeField] private Transform alignmentController;
        [Header("Editor")]
        [SerializeField] private bool debugMode;
        [SerializeField] private bool drawGoalPoint;
        [SerializeField] private bool drawMovePath;
        [SerializeField] private bool drawDoorPath;
        [SerializeField] private bool drawCrouchGizmos;

        /// <summary>
        /// Blend time registered for the model's motion blend ID during initialization.
        /// </summary>
        private const float motionBlendTime = 0.1f;
        private const float goalUpdateTime = 0.1f;
        /// <summary>
        /// Degrees per second that alignmentController turns toward the upright rotation.
        /// </summary>
        private const float uprightSpeed = 45f;
        /// <summary>
        /// Ground normals at or beyond this many degrees from world up are ignored, and world up is
        /// used instead, so near-vertical hits do not flip the alignment.
        /// </summary>
        private const float uprightAngleMax = 87.5f;
        private const float faceStopAngle = 5f;
        /// <summary>
        /// These path tolerances: pathPointDeltaY is the largest vertical gap GetPathEdge accepts
        /// when checkDeltaY is set; pathFloorHeight is how far the ground probes cast down.
        /// </summary>
        private const float pathPointDeltaXZ = 5.5f;
        private const float pathPointDeltaY = 7.5f;
        private const float pathFloorHeight = 20f;
        private const float pathHeightOffset = 0.5f;
        /// <summary>
        /// Height above path corners at which IsDoorOnPath linecasts, so the lines pass through
        /// doors rather than the floor.
        /// </summary>
        private const float doorPathHeight = 2.5f;
        /// <summary>
        /// Default navmesh sample radius for FindClosestPathablePoint(Vector3).
        /// </summary>
        private const float pathableCheckDistance = 5.5f;
        private const float goalErrorMargin = 2.5f;
        /// <summary>
        /// Lerp rate for bleeding off residual velocity while Stopped: at a 0.02 s fixed step each
        /// step removes 36% of what remains.
        /// </summary>
        private const float stopMoveSpeed = 18f;
        /// <summary>
        /// Lerp rate for knockback decay: at a 0.02 s fixed step the force keeps 87% of its size
        /// each step.
        /// </summary>
        private const float knockbackDecay = 6.5f;
        /// <summary>
        /// Obstacle settings: probes run every obstacleCheckTime seconds, cast
        /// obstacleCheckDistance plus the shrunk radius ahead, ignore hits more than obstacleAngle
        /// degrees off the path direction, and switch to Ignore after obstacleStuckTime seconds
        /// stuck.
        /// </summary>
        private const float obstacleCheckTime = 0.25f;
        private const float obstacleCheckDistance = 1.5f;
        private const float obstacleCheckHeight = 0.25f;
        private const float obstacleRadiusModifier = 0.9f;
        private const float obstacleAngle = 90f;
        private const float obstacleStuckTime = 3f;
        private const int moveStateCount = 4;
        private const int maxPathCornerCount = 128;

        /// <summary>
        /// Mirrors agent.enabled only when changed through SetNavAgentEnabled or TryCreatePath.
        /// Direct writes in OnUpdateMobility and SetRagdollMode change agent.enabled without
        /// touching this flag.
        /// </summary>
        private bool isAgentActive = false;
        private bool hasReachedGoal = false;
        private bool hasLeashGoal = false;
        private bool inMoveAction = false;
        private bool isRagdolling = false;
        private bool hasNavAvoidance = false;
        private bool isGrounded = false;
        private bool wasGrounded = false;
        private bool isCrouched = false;
        private bool isStuck = false;
        private float moveActionTime = 0f;
        private float moveActionTimer = 0f;
        private float actionTimer;
        private float actionTime;
        private float currentMoveSpeed;
        private float lastMoveSpeed;
        private float targetMoveSpeed;
        private float currentMoveAcceleration;
        private float lastMoveAcceleration;
        private float targetMoveAcceleration;
        private float goalUpdateTimer;
        private float stopMoveTimer = 0f;
        private float stopRotateTimer;
        private float faceSpeed;
        /// <summary>
        /// Grows only while the obstacle result is Avoid and is reset whenever a new obstacle is
        /// recorded or cleared; ExecuteAvoidance compares it to obstacleStuckTime.
        /// </summary>
        private float stuckTimer;
        /// <summary>
        /// Downward velocity accumulated each fixed step while ragdolling, clamped to the config's
        /// terminal velocity.
        /// </summary>
        private float currentGravity = 0f;
        private float startFaceAngle;
        private float moveSpeedMod = 1f;
        private float moveSpeedState;
        private float obstacleTimer = 0f;
        private float startBaseOffset;
        /// <summary>
        /// Minimum time a crouch is held before HandleCrouchMotion probes overhead again.
        /// </summary>
        private float crouchTimer=0f;
        private Vector3 lastPosition;
        private Vector3 lastGoal;
        private Vector3 currentGoal;
        private Vector3 pushDirection;
        private Vector3 lastPushDirection;
        private Vector3 moveActionStartPos;
        private Vector3 moveActionEndPos;
        private Quaternion lastRotation;
        private Quaternion faceRotation;
        private AIMoveSpeedType delayedMoveSpeedType;
        /// <summary>
        /// The speed type last requested. It is kept even while a stop delay or immobility holds
        /// the agent at Stopped, so the request can be applied when those end.
        /// </summary>
        private AIMoveSpeedType currentMoveSpeedType;
        /// <summary>
        /// Goal to restore when an obstacle clears: the goal held when avoidance began, or one that
        /// SetMoveGoal received and held back during avoidance.
        /// </summary>
        private AIMoveGoal nextMoveGoal;
        private AIMoveGoal currentMoveGoal;
        private AIMoveGoal lastMoveGoal;
        private AIMoveGoal leashGoal;
        /// <summary>
        /// Reused goal instance that ExecuteAvoidance retargets and applies in place of the real
        /// goal.
        /// </summary>
        private AIMoveGoal avoidanceGoal;
        private AIFaceGoal nextFaceGoal;
        private Vector3 hidingPosition;
        private bool useTargetSpecificMoveStances = false;
        /// <summary>
        /// Per-agent-type modifiers keyed by navmesh agent type ID; built on first lookup.
        /// </summary>
        private Dictionary<int, AgentSpecificModifierData> perAgentModDict;
        private AIPathObstacleResults obstacleResult;
        private SoundParams stepSoundParams;
        private LerpData lerpData;
        private NavMeshLinkData navLinkData;
        private NavMeshHit navMeshHit;
        private NavMeshQueryFilter navMeshFilter;
        private RaycastHit raycastHit;
        /// <summary>
        /// Area mask captured at initialization; UpdateAgentAreaMask always derives the active mask
        /// from this value rather than from the current one.
        /// </summary>
        private int startingAreaMask;
        /// <summary>
        /// Index of the "Navlinks" navmesh area, or -1 when the project has no such area.
        /// </summary>
        private int navlinkIndex;
        /// <summary>
        /// Agent type whose per-agent modifiers the next ApplyMoveSpeed should use; ApplyMoveSpeed
        /// resets it to AIManager.NullNavID afterwards.
        /// </summary>
        private int targetAgentTypeID = -2;
        private AINavMeshLinkType navLinkType = AINavMeshLinkType.Jump;
        /// <summary>
        /// True while riding a moving platform with the agent disabled; FixedUpdate keeps running
        /// in that state so HandleMovingPlatforms can carry the entity.
        /// </summary>
        private bool onAMovingPlatform = false;
        private bool isInSafeSpace = false;
        private Vector3 lastPlatformPosition;
        /// <summary>
        /// Resolved from the link's owner on link entry; holeLink selects hole traversal and
        /// navMeshLinkCustomizer can override the jump arc height.
        /// </summary>
        private NavMeshLinkHole holeLink;
        private NavMeshLinkCustomizer navMeshLinkCustomizer;
        private AIMobilityMoveStance motionStance;
        private AIMoveActionProperty currentAction;
        private AIPathObstacle currentObstacle;
        private AIEntity obstacleAI;
        private Collider col;
        private PhysicsListener pModelBody;
        private PhysicsListener pModelFeet;
        private NavMeshAgent agent;
        private NavMeshPath path;
        private NavMeshPath reusablePath;
        private Rigidbody rb;
		private AIEntity self;
		private MovingPlatform activePlatform;
        private BreakableSurface breakableGroundSurface;
		private Dictionary<PropertyName, float> moveActionCooldownDict;

		private AINavMeshLinkType NavLinkType => navLinkType;

        /// <summary>
        /// Position comes from agent.nextPosition, the agent's simulated position. Link, lerp,
        /// leash, immobility and stop-delay state are included so an in-progress traversal or
        /// freeze can resume.
        /// </summary>
        public override object SaveData()
        {
            return new AIMobilityData
            {
                navMeshPosition = agent.nextPosition,
                leashGoal = leashGoal,
                navLinkData = navLinkData,
                lerpData = lerpData,
                immobile = immobile,
                delayMoveTime = stopMoveTimer,
                immobilityTime = immobilityTimer,
                stopDistance = agent.stoppingDistance,
                isInSafeSpace = isInSafeSpace,
                hidingPosition = hidingPosition,
            };
        }

        public override void LoadData(object dataIn)
        {
            if (dataIn is AIMobilityData data)
            {
                // Facing is taken from the transform as it stands now; no facing is restored from
                // the save.
                faceRotation = transform.rotation;
                tr.rotation = faceRotation;
                leashGoal = data.leashGoal;
                // The saved leash path is dropped; only its target, speed and facing carry over.
                leashGoal.path.Clear();
                stopMoveTimer = data.delayMoveTime;
                immobile = data.immobile;
                immobilityTimer = data.immobilityTime;
                // Copied before the agent is reset so the goal in memory, not a saved one, is what
                // gets repathed below.
                AIMoveGoal moveGoal = currentMoveGoal;

                if (self.Model && self.Model.RoomListener)
                {
                    self.Model.RoomListener.ClearRoomData();
                }

                // With the agent disabled and updatePosition off, the transform and the agent's
                // simulated position can both be set to the saved point without the agent pulling
                // the transform back. The agent stays disabled until SetNavAgentEnabled below.
                agent.enabled = false;
                agent.updatePosition = false;
                tr.position = data.navMeshPosition;
                agent.nextPosition = data.navMeshPosition;
                agent.updatePosition = true;
                agent.stoppingDistance = data.stopDistance;
                hasLeashGoal = true;
                navLinkData = data.navLinkData;
                navLinkType = data.navLinkData.Type;
                lerpData = data.lerpData;

                // A hole link cannot resume mid-traversal, so the entity is placed at the link's
                // end and both link flags are cleared, so the next link starts fresh.
                if (navLinkType == AINavMeshLinkType.Hole && navLinkData.OnLink)
                {
                    agent.Warp(navLinkData.EndPos);
                    navLinkData.OnLink = false;
                    navLinkData.WasOnLink = false;
                }

                isInSafeSpace = data.isInSafeSpace;
                hidingPosition = data.hidingPosition;

                // Restores the entity's hidden registration with the AI manager at its saved
                // hiding position.
                if (isInSafeSpace)
                {
                    GameManager.AIManager.SetHidden(gameObject, hidingPosition);
                }

                // Asleep entities, and those mid-jump, stay with the agent disabled. Otherwise the
                // current goal is repathed from the restored position; if no path can be built,
                // the goal is not reapplied.
                if (self.AIMode != AIModes.Asleep && !navLinkData.OnLink)
                {
                    SetNavAgentEnabled(true);

                    if (TryCreatePath(moveGoal.target, out AIPathInfo pathInfo))
                    {
                        moveGoal.path = pathInfo;
                        ApplyGoal(moveGoal, true, true);
                    }
                }

                // A jump that was in progress when saved resumes showing the fall animation.
                if (navLinkData.OnLink && self.Model && navLinkData.Type == AINavMeshLinkType.Jump)
                {
                    self.Model.PlayAnimation(AIModel.Animations.Fall);
                }

                if (self.Model)
                {
                    self.Model.UpdateSoundRoom();
                }
            }
        }

		/// <summary>
		/// Caches components and captures spawn state. The agent starts disabled and is turned on
		/// by Start, SetMoveGoal, TryCreatePath or LoadData.
		/// </summary>
		protected override void OnEntityInitialize()
        {
            base.OnEntityInitialize();

            self = entityBehaviour as AIEntity;
            agent = GetComponent<NavMeshAgent>();
            rb = GetComponent<Rigidbody>();
            col = GetComponent<Collider>();
            agent.enabled = false;
            isAgentActive = false;

            // Area index used by UpdateAgentAreaMask to add or remove navlink traversal.
            navlinkIndex = NavMesh.GetAreaFromName("Navlinks");
            startingAreaMask = agent.areaMask;
            // Filter built from the agent's settings at this moment; later area mask changes from
            // UpdateAgentAreaMask are not reflected in it.
            navMeshFilter = new NavMeshQueryFilter()
            {
                agentTypeID = agent.agentTypeID,
                areaMask = agent.areaMask,
            };
            startPosition = tr.position;
            startRotation = tr.rotation;
            faceRotation = startRotation;
            startFaceAngle = tr.rotation.eulerAngles.y;
            startBaseOffset = agent.baseOffset;

            currentObstacle = new AIPathObstacle();
            avoidanceGoal = new AIMoveGoal();
            motionStance = new AIMobilityMoveStance();
            reusablePath = new NavMeshPath();
            stepSoundParams = SoundParams.Default;
            stepSoundParams.instigator = self.gameObject;

            // Skipped when a leash goal was already provided, for example by LoadData, which sets
            // hasLeashGoal. Otherwise the leash is the spawn point, stopped, facing the spawn
            // forward.
            if (!hasLeashGoal)
            {
                leashGoal = new AIMoveGoal
                {
                    target = startPosition,
                    speed = AIMoveSpeedType.Stopped,
                    speedMod = 1f,
                    accelerationMod = 1f,
                    face = new AIFaceGoal(AIFaceType.SetDirection, tr.forward),
                };
                hasLeashGoal = true;
            }

            if (self.Model) 
            {
                // Both listeners may stay null when there is no model; later uses check HasModel
                // or the listener before reading them.
                pModelFeet = self.Model.GetPhysicsListener(EntityModelPhysicsFlags.Feet);
                pModelBody = self.Model.GetPhysicsListener(EntityModelPhysicsFlags.Body);
                self.Model.AddBlendTimer(AIModel.ANIM_MOTION_BLEND_ID, motionBlendTime);
            }
        }

        private void Start()
        {
			// Gives each agent a random avoidance priority so crowds do not all yield equally.
			// SetNavAvoidance replaces it when the config overrides avoidance.
			agent.avoidancePriority = MathHelper.RandomInt(0, 99);

            // With Global orientation the agent manages its own up axis; otherwise UpdateFacing
            // aligns alignmentController, which falls back to this transform.
            if (config.UprightOrientation == AIUprightOrientation.Global)
            {
                agent.updateUpAxis = true;
            }
            else if (alignmentController == null)
            {
                alignmentController = tr;
            }

            // Skipped when LoadData already enabled the agent, when asleep, or when resuming a
            // link, because the link handler controls the agent then.
            if (!isAgentActive && !self.IsAsleep && !navLinkData.OnLink)
            {
                SetNavAgentEnabled(true);
                SetNavAvoidance(true);
            }
        }

        /// <summary>
        /// Zero means update every frame. Link traversal and lerps advance by deltaTime and warp
        /// each call, so a longer interval would make them jump in coarse steps.
        /// </summary>
        public override float GetUpdateIntervalTime()
        {
            if(((agent && IsOnNavMeshLink) || lerpData.IsActive))
                return 0f;

            return base.GetUpdateIntervalTime();
        }

        protected override void OnUpdate(float deltaTime)
        {
            base.OnUpdate(deltaTime);

            // Stops early when the agent is off, unless a manual link or lerp still needs to move
            // the entity.
            if (!self.IsActive || (!agent.enabled && !navLinkData.OnLink && !lerpData.IsActive))
                return;

            if (isRagdolling) return;

            // Counts down the stop-move delay and immobility together, clamping at zero. With
            // stopMoveTimer 0.3 and 0.1 s frames, the third frame reaches zero; if immobility has
            // also ended, the requested speed type is applied again with default modifiers. While
            // either runs, any speed above zero is forced back to Stopped.
            if(stopMoveTimer > 0f || immobilityTimer > 0f)
            {
                if (stopMoveTimer > 0f)
                {
                    stopMoveTimer -= deltaTime;
                    if (stopMoveTimer < 0f) stopMoveTimer = 0f;
                }

                if(immobilityTimer > 0f)
                {
                    immobilityTimer -= deltaTime;
                    if (immobilityTimer < 0f) immobilityTimer = 0f;
                }
                
                if(stopMoveTimer <= 0f && immobilityTimer <= 0f)    
                {
                    ApplyMoveSpeed(currentMoveSpeedType, false);
                }
                else if (currentMoveSpeed > 0f)
                {
                    ApplyMoveSpeed(AIMoveSpeedType.Stopped, true);
                }
            }

			// Goal tracking and facing run only with an active goal; actions, links, crouching and
			// lerps run regardless.
			if (HasMoveGoal)
			{
				UpdateMotion(deltaTime);

				if (config.facing.enabled)
				{
					UpdateFacing(deltaTime);
				}
			}

			UpdateMoveActions(deltaTime);
			HandleNavMeshLinkMovement(deltaTime);
			HandleCrouchMotion(deltaTime);
            lerpData.Update(deltaTime);

            // The agent is warped rather than the transform being moved, so the agent's internal
            // position stays in step with the lerp.
            if (lerpData.IsActive)
            {
                if (agent)
                    agent.Warp(lerpData.GetPosition());
                else
                    transform.position = lerpData.GetPosition();
            }
        }

        protected void FixedUpdate()
        {
            // Runs while the agent is enabled, while riding a platform or while ragdolling; the
            // latter two disable the agent but still need physics handling.
            if (!self.IsActive || (!agent.enabled && !onAMovingPlatform && !isRagdolling))
                return;

            // Dead entities stop all mobility physics.
            if (self.HasComponent(AIComponentFlags.Health) && !self.Health.IsAlive)
                return;

            Vector3 currentPosition = tr.position;
            float dt = Time.fixedDeltaTime;
            var physics = config.Physics;

            // Adds accumulated gravity on top of the rigidbody's own velocity each step. With
            // GravityStrength 20 and a 0.02 s step, currentGravity grows by -0.4 per step (-0.4,
            // -0.8, -1.2 ...) until it hits the negative terminal velocity; the resulting vertical
            // velocity is clamped to that same floor.
            if (isRagdolling)
            {
                float gravityForce = physics.GravityStrength * dt;
                currentGravity -= gravityForce;
                float terminalVelocity = -physics.TerminalVelocity;
                if (currentGravity < terminalVelocity) currentGravity = terminalVelocity;

                float newYVelocity = rb.velocity.y + currentGravity;
                if (newYVelocity < terminalVelocity) newYVelocity = terminalVelocity;
                rb.velocity = new Vector3(rb.velocity.x, newYVelocity, rb.velocity.z);
            }
            else
            {
                // Ground, breakable-surface and platform probes run only when the entity moved
                // since the last fixed step.
                if (lastPosition != currentPosition)
                {
                    isGrounded = FindGroundSurface(out groundSurface);
                    FindBreakableSurface(groundSurface.collider);
                    FindMovingPlatform(groundSurface.collider);
                }

                // Immobile entities have agent velocity zeroed and speed forced to Stopped every
                // step.
                if (IsImmobile)
                {
                    agent.velocity = Vector3.zero;

                    ApplyMoveSpeed(AIMoveSpeedType.Stopped, true);
                }
                else
                {
                    if (IsOnPathableArea)
                    {
                        //horizontal knockback force
                        if (knockbackForce.sqrMagnitude > 0f)
                        {
                            // Knockback decays toward zero each step and is applied as a direct
                            // agent move. Once it falls below KnockbackForceMin it is zeroed,
                            // which ends the decay work.
                            knockbackForce = Vector3.Lerp(knockbackForce, Vector3.zero, knockbackDecay * dt);

                            if (knockbackForce.sqrMagnitude > physics.KnockbackForceMin * physics.KnockbackForceMin)
                                agent.Move(knockbackForce);
                            else knockbackForce = Vector3.zero;
                        }

                        // Stopped agents still carry velocity from their last move; it is lerped
                        // away instead of cut, so the stop eases out.
                        if (currentMoveSpeedType == AIMoveSpeedType.Stopped && !IsImmobile)
                        {
                            if (agent.velocity.sqrMagnitude > 0f)
                            {
                                agent.velocity = Vector3.Lerp(agent.velocity, Vector3.zero, dt * stopMoveSpeed);
                            }
                        }
                    }
                }

                HandleBreakableSurface();
            }

            // Run for every non-skipped step, ragdolling included.
            HandleMovingPlatforms();
            HandleAgentOffNavmesh();

            // Recorded for the next step's moved-since-last check.
            lastPosition = currentPosition;
            lastRotation = tr.rotation;
        }

        protected override bool ShouldSleep()
        {
            // Only dummy entities ask to sleep.
            if (self.IsDummy) return true;
            return false;
        }

        /// <summary>
        /// Custom link motion replaces the agent's automatic traversal only when the config enables
        /// it. On the first link frame, or when neither link component is cached, the owner is
        /// inspected: a valid NavMeshLinkHole selects Hole, anything else selects Jump, with a
        /// NavMeshLinkCustomizer read only for Jump links. With no owner found, the manual link
        /// flag is cleared and the link is left to the agent.
        /// </summary>
        private void HandleNavMeshLinkMovement(float deltaTime)
        {
            if (!config.NavMeshLinkMotionSettings.HasCustomMotion)
                return;

			if (IsOnNavMeshLink)
			{
				if (!navLinkData.WasOnLink || (!holeLink && !navMeshLinkCustomizer))
				{
					holeLink = null;
					navMeshLinkCustomizer = null;

					if (TryGetCurrentNavmeshOwner(out GameObject owner))
					{
						holeLink = owner.GetComponent<NavMeshLinkHole>();
						navLinkType = holeLink && holeLink.IsValid ? AINavMeshLinkType.Hole : AINavMeshLinkType.Jump;

						if (navLinkType != AINavMeshLinkType.Hole)
						{
							navMeshLinkCustomizer = owner.GetComponent<NavMeshLinkCustomizer>();

							if (navMeshLinkCustomizer) 
								navLinkType = AINavMeshLinkType.Jump;
						}
					}
					else
					{
						navLinkData.OnLink = false;
						return;
					}
				}

				// navLinkType can be Default after a hole link finishes; it is re-resolved on the
				// next link entry because WasOnLink is false then.
				switch (navLinkType)
				{
					case AINavMeshLinkType.Jump:
						agent.autoTraverseOffMeshLink = false;
						HandleJumpLinkMovement(deltaTime);
						break;
					case AINavMeshLinkType.Hole:
						agent.autoTraverseOffMeshLink = false;
						// Safe-space holes hide or unhide the entity; ordinary holes only move it
						// through.
						if (holeLink.IsLinkToSafeSpace)
						{
							HandleSafeSpaceHoleLinkMovement(deltaTime);
						}
						else
						{
							HandleHoleLinkMovement(deltaTime);
						}
						break;
				}
			}

			// Latched last, so next frame's handlers can tell the first frame of a link from later
			// ones.
			navLinkData.WasOnLink = IsOnNavMeshLink;
		}

		/// <summary>
		/// Once a grounded entity's platform starts moving, the agent is disabled and the entity
		/// made immobile. Each later step adds the platform's displacement, e.g. from (0,0,0) to
		/// (0.1,0,0) moves the entity +0.1 on x. When the platform stops, agent and mobility are
		/// restored. A living entity whose body is in water while riding is killed.
		/// </summary>
		private void HandleMovingPlatforms()
        {
            if (isGrounded && activePlatform)
            {
                if (activePlatform.InMotion)
                {
                    if (!onAMovingPlatform)
                    {
                        SetNavAgentEnabled(false);
                        SetImmobility(true);
                        onAMovingPlatform = true;
                        lastPlatformPosition = activePlatform.PlatformPosition;
                    }
                    else
                    {
                        Vector3 delta = activePlatform.PlatformPosition - lastPlatformPosition;
                        lastPlatformPosition = activePlatform.PlatformPosition;
                        agent.Warp(transform.position + delta);
                    }

                    if (self.HasModel && self.Model.HasPhysicsListener(EntityModelPhysicsFlags.Body) &&
                        pModelBody.InWater && self.TryGetComponent(EntityComponentFlags.Health, out EntityHealth health) && health.IsAlive)
                    {
                        DamageEventInfo damageInfo = new DamageEventInfo();
                        damageInfo.target = self.gameObject;

                        self.Health.Kill(damageInfo);
                    }
                }
                else
                {
                    if(onAMovingPlatform)
                    {
                        SetNavAgentEnabled(true);
                        SetImmobility(false);
                        onAMovingPlatform = false;
                    }
                }
            }
        }

        /// <summary>
        /// Called every non-ragdoll fixed step. When the registered ground surface has broken, the
        /// entity is killed as a gravity death credited to the surface's instigator, the agent is
        /// disabled and the registration is dropped so this runs only once.
        /// </summary>
        public void HandleBreakableSurface()
        {
            if (breakableGroundSurface && breakableGroundSurface.IsBroken())
            {
                DamageEventInfo damageInfo = new DamageEventInfo();
                damageInfo.target = self.gameObject;
                damageInfo.conditionFlags = DamageConditionFlags.Gravity;
                damageInfo.instigator = breakableGroundSurface.Instigator;

                self.Health.Kill(damageInfo);
                SetNavAgentEnabled(false);
                breakableGroundSurface.RemoveEntityMobility(this);
                breakableGroundSurface = null;
            }
        }

        /// <summary>
        /// An entity that is neither on the navmesh nor on a link and whose body listener reports
        /// water is killed if still alive.
        /// </summary>
        private void HandleAgentOffNavmesh()
        {
            if(!agent.isOnNavMesh && !IsOnNavMeshLink)
            {
                if (pModelBody && pModelBody.InWater)
                {
                    if (self.Health && self.Health.IsAlive)
                    {
                        DamageEventInfo damageInfo = new DamageEventInfo();
                        damageInfo.target = self.gameObject;

                        self.Health.Kill(damageInfo);
                    }
                }
            }
        }

		/// <summary>
		/// Prefers the legacy OffMeshLink component of the current link, then the agent's
		/// navMeshOwner (a component such as a link or surface). Returns false when neither exists.
		/// </summary>
		private bool TryGetCurrentNavmeshOwner(out GameObject owner)
		{
			if (agent.currentOffMeshLinkData.offMeshLink)
			{
				owner = agent.currentOffMeshLinkData.offMeshLink.gameObject;
				return true;
			}

			if(agent.navMeshOwner)
			{
				owner = (agent.navMeshOwner as Component).gameObject;
				return true;
			}

			owner = null;
			return false;
		}

		/// <summary>
		/// On the first frame the link's end is snapped to the navmesh within 2 units. Duration is
		/// distance / (0.75 · |gravity| · GravityAccumulationFactor): a 6-unit gap with gravity
		/// 9.81 and factor 1 takes 6 / 7.36 ≈ 0.82 s. The arc height comes from the customizer's
		/// override if it has one, else from the config.
		/// </summary>
		private void HandleJumpLinkMovement(float deltaTime)
        {
			float gravity = Mathf.Abs(UnityEngine.Physics.gravity.y);
			OffMeshLinkData linkData = agent.currentOffMeshLinkData;
            Vector3 forward = agent.transform.forward;

			if (!navLinkData.WasOnLink)
			{
				navLinkData = new NavMeshLinkData();

				navLinkData.OnLink = true;
				navLinkData.State = NavMeshLinkState.StartPause;
				navLinkData.StartPos = transform.position;
				navLinkData.Type = navLinkType;
				navLinkData.EndPos = NavMesh.SamplePosition(linkData.endPos, out navMeshHit, 2f, AreaMask) ? navMeshHit.position : linkData.endPos;
				navLinkData.Duration = (Vector3.Distance(navLinkData.StartPos, navLinkData.EndPos) / (gravity * 0.75f * config.NavMeshLinkMotionSettings.GravityAccumulationFactor));
				navLinkData.ParabolaHeight = navMeshLinkCustomizer && navMeshLinkCustomizer.TryGetOverriddenParabolaHeight(out float parabolaHeight) ? parabolaHeight : config.NavMeshLinkMotionSettings.ParabolaHeight;
				
                if (navLinkType == AINavMeshLinkType.Jump)
                    OnJumpEnter();
            }

            switch(navLinkData.State)
            {
                // Faces along the link's horizontal direction until StartPauseDelay passes. The
                // agent is then disabled and the entity snapped to the recorded start so the arc
                // begins from a known point.
                case NavMeshLinkState.StartPause:
                    navLinkData.Timer += deltaTime;
                    forward = (navLinkData.EndPos - navLinkData.StartPos).normalized;
                    forward.y = 0;
					agent.transform.rotation = Quaternion.LookRotation(forward, Vector3.up);

					if (navLinkData.Timer >= config.NavMeshLinkMotionSettings.StartPauseDelay)
                    {
                        navLinkData.State = NavMeshLinkState.Moving;
                        navLinkData.Timer = 0f;
                        SetNavAgentEnabled(false);
                        agent.Warp(navLinkData.StartPos);

						if (navLinkType == AINavMeshLinkType.Jump)
							OnJumpStartMoving();
					}
					break;
                // Position is a horizontal lerp plus an arc of 4·h·sin(π·progress). The peak at
                // progress 0.5 is 4·h above the straight line, so h 0.5 gives a 2-unit rise. mod
                // is left unclamped so reaching 1 ends the phase even though progress stops at 1.
                case NavMeshLinkState.Moving:
                    navLinkData.Timer += deltaTime;
                    float mod = navLinkData.Timer / navLinkData.Duration;
                    float progress = Mathf.Clamp01(mod);
                    Vector3 newPos = Vector3.Lerp(navLinkData.StartPos, navLinkData.EndPos, progress);
                    float gravityCompensation = navLinkData.ParabolaHeight * 4f * Mathf.Sin(progress * Mathf.PI);
                    forward = (navLinkData.EndPos - navLinkData.StartPos).normalized;
					forward.y = 0;
					newPos.y += gravityCompensation;
                    agent.Warp(newPos);
					agent.transform.rotation = Quaternion.LookRotation(forward, Vector3.up);

					if (mod >= 1f)
                    {
                        navLinkData.State = NavMeshLinkState.EndPause;
                        navLinkData.Timer = 0f;

						if (navLinkType == AINavMeshLinkType.Jump)
							OnJumpStopMoving();
					}
					break;
                // After EndPauseDelay the entity is snapped to the end and the link is completed,
                // or the agent is re-enabled. Automatic traversal is restored and the goal
                // repathed from the landing spot.
                case NavMeshLinkState.EndPause:
                    navLinkData.Timer += deltaTime;
					forward = (navLinkData.EndPos - navLinkData.StartPos).normalized;
					forward.y = 0;
					agent.transform.rotation = Quaternion.LookRotation(forward, Vector3.up);

					if (navLinkData.Timer >= config.NavMeshLinkMotionSettings.EndPauseDelay)
                    {
                        navLinkData.State = NavMeshLinkState.None;
                        navLinkData.Timer = 0f;
                        navLinkData.OnLink = false;
                        agent.Warp(navLinkData.EndPos);
                        
                        //There's a chance that this can happen, but NavMeshLinks don't properly setup coming from a link before it's finished
                        //Make sure the link is completed
                        if(agent.isOnOffMeshLink)
                        {
                            agent.CompleteOffMeshLink();
                        }
                        else
                        {
                            SetNavAgentEnabled(true);
                        }

                        // A stopped goal is retargeted to the landing position, so reapplying it
                        // does not send the entity anywhere.
                        if (currentMoveGoal.speed == AIMoveSpeedType.Stopped)
                        {
                            currentGoal = transform.position;
                            currentMoveGoal.path.Clear();
                            currentMoveGoal.target = currentGoal;
                        }

                        agent.autoTraverseOffMeshLink = true;
                        ReapplyCurrentGoal();

						if (navLinkType == AINavMeshLinkType.Jump)
							OnJumpExit();
					}
					break;
            }
        }

        /// <summary>
        /// Entering, when nearer the start point: the entity is marked hidden at once and slides
        /// from its position to the hole's animation target at its own height, then is warped to
        /// the far point when time is up. Exiting: it slides from the hole target, levelled to the
        /// start point's height, out to the start point and is unhidden at once. Traversal lasts
        /// HoleEntryDuration, ends only once Timer exceeds it, and then restores the agent,
        /// completes the link, resets the link type to Default and repathes.
        /// </summary>
        private void HandleSafeSpaceHoleLinkMovement(float deltaTime)
        {
			OffMeshLinkData linkData = agent.currentOffMeshLinkData;
			Vector3 forward = agent.transform.forward;

			if (!navLinkData.WasOnLink)
			{
				navLinkData = new NavMeshLinkData();

				navLinkData.OnLink = true;
				Vector3 startPoint = holeLink.GetStartPoint();
                Vector3 endPoint = holeLink.GetEndPoint();

                navLinkData.HoleState = Vector3.Distance(transform.position, startPoint) < Vector3.Distance(transform.position, endPoint) ? NavMeshLinkHoleState.Entering : NavMeshLinkHoleState.Exiting;

                switch (navLinkData.HoleState)
                {
                    case NavMeshLinkHoleState.Entering:
                        navLinkData.StartPos = transform.position;
                        navLinkData.Center = holeLink.StartHoleAnimationTargetPosition;
                        navLinkData.Center.y = navLinkData.StartPos.y;
                        navLinkData.EndPos = endPoint;
                        isInSafeSpace = true;
                        hidingPosition = self.Position;
                        GameManager.AIManager.SetHidden(gameObject, hidingPosition);
                        break;
                    case NavMeshLinkHoleState.Exiting:
                        navLinkData.StartPos = holeLink.StartHoleAnimationTargetPosition;
                        navLinkData.EndPos = startPoint;
                        navLinkData.StartPos.y = navLinkData.EndPos.y;
						isInSafeSpace = false;
						GameManager.AIManager.RemoveHidden(gameObject);
						break;
                }

                PlayHoleLinkVFX(holeLink.StartHoleVFXPosition);
				navLinkData.Type = navLinkType;
				navLinkData.Duration = config.NavMeshLinkMotionSettings.HoleEntryDuration;
				navLinkData.Timer = 0f;
				SetNavAgentEnabled(false);
				agent.Warp(navLinkData.StartPos);
			}

            navLinkData.Timer += deltaTime;
			float progress = Mathf.Clamp01(navLinkData.Timer / navLinkData.Duration);

			if (navLinkData.Timer > navLinkData.Duration)
			{
				navLinkData.State = NavMeshLinkState.None;
				navLinkData.Timer = 0f;
				navLinkData.OnLink = false;
                navLinkData.WasOnLink = false;
                navLinkData.Type = AINavMeshLinkType.Default;
                navLinkType = AINavMeshLinkType.Default;
                agent.Warp(navLinkData.EndPos);
				SetNavAgentEnabled(true);
				agent.CompleteOffMeshLink();
				agent.autoTraverseOffMeshLink = true;
				ReapplyCurrentGoal();
				return;
			}

            Vector3 newPos = transform.position;

            switch(navLinkData.HoleState)
            {
                case NavMeshLinkHoleState.Entering:
                    newPos = Vector3.Lerp(navLinkData.StartPos, navLinkData.Center, progress);
                    agent.Warp(newPos);
					break;
                case NavMeshLinkHoleState.Exiting:
                    // The exiting entity faces its direction of travel out of the hole.
                    transform.forward = (navLinkData.EndPos - navLinkData.StartPos).normalized;
                    newPos = Vector3.Lerp(navLinkData.StartPos, navLinkData.EndPos, progress);
					agent.Warp(newPos);
					break;
			}
		}

        /// <summary>
        /// Goes into the nearer hole, judged by squared distance. The entity slides from its
        /// position to that hole's animation target and, after HoleEntryDuration, is warped to the
        /// opposite point with the agent restored. VFX play at the near hole's VFX point when going
        /// to the start side, else at the end hole's animation target.
        /// </summary>
        private void HandleHoleLinkMovement(float deltaTime)
        {
			OffMeshLinkData linkData = agent.currentOffMeshLinkData;
			Vector3 forward = agent.transform.forward;

			if (!navLinkData.WasOnLink)
			{
				navLinkData = new NavMeshLinkData();

				navLinkData.OnLink = true;
                Vector3 startPoint = holeLink.GetStartPoint();
                Vector3 endPoint = holeLink.GetEndPoint();
                bool goingToStart = Vector3.SqrMagnitude(transform.position - startPoint) < Vector3.SqrMagnitude(transform.position - endPoint);
				navLinkData.StartPos = transform.position;
				navLinkData.Center = goingToStart ? holeLink.StartHoleAnimationTargetPosition : holeLink.EndHoleAnimationTargetPosition;
				navLinkData.EndPos = goingToStart ? endPoint : startPoint;
                Vector3 vfxPosition = goingToStart ? holeLink.StartHoleVFXPosition : holeLink.EndHoleAnimationTargetPosition;

                PlayHoleLinkVFX(vfxPosition);
				navLinkData.Type = navLinkType;
				navLinkData.Duration = config.NavMeshLinkMotionSettings.HoleEntryDuration;
				navLinkData.Timer = 0f;
				SetNavAgentEnabled(false);
				agent.Warp(navLinkData.StartPos);
			}

			navLinkData.Timer += deltaTime;
			float progress = Mathf.Clamp01(navLinkData.Timer / navLinkData.Duration);

			if (navLinkData.Timer > navLinkData.Duration)
			{
				navLinkData.State = NavMeshLinkState.None;
				navLinkData.Timer = 0f;
				navLinkData.OnLink = false;
				navLinkData.WasOnLink = false;
                navLinkData.Type = AINavMeshLinkType.Default;
                navLinkType = AINavMeshLinkType.Default;
                agent.Warp(navLinkData.EndPos);
				SetNavAgentEnabled(true);
				agent.CompleteOffMeshLink();
				agent.autoTraverseOffMeshLink = true;
				ReapplyCurrentGoal();
				return;
			}

            Vector3 newPos = transform.position;

            newPos = Vector3.Lerp(navLinkData.StartPos, navLinkData.Center, progress);

            agent.Warp(newPos);
        }

        /// <summary>
        /// Spawns and plays the configured link VFX at the point given; nothing happens when none
        /// is configured.
        /// </summary>
        private void PlayHoleLinkVFX(Vector3 position)
        {
            if (config.NavMeshLinkVFX)
            {
				VFXSystem vfx = GameObjectGenerator.Create<VFXSystem>(config.NavMeshLinkVFX, position, Quaternion.identity);
                vfx.Play();
			}
        }

        /// <summary>
        /// Move actions never crouch. On a link, it crouches if either end has something overhead.
        /// Elsewhere, a crouch is held for at least MinimumCrouchTime; after that the overhead
        /// probe runs every frame and each hit restarts the hold. For example, with a 1 s minimum
        /// an entity that clears an overhang stays crouched 1 s before standing. SetCrouched is
        /// called only when the state changes.
        /// </summary>
        private void HandleCrouchMotion(float deltaTime)
        {
            if (config.Crouch.Enabled)
            {
                bool crouch = isCrouched;

                if (InMoveAction)
                {
                    crouch = false;
                }
                else if(IsOnNavMeshLink)
                {
                    crouch = TryCheckAbove(navLinkData.StartPos + tr.rotation * config.Crouch.CastPositionOffset, config.Crouch.CastAngleOffset, 
                        config.Crouch.CastDistance, config.Crouch.CastRadius, config.Crouch.ObstacleLayer) || 
                        TryCheckAbove(navLinkData.EndPos + tr.rotation * config.Crouch.CastPositionOffset, config.Crouch.CastAngleOffset,
                        config.Crouch.CastDistance, config.Crouch.CastRadius, config.Crouch.ObstacleLayer);
                }
                else
                {
                    if(isCrouched && crouchTimer > 0f)
                    {
                        crouchTimer -= deltaTime;
                    }
                    else if(TryCheckAbove(tr.position + tr.rotation * config.Crouch.CastPositionOffset, config.Crouch.CastAngleOffset,
                        config.Crouch.CastDistance, config.Crouch.CastRadius, config.Crouch.ObstacleLayer))
                    {
                        crouch = true;
                        crouchTimer = config.Crouch.MinimumCrouchTime;
                    }
                    else
                    {
                        crouch = false;
                    }
                }

                if (crouch != isCrouched)
                    SetCrouched(crouch);
            }
        }

        /// <summary>
        /// Casts a sphere along the entity's up axis tilted by angleOffset degrees about its right
        /// axis, ignoring triggers.
        /// </summary>
        private bool TryCheckAbove(Vector3 position, float angleOffset, float range, float radius, LayerMask obstacleMask)
        {
            Vector3 direction = Quaternion.AngleAxis(angleOffset, tr.right) * tr.up;
            
            if(UnityEngine.Physics.SphereCast(position, radius, direction,
                out RaycastHit raycastHit, range, obstacleMask, QueryTriggerInteraction.Ignore))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Releasing immobility while a stop-move delay still runs leaves the agent stopped;
        /// OnUpdate restores the requested speed when the delay ends.
        /// </summary>
        public override void SetImmobility(bool immobile)
        {
            base.SetImmobility(immobile);

            if (!immobile)
            {
                if(stopMoveTimer > 0f)
                {
                    //we're delaying motion, don't try to enable motion
                    return;
                }
            }

            if (immobile)
            {
                ApplyMoveSpeed(AIMoveSpeedType.Stopped, true);
            }
            else
            {
                ApplyMoveSpeed(currentMoveSpeedType, true);
            }
        }

        /// <summary>
        /// A stance that forbids crouching is rejected while the entity is crouched.
        /// </summary>
        public bool IsMoveStanceAllowed(AIMobilityMoveStance moveStance)
        {
            if(isCrouched && !moveStance.AllowCrouch)
            {
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// The only shown place besides TryCreatePath that keeps isAgentActive in step with
        /// agent.enabled.
        /// </summary>
        public void SetNavAgentEnabled(bool enableNavAgent)
        {
            agent.enabled = enableNavAgent;
            isAgentActive = enableNavAgent;
        }

        /// <summary>
        /// Avoidance uses high quality by default or the config's type when overridden; the
        /// override also replaces the random priority from Start. Turning avoidance off sets
        /// NoObstacleAvoidance.
        /// </summary>
        public void SetNavAvoidance(bool avoidance)
        {
            hasNavAvoidance = avoidance;

            if(agent)
            {
                ObstacleAvoidanceType targetAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
				
                if(config.OverrideAvoidance)
                {
                    targetAvoidanceType = config.ObstacleAvoidanceType;
                    agent.avoidancePriority = config.AvoidancePriority;
                }

                agent.obstacleAvoidanceType = avoidance ? targetAvoidanceType : ObstacleAvoidanceType.NoObstacleAvoidance;
            }
        }

        public void SetBaseOffset(float baseOffset)
        {
            if (agent)
            {
                agent.baseOffset = baseOffset;
            }
        }

        /// <summary>
        /// Restores the base offset captured at initialization.
        /// </summary>
        public void ResetBaseOffset()
        {
            if (agent)
            {
                agent.baseOffset = startBaseOffset;
            }
        }

        /// <summary>
        /// Mobility at or below zero stops and disables the agent; any positive value re-enables
        /// it. The requested speed is reapplied only on the transition from zero to positive, so
        /// the new mobility factor enters the speed calculation.
        /// </summary>
        protected override void OnUpdateMobility()
        {
            if (mobilityMod > 0f)
            {
                agent.enabled = true;
            }
            else
            {
                agent.velocity = Vector3.zero;
                agent.enabled = false;
            }

            //newly restored mobility after disabling
            if (lastMobilityMod <= 0f && mobilityMod > 0f)
            {
                ApplyMoveSpeed(currentMoveSpeedType, true);
            }
        }

        /// <summary>
        /// On a hit the point is pushed off the wall along its normal by maxDistance, so
        /// maxDistance 1 yields a point 1 unit out from the surface. With no hit, the input point
        /// is returned and the result is false.
        /// </summary>
        public bool TryGetWallClearancePoint(Vector3 point, Vector3 direction, float maxDistance, out Vector3 foundPoint)
        {
            if (UnityEngine.Physics.Raycast(point, direction, out raycastHit, maxDistance, (int)config.blockLayer))
            {
                foundPoint = raycastHit.point + raycastHit.normal * maxDistance;
                return true;
            }
            
            foundPoint = point;
            return false;
        }

        /// <summary>
        /// Ragdolls move the transform directly because their agent is disabled; otherwise the
        /// agent is warped so its internal position follows.
        /// </summary>
        public void SetPosition(Vector3 position)
        {
            if (isRagdolling)
            {
                tr.position = position;
                return;
            }

            agent.Warp(position);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            if (isRagdolling)
            {
                tr.SetPositionAndRotation(position, rotation);
                return;
            }

            agent.Warp(position);
            tr.rotation = rotation;
        }

        /// <summary>
        /// The model's crouch animation is updated only when an entity behaviour and model exist.
        /// </summary>
        public void SetCrouched(bool isCrouched)
        {
            this.isCrouched = isCrouched;
            
            if (HasEntityBehaviour && self.HasModel)
            {
                self.Model.SetAnimationCrouched(isCrouched);
            }
        }

        /// <summary>
        /// Skipped while the Think component is reacting. The enter clip interrupts the motion
        /// layer and a looping clip is queued behind it. Grip layer 0 plays them as override, any
        /// other grip layer as additive. The start sound plays if configured, and a grunt only when
        /// the vocal channel is free.
        /// </summary>
        public void OnJumpEnter()
        {
			if (self.HasComponent(AIComponentFlags.Think) &&
				self.Think.InReaction)
			{
				return;
			}

			if (self.HasModel)
            {
                int gripLayerId = self.Model.GetGripLayerId();
                AnimationPlayParameters animParams = self.Model.GetAnimationParams();
                animParams.animationId = AIAnimationIDs.Motion_Jump_Enter;
                animParams.layerIdFlags = (int)AIAnimationLayerFlags.Motion;

                switch (gripLayerId)
                {
                    case 0:
						animParams.layerBlendMode = AnimationBlendLayerMode.Override;
						break;
                    default:
						animParams.layerBlendMode = AnimationBlendLayerMode.Additive;
						break;
                }

                animParams.orderFlags = AnimationOrderFlags.Interrupt;
                animParams.blendFlags = AnimationBlendFlags.BlendIn;
                animParams.enterTransition = jumpBlendTransition;

                self.Model.PlayAnimation(animParams);
				animParams.Clear();

				animParams.animationId = AIAnimationIDs.Motion_Jump_Loop;
				animParams.layerIdFlags = (int)AIAnimationLayerFlags.Motion;

				switch (gripLayerId)
				{
					case 0:
						animParams.layerBlendMode = AnimationBlendLayerMode.Override;
						break;
					default:
						animParams.layerBlendMode = AnimationBlendLayerMode.Additive;
						break;
				}

                animParams.wrapMode = AnimationWrapFlags.Loop;
				animParams.orderFlags = AnimationOrderFlags.Queue;
				animParams.blendFlags = AnimationBlendFlags.None;

				self.Model.PlayAnimation(animParams);
				animParams.Clear();
			}

			if (self.HasComponent(AIComponentFlags.Sound))
			{
				if (config.NavMeshLinkStartSound)
					self.Sounds.PlaySound(config.NavMeshLinkStartSound, EntitySoundChannels.MotionGround);

				if(!self.Sounds.IsChannelPlaying(EntitySoundChannels.Vocal))
					self.Sounds.PlaySoundCue(AISoundCues.Vocal_Action_Grunt, EntitySoundChannels.Vocal);
			}
		}

        public void OnJumpStartMoving()
        {

        }

        /// <summary>
        /// Skipped while reacting. Plays the jump-exit clip interrupting the motion layer, with
        /// blending in and out, and the landing sound if configured.
        /// </summary>
        public void OnJumpStopMoving()
        {
			if (self.HasComponent(AIComponentFlags.Think) &&
				self.Think.InReaction)
			{
				return;
			}

			if (self.HasModel)
			{
				int gripLayerId = self.Model.GetGripLayerId();
				AnimationPlayParameters animParams = self.Model.GetAnimationParams();
				animParams.animationId = AIAnimationIDs.Motion_Jump_Exit;
				animParams.layerIdFlags = (int)AIAnimationLayerFlags.Motion;

				switch (gripLayerId)
				{
					case 0:
						animParams.layerBlendMode = AnimationBlendLayerMode.Override;
						break;
					default:
						animParams.layerBlendMode = AnimationBlendLayerMode.Additive;
						break;
				}

				animParams.orderFlags = AnimationOrderFlags.Interrupt;
				animParams.blendFlags = AnimationBlendFlags.BlendIn | AnimationBlendFlags.BlendOut;
				animParams.exitTransition = jumpBlendTransition;

				self.Model.PlayAnimation(animParams);
				animParams.Clear();
			}

			if (self.HasComponent(AIComponentFlags.Sound))
			{
				if (config.NavMeshLinkLandSound)
					self.Sounds.PlaySound(config.NavMeshLinkLandSound, EntitySoundChannels.MotionGround);
			}
		}

		/// <summary>
		/// Delays combat by one second after landing.
		/// </summary>
		public void OnJumpExit()
        {
            if (self.HasComponent(AIComponentFlags.Combat))
                self.Combat.DelayTime = 1f;
        }

        #region Actions

        /// <summary>
        /// Cooldown storage is created only the first time an action with a cooldown starts.
        /// </summary>
        private void CreateMoveActionData()
        {
            moveActionCooldownDict = new Dictionary<PropertyName, float>();
            HasCreatedMoveActionData = true;
        }

        public bool HasMoveAction(PropertyName actionId)
        {
            return config.HasMoveAction(actionId);
        }

        public bool TryGetMoveAction(int index, out AIMoveActionProperty action)
        {
            return config.TryGetMoveAction(index, out action);
        }

        public bool TryGetMoveAction(PropertyName actionId, out AIMoveActionProperty action)
        {
            return config.TryGetMoveAction(actionId, out action);
        }

        /// <summary>
        /// Returns the running action; false when none is running.
        /// </summary>
        public bool TryGetMoveAction(out AIMoveActionProperty action)
        {
            if (inMoveAction && currentAction != null)
            {
                action = currentAction;
                return true;
            }

            action = null;
            return false;
        }

        /// <summary>
        /// Clears the list, then adds each action whose index resolves and which passes
        /// IsValidMoveAction. Indexes that do not resolve are skipped. The return value equals the
        /// number of actions added.
        /// </summary>
        public int TryGetValidMoveActions(int[] indexes, ref List<AIMoveActionProperty> actions)
        {
            actions.Clear();
            int indexLength = indexes.Length;
            int actionCount = 0;
            
            if(indexLength > 0)
            {
                for(int i = 0; i < indexLength; i++)
                {
                    if(TryGetMoveAction(indexes[i], out AIMoveActionProperty action))
                    {
                        if(IsValidMoveAction(action))
                        {
                            actions.Add(action);
                            actionCount++;
                        }
                    }
                }
            }

            return actionCount;
        }

        /// <summary>
        /// An action is rejected while its cooldown is positive, or when the physical sweep fails.
        /// Its destination is the local Direction rotated by the entity's rotation and scaled by
        /// Distance, cut short at a navmesh edge. The destination must also sample onto the navmesh
        /// within 1 unit.
        /// </summary>
        public bool IsValidMoveAction(AIMoveActionProperty action)
        {
            if (HasMoveActionCooldown && moveActionCooldownDict.TryGetValue(action.ActionId, out float cooldown) && cooldown > 0f)
            {
                return false;
            }

            if(!CheckMoveActionDirection(action.Direction, action.Distance, action.BlockLayer))
            {
                return false;
            }

            Vector3 origin = transform.position;
            Vector3 destination = transform.position + transform.rotation * action.Direction * action.Distance;

            if(NavMesh.Raycast(origin, destination, out navMeshHit, AreaMask))
            {
                destination = navMeshHit.position;
            }

            if (!NavMesh.SamplePosition(destination, out navMeshHit, 1f, AreaMask))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sweeps a capsule the agent's size, lifted 0.25 off the ground, toward the destination; a
        /// hit on its own collider is ignored. The destination then needs ground within height +
        /// 0.5 below its raised top point and no blocker under it. With height 2 and radius 0.5 the
        /// ground ray runs 2.5 units and the sphere cast 1.5.
        /// </summary>
        private bool CheckMoveActionDirection(Vector3 direction, float distance, LayerMask blockLayer)
        {
            float radius = agent.radius;
            float height = agent.height;
            Vector3 origin = tr.position;
            Vector3 heightOffset = new Vector3(0f, 0.25f, 0f); //Offset the height a little so the cast can catch anything on the ground
            Vector3 bottom = origin + heightOffset;
            Vector3 top = bottom + Vector3.up * height;
            Vector3 move = top + tr.rotation * direction * distance;
            Vector3 end = move + Vector3.down * height;

            // Writes into the shared ReusableArrayHolder hit slot, so the result must be read
            // before another query reuses it.
            if(UnityEngine.Physics.CapsuleCast(bottom, top, radius, tr.rotation * direction, out ReusableArrayHolder.RaycastHits[0], distance,
                (int)blockLayer) && ReusableArrayHolder.RaycastHits[0].collider != Collider)
            {
                return false;
            }

            if (!UnityEngine.Physics.Raycast(move, Vector3.down, height + 0.5f, (int)GetGroundLayers()))
            {
                return false;
            }

            if (UnityEngine.Physics.SphereCast(move, radius, Vector3.down, out ReusableArrayHolder.RaycastHits[0], height - radius,
                (int)blockLayer))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Takes position control from the agent: link traversal and position updates are switched
        /// off and velocity zeroed; UpdateMoveActions then moves the transform. When
        /// AddAnimationDuration is set, each played clip's length is added to the motion time. The
        /// end point is snapped to the navmesh within 1 unit when possible, and a positive cooldown
        /// is recorded against the action's ID.
        /// </summary>
        public void StartMoveAction(AIMoveActionProperty action)
        {
            currentAction = action;
            inMoveAction = true;
            agent.autoTraverseOffMeshLink = false;
            agent.velocity = Vector3.zero;
            agent.updatePosition = false;

            moveActionTimer = 0f;
            moveActionTime = action.Duration;

            if(self.HasModel)
            {
                AnimationPlayParameters param = self.Model.GetAnimationParams();
                int gripLayerId = self.Model.GetGripLayerId();

                for(int i = 0, len = action.AnimationProperties.Length; i < len; i++)
                {
                    AIAnimationPlayProperty playProperty = action.AnimationProperties[i];
                    if(playProperty.HasValidPropertyId(gripLayerId))
                    {
                        int id = playProperty.GetAnimationHash();
                        if(self.Model.TryGetAnimationClip(id, out AnimationClip clip))
                        {
                            if (action.AddAnimationDuration) moveActionTime += clip.length;

                            param.SetParameters(playProperty);
                            self.Model.PlayAnimation(clip, param);
                            param.Clear();
                        }
                    }
                }

                self.Model.SetMotionBlendPosition(0f);
                self.Model.SetGripBlendPosition(0f);
                self.Model.SetGripLayerWeight(1f, true);
            }
            
            moveActionStartPos = transform.position;
            moveActionEndPos = moveActionStartPos + transform.rotation * action.Direction * action.Distance;

            if (NavMesh.SamplePosition(moveActionEndPos, out navMeshHit, 1f, AreaMask))
            {
                moveActionEndPos = navMeshHit.position;
            }

            if(action.Cooldown > 0f)
            {
                if (!HasCreatedMoveActionData)
                    CreateMoveActionData();

                moveActionCooldownDict[action.ActionId] = action.Cooldown;
                HasMoveActionCooldown = true;
            }
        }

        /// <summary>
        /// Runs only when the config has move actions. Cooldowns count down, and the flag clears
        /// once none remains positive.
        /// </summary>
        private void UpdateMoveActions(float deltaTime)
        {
            int actionCount = config.MoveActionCount;

            if(actionCount > 0)
            {
                if(HasMoveActionCooldown)
                {
                    bool hasAction = false;

                    for (int i = 0; i < actionCount; i++)
                    {
                        AIMoveActionProperty action = config.GetMoveAction(i);
                        if(moveActionCooldownDict.TryGetValue(action.ActionId, out float cooldown) && cooldown > 0f)
                        {
                            cooldown -= deltaTime;
                            moveActionCooldownDict[action.ActionId] = cooldown;

                            if(cooldown > 0f)
                            {
                                hasAction = true;
                            }
                        }
                    }

                    HasMoveActionCooldown = hasAction;
                }

                if(InMoveAction)
                {
                    // Nothing moves until the action's Delay has passed.
                    if(moveActionTimer < currentAction.Delay)
                    {
                        moveActionTimer += deltaTime;
                        return;
                    }

                    // Time advances by deltaTime scaled by the motion curve at the current
                    // progress, which eases the slide. With Delay 0.2, time 0.5, ExitTime 0.1 and
                    // a flat curve of 1, the slide runs from 0.2 s to 0.7 s and control returns at
                    // 0.8 s. Once progress reaches 1 the transform is no longer moved until the
                    // final warp.
                    float progress = (moveActionTimer - currentAction.Delay) / moveActionTime;
                    float curveMod = currentAction.GetMotionCurveModifier(progress);
                    moveActionTimer += deltaTime * curveMod;
                    progress = (moveActionTimer - currentAction.Delay) / moveActionTime;
                    Vector3 newPos = moveActionEndPos;

                    if(progress < 1f)
                    {
                        newPos = Vector3.Lerp(moveActionStartPos, moveActionEndPos, progress);
                        tr.position = newPos;
                    }

                    // Returns control to the agent at the end position and reapplies the requested
                    // speed.
                    if(moveActionTimer >= currentAction.Delay + moveActionTime + currentAction.ExitTime)
                    {
                        agent.Warp(newPos);
                        agent.autoTraverseOffMeshLink = true;
                        agent.updatePosition = true;
                        currentAction = null;
                        InMoveAction = false;
                        ApplyMoveSpeed(currentMoveSpeedType, false);
                    }
                }
            }
        }

        #endregion

        #region Speed

        public void SetMoveSpeed(AIMoveSpeedType speedType)
        {
            SetMoveSpeed(speedType, false);
        }

        public void SetMoveSpeed(AIMoveSpeedType speedType, bool instant)
        {
            SetMoveSpeed(speedType, 1f, 1f, instant);
        }

        /// <summary>
        /// The speed type is always recorded, but it is applied only when no stop delay or
        /// immobility is active. The later restore in OnUpdate applies it with modifiers of 1, so
        /// speedMod and accelerationMod given during a delay do not carry over.
        /// </summary>
        public void SetMoveSpeed(AIMoveSpeedType speedType, float speedMod, float accelerationMod, bool instant)
        {
            bool delayed = stopMoveTimer > 0f || IsImmobile;

            currentMoveSpeedType = speedType;

            if (!delayed)
            {
                ApplyMoveSpeed(speedType, speedMod, accelerationMod, instant);
            }
        }

        private void ApplyMoveSpeed(AIMoveSpeedType speedType, bool instant)
        {
            ApplyMoveSpeed(speedType, 1f, 1f, instant);
        }

        /// <summary>
        /// Combines the best allowed stance's speed and acceleration with the goal, mobility and
        /// motion modifiers, stance conditions and the difficulty combat factor. Example: stance
        /// speed 4, mobility 0.5, a crouch modifier 0.5 and a combat factor 1.2 give 4 × 0.5 × 0.5
        /// × 1.2 = 1.2. With no stance found the speed becomes 0 and the stopping distance stays
        /// unchanged. It also writes the agent's stopping distance, the model's motion and grip
        /// blend layers and the area mask.
        /// </summary>
        private void ApplyMoveSpeed(AIMoveSpeedType speedType, float speedMod, float accelerationMod, bool instant)
        {
            float targetMoveSpeed = 0f;
            float targetMoveAcceleration = 0f;
            float speedTotalMod = speedMod * mobilityMod * motionSpeedMod;
            float accelerationTotalMod = accelerationMod * mobilityMod * motionSpeedMod;
            float baseMoveSpeed = 0f;
            float navMeshMoveSpeed = 1f;
            float navMeshMoveSpeedOffset = 0f;
            float stoppingDistance = StoppingDistance;

            if (config.TryGetBestAllowedMoveStance(this, speedType, out AIMobilityMoveStance moveStance))
            {
                // When a per-agent entry exists for the targeted agent type, its stopping distance
                // replaces the stance's.
                AgentSpecificModifierData agentSpecificModifierData = GetAgentSpecificModifierData(targetAgentTypeID);
                targetMoveSpeed = moveStance.MoveSpeed;
                targetMoveAcceleration = moveStance.MoveAcceleration;

                if (agentSpecificModifierData == null)
                { 
                    stoppingDistance = moveStance.StoppingDistance;
                }
                else
                {
                    stoppingDistance = agentSpecificModifierData.stoppingDistance;
                }

                baseMoveSpeed = moveStance.AnimationBlend;
                navMeshMoveSpeed = moveStance.AnimationSpeed;
                navMeshMoveSpeedOffset = moveStance.GripMotionBlend;
                motionStance = moveStance;

                // A positive alert modifier shifts the grip blend further once the shown alert
                // level is above Moderate.
                if (moveStance.GripMotionAlertModifier > 0f && self.HasComponent(AIComponentFlags.Sense) &&
                    self.Sense.GetShowAlertLevel() > AIAlertLevel.Moderate)
                {
                    navMeshMoveSpeedOffset += moveStance.GripMotionAlertModifier;
                }

                //Apply movespeed modifiers based on entity conditions
                int totalModifiers = moveStance.ModifierCount;
                // Each condition-met modifier multiplies both totals; conditions are whether
                // crouched and whether the feet listener is in water.
                if (totalModifiers > 0)
                {
                    for (int i = 0; i < totalModifiers; i++)
                    {
                        EntityMotionModifier modifier = moveStance.GetSpeedModifier(i);
                        if (modifier.HasMetCondition(isCrouched, self.HasModel && self.Model.HasPhysicsListener(EntityModelPhysicsFlags.Feet) && pModelFeet.InWater))
                        {
                            speedTotalMod *= modifier.SpeedModifier;
                            accelerationTotalMod *= modifier.AccelerationModifier;
                        }
                    }
                }

                HasMotionStance = true;
            }

            // The difficulty preset's combat factor scales speed and acceleration only while the
            // entity has a target.
            if (self.HasComponent(AIComponentFlags.Targeting) && self.Targeting.HasTarget)
            {
                float combatMod = DifficultyPreset.AICombatMoveSpeedMod;

                speedTotalMod *= combatMod;
                accelerationTotalMod *= combatMod;
            }

            lastMoveSpeed = currentMoveSpeed;
            this.targetMoveSpeed = targetMoveSpeed * speedTotalMod;
            lastMoveAcceleration = currentMoveAcceleration;
            this.targetMoveAcceleration = targetMoveAcceleration * accelerationTotalMod;

            // A positive type with zero resulting speed is treated as Stopped; this changes only
            // the area mask choice below.
            if(this.targetMoveSpeed <= 0f && speedType > AIMoveSpeedType.Stopped)
            {
                speedType = AIMoveSpeedType.Stopped;
            }

            if (instant)
            {
                currentMoveSpeed = this.targetMoveSpeed;
                currentMoveAcceleration = this.targetMoveAcceleration;
                agent.speed = currentMoveSpeed;
                agent.acceleration = currentMoveAcceleration;
            }
            else
            {
                currentMoveSpeed = this.targetMoveSpeed;
                currentMoveAcceleration = this.targetMoveAcceleration;
                agent.speed = currentMoveSpeed;
                agent.acceleration = currentMoveAcceleration;
            }

            agent.stoppingDistance = stoppingDistance;

            // A zero speed also zeroes the agent's velocity at once.
            if (currentMoveSpeed <= 0f)
            {
                Vector3 stopVelocity = agent.velocity;
                stopVelocity.x = 0;
                stopVelocity.y = 0;
                stopVelocity.z = 0;
                agent.velocity = stopVelocity;
            }

            if (self.HasModel)
            {
                if (self.Model.TryGetMotionLayer(out AnimationBlendLayer layer))
                {
                    layer.SetNodeBlendPositionAndSpeed(baseMoveSpeed, navMeshMoveSpeed);
                }

                if (self.Model.TryGetGripLayer(out AnimationBlendLayer gripLayer))
                {
                    gripLayer.SetNodeBlendPosition(navMeshMoveSpeedOffset);
                }
            }

            // The target agent type is consumed here, so it affects only this one speed
            // application.
            UpdateAgentAreaMask(speedType);
            targetAgentTypeID = AIManager.NullNavID;
            useTargetSpecificMoveStances = false;
        }

        #endregion

        #region Facing

        /// <summary>
        /// The face target is set to the current move goal's target.
        /// </summary>
        public void SetFaceType(AIFaceType faceType)
        {
            nextFaceGoal.Clear();
            nextFaceGoal.faceType = faceType;
            nextFaceGoal.target = currentMoveGoal.target;
            
            SetFaceGoal(nextFaceGoal);
        }

        public void SetFaceTarget(Vector3 target)
        {
            nextFaceGoal.Clear();
            nextFaceGoal.faceType = AIFaceType.SetPosition;
            nextFaceGoal.target = target;
            
            SetFaceGoal(nextFaceGoal);
        }

        public void SetFaceDirection(Vector3 direction)
        {
            nextFaceGoal.Clear();
            nextFaceGoal.faceType = AIFaceType.SetDirection;
            nextFaceGoal.target = direction;
            
            SetFaceGoal(nextFaceGoal);
        }

        /// <summary>
        /// Reapplies the whole current goal with the new facing, so the agent's destination is set
        /// again and OnSetGoal fires.
        /// </summary>
        public void SetFaceGoal(AIFaceGoal goal)
        {
            currentMoveGoal.face = goal;
            ApplyGoal(currentMoveGoal, false, true);

            if (config.facing.logFaceGoal)
            {
                Console.Log($"'{self.name}' has set FaceGoal to '{goal.ToString()}'.");
            }
        }

        /// <summary>
        /// A positive duration turns off agent rotation until UpdateFacing's countdown expires; a
        /// zero or negative duration leaves updateRotation as it was.
        /// </summary>
        public void LockFaceDirection(float duration)
        {
            stopRotateTimer = duration;

            if (duration > 0f)
            {
                agent.updateRotation = false;
            }
        }

        /// <summary>
        /// Returns early on links and while facing is locked. OriginDirection turns to the spawn
        /// yaw. MoveDirection hands rotation to the agent under Global orientation and otherwise
        /// keeps the current heading, skipping upright alignment when stopped. MoveGoal,
        /// SetPosition, CombatTarget and Player turn toward a point on the horizontal plane.
        /// SetDirection turns along a direction. FaceDirection changes only alignment. The turn is
        /// limited to angularSpeed × deltaTime degrees, so 180°/s at 0.02 s turns at most 3.6°.
        /// </summary>
        private void UpdateFacing(float deltaTime)
        {
            if (IsOnNavMeshLink) return;

			if (stopRotateTimer > 0f)
            {
                stopRotateTimer -= deltaTime;

                if(stopRotateTimer <= 0f)
                {
                    agent.updateRotation = true;
                }

                return;
            }

            Vector3 orientDirection = Vector3.zero;
            Vector3 direction = currentMoveGoal.face.target;
            Quaternion nextRotation = tr.rotation;
            Quaternion uprightRotation = nextRotation;
            bool modifyRotation = true;
            bool lookRotation = true;
            Vector3 uprightDirection = GetUprightOrientation(config.UprightOrientation);
            float angularSpeed = HasMotionStance ? motionStance.AngularSpeed : config.AngularSpeed;
            float faceSpeedMod = currentMoveGoal.face.faceSpeedMod;
            AIFaceType faceType = currentMoveGoal.face.faceType;
            bool performUpright = true;

            // Turn speed is scaled by the combat component's modifier during a combat action.
            if (self.HasComponent(AIComponentFlags.Combat) && self.Combat.InAction)
            {
                angularSpeed *= self.Combat.TurnSpeedMod;
            }

            switch (faceType)
            {
                case AIFaceType.OriginDirection:
                    orientDirection.y = startFaceAngle;
                    lookRotation = false;
                    break;
                case AIFaceType.MoveDirection:
                    agent.angularSpeed = angularSpeed * faceSpeedMod;
					if (config.UprightOrientation != AIUprightOrientation.Global)
                    {
                        if(currentMoveGoal.speed > AIMoveSpeedType.Stopped)
                        {
                            orientDirection = tr.forward;
                        }
                        else
                        {
                            performUpright = false;
                        }
                    }
                    else
                    {
                        modifyRotation = false;
                    }
                    break;
                case AIFaceType.MoveGoal:
                    orientDirection = (currentMoveGoal.target - tr.position).normalized;
                    orientDirection.y = 0;
                    lookRotation = true;
                    break;
                case AIFaceType.FaceDirection:
                    modifyRotation = false;
                    break;
                case AIFaceType.SetPosition:
                    orientDirection = (direction - tr.position).normalized;
                    orientDirection.y = 0;
                    break;
                case AIFaceType.SetDirection:
                    orientDirection = direction.normalized;
                    orientDirection.y = 0;
                    angularSpeed *= faceSpeedMod;
                    break;
                case AIFaceType.CombatTarget:
                    Vector3 combatPoint;

                    // Faces the combat target point during a combat action, otherwise the
                    // targeting component's target position.
                    if (self.HasComponent(AIComponentFlags.Combat) && self.Combat.HasTarget && self.Combat.InAction)
                    {
                        combatPoint = self.Combat.TargetPoint;
                    }
                    else
                    {
                        combatPoint = self.Targeting.GetTargetPosition();
                    }

                    orientDirection = (combatPoint - tr.position).normalized;
                    orientDirection.y = 0;
                    break;
                case AIFaceType.Player:
                    orientDirection = (GameManager.Player.position - tr.position).normalized;
                    orientDirection.y = 0;
                    break;
                case AIFaceType.HeadOnly:
                    orientDirection = tr.forward;
                    break;
            }

            if (performUpright)
            {
                if (modifyRotation)
                {
					if (lookRotation)
                    {
                        // A zero direction yields the identity rotation instead of a LookRotation
                        // call on a zero vector.
                        nextRotation = orientDirection != Vector3.zero ? Quaternion.LookRotation(orientDirection, Vector3.up) : Quaternion.Euler(orientDirection);
                    }
                    else
                    {
                        nextRotation = Quaternion.Euler(orientDirection);
                    }

                    tr.rotation = Quaternion.RotateTowards(tr.rotation, nextRotation, angularSpeed * deltaTime);
                }

                // Tilts the controller from its current up toward the surface normal while keeping
                // the entity's yaw, turning at most uprightSpeed degrees per second.
                if (config.UprightOrientation != AIUprightOrientation.Global)
                {
                    if (Vector3.Angle(uprightDirection, Vector3.up) >= uprightAngleMax)
                    {
                        uprightDirection = Vector3.up;
                    }

                    uprightRotation = Quaternion.FromToRotation(tr.up, uprightDirection); //wall walk
                    uprightRotation *= Quaternion.Euler(0, tr.rotation.eulerAngles.y, 0);
                    alignmentController.rotation = Quaternion.RotateTowards(alignmentController.rotation, uprightRotation, uprightSpeed * deltaTime);
                }
            }
        }

        /// <summary>
        /// Ground orientation uses the ground normal only while grounded; every other case uses
        /// world up.
        /// </summary>
        private Vector3 GetUprightOrientation(AIUprightOrientation orientation)
        {
            Vector3 uprightDirection;

            switch (orientation)
            {
                case AIUprightOrientation.Global:
                    uprightDirection = Vector3.up;
                    break;
                case AIUprightOrientation.Ground:
                    uprightDirection = isGrounded ? groundSurface.normal : Vector3.up;
                    break;
                default:
                    uprightDirection = Vector3.up;
                    break;
            }

            return uprightDirection;
        }

        /// <summary>
        /// Resets facing to follow movement, without reapplying the goal.
        /// </summary>
        public void ClearFaceGoal()
        {
            currentMoveGoal.face.faceType = AIFaceType.MoveDirection;
            currentMoveGoal.face.target = Vector3.zero;
        }
        #endregion

        #region Motion

        /// <summary>
        /// Off the navmesh nothing is tracked. Goal arrival is flagged once per goal. With obstacle
        /// avoidance on, checks pause during combat actions, loss of control or immobility, and
        /// otherwise run every obstacleCheckTime seconds while moving or while an obstacle is
        /// active.
        /// </summary>
        private void UpdateMotion(float deltaTime)
        {
            if (!IsOnPathableArea)
                return;

            if (!hasReachedGoal && !agent.pathPending && agent.remainingDistance <= agent.stoppingDistance)
            {
                OnReachGoal?.Invoke();
                hasReachedGoal = true;
            }

            if (config.motion.avoidObstacles)
            {
                if ((self.HasComponent(AIComponentFlags.Combat) && self.Combat.InAction) || !self.InControl || IsImmobile)
                    return;

                if (currentMoveGoal.speed > AIMoveSpeedType.Stopped || obstacleResult > AIPathObstacleResults.None)
                {
                    obstacleTimer -= deltaTime;

                    if (obstacleResult == AIPathObstacleResults.Avoid)
                    {
                        stuckTimer += deltaTime;
                    }

                    if (obstacleTimer <= 0f)
                    {
                        if (TryFindObstacle(ref currentObstacle))
                        {
                            // The first detection saves the real goal so ClearObstacle can restore
                            // it after avoidance.
                            if (obstacleResult == AIPathObstacleResults.None)
                                nextMoveGoal = currentMoveGoal;

                            obstacleResult = AnalyzeObstacle(currentObstacle);

                            if (obstacleResult > AIPathObstacleResults.None)
                            {
                                ExecuteAvoidance(obstacleResult, currentObstacle);
                            }
                        }
                        else if (obstacleResult > AIPathObstacleResults.None)
                        {
                            ClearObstacle();
                        }

                        // The timer restarts whether or not anything was found, so probes stay at
                        // the fixed interval.
                        obstacleTimer = obstacleCheckTime;
                    }
                }
            }
        }

        /// <summary>
        /// True only for the object currently being avoided.
        /// </summary>
        public bool IsObstacle(GameObject gameObject)
        {
            return obstacleResult > AIPathObstacleResults.None && currentObstacle.gameObject == gameObject;
        }

        /// <summary>
        /// Sweeps a capsule of the agent's height and 0.9× radius along the path's first segment,
        /// using a pooled array of at least 16 hits that is returned in the finally block. Hits are
        /// sorted by distance, and the entity itself and hits more than obstacleAngle from the path
        /// are skipped. Seeing the same object as an active obstacle returns true at once without
        /// rewriting it. Another AI whose task tree reports no obstacles is not treated as
        /// blocking.
        /// </summary>
        private bool TryFindObstacle(ref AIPathObstacle obstacle)
        {
            GameObject lastObstacleObject = obstacle.gameObject;
            AIPathObstacleResults lastObstacleResult = obstacleResult;
            RaycastHit[] results = ArrayPool<RaycastHit>.Shared.Rent(16);
            try
            {
                bool hasObstacle = false;
                Vector3 start = tr.position;
                Vector3 end = tr.position + Vector3.up * agent.height;
                Vector3 direction = GetPathDirection();
                float radius = agent.radius * obstacleRadiusModifier;
                int rayCount = UnityEngine.Physics.CapsuleCastNonAlloc(start, end, radius, direction, results, obstacleCheckDistance + radius, (int)config.motion.obstacleLayer);

                //Determine the closest hit
                Array.Sort(results, 0, rayCount, RaycastHitDistanceComparer.Default);
                AIPathObstacleTypes type = AIPathObstacleTypes.None;
                GameObject hitObject;

                for (int i = 0; i < rayCount; i++)
                {
                    hitObject = results[i].collider.gameObject;
                    if (hitObject == self.gameObject || Vector3.Angle(direction, hitObject.transform.position - start) > obstacleAngle) continue;

                    if (lastObstacleResult > AIPathObstacleResults.None && lastObstacleObject == hitObject)
                    {
                        return true;
                    }

                    type = AIPathObstacleTypes.None;

                    if (LayerHelper.IsLayer(hitObject, LayerTypes.AI))
                    {
                        type = AIPathObstacleTypes.AI;
                    }

                    if (hitObject.TryFindEntity(out EntityBehaviour behaviour) && behaviour != self && type == AIPathObstacleTypes.AI)
                    {
                        if (behaviour is AIEntity ai)
                        {
                            if (ai.Think.TaskTree.HasObstacles() == false)
                                continue;

                            obstacleAI = ai;
                        }
                    }

                    obstacle.Clear();
                    obstacle.gameObject = hitObject;
                    obstacle.obstacleType = type;
                    obstacle.position = hitObject.transform.position;
                    obstacle.direction = (tr.position - obstacle.position).normalized;
                    stuckTimer = 0f;

                    hasObstacle = true;
                }

                return hasObstacle;
            }
            finally
            {
                ArrayPool<RaycastHit>.Shared.Return(results);
            }
        }

        /// <summary>
        /// Only another AI whose task tree reports obstacles yields Wait; everything else yields
        /// None, so no avoidance runs for it.
        /// </summary>
        private AIPathObstacleResults AnalyzeObstacle(AIPathObstacle obstacle)
        {
            AIPathObstacleResults result = AIPathObstacleResults.None;

            if (obstacle.obstacleType == AIPathObstacleTypes.AI && obstacleAI &&
                obstacleAI.Think.TaskTree.HasObstacles() == true)
            {
                result = AIPathObstacleResults.Wait;
            }

            return result;
        }

        /// <summary>
        /// Also resets the stuck timer.
        /// </summary>
        private void ClearObstacle()
        {
            currentObstacle.Clear();
            obstacleResult = AIPathObstacleResults.None;
            stuckTimer = 0f;
            // Clearing an obstacle restores the goal held when avoidance began, or the goal that
            // was set and held back while avoidance was active.
            ApplyGoal(nextMoveGoal, false, true);
        }

        /// <summary>
        /// After obstacleStuckTime seconds stuck, the result becomes Ignore. Wait stops in place.
        /// Avoid steps aside, or stops at the real target when no side is open. Ignore heads for
        /// the next path corner. The avoidance goal goes straight to ApplyGoal, past SetMoveGoal's
        /// hold on goals during avoidance. Returns false for None, with no goal change.
        /// </summary>
        private bool ExecuteAvoidance(AIPathObstacleResults result, AIPathObstacle obstacle)
        {
            Vector3 targetPosition = Vector3.zero;
            AIMoveSpeedType speedType = currentMoveGoal.speed;
            bool applyAvoidance = false;

            if (stuckTimer > obstacleStuckTime)
            {
                result = AIPathObstacleResults.Ignore;
            }

            switch (result)
            {
                case AIPathObstacleResults.Wait:
                    targetPosition = transform.position;
                    speedType = AIMoveSpeedType.Stopped;
                    applyAvoidance = true;
                    break;
                case AIPathObstacleResults.Avoid:
                    if (!TryAvoid(obstacle, out targetPosition))
                    {
                        targetPosition = currentMoveGoal.target;
                        speedType = AIMoveSpeedType.Stopped;
                    }
                    applyAvoidance = true;
                    break;
                case AIPathObstacleResults.Ignore:
                    targetPosition = GetNextPathCorner();
                    applyAvoidance = true;
                    break;
            }

            if (applyAvoidance)
            {
                if (speedType == AIMoveSpeedType.Stopped)
                {
                    agent.velocity = Vector3.zero;
                }

                avoidanceGoal.target = targetPosition;
                avoidanceGoal.speed = speedType;
                ApplyGoal(avoidanceGoal, false, true);
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Tries the right and then the left side of the obstacle. If both fail, the last candidate
        /// is shifted 90° around the obstacle direction by two agent radii (1 unit for radius 0.5),
        /// and false is returned.
        /// </summary>
        private bool TryAvoid(AIPathObstacle obstacle, out Vector3 targetPosition)
        {
            targetPosition = obstacle.position;

            int i = 1;
            RelativeDirection direction;
            for (; i < FaceAngles.Length; i++)
            {
                direction = (RelativeDirection)i;
                if(CheckDirection(obstacle, direction, out targetPosition))
                {
                    return true;
                }
            }

            Vector3 normal = (obstacle.position - tr.position).normalized;
            Vector3 hidden = Quaternion.AngleAxis(obstacleAngle, Vector3.up) * normal * agent.radius * 2f;
            targetPosition = targetPosition + hidden;
            return false;
        }

        /// <summary>
        /// The candidate lies beside the obstacle at 2 × radius + obstacleCheckDistance, e.g. 2.5
        /// units for radius 0.5, rotated by the side's angle. A linecast to it, lifted
        /// obstacleCheckHeight, either clips the candidate to a hit farther than one radius or
        /// rejects the side when the hit is within one radius.
        /// </summary>
        private bool CheckDirection(AIPathObstacle obstacle, RelativeDirection faceDirection, out Vector3 position)
        {
            Vector3 origin = tr.position;
            Vector3 pos = obstacle.position;
            Vector3 normal = (obstacle.position - origin).normalized;
            normal.y = 0;
            Vector3 offset = Quaternion.AngleAxis(FaceAngles[(int)faceDirection], Vector3.up) * normal * (agent.radius * 2f + obstacleCheckDistance);
            pos += offset;
            position = pos;

            //Move height up a little
            origin.y += obstacleCheckHeight;
            pos.y += obstacleCheckHeight;

            if (UnityEngine.Physics.Linecast(origin, pos, out raycastHit, (int)config.blockLayer, QueryTriggerInteraction.Ignore))
            {
                if (raycastHit.distance > agent.radius)
                {
                    position = raycastHit.point;
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns a point one unit beyond the obstacle along its direction rotated by the side's
        /// angle.
        /// </summary>
        private Vector3 MoveDirection(RelativeDirection direction)
        {
            float angle = FaceAngles[(int)direction];
            Vector3 normal = (currentObstacle.position - tr.position).normalized;

            if (angle != 0)
            {
                normal = Quaternion.AngleAxis(angle, Vector3.up) * normal;
            }

            return currentObstacle.position + normal;
        }

        /// <summary>
        /// Returns the remaining distance along the current path. Returns negative value if no path is available.
        /// </summary>
        public float GetPathRemainingDistance()
        {
            // Sums straight distances between corners; a single-corner path gives 0.
            if (!agent.isOnNavMesh || agent.pathPending || agent.pathStatus == NavMeshPathStatus.PathInvalid)
            {
                return -1.0f;
            }

            Vector3[] cornerPoints = agent.path.corners;
            int cornerCount = cornerPoints.Length;

            if (cornerCount == 0)
            {
                return -1.0f;
            }

            float distance = 0.0f;
            for (int i = 0; i < cornerCount - 1; i++)
            {
                distance += Vector3.Distance(cornerPoints[i], cornerPoints[i + 1]);
            }

            return distance;
        }

        /// <summary>
        /// Allows 0.5 units beyond the stopping distance, and needs a goal, the navmesh and no
        /// pending path.
        /// </summary>
        public bool ReachedMoveGoal()
        {
            if (agent.isOnNavMesh && !agent.pathPending && HasMoveGoal &&
                agent.remainingDistance <= agent.stoppingDistance + 0.5f)
            {
                return true;
            }

            return false;
        }

        public bool IsCurrentGoal(Vector3 targetPoint)
        {
            // Epsilon is so small that this is in effect an exact position match.
            return HasMoveGoal && (targetPoint - currentMoveGoal.target).sqrMagnitude <= Mathf.Epsilon;
        }

        public bool IsWithinStoppingDistance(AIPathInfo path)
        {
            return IsWithinStoppingDistance(path.length);
        }

        public bool IsWithinStoppingDistance(float length)
        {
            // Allows 0.25 units of slack, so a stopping distance of 1 accepts lengths under 1.25.
            return length < agent.stoppingDistance + 0.25f;
        }

        public bool IsWithinStoppingDistance(Vector3 targetPoint)
        {
            return (targetPoint - tr.position).sqrMagnitude < StoppingDistanceSq;
        }

        public void SetMoveGoal(AIMoveGoal goal)
        {
            SetMoveGoal(goal, false, true);
        }

        /// <summary>
        /// Enables the agent unless asleep, waking up or riding a platform. A moving goal is
        /// dropped, not queued, while off the navmesh or on a link. While avoiding, the goal is
        /// only stored for ClearObstacle. A goal equal to the current one only refreshes speed;
        /// anything else goes to ApplyGoal.
        /// </summary>
        public void SetMoveGoal(AIMoveGoal goal, bool instant, bool invokeOnPathChanged = true)
        {
			bool aiEnteringWakeUp = self.Think.TryGetSleepTask(out AISleepTask task) && task.InWakeUpAction;
            
            if (!isAgentActive && !self.IsAsleep && !aiEnteringWakeUp && !onAMovingPlatform)
            {
                SetNavAgentEnabled(true);
            }

			if (goal.speed > AIMoveSpeedType.Stopped)
            {
                if (!agent.isOnNavMesh || IsOnNavMeshLink)
                {
                    return;
                }
            }

            if (obstacleResult > AIPathObstacleResults.None)
            {
                nextMoveGoal = goal;
                return;
            }

            //no sense to apply the same goal
            if (HasMoveGoal && goal == currentMoveGoal)
            {
                // Speed is refreshed in case the modifiers or delay state changed, without
                // repathing or firing OnSetGoal.
                SetMoveSpeed(goal.speed, goal.speedMod, goal.accelerationMod, instant);
                return;
            }

            ApplyGoal(goal, instant, invokeOnPathChanged);

            if (debugMode)
            {
                Debug.Log($"'{self.name}' setting move goal to {goal.ToString()}.");
            }

            if (debugMode)
            {
                Debug.DrawLine(tr.position, goal.target, Color.red, 1f);
                Debug.DrawLine(tr.position, agent.destination, Color.yellow, 1f);
            }
        }

        /// <summary>
        /// The agent type takes effect in the next ApplyMoveSpeed; if the goal is dropped or
        /// delayed, it stays set until some later speed application consumes it.
        /// </summary>
        public void SetMoveGoal(AIMoveGoal goal, bool instant, int targetAgentTypeID)
        {
            this.targetAgentTypeID = targetAgentTypeID;
            useTargetSpecificMoveStances = true;

            SetMoveGoal(goal, instant, true);
        }

        /// <summary>
        /// Repaths the held goal, preferring its precomputed path; used after a link finishes and
        /// the agent is back on the navmesh.
        /// </summary>
        public void ReapplyCurrentGoal()
        {
            if (!HasMoveGoal || !IsOnPathableArea)
                return;

            if (currentMoveGoal.path.IsValid && currentMoveGoal.path.sourcePath != null)
            {
                agent.SetPath(currentMoveGoal.path.sourcePath);
                return;
            }

            agent.SetDestination(currentGoal);
            return;
        }

        /// <summary>
        /// Stopped agents lose the navlink area bit; moving agents get the full starting mask back.
        /// With navlink index 3 the bit is 8, so a starting mask of 15 becomes 15 − (15 &amp; 8) =
        /// 7 when stopped. A starting mask without that bit is never changed.
        /// </summary>
        private void UpdateAgentAreaMask(AIMoveSpeedType speed)
        {
            int zoneBits = 1 << navlinkIndex;

            //if layer isn't valid (missing from project), don't bother switching
            if (navlinkIndex < 0)
                return;

            if (speed == AIMoveSpeedType.Stopped)
            {
                if ((zoneBits & startingAreaMask) != 0)
                {
                    //bitmask has a hit for the zone bits
                    //bitmask needs to focus "AND" against the zone bits but only on the additional navmesh link bit
                    //so using a stand-alone equation will never work
                    agent.areaMask = startingAreaMask - (startingAreaMask & zoneBits);
                    return;
                }

                return;
            }

            if ((zoneBits & startingAreaMask) != 0)
            {
                agent.areaMask = startingAreaMask;
                return;
            }

            return;
        }

        /// <summary>
        /// The previous goal is recorded first. On the navmesh a valid precomputed path is used,
        /// otherwise a destination. Off the navmesh the goal is only stored, and ReapplyCurrentGoal
        /// can send it later. Speed is applied only when it changed. The entity is notified and
        /// arrival detection is re-armed.
        /// </summary>
        private void ApplyGoal(AIMoveGoal goal, bool instant, bool invokeOnSetGoal)
        {
            bool hasPathableArea = IsOnPathableArea;
            
            lastGoal = currentGoal;
            lastMoveGoal = currentMoveGoal;
            currentGoal = goal.target;
            currentMoveGoal = goal;
            
            if (hasPathableArea)
            {
                if (goal.path.IsValid && goal.path.sourcePath != null)
                {
                    agent.SetPath(goal.path.sourcePath);
                } 
                else
                {
                    agent.SetDestination(currentGoal);
                }
            }

            if (ShouldApplyMoveSpeed(goal))
            {
                SetMoveSpeed(goal.speed, goal.speedMod, goal.accelerationMod, instant);
            }
            
            if (invokeOnSetGoal)
            {
                OnSetGoal?.Invoke();
            }

            self.OnChangeMoveGoal(goal);
            HasMoveGoal = true;
            hasReachedGoal = false;
        }

        /// <summary>
        /// lastMoveGoal already holds the goal being replaced when this runs. Only speed type and
        /// speedMod are compared; a change in accelerationMod alone does not reapply speed.
        /// </summary>
        private bool ShouldApplyMoveSpeed(AIMoveGoal goal)
        {
            if (!HasMoveGoal)
            {
                return true;
            }

            if (currentMoveSpeedType != goal.speed)
            {
                return true;
            }

            if (!Mathf.Approximately(lastMoveGoal.speedMod, goal.speedMod))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Heads back to the previous goal's target at Normal speed, facing the move direction.
        /// </summary>
        public void SetLastMoveGoal()
        {
            AIMoveGoal goal = new AIMoveGoal
            {
                target = lastGoal,
                speed = AIMoveSpeedType.Normal,
                face = new AIFaceGoal(AIFaceType.MoveDirection)
            };

            SetMoveGoal(goal);
        }

        /// <summary>
        /// The agent's path is reset only while it is on the navmesh.
        /// </summary>
        public void ClearMoveGoal()
        {
            lastMoveGoal = currentMoveGoal;
            currentMoveGoal = new AIMoveGoal(Vector3.zero);
            HasMoveGoal = false;
            
            if (agent.isOnNavMesh)
                agent.ResetPath();
        }

        /// <summary>
        /// Pins the leash to the current position and facing, stopped, with default modifiers.
        /// </summary>
        public void UpdateLeashGoal()
        {
            leashGoal.target = self.Position;
            leashGoal.speed = AIMoveSpeedType.Stopped;
            leashGoal.speedMod = 1f;
            leashGoal.accelerationMod = 1f;
            leashGoal.face.faceType = AIFaceType.SetDirection;
            leashGoal.face.target = tr.forward;
            leashGoal.face.faceSpeedMod = 1f;

            hasLeashGoal = true;
        }

        public void SetLeashGoal(AIMoveGoal goal)
        {
            leashGoal = goal;
            hasLeashGoal = true;
        }

        public void SetMoveGoalToLeash()
        {
            SetMoveGoal(leashGoal);
        }
        #endregion

        #region Pathing

        /// <summary>
        /// Requires a settled, non-invalid path with at least one corner.
        /// </summary>
        public bool IsPathValid()
        {
            return agent.hasPath && !agent.pathPending && agent.path.status != NavMeshPathStatus.PathInvalid &&
                   agent.path.corners != null && agent.path.corners.Length > 0;
        }

        public Vector3[] GetPathPoints()
        {
            return agent.path.corners;
        }

        /// <summary>
        /// Forces the agent on, directly and not through SetNavAgentEnabled, except while riding a
        /// platform. The path's status is stored so callers can tell a partial path from a complete
        /// one. On failure the info carries only PathInvalid.
        /// </summary>
        public bool TryCreatePath(Vector3 targetPosition, out AIPathInfo pathInfo)
        {
            bool success = false;
            NavMeshPath newPath = new NavMeshPath();

            if (!isAgentActive && !onAMovingPlatform)
            {
                agent.enabled = true;
                isAgentActive = true;
            }

            if (agent.isActiveAndEnabled && agent.isOnNavMesh && agent.CalculatePath(targetPosition, newPath))
            {
                Vector3[] points = newPath.corners;

                pathInfo = new AIPathInfo
                {
                    points = points,
                    length = MathHelper.Distance(points),
                    areaMask = agent.areaMask,
                    status = newPath.status,
                    sourcePath = newPath,
                };

                success = true;
            }
            else
            {
                pathInfo = new AIPathInfo
                {
                    status = NavMeshPathStatus.PathInvalid,
                };
            }

            return success;
        }

        /// <summary>
        /// Succeeds only when the path's final corner lies within the XZ and Y tolerances of the
        /// target, so a path that stops short is rejected. This overload does not enable the agent.
        /// </summary>
        public bool TryCreatePath(Vector3 targetPosition, float epsilonXZ, float epsilonY, out AIPathInfo pathInfo)
        {
            NavMeshPath newPath = new NavMeshPath();

            if (agent.isOnNavMesh && agent.CalculatePath(targetPosition, newPath))
            {
                Vector3[] points = newPath.corners;
                Vector3 end = points[points.Length - 1];

                if (MathHelper.InDistance(targetPosition, end, epsilonXZ, epsilonY))
                {
                    pathInfo = new AIPathInfo
                    {
                        points = points,
                        length = MathHelper.Distance(points),
                        areaMask = agent.areaMask,
                        status = newPath.status,
                        sourcePath = newPath,
                    };

                    return true;
                }
            }

            pathInfo = new AIPathInfo
            {
                status = NavMeshPathStatus.PathInvalid,
            };

            return false;
        }

        public bool TryCreateSampledPath(Vector3 targetPoint, out Vector3 sampledPoint, out AIPathInfo pathInfo)
        {
            return TryCreateSampledPath(targetPoint, false, agent.height * 2f, out sampledPoint, out pathInfo);
        }

        public bool TryCreateSampledPath(Vector3 targetPoint, bool includeEdgeFind, out Vector3 sampledPoint, out AIPathInfo pathInfo)
        {
            return TryCreateSampledPath(targetPoint, includeEdgeFind, agent.height * 2f, out sampledPoint, out pathInfo);
        }

        /// <summary>
        /// Drops the target to the ground, then samples the navmesh within maxPointDistance
        /// (default twice the agent height) and builds a path. If that fails and includeEdgeFind is
        /// set, it retries toward the navmesh edge met on the way to the target. On success,
        /// sampledPoint becomes the path's end; on failure the path info is cleared. When the
        /// ground ray misses, the navmesh is sampled around the target raised 0.5.
        /// </summary>
        public bool TryCreateSampledPath(Vector3 targetPoint, bool includeEdgeFind, float maxPointDistance, out Vector3 sampledPoint, out AIPathInfo pathInfo)
        {
            sampledPoint = targetPoint;

            if (TryFindGroundPoint(targetPoint, out Vector3 groundPoint))
            {
                sampledPoint = groundPoint;
            }

            if (TryFindClosestPathablePoint(groundPoint, out Vector3 pathablePoint, maxPointDistance))
            {
                sampledPoint = pathablePoint;
            }

            if (TryCreatePath(sampledPoint, out pathInfo) || 
                (includeEdgeFind && TryFindPathEdge(targetPoint, out sampledPoint) && 
                TryCreatePath(sampledPoint, out pathInfo)))
            {
                sampledPoint = pathInfo.EndPoint;
                return true;
            }
            
            pathInfo.Clear();
            return false;
        }

        /// <summary>
        /// Within stopping distance of the path's last corner, which for a partial path is where
        /// the navmesh route ends.
        /// </summary>
        public bool AtPartialPathEnd()
        {
            if (agent.hasPath && !agent.pathPending)
            {
                Vector3[] points = agent.path.corners;

                if (points != null && points.Length > 0)
                {
                    return Vector3.Distance(tr.position, points[points.Length - 1]) < agent.stoppingDistance;
                }
            }

            return false;
        }

        /// <summary>
        /// Direction of the path's first segment, from the first corner to the second. It falls
        /// back to the entity's forward when fewer than two corners are available, and it writes
        /// into the shared PathCorners buffer.
        /// </summary>
        public Vector3 GetPathDirection()
        {
            if (agent.hasPath && !agent.pathPending && agent.path.GetCornersNonAlloc(ReusableArrayHolder.PathCorners) > 1)
            {
                return (ReusableArrayHolder.PathCorners[1] - ReusableArrayHolder.PathCorners[0]).normalized;
            }

            return tr.forward;
        }

        /// <summary>
        /// Returns the first corner when the path has at least two.
        /// </summary>
        public Vector3 GetNextPathCorner()
        {
            if (agent.hasPath && !agent.pathPending)
            {
                Vector3[] points = agent.path.corners;

                    if (points != null && points.Length > 1)
                    {
                        return points[0];
                    }
            }
                    
            return tr.forward;
        }

        /// <summary>
        /// Vector3.zero when no settled path exists.
        /// </summary>
        public Vector3 GetLastPathCorner()
        {
            if (agent.hasPath && !agent.pathPending)
            {
                Vector3[] points = agent.path.corners;
                
                if (points != null && points.Length > 0)
                {
                    return points[points.Length - 1];
                }
            }

            return Vector3.zero;
        }

        /// <summary>
        /// Writes corners into the caller's array and returns how many were written; 0 without a
        /// path.
        /// </summary>
        public int GetNextPathPoints(Vector3[] points)
        {
            int count = 0;
            
            if (agent.hasPath)
            {
                count = agent.path.GetCornersNonAlloc(points);
            }

            return count;
        }

        public Vector3 FindClosestPathablePoint(Vector3 targetPosition)
        {
            return FindClosestPathablePoint(targetPosition, pathableCheckDistance);
        }

        /// <summary>
        /// Returns the input unchanged when no navmesh lies within maxDistance.
        /// </summary>
        public Vector3 FindClosestPathablePoint(Vector3 targetPosition, float maxDistance)
        {
            if (NavMesh.SamplePosition(targetPosition, out ReusableArrayHolder.NavMeshHits[0], maxDistance, agent.areaMask))
            {
                targetPosition = ReusableArrayHolder.NavMeshHits[0].position;
            }

            return targetPosition;
        }

        public bool TryFindClosestPathablePoint(Vector3 targetPosition, out Vector3 closestPoint, float maxDistance)
        {
            NavMeshHit hit = ReusableArrayHolder.NavMeshHits[0];
            
            if (NavMesh.SamplePosition(targetPosition, out hit, maxDistance, agent.areaMask))
            {
                closestPoint = hit.position;
                return true;
            }

            closestPoint = targetPosition;
            return false;
        }

        public Vector3 GetPathEdge(Vector3 targetPosition)
        {
            return GetPathEdge(targetPosition, false);
        }

        /// <summary>
        /// Raycasts across all navmesh areas from the entity toward the target; on a hit the edge
        /// point is used. With checkDeltaY, the edge is accepted only when its height differs from
        /// the target by less than 7.5.
        /// </summary>
        public Vector3 GetPathEdge(Vector3 targetPosition, bool checkDeltaY)
        {
            Vector3 edgePosition = targetPosition;

            if (NavMesh.Raycast(tr.position, targetPosition, out ReusableArrayHolder.NavMeshHits[0], NavMesh.AllAreas))
            {
                if (!checkDeltaY || MathHelper.DistanceY(targetPosition, ReusableArrayHolder.NavMeshHits[0].position) < pathPointDeltaY)
                {
                    edgePosition = ReusableArrayHolder.NavMeshHits[0].position;
                }
            }

            return edgePosition;
        }

        /// <summary>
        /// True with the edge point when the navmesh ray is stopped short; otherwise the target
        /// itself and false.
        /// </summary>
        public bool TryFindPathEdge(Vector3 targetPosition, out Vector3 samplePosition)
        {
            if (NavMesh.Raycast(tr.position, targetPosition, out ReusableArrayHolder.NavMeshHits[0], NavMesh.AllAreas))
            {
                samplePosition = ReusableArrayHolder.NavMeshHits[0].position;
                return true;
            }

            samplePosition = targetPosition;
            return false;
        }

        /// <summary>
        /// Casts down 20 units from 0.5 above the target and returns the hit raised 0.5, so a point
        /// already on the ground comes back at its own height plus 0.5. On a miss the result is the
        /// target raised 0.5.
        /// </summary>
        public Vector3 FindGroundPoint(Vector3 targetPosition)
        {
            Vector3 point = targetPosition;
            point.y += 0.5f;

            if (UnityEngine.Physics.Raycast(point, Vector3.down, out ReusableArrayHolder.RaycastHits[0], pathFloorHeight, 
                (int)GetGroundLayers(), QueryTriggerInteraction.Ignore))
            {
                point = ReusableArrayHolder.RaycastHits[0].point;
                point.y += 0.5f;
            }

            return point;
        }

        public bool TryFindGroundPoint(Vector3 targetPosition, out Vector3 groundPoint)
        {
            groundPoint = targetPosition;
            groundPoint.y += 0.5f;

            if (UnityEngine.Physics.Raycast(groundPoint, Vector3.down, out ReusableArrayHolder.RaycastHits[0], pathFloorHeight,
                (int)GetGroundLayers(), QueryTriggerInteraction.Ignore))
            {
                groundPoint = ReusableArrayHolder.RaycastHits[0].point;
                groundPoint.y += 0.5f;
                return true;
            }

            return false;
        }

        public Vector3 GetPointNearCenter(Vector3 center, float minRadius, float maxRadius)
        {
            return GetPointNearCenter(center, minRadius, maxRadius, false);
        }

        /// <summary>
        /// Picks a random radius in range and a random whole-degree angle around the centre. With
        /// raycast set, a ground-layer hit along the way pulls the point's XZ back to the hit,
        /// keeping its height.
        /// </summary>
        public Vector3 GetPointNearCenter(Vector3 center, float minRadius, float maxRadius, bool raycast)
        {
            float angle;
            float radius;
            Vector3 point = center;

            radius = MathHelper.RandomFloat(minRadius, maxRadius);
            angle = MathHelper.RandomInt(0, 360);
            angle = MathHelper.ClampDegree(angle);
            angle *= Mathf.Deg2Rad;
            point = MathHelper.ProjectYPlane(center, radius, angle);

            if (raycast)
            {
                Vector3 start = center + new Vector3(0, 0.5f, 0);
                Vector3 direction = (point - center).normalized;

                if (UnityEngine.Physics.Raycast(center, direction, out ReusableArrayHolder.RaycastHits[0], radius, 
                    (int)GetGroundLayers(), QueryTriggerInteraction.Ignore))
                {
                    Vector3 hitPoint = ReusableArrayHolder.RaycastHits[0].point;
                    point = new Vector3(hitPoint.x, point.y, hitPoint.z);
                }
            }

            return point;
        }

        /// <summary>
        /// NavMesh.Raycast reports a hit only when the ray is stopped by a navmesh edge, so the
        /// result is true only when the path is cut short, with foundPoint at that edge. With
        /// checkForObstacles, a door or fire hit on the way moves the point back 0.5 from the hit
        /// toward the centre.
        /// </summary>
        public bool TryGetPathablePointInDirection(Vector3 center, Vector3 direction, float distance,
            bool checkForObstacles, out Vector3 foundPoint)
        {
            Vector3 endPoint = center + direction * distance;
            NavMeshHit hit = ReusableArrayHolder.NavMeshHits[0];
            foundPoint = center;
            
            bool foundPathableArea = false;
            if (NavMesh.Raycast(center, endPoint, out hit, navMeshFilter))
            {
                foundPoint = hit.position;
                foundPathableArea = true;
            }

            if (foundPathableArea && checkForObstacles)
            {
                Vector3 raycastOrigin = center + new Vector3(0f, 0.2f, 0f);
                distance = hit.distance != 0 ? hit.distance : distance;
                LayerMask obstacleMask = LayerHelper.Door | LayerHelper.Fire;
                if (UnityEngine.Physics.Raycast(raycastOrigin, direction,
                    out ReusableArrayHolder.RaycastHits[0], distance, obstacleMask))
                {
                    foundPoint = ReusableArrayHolder.RaycastHits[0].point;
                    foundPoint = foundPoint - 0.5f * Vector3.Normalize(foundPoint - center);
                }
            }

            return foundPathableArea;
        }

        public Vector3 GetPointOnNavMeshInDirection(Vector3 origin, Vector3 direction, float distance)
        {
            Vector3 endPoint = origin + direction * distance;
            if (NavMesh.Raycast(origin, endPoint, out NavMeshHit hit, navMeshFilter))
            {
                endPoint = hit.position;
            }

            Vector3 raycastOrigin = origin + new Vector3(0f, 0.2f, 0f);
            // With no navmesh hit the hit distance is 0, so the full distance is used for the door
            // check.
            distance = hit.distance != 0 ? hit.distance : distance;
            // A door on the way cuts the point to 0.5 units short of the door.
            if (UnityEngine.Physics.Raycast(raycastOrigin, direction,
                out ReusableArrayHolder.RaycastHits[0], distance, LayerHelper.Door, QueryTriggerInteraction.Ignore))
            {
                endPoint = ReusableArrayHolder.RaycastHits[0].point;
                endPoint = endPoint - 0.5f * Vector3.Normalize(endPoint - origin);
            }

            return endPoint;
        }

        public bool IsThereLineOfSight(Vector3 target)
        {
            // Casts from 0.5 above the entity and stops 0.1 short of the target, so the target's
            // own surface does not count as a blocker; ground and door layers block.
            Vector3 origin = self.Position + new Vector3(0, 0.5f, 0);
            Vector3 direction = Vector3.Normalize(target - origin);
            float dist = Vector3.Distance(origin, target) - 0.1f;

            if (UnityEngine.Physics.Raycast(origin, direction, out ReusableArrayHolder.RaycastHits[0], dist, (int)GetGroundLayers() | (int)LayerHelper.Door,
                QueryTriggerInteraction.Ignore))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Linecasts each path segment 2.5 above its corners on the door layer. Returns true on any
        /// hit whose collider has a DoorBlocker or DoorCollider.
        /// </summary>
        public bool IsDoorOnPath(Door door)
        {
            Vector3 start, end;
            Vector3[] points = agent.path.corners;

            for (int index = 0; index < points.Length - 1; index++)
            {
                start = points[index];
                start.y += doorPathHeight;
                end = points[index + 1];
                end.y += doorPathHeight;

                if (UnityEngine.Physics.Linecast(start, end, out ReusableArrayHolder.RaycastHits[0], (int)LayerHelper.Door,
                    QueryTriggerInteraction.Ignore))
                {
                    Collider collider = ReusableArrayHolder.RaycastHits[0].collider;

                    if (collider.TryGetComponent(out DoorBlocker doorBlocker))
                    {
                        return true;
                    }

                    if (collider.TryGetComponent(out DoorCollider doorCollider))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
        
        /// <summary>
        /// Replaces any running lerp; OnUpdate advances it each frame.
        /// </summary>
        public void LerpPositionOverTime(Vector3 start, Vector3 end, float duration)
        {
            lerpData = new LerpData(start, end, duration);
        }

        /// <summary>
        /// Uses the feet listener's position when the model has one.
        /// </summary>
        protected override Vector3 GetOriginPosition()
        {
            if (!self.HasModel || !self.Model.HasPhysicsListener(EntityModelPhysicsFlags.Feet)) return base.GetOriginPosition();
            return pModelFeet.Position;
        }

        public bool TryGetSurfaceContactFX(SurfaceContactFXTable contactTable, SurfaceContactTypes contactType, SurfaceTypes surfaceType, 
            out SurfaceContactFXConfig surfaceContactFX)
        {
            // An active contact override takes precedence over the config's AI-specific surface
            // FX.
            if (HasContactOverride)
            {
                surfaceContactFX = contactOverride.SurfaceFX;
                return true;
            }

            //Do we apply a special one for AI?
            if (config.TryGetSurfaceFX(contactType, surfaceType, out surfaceContactFX))
            {
                return true;
            }

            surfaceContactFX = null;
            return false;
        }

        public override void PlayContactFX(SurfaceContactTypes contactType)
        {
            PlayContactFX(contactType, tr);
        }

        /// <summary>
        /// Footsteps take volume and range from the current stance. These are stored in the
        /// persistent sound params, so other contact types reuse the last footstep's values. The
        /// surface defaults to Wood, becomes Water when the body is in water, otherwise comes from
        /// the ground. Screen shake scales by the curve at squared-distance ratio: range 10 with
        /// the camera 5 away gives 25 / 100 = 0.25.
        /// </summary>
        public override void PlayContactFX(SurfaceContactTypes contactType, Transform bone)
        {
            SurfaceTypes surface = SurfaceTypes.Wood;
            float volumeMod = 1f;
            float rangeMod = 1f;
            Vector3 position = bone.position;
            Quaternion rotation = Quaternion.LookRotation(Vector3.up); //just pass in a rotation quaternion for potential placement offsets in the VFX prefab (can't modify rotation)

            if(contactType == SurfaceContactTypes.Footstep)
            {
                volumeMod = motionStance.StepCycleAudioVolume;
                rangeMod = motionStance.StepCycleAudioRange;

                //Can make a footstep params class to cache these if necessary
                stepSoundParams.volumeMod = volumeMod;
                stepSoundParams.rangeMod = rangeMod;
            }
            
            if (config.TryGetSurfaceFXTable(contactType, out SurfaceContactFXTable contactTable))
            {
                if (self.HasModel && self.Model.HasPhysicsListener(EntityModelPhysicsFlags.Body) && pModelBody.InWater)
                {
                    surface = SurfaceTypes.Water;

                    // The effect is moved up to the water surface found by casting down from three
                    // quarters of the agent height.
                    if (pModelBody.TryGetActiveWater(out Water water))
                    {
                        Vector3 waterPoint = position;
                        waterPoint.y += agent.height * 0.75f;

                        if(UnityEngine.Physics.Raycast(waterPoint, Vector3.down, out var rayCast, agent.height, (int)LayerHelper.Water,
                            QueryTriggerInteraction.Collide))
                        {
                            position = rayCast.point;
                        }
                    }
                }
                else if (FindGroundSurface(out groundSurface))
                {
                    surface = groundSurface.surfaceType;
                }

                if (contactTable.HasViewFX)
                {
                    PlayerEntity player = GameManager.Player;
                    float sqrDistance = Vector3.SqrMagnitude(player.Camera.CameraPosition - tr.position);
                    float maxScreenShakeRange = Mathf.Pow(contactTable.ScreenShakeRange, 2f);

                    if (sqrDistance <= maxScreenShakeRange)
                    {
                        float screenShakeCurveMod = contactTable.ScreenShakeCurve.Evaluate(sqrDistance / maxScreenShakeRange);
                        player.Camera.ShakeScreen(contactTable.ScreenShakeFX, screenShakeCurveMod);
                    }
                }

                if (TryGetSurfaceContactFX(contactTable, contactType, surface, out SurfaceContactFXConfig fxConfig))
                {
                    if (fxConfig.contactFX)
                    {
                        VFXSystem vfx = GameObjectGenerator.Create<VFXSystem>(fxConfig.contactFX, position, rotation, bone, true);
                        vfx.Play();
                    }

                    if (self.HasComponent(AIComponentFlags.Sound) && fxConfig.contactSound)
                    {
                        self.Sounds.PlaySound(fxConfig.contactSound, EntitySoundChannels.MotionGround, stepSoundParams);
                    }
                }
            }
        }

        #endregion

        #region Ragdoll

        /// <summary>
        /// Ragdolling disables the agent and collider and clears the push direction. Leaving it
        /// re-enables both and makes the rigidbody kinematic with zero velocity. isAgentActive is
        /// not updated here.
        /// </summary>
        public void SetRagdollMode(bool doRagdoll)
        {
            if (doRagdoll)
            {
                isRagdolling = true;
            }
            else
            {
                if (isRagdolling)
                {
                    isRagdolling = false;
                }
            }

            if (isRagdolling)
            {
                agent.enabled = false;
                col.enabled = false;

                pushDirection = Vector3.zero;
            }
            else
            {
                agent.enabled = true;
                col.enabled = true;
                rb.isKinematic = true;
                rb.velocity = Vector3.zero;
            }
        }

        #endregion

        #region Collision

        /// <summary>
        /// Returns true only when some force-damage flag is set, the flag conditions hold (Motion
        /// while moving and not immobile, NavMeshLink while on a link), and the object is on one of
        /// the force-damage layers.
        /// </summary>
        private bool CanDealForceDamage(GameObject targetObj)
        {
            if (config.ForceDamageFlags != AIMobilityForceDamageFlags.None)
            {
                if ((config.ForceDamageFlags & AIMobilityForceDamageFlags.Motion) != AIMobilityForceDamageFlags.None &&
                    (currentMoveSpeed > 0f && !IsImmobile) || 
                    (config.ForceDamageFlags & AIMobilityForceDamageFlags.NavMeshLink) != AIMobilityForceDamageFlags.None &&
                    IsOnNavMeshLink)
                {
                    return LayerHelper.Contains(config.ForceDamageLayers, targetObj);
                }
            }

            return false;
        }

		/// <summary>
		/// Entities whose physics behaviour was thrown are skipped. Damage is credited to the
		/// current target, otherwise to the most detected enemy, otherwise to this entity.
		/// </summary>
		private void OnCollisionEnter(Collision collision)
		{
            if (CanDealForceDamage(collision.gameObject) && 
                collision.gameObject.TryFindEntity(out EntityBehaviour behaviour))
            {
				if (behaviour.PhysicsBehaviour && behaviour.PhysicsBehaviour.WasThrown)
                {
                    return;
                }

				GameObject instigatingObject = self.gameObject;

                if (self.HasComponent(AIComponentFlags.Targeting) && self.Targeting.HasTarget)
                {
                    instigatingObject = self.Targeting.GetTarget();
                }
                else if(self.HasComponent(AIComponentFlags.Sense))
                {
                    // Without a target, the instigator is the most detected enemy within 60 units
                    // whose detection is above None.
                    AIDetectInfo detectInfo = self.Sense.GetMostDetected(AIDetectSortFlags.Enemy, 60f);
                    // A detected enemy counts only when its detection level is above None.
                    if (detectInfo != null && detectInfo.level > AIDetectLevel.None)
                    {
						instigatingObject = detectInfo.target;
					}
                }

                if (behaviour.Health)
                {
					behaviour.Health.TakeDamage(config.ForceDamage, instigatingObject);
				}
			}
		}

        #endregion
        /// <summary>
        /// Looks for a MovingPlatform on a platform-layer collider or among its parents, with 3
        /// passed as the search depth. Any failure clears the active platform.
        /// </summary>
        public bool FindMovingPlatform(Collider collider)
        {
            bool foundPlatform = false;

            if (collider)
            {
                MovingPlatform light = null;

                if (LayerHelper.IsLayer(collider.gameObject, LayerTypes.Platform) &&
                    (collider.TryGetComponent(out light) ||
                     collider.transform.TryGetComponentInDeepParent(out light, 3)))
                {
                    //Found platform, continue on
                    activePlatform = light;
                    foundPlatform = true;
                }
            }
            
            //Failed to find platform, if we had an active platform, we need to clear it
            if (!foundPlatform && activePlatform)
            {
                activePlatform = null;
            }

            return foundPlatform;
        }

        /// <summary>
        /// Tracks a surface tagged Breakable through its listener. Registration happens only when
        /// no surface was held before. Leaving breakable ground unregisters and clears the held
        /// surface.
        /// </summary>
        public bool FindBreakableSurface(Collider collider)
        {
            if (collider && collider.CompareTag("Breakable") &&
                collider.TryGetComponent(out BreakableSurfaceListener listener) && listener.BreakableSurface != null)
            {
                bool hadBreakable = breakableGroundSurface == null;
                breakableGroundSurface = listener.BreakableSurface;

                if (hadBreakable)
                {
                    breakableGroundSurface.RegisterEntityMobility(this);
                }

                return true;
            }

            if (breakableGroundSurface != null)
            {
                breakableGroundSurface.RemoveEntityMobility(this);
            }
            
            breakableGroundSurface = null;
            return false;
        }

        /// <summary>
        /// Builds the lookup on first use; returns null for agent types without an entry.
        /// </summary>
        public AgentSpecificModifierData GetAgentSpecificModifierData(int agentID)
        {
            if(perAgentModDict == null)
            {
                BuildPerAgentModifierDict();
            }

            if(perAgentModDict.ContainsKey(agentID))
            {
                return perAgentModDict[agentID];
            }

            return null;
        }

        /// <summary>
        /// Entries named "Player" map to the player's nav ID; others are resolved by agent type
        /// name, and unknown names are skipped. Dictionary.Add throws if two entries resolve to the
        /// same ID.
        /// </summary>
        private void BuildPerAgentModifierDict()
        {
            perAgentModDict = new Dictionary<int, AgentSpecificModifierData>();

            for (int i = 0; i < config.PerAgentCombatModifiers.Length; i++)
            {
                if (config.PerAgentCombatModifiers[i].agentType == "Player")
                {
                    perAgentModDict.Add(AIManager.PlayerNavID, config.PerAgentCombatModifiers[i].modifierData);
                }
                else
                {
                    if (AIManager.GetNavMeshAgentID(config.PerAgentCombatModifiers[i].agentType, out int agentType))
                    {
                        perAgentModDict.Add(agentType, config.PerAgentCombatModifiers[i].modifierData);
                    }
                }
            }
        }
    }
}
