/*
 * Runs a door entity whose state is a single openAmount from 0 (closed) to 1 (open). Public Open,
 * Close and Toggle calls, AI code and the registered input handlers set a move state, a delay and
 * sounds. FixedUpdate then advances openAmount each physics step through SetOpenAmount.
 * SetOpenAmount poses the motion transform and updates crushers, AI navmesh pieces, area-portal
 * occlusion, linked frobs and configured events. GetObstructFlags, built from blockers, power,
 * barricades, conditions and locks, can stop or refuse motion, and OnInitialize subscribes to the
 * lock, blocker, breakable and health events that refresh it. State is saved and restored as a
 * DoorData struct, and a loaded amount stops Start from applying the configured start amount.
 */
using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.Levels;
using Elnevel.Logic;
using Elnevel.Physics;
using Elnevel.Rendering;
using Elnevel.Saving;
using Elnevel.AI;
using Elnevel.Input;
using Elnevel.Players;
using Elnevel.Sound;
using Elnevel.World.Rooms;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

namespace Elnevel.World
{
    /// <summary>
    /// SelectionBase makes a scene-view click on any child object select this door's object in the
    /// Unity editor.
    /// </summary>
    [SelectionBase]
    public class Door : EntityBehaviour, IPhysicsReporter, ISaveComponent
    {
        /// <summary>
        /// Inspector settings that say which transforms move and where openAmount 0 and 1 place
        /// them. They also set the speed, delay and curve for each direction, plus a separate
        /// cracking profile that caps the door at a partial opening.
        /// </summary>
        [System.Serializable]
        public class MotionProperties
        {
            [SerializeField] private bool enabled = false;
            /// <summary>
            /// Position and Rotation are tested independently in SetOpenAmount, so a door can
            /// slide, swing, or do both.
            /// </summary>
            [SerializeField, EnumMask] private DoorMotionFlags motionFlags = default;
            /// <summary>
            /// Transform actually posed by SetOpenAmount; when left null, OnInitialize falls back
            /// to the door's own transform.
            /// </summary>
            [SerializeField] private Transform transform = null;
            /// <summary>
            /// Frame in which the start and end offsets and rotations are expressed; falls back to
            /// the door's own transform when null.
            /// </summary>
            [SerializeField] private Transform parent = null;
            /// <summary>
            /// Reference transform whose position and forward axis drive the facing, blocking and
            /// motion-direction tests; falls back to the door's own transform.
            /// </summary>
            [SerializeField] private Transform target = null;
            /// <summary>
            /// Negates the end position and end rotation offsets and flips the forward normal used
            /// by MovingTowardsPoint, IsBlockableDirection and GetMotionDirection.
            /// </summary>
            [SerializeField] private bool inverted = false;
            /// <summary>
            /// Applied by Start when no save has set the amount, and compared by ShouldSave to
            /// decide whether the door differs from its authored state.
            /// </summary>
            [SerializeField, Range(0.0f, 1.0f)] private float startOpenAmount = 0.0f;
            /// <summary>
            /// Seconds before motion begins; Open only sets it when starting from fully closed, and
            /// InMotion reports false until it runs out.
            /// </summary>
            [SerializeField] private float openDelay = 0.0f;
            [SerializeField] private float openSpeed = 1.0f;
            /// <summary>
            /// Multiplier evaluated at the current openAmount, so units per second = openSpeed *
            /// curve(openAmount); with openSpeed 2 and a curve value of 0.5 the door gains 1.0 per
            /// second, 0.02 per 0.02 s physics step.
            /// </summary>
            [SerializeField] private AnimationCurve openSpeedCurve = AnimationCurve.Linear(0.0f, 1.0f, 1.0f, 1.0f);
            /// <summary>
            /// Close only uses this delay when the door starts from fully open (openAmount &gt;=
            /// 1); partial closes start at once.
            /// </summary>
            [SerializeField] private float closeDelay = 0.0f;
            [SerializeField] private float closeSpeed = 1.0f;
            [SerializeField] private AnimationCurve closeSpeedCurve = AnimationCurve.Linear(0.0f, 1.0f, 1.0f, 1.0f);
            /// <summary>
            /// Local offsets added to the motion transform's initial local position and then
            /// transformed by the parent, so (0,0,0) means the authored placement.
            /// </summary>
            [SerializeField] private Vector3 startPosition = new Vector3();
            [SerializeField] private Vector3 endPosition = new Vector3();
            /// <summary>
            /// Euler angles in degrees, applied on top of the parent's world rotation.
            /// </summary>
            [SerializeField] private Vector3 startRotation = new Vector3();
            [SerializeField] private Vector3 endRotation = new Vector3();
            [Header("Cracking")]
            [SerializeField] private bool allowCracking = false;
            /// <summary>
            /// Upper limit for openAmount while IsCracking is set; reaching it puts the door in the
            /// Opened state even though it is only ajar.
            /// </summary>
            [SerializeField, Range(0.0f, 1.0f)] private float crackOpenAmountMax = 0.15f;
            [SerializeField] private float crackOpenSpeed = 1.0f;
            [SerializeField] private AnimationCurve crackOpenSpeedCurve = AnimationCurve.Linear(0.0f, 1.0f, 1.0f, 1.0f);
            [SerializeField] private float crackCloseSpeed = 1.0f;
            [SerializeField] private AnimationCurve crackCloseSpeedCurve = AnimationCurve.Linear(0.0f, 1.0f, 1.0f, 1.0f);
            /// <summary>
            /// Step added to or removed from the scroll target per scroll event; zero disables both
            /// scroll handlers.
            /// </summary>
            [SerializeField] private float crackAxisStrength = 0.0f;
            /// <summary>
            /// Speed passed to the handle turn animation when cracking open from fully closed;
            /// normal opens use 1.
            /// </summary>
            [SerializeField] private float crackHandleSpeed = 1.0f;
            /// <summary>
            /// Copied into soundParams.volumeMod whenever a cracking motion starts or ends, in
            /// place of the normal value of 1.
            /// </summary>
            [SerializeField] private float crackVolumeMod = 1.0f;
            /// <summary>
            /// Copied into soundParams.typeMod for cracking motions, in place of the normal value
            /// of 0.
            /// </summary>
            [SerializeField] private int crackSoundTypeMod = 0;

            public bool Enabled { get { return enabled; } set { enabled = value; } }
            public DoorMotionFlags MotionFlags { get { return motionFlags; } set { motionFlags = value; } }
            public Transform MotionTransform { get { return transform; } }
            public Transform MotionParent { get { return parent; } }
            public Transform MotionTarget { get { return target; } }
            public bool Inverted { get { return inverted; } set { inverted = value; } }
            public float StartOpenAmount { get { return startOpenAmount; } set { startOpenAmount = value; } }
            public float OpenDelay { get { return openDelay; } set { openDelay = value; } }
            public float OpenSpeed { get { return openSpeed; } set { openSpeed = value; } }
            public AnimationCurve OpenSpeedCurve { get { return openSpeedCurve; } set { openSpeedCurve = value; } }
            public float CloseDelay { get { return closeDelay; } set { closeDelay = value; } }
            public float CloseSpeed { get { return closeSpeed; } set { closeSpeed = value; } }
            public AnimationCurve CloseSpeedCurve { get { return closeSpeedCurve; } set { closeSpeedCurve = value; } }
            public Vector3 StartPosition { get { return startPosition; } set { startPosition = value; } }
            public Vector3 EndPosition { get { return endPosition; } set { endPosition = value; } }
            public Vector3 StartRotation { get { return startRotation; } set { startRotation = value; } }
            public Vector3 EndRotation { get { return endRotation; } set { endRotation = value; } }
            public bool AllowCracking { get { return allowCracking; } set { allowCracking = value; } }
            public float CrackOpenAmountMax { get { return crackOpenAmountMax; } set { crackOpenAmountMax = value; } }
            public float CrackOpenSpeed { get { return crackOpenSpeed; } set { crackOpenSpeed = value; } }
            public AnimationCurve CrackOpenSpeedCurve { get { return crackOpenSpeedCurve; } set { crackOpenSpeedCurve = value; } }
            public float CrackCloseSpeed { get { return crackCloseSpeed; } set { crackCloseSpeed = value; } }
            public AnimationCurve CrackCloseSpeedCurve { get { return crackCloseSpeedCurve; } set { crackCloseSpeedCurve = value; } }
            public float CrackAxisStrength { get { return crackAxisStrength; } }
            public float CrackHandleSpeed { get { return crackHandleSpeed; } }
            public float CrackVolumeModifier { get { return crackVolumeMod; } }
            public int CrackSoundTypeModifier { get { return crackSoundTypeMod; } }

            /// <summary>
            /// True when any of the given bits is set, not only when all are.
            /// </summary>
            public bool HasMotionFlag(DoorMotionFlags flags) { return (motionFlags & flags) != 0; }
        }

        /// <summary>
        /// Physics parts of the door: its colliders, the blockers that stop motion, the crush
        /// triggers and a listener that wakes nearby bodies.
        /// </summary>
        [System.Serializable]
        public class PhysicsProperties
        {
            [SerializeField] private Rigidbody rigidbody = null;
            /// <summary>
            /// Each collider is given this door as owner in OnInitialize and has its convex setting
            /// switched on health state changes.
            /// </summary>
            [SerializeField] private DoorCollider[] colliders = default;
            /// <summary>
            /// Blockers answer whether something sits in the path for a direction; their add/remove
            /// events refresh ObstructFlags.
            /// </summary>
            [SerializeField] private DoorBlocker[] blockers = default;
            [SerializeField, Tooltip("A listener that will wake any touching physics objects when door is opened or closed")] private PhysicsListener listener = null;
            /// <summary>
            /// When motion was interrupted, FixedUpdate keeps polling the obstruction in the last
            /// direction and resumes the move once it clears.
            /// </summary>
            [SerializeField] private bool autoMoveOnClear = false;
            [Header("Crush")]
            [SerializeField] private PhysicsCrusherProperty[] crushers = default;

            public Rigidbody Rigidbody { get { return rigidbody; } set { rigidbody = value; } }
            public DoorCollider[] Colliders { get { return colliders; } set { colliders = value; } }
            public PhysicsListener Listener { get { return listener; } }
            /// <summary>
            /// These counts read the array length directly, so the serialized arrays must exist
            /// before they are queried.
            /// </summary>
            public int ColliderCount { get { return colliders.Length; } }
            public int BlockerCount { get { return blockers.Length; } }
            public int CrusherCount { get { return crushers.Length; } }
            public bool AutoMoveOnClear { get { return autoMoveOnClear; } }

            /// <summary>
            /// No bounds check: an index outside 0..ColliderCount-1 throws
            /// IndexOutOfRangeException, as do the other Get accessors here.
            /// </summary>
            public DoorCollider GetCollider(int index)
            {
                return colliders[index];
            }
            public DoorBlocker GetBlocker(int index)
            {
                return blockers[index];
            }
            public PhysicsCrusherProperty GetCrusherProperty(int index)
            {
                return crushers[index];
            }
        }

        /// <summary>
        /// Everything that gates or accompanies opening: interruption, linked doors, handles,
        /// frobs, power, locks, barricades, conditions and the room portal.
        /// </summary>
        [System.Serializable]
        public class InteractionProperties
        {
            /// <summary>
            /// Lets TryToggleOpen and the input handlers act while the door is still moving;
            /// otherwise input is ignored until it stops.
            /// </summary>
            [SerializeField] private bool canInterrupt = false;
            /// <summary>
            /// Doors moved along with this one, one level deep, and only when the instigator is
            /// itself a Door not in this list.
            /// </summary>
            [SerializeField] private Door[] connectedDoors = default;
            [SerializeField] private FrobHandle[] handles = default;
            /// <summary>
            /// When set, the door's own model is made unselectable, no input events are created,
            /// and select/deselect are ignored, leaving control to that frob.
            /// </summary>
            [SerializeField] private FrobEntity frobOverride = null;
            /// <summary>
            /// Registered with AddFrobLink during OnInitialize so each one tracks and can drive
            /// this door.
            /// </summary>
            [SerializeField] private FrobEntity[] frobLinks = default;
            /// <summary>
            /// When its RequiresPower is true at initialization, the door gains the Electric
            /// obstruct type and refuses to move without power.
            /// </summary>
            [SerializeField] private ElectricalBehaviour electricBehaviour = null;
            /// <summary>
            /// Played by TryOpen when a combination lock is found in its trap configuration,
            /// instead of checking that lock's code.
            /// </summary>
            [SerializeField] private AreaEffectController areaEffect = null;
            /// <summary>
            /// Started each time Open runs; when present, LoadData restores the door closed
            /// regardless of the saved amount.
            /// </summary>
            [SerializeField] private LevelTrigger levelTrigger = null;
            [Header("Conditions")]
            [SerializeField] private DoorConditionProperty[] conditions = default;
            [Header("Obstructions")]
            [SerializeField] private bool controlLocks = false;
            [SerializeField] private KeyLock[] keyLocks = default;
            [SerializeField] private CombinationLock[] combinationLocks = default;
            [SerializeField] private Barricade[] barricades = default;
            /// <summary>
            /// Counts as a barricade while not broken, and its update event refreshes ObstructFlags
            /// until the door is killed or destroyed.
            /// </summary>
            [SerializeField] private BreakableGroup breakableGroup = null;
            [Header("Portal")]
            [SerializeField] private RoomPortal roomPortal = null;

            public bool CanInterrupt { get { return canInterrupt; } }
            public int ConnectedDoorCount { get { return connectedDoors.Length; } }
            public int HandleCount { get { return handles.Length; } }
            public Door[] ConnectedDoors { get { return connectedDoors; } set { connectedDoors = value; } }
            public FrobHandle[] Handles { get {  return handles; } set { handles = value; } }
            public FrobEntity FrobOverride { get { return frobOverride; } set { frobOverride = value; } }
            public FrobEntity[] FrobLinks { get { return frobLinks; } set { frobLinks = value; } }
            public LevelTrigger LevelTrigger { get { return levelTrigger; } set { levelTrigger = value; } }
            public ElectricalBehaviour ElectricBehaviour { get { return electricBehaviour; } set { electricBehaviour = value; } }
            public AreaEffectController AreaEffect { get { return areaEffect; } }
            public Barricade[] Barricades { get { return barricades; } set { barricades = value; } }
            public BreakableGroup BreakableGroup { get { return breakableGroup; } }
            public bool ControlLocks { get { return controlLocks; } set { controlLocks = value; } }
            public KeyLock[] KeyLocks { get { return keyLocks; } set { keyLocks = value; } }
            public CombinationLock[] CombinationLocks { get { return combinationLocks; } set { combinationLocks = value; } }
            public DoorConditionProperty[] Conditions { get { return conditions; } }
            public RoomPortal RoomPortal { get { return roomPortal; } }

            /// <summary>
            /// Bounds-checked lookup: an index outside the array, or a null entry, yields false
            /// with keyLock set to null or the null entry.
            /// </summary>
            public bool TryGetKeyLock(int index, out KeyLock keyLock)
            {
                if (index >= 0 && index < keyLocks.Length)
                {
                    keyLock = keyLocks[index];
                    return keyLock != null;
                }
                keyLock = null;
                return false;
            }
        }

        /// <summary>
        /// Pairs a logic condition with the obstruction flags that GetObstructFlags adds when the
        /// condition is not met.
        /// </summary>
        [System.Serializable]
        public class DoorConditionProperty
        {
            [SerializeField] private LogicCondition condition = default;
            [SerializeField, EnumMask] private DoorObstructFlags obstructFlags = default;

            public LogicCondition Condition { get { return condition; } }
            public DoorObstructFlags ObstructFlags { get { return obstructFlags; } }

            /// <summary>
            /// A missing condition counts as not met, so an entry with no condition adds its flags
            /// every time GetObstructFlags reads it.
            /// </summary>
            public bool IsValid(GameObject instigator)
            {
                bool result = false;
                if (condition)
                {
                    result = condition.GetResult(instigator);
                }
                return result;
            }
        }

        /// <summary>
        /// Settings for how AI treats the door: when it opens on touch, when the reaction target
        /// reacts, and which navmesh pieces follow the door state.
        /// </summary>
        [System.Serializable]
        public class AIProperties
        {
            [SerializeField, EnumMask] private DoorAIInteractFlags interactFlags = default;
            /// <summary>
            /// ShouldAIOpen returns true while openAmount is below this value; with 0.25 a door at
            /// 0.2 reports that AI should open it.
            /// </summary>
            [SerializeField, Range(0f, 1f)] private float interactOpenThreshold = 0.25f; // when an AI will open a door on touch
            [Header("Reaction")]
            [SerializeField] private AIReactionTarget reactionTarget = default;
            [SerializeField, EnumMask] private DoorReactionFlags reactionFlags = default;
            /// <summary>
            /// The Opened reaction matches while openAmount &gt;= this value; the Closed reaction
            /// below matches while openAmount &lt;= its value.
            /// </summary>
            [SerializeField, Range(0f, 1f)] private float reactOpenThreshold = 0f;
            [SerializeField, Range(0f, 1f)] private float reactCloseThreshold = 0f;
            [Header("Pathing")]
            [SerializeField] private AIPathProperty[] paths = default;

            public DoorAIInteractFlags InteractFlags { get { return interactFlags; } }
            public float InteractOpenThreshold { get { return interactOpenThreshold; } }
            public AIReactionTarget ReactionTarget { get { return reactionTarget; } set { reactionTarget = value; } }
            public DoorReactionFlags ReactionFlags { get { return reactionFlags; } }
            public float ReactOpenThreshold { get { return reactOpenThreshold; } set { reactOpenThreshold = value; } }
            public float ReactCloseThreshold { get { return reactCloseThreshold; } set { reactCloseThreshold = value; } }
            public AIPathProperty[] Paths { get { return paths; } set { paths = value; } }
        }

        /// <summary>
        /// One set of navmesh pieces (obstacle, link, clip object and colliders) that UpdateAIPath
        /// switches together from the door's state.
        /// </summary>
        [System.Serializable]
        public class AIPathProperty
        {
            [SerializeField] private NavMeshObstacle pathObstacle = null;
            [SerializeField] private NavMeshLinkCustomizer pathLink = null;
            [SerializeField] private GameObject pathClip = null;
            [SerializeField] private MeshCollider pathCollider = null;
            [SerializeField, Tooltip("Collider for allowing the navmesh to bake when not carved.")] private Collider navMeshCollider = null;
            /// <summary>
            /// Carving is on when any set flag's condition holds (Opened, Closed, Locked, Blocked
            /// or Barred); zero never carves.
            /// </summary>
            [SerializeField, EnumMask] private DoorCarveFlags pathCarveFlags = default;
            /// <summary>
            /// Opened carving applies at openAmount &gt;= this value, Closed carving at openAmount
            /// &lt;= the close threshold below.
            /// </summary>
            [SerializeField, Range(0f, 1f)] private float pathOpenThreshold = 0f;
            [SerializeField, Range(0f, 1f)] private float pathCloseThreshold = 1f;
            /// <summary>
            /// Nav links are active only while openAmount lies in [openAmountMin, openAmountMax],
            /// both ends included.
            /// </summary>
            [SerializeField, Range(0f, 1f)] private float openAmountMin = 0f;
            [SerializeField, Range(0f, 1f)] private float openAmountMax = 1f;

            public NavMeshObstacle PathObstacle { get { return pathObstacle; } set { pathObstacle = value; } }
            public NavMeshLinkCustomizer PathLink { get { return pathLink; } set { pathLink = value; } }
            public GameObject PathClip { get { return pathClip; } set { pathClip = value; } }
            public MeshCollider PathCollider { get { return pathCollider; } }
            public Collider NavMeshCollider { get { return navMeshCollider; } }
            public DoorCarveFlags PathCarveFlags { get { return pathCarveFlags; } }
            public float PathOpenThreshold { get { return pathOpenThreshold; } set { pathOpenThreshold = value; } }
            public float PathCloseThreshold { get { return pathCloseThreshold; } set { pathCloseThreshold = value; } }
            public float OpenAmountMin { get { return openAmountMin; } }
            public float OpenAmountMax { get { return openAmountMax; } }

            public bool HasCarveFlag(DoorCarveFlags flags) { return (pathCarveFlags & flags) != 0; }
        }

        /// <summary>
        /// Animator triggers and area-portal occlusion settings driven by the door's open state.
        /// </summary>
        [System.Serializable]
        public class RenderingProperties
        {
            /// <summary>
            /// Receives the Open trigger when opening starts from fully closed, and the Close
            /// trigger on every accepted close.
            /// </summary>
            [SerializeField] private Animator animator = null;
            [SerializeField] private AreaPortalWindow areaPortal = null;
            /// <summary>
            /// UpdateAreaPortal does nothing while this is zero; Closed occludes the portal only
            /// while the door is shut, and the distance flags add portal distance/plane culling.
            /// </summary>
            [SerializeField, EnumMask] private DoorOccludeFlags occludeFlags = default;

            public Animator Animator { get { return animator; } }
            public AreaPortalWindow AreaPortal { get { return areaPortal; } }
            public DoorOccludeFlags OccludeFlags { get { return occludeFlags; } }

            public bool HasOccluderFlag(DoorOccludeFlags flags) { return (occludeFlags & flags) != 0; }
        }

        /// <summary>
        /// Sound blocking for the door; allowEavesdrop lets SetLeaning open the blocker while
        /// someone leans on the closed door.
        /// </summary>
        [System.Serializable]
        public class SoundProperties
        {
            [SerializeField] private bool allowEavesdrop = false;
            [SerializeField] private SoundBlocker soundBlocker = null;

            public bool AllowEavesdrop { get { return allowEavesdrop; } }
            public SoundBlocker SoundBlocker { get { return soundBlocker; } set { soundBlocker = value; } }
        }

        /// <summary>
        /// A user event invoked from TryPlayEvents on a SetOpenAmount call whose motion, direction
        /// and cycle-position filters all pass.
        /// </summary>
        [System.Serializable]
        public class EventProperty
        {
            [SerializeField] private string eventName = default;
            /// <summary>
            /// OnMove fires only while InMotion and OnStop only while not; zero disables this
            /// filter.
            /// </summary>
            [SerializeField, EnumMask] private DoorEventFlags motionFlags = default;
            /// <summary>
            /// Forward matches a positive move direction and Backward anything else; zero disables
            /// this filter.
            /// </summary>
            [SerializeField, EnumMask] private DoorDirectionFlags directionFlags = default;
            /// <summary>
            /// Both bounds default to 0, which limits the event to openAmount exactly 0; a range of
            /// 0.4 to 0.6 fires on every step spent inside it.
            /// </summary>
            [SerializeField, Range(0f, 1f)] private float cyclePositionMin = default;
            [SerializeField, Range(0f, 1f)] private float cyclePositionMax = default;
            [SerializeField] private UnityEvent<GameObject> OnEvent = default;

            public string EventName { get { return eventName; } }
            public DoorEventFlags MotionFlags { get { return motionFlags; } }
            public DoorDirectionFlags DirectionFlags { get { return directionFlags; } }
            public float CyclePositionMin { get { return cyclePositionMin; } }
            public float CyclePositionMax { get { return cyclePositionMax; } }
            public UnityEvent<GameObject> OnActivateEvent { get { return OnEvent; } }

            public bool HasMotionFlag(DoorEventFlags flags) { return (motionFlags & flags) != 0; }
            public bool HasDirectionFlag(DoorDirectionFlags flags) { return (directionFlags & flags) != 0; }
        }

        /// <summary>
        /// Input options, extra filtered events, and the five fixed events, each invoked with the
        /// instigator.
        /// </summary>
        [System.Serializable]
        public class EventSettings
        {
            /// <summary>
            /// Read once in OnInitialize to decide whether the door registers its own input
            /// handlers.
            /// </summary>
            public bool createInputEvents = true;
            public bool disableInputDuringMotion = false; // Interactive doors can have objects thrown into the path of the door to prevent them from closing, set to true for doors that are cycled closed manually
            [SerializeField] private EventProperty[] properties = default;

            [Header("Defined Events")]
            public InteractionEvent OnOpenStart = default;
            public InteractionEvent OnOpenEnd = default;
            public InteractionEvent OnCloseStart = default;
            public InteractionEvent OnCloseEnd = default;
            public InteractionEvent OnObstruct = default;

            /// <summary>
            /// Reads the array length directly, so the serialized array must exist.
            /// </summary>
            public int EventCount { get { return properties.Length; } }

            public EventProperty GetProperty(int index)
            {
                return properties[index];
            }
        }

        /// <summary>
        /// Editor-only options exposed through DebugMode.
        /// </summary>
        [System.Serializable]
        public class EditorProperties
        {
            [SerializeField] private bool debugMode = false;

            public bool DebugMode { get { return debugMode; } }
        }

        public enum CrushTypes { Opening, Closing, Both }
        /// <summary>
        /// Stored as an int in DoorData.moveState, so changing these numbers changes how existing
        /// saves load.
        /// </summary>
        public enum MoveStates { Closed = 0, Closing = 1, Opened = 2, Opening = 3 }
        public enum StateFlags { Opened = 2, Closed = 4 }

        /// <summary>
        /// Snapshot boxed and returned by SaveData and unboxed by LoadData; instigatorId stays
        /// default when the instigator has no save id.
        /// </summary>
        private struct DoorData
        {
            public float amount;
            public bool stopped;
            public float speed;
            public int moveState;
            public int blockFlags;
            public SaveObjectId instigatorId;
        }

        /// <summary>
        /// Returned by GetEntityTypeId to identify this entity type.
        /// </summary>
        private static PropertyName entityTypeId = "entity_door";

        #region Serialized Fields

        [Header("Door")]
        [SerializeField] protected MotionProperties motion = null;
        [SerializeField] private PhysicsProperties physics = null;
        [SerializeField] private InteractionProperties interaction = default;
        [SerializeField] private AIProperties AI = default;
        [SerializeField] private RenderingProperties rendering = default;
        [SerializeField] private SoundProperties sounds = default;
        [SerializeField] private EventSettings events = default; 
        [SerializeField] private EditorProperties editor = default;

        #endregion

        /// <summary>
        /// Handle animation played when opening starts from fully closed; the jiggle below is
        /// played when a lock or bar refuses TryOpen.
        /// </summary>
        private static PropertyName handleTurnAnimId = "anim_turn";
        private static PropertyName handleJiggleAnimId = "anim_jiggle_locked";
        private static PropertyName handleJiggleWarningAnimId = "anim_jiggle_warning";

        private const float normalCheckAngle = 180.0f;
        /// <summary>
        /// GetSideFacingPoint treats points less than this many degrees from the target's forward
        /// axis as in front.
        /// </summary>
        private const float faceCheckAngle = 90.0f;
        /// <summary>
        /// Angle limit shared by MovingTowardsPoint (below it counts as moving toward) and
        /// IsBlockableDirection (above it counts as blockable).
        /// </summary>
        private const float moveTowardsAngle = 120.0f;
        /// <summary>
        /// Fade-out for the motion loop when the door reaches an end, also passed with the interact
        /// Hold binding.
        /// </summary>
        private const float motionFadeOutTime = 0.3f;
        /// <summary>
        /// Seconds of FixedUpdate time after which target mode ends and the door stops where it is.
        /// </summary>
        private const float targetResetDelay = 0.33f;
        private const string openAnimID = "Open";
        private const string closeAnimID = "Close";
        private const string loadID = "door";

        /// <summary>
        /// Version reported to the save system through SaveVersion.
        /// </summary>
        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

        private bool checkPlayerBlock = false;
        private bool handleInControl = false;
        private bool forceOpen = false;
        /// <summary>
        /// Deferred lock request: when set, FixedUpdate calls TryLock with the last instigator the
        /// next time the door reaches Closed.
        /// </summary>
        private bool lockOnClose = false;
        /// <summary>
        /// True while SetTargetOpenAmount mode is active; FixedUpdate then jumps straight to
        /// targetOpenAmount instead of integrating speed.
        /// </summary>
        private bool hasTarget = false;
        /// <summary>
        /// Suppresses the end-of-motion sound for one settle after target mode times out.
        /// </summary>
        private bool noStopSound = false;
        /// <summary>
        /// When true, GetOpenAmountMax returns overrideOpenMax instead of 1 (cracking still takes
        /// precedence); cleared when motion settles.
        /// </summary>
        private bool hasOverrideOpenMax = false;
        /// <summary>
        /// Counts down in OnUpdate; while positive, IsDelayed is true, InMotion is false and
        /// FixedUpdate does not move the door.
        /// </summary>
        private float delayTimer = 0f;
        /// <summary>
        /// Accumulated scroll target, clamped to 0..1, fed to SetTargetOpenAmount by the scroll
        /// handlers.
        /// </summary>
        private float crackScrollAmount = 0f;
        private float occlusionTimer = 0f;
        /// <summary>
        /// Current normalized opening; every write goes through SetOpenAmount, which clamps it to
        /// 0..GetOpenAmountMax.
        /// </summary>
        private float openAmount = 0.0f;
        private float targetOpenAmount = 0.0f;
        private float targetResetTimer = 0f;
        /// <summary>
        /// Time.time of the last accepted target, so at most one SetTargetOpenAmount per frame
        /// takes effect.
        /// </summary>
        private float setTargetTime = 0.0f;
        private float overrideOpenMax = 0.0f;
        /// <summary>
        /// +1 for the last open request and -1 for the last close. Move(), the auto-resume in
        /// FixedUpdate and the event direction filters read it.
        /// </summary>
        private int moveDirection = 0;
        private MoveStates moveState = MoveStates.Closed;
        /// <summary>
        /// Previous state from SetMoveState; the interact release handler reads it to decide
        /// whether a finished crack continues opening or closes.
        /// </summary>
        private MoveStates lastMoveState = MoveStates.Closed;
        /// <summary>
        /// Obstructions present at Start, so StartLocked reports whether the door began locked.
        /// </summary>
        private DoorObstructFlags startObstructFlags = DoorObstructFlags.None;
        /// <summary>
        /// Obstruct types that HasObstructType reports as absent; set when a trapped combination
        /// lock is sprung so the combination locks stop blocking.
        /// </summary>
        private DoorObstructTypeFlags ignoreObstructTypeFlags = DoorObstructTypeFlags.None;
        /// <summary>
        /// Local position of the motion transform before any motion, the base for both start and
        /// end positions.
        /// </summary>
        private Vector3 startPositionOffset = default;
        private Vector3 lastPosition = default;
        private Quaternion lastRotation = default;
        private Quaternion targetRotation = default;
        private SoundParams soundParams = default;
        /// <summary>
        /// Motion loop held back while a delay runs; OnUpdate plays it when delayTimer reaches
        /// zero.
        /// </summary>
        private SoundAsset nextSoundAsset = default;
        private SoundSource sfxSoundSource = null;
        private SoundSource motionSoundSource = null;
        private Transform meshTr = null;
        private Transform motionTr = null;
        private Transform motionTargetTr = null;
        private Transform motionParentTr = null;
        /// <summary>
        /// Entity found behind the last blocker hit by CheckBlock, or null; crushers add it to
        /// their allow list while the door stays obstructed.
        /// </summary>
        private EntityBehaviour doorBlockerEntity = null;
        private GameObject lastInstigator = null;
        private GameObject lastLockInstigator = null;
        private AIEntity aiInteractor = null;
        /// <summary>
        /// Frob currently driving the door; UpdateFrobLinks skips it and uses its hold direction
        /// for the others.
        /// </summary>
        private FrobEntity controlFrob = null;
        /// <summary>
        /// Linked frobs in insertion order; FrobLinkCount mirrors its size and AddFrobLink replaces
        /// the list when the count is zero.
        /// </summary>
        private System.Collections.Generic.List<FrobEntity> frobLinkList = new System.Collections.Generic.List<FrobEntity>();
        private System.Collections.Generic.List<NavMeshSurface> navmeshSurfaces = new System.Collections.Generic.List<NavMeshSurface>();
        private DoorGroup doorGroup = null;

        public MotionProperties Motion { get { return motion; } }
        public InteractionProperties Interaction {  get { return interaction; } }
        /// <summary>
        /// Ready and HasMoveAction look only at the move state, so a delayed or interrupted door in
        /// Opening still counts as having a move action.
        /// </summary>
        public bool IsReady { get { return moveState != MoveStates.Opening && moveState != MoveStates.Closing; } }
        public bool HasMoveAction { get { return moveState == MoveStates.Opening || moveState == MoveStates.Closing; } }
        /// <summary>
        /// IsOpen and IsClosed look only at openAmount, so a door ajar at 0.1 is open while its
        /// state may be Opening, Opened or Closing.
        /// </summary>
        public bool IsOpen { get { return openAmount > 0.0f; } }
        public bool IsOpening { get { return moveState == MoveStates.Opening; } }
        public bool IsClosed { get { return openAmount <= 0.0f; } }
        public bool IsClosing { get { return moveState == MoveStates.Closing; } }
        public bool IsDelayed { get { return delayTimer > 0.0f; } }
        /// <summary>
        /// The door moves only when no delay runs, it was not interrupted, and it is either in
        /// target mode or in Opening/Closing.
        /// </summary>
        public bool InMotion { get { return !IsDelayed && !WasMotionInterrupted && (hasTarget || moveState == MoveStates.Opening || moveState == MoveStates.Closing); } }
        /// <summary>
        /// Set by Open/Close from their crack argument and cleared by SetOpenAmount when the door
        /// reaches either end, or by the input handlers on release.
        /// </summary>
        public bool IsCracking { get; private set; } = false;
        private bool WasCracking { get; set; } = false;
        public bool IsBlocked { get { return HasObstruction(DoorObstructFlags.Blocked); } }
        public bool IsBarred { get { return HasObstruction(DoorObstructFlags.Barred); } }
        public bool IsLocked { get { return HasObstruction(DoorObstructFlags.Locked); } }
        public bool StartLocked { get { return (startObstructFlags & DoorObstructFlags.Locked) != 0; } }
        /// <summary>
        /// True only when the door has key locks and every one of them allows AI auto-unlock; a
        /// door without key locks reports false.
        /// </summary>
        public bool AutoUnlockForAI
        {
            get
            {
                if (HasKeyLocks)
                {
                    for (int i = 0, iCount = interaction.KeyLocks.Length; i < iCount; i++)
                    {
                        if (!interaction.KeyLocks[i].AutoUnlockForAI) return false;
                    }
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// False when the entity has no health component.
        /// </summary>
        public bool IsValidAITarget { get { return health && health.CanTargetByAI; } }
        public bool HasConnectedDoors { get { return ConnectedDoorCount > 0; } }
        public int ConnectedDoorCount { get { return interaction.ConnectedDoorCount; } }
        public bool HasHandles { get { return interaction.HandleCount > 0; } }
        public bool IsHandleInControl { get { return handleInControl; } }
        public bool RequiresElectricity { get { return HasObstructType(DoorObstructTypeFlags.Electric); } }
        public bool ShouldForceOpen { get { return forceOpen; } set { forceOpen = value; } }
        public bool HasKeyLocks { get { return HasObstructType(DoorObstructTypeFlags.KeyLock); } }
        public int KeyLockCount { get { return interaction.KeyLocks.Length; } }
        public bool HasCombinationLocks { get { return HasObstructType(DoorObstructTypeFlags.ComboLock); } }
        public int CombinationLockCount { get { return interaction.CombinationLocks.Length; } }
        public int BarricadeCount { get { return interaction.Barricades.Length; } }
        public float OpenAmount { get { return openAmount; } }
        /// <summary>
        /// Aim point of the model when one exists, otherwise the door's own position.
        /// </summary>
        public Vector3 TargetPoint { get { return base.model ? base.model.GetAimPoint() : transform.position; } }
        public GameObject LastLockInstigator { get { return lastLockInstigator; } }
        public Door[] ConnectedDoors { get { return interaction.ConnectedDoors; } }
        public AIEntity AIInteractor { get { return aiInteractor; } }
        public Transform MotionTransform { get { return motionTr; } }
        /// <summary>
        /// Set by SetOpenAmount, so a LoadData that ran before Start keeps Start from overwriting
        /// the loaded amount with StartOpenAmount.
        /// </summary>
        private bool HasSetOpenState { get; set; } = false;
        /// <summary>
        /// Set when obstruction or crushing halts motion; it makes InMotion false and, with
        /// AutoMoveOnClear, FixedUpdate polls to resume instead.
        /// </summary>
        private bool WasMotionInterrupted { get; set; } = false;
        private bool IsMuted { get; set; } = false;
        /// <summary>
        /// Mirrors frobLinkList.Count; loops over links use this count rather than the list size.
        /// </summary>
        private int FrobLinkCount { get; set; } = 0;
        /// <summary>
        /// Zero until OnInitialize copies the handle array length, so handle animations do nothing
        /// before initialization.
        /// </summary>
        private int HandleCount { get; set; } = 0;
        /// <summary>
        /// Set by an interact press on a crackable door; the release then toggles or finishes the
        /// crack unless a hold consumed it.
        /// </summary>
        private bool MoveOnInputRelease { get; set; } = false;
        private bool WaitForInteractInputRelease { get; set; } = false;
        private bool WaitForAltInputRelease { get; set; } = false;
        private AnimationCurve MotionSpeedCurve { get; set; }
        private PhysicsComponentFlags PhysicsFlags { get; set; } = PhysicsComponentFlags.None;
        private DoorObstructFlags ObstructFlags { get; set; } = DoorObstructFlags.None;
        private DoorObstructTypeFlags ObstructTypeFlags { get; set; } = DoorObstructTypeFlags.None;
        private DoorSoundChannelFlags SoundChannelFlags { get; set; } = DoorSoundChannelFlags.None;
        /// <summary>
        /// Multiplies open and close speeds until the door next settles at an end in FixedUpdate,
        /// which resets it to 1.
        /// </summary>
        private float moveSpeedModifier = 1.0f;

        /// <summary>
        /// Config comes from config and is read without a null check, so sound setup requires a
        /// DoorConfig.
        /// </summary>
        private DoorConfig config { get { return base.config as DoorConfig; } }

        #region Interface

        // Overrides
        public override PropertyName GetEntityTypeId()
        {
            return entityTypeId;
        }

        // Overridable
        protected override void OnInitialize()
        {
            base.OnInitialize();

            // Conditional initialization
            motionTr = motion.MotionTransform ? motion.MotionTransform : tr;
            motionTargetTr = motion.MotionTarget ? motion.MotionTarget : tr;
            motionParentTr = motion.MotionParent ? motion.MotionParent : tr;

            // Captured before any SetOpenAmount call so start and end positions are relative to
            // where the door was placed in the scene.
            startPositionOffset = motionTr.localPosition;

            // Reuses an existing DoorActiveReporter or adds one, then points it at this door.
            DoorActiveReporter reporter;
            if (!TryGetComponent<DoorActiveReporter>(out reporter))
            {
                reporter = gameObject.AddComponent<DoorActiveReporter>();
            }
            reporter.SetDoor(this);

            if (interaction.Handles.Length > 0)
                HandleCount = interaction.Handles.Length;

            // Frob Links
            int frobLinksCount = interaction.FrobLinks.Length;
            // Each link gets this door as its target and the door as a physics reporter, through
            // AddFrobLink.
            if (frobLinksCount > 0)
            {
                for (int i = 0; i < frobLinksCount; i++)
                {
                    AddFrobLink(interaction.FrobLinks[i]);
                }
            }

            // Power is only required when the electrical behaviour asks for it at this moment;
            // later changes to RequiresPower do not add or remove the type.
            if (interaction.ElectricBehaviour && interaction.ElectricBehaviour.RequiresPower)
            {
                ObstructTypeFlags |= DoorObstructTypeFlags.Electric;
            }

            // Both lock kinds are asked through CanLockStateEvent whether they may change state
            // (AllowLockState: closed and still). Their change event refreshes obstructions and AI
            // paths, and OnPreDestroy removes these handlers.
            int keyLockCount = interaction.KeyLocks.Length;
            if (keyLockCount > 0)
            {
                for (int i = 0; i < keyLockCount; i++)
                {
                    KeyLock keyLock = GetKeyLock(i);
                    keyLock.CanLockStateEvent += AllowLockState;
                    keyLock.OnChangeLockStateEvent += OnChangeLockState;
                }
                ObstructTypeFlags |= DoorObstructTypeFlags.KeyLock;
            }

            int combinationLockCount = interaction.CombinationLocks.Length;
            if (combinationLockCount > 0)
            {
                for (int i = 0; i < combinationLockCount; i++)
                {
                    CombinationLock combinationLock = GetCombinationLock(i);
                    combinationLock.CanLockStateEvent += AllowLockState;
                    combinationLock.OnChangeLockStateEvent += OnChangeLockState;
                }
                ObstructTypeFlags |= DoorObstructTypeFlags.ComboLock;
            }

            if (interaction.Conditions.Length > 0)
            {
                ObstructTypeFlags |= DoorObstructTypeFlags.Condition;
            }

            // A barricade array and a breakable group both map to the same Barricade type, and
            // GetObstructFlags checks both.
            if (interaction.Barricades.Length > 0)
            {
                ObstructTypeFlags |= DoorObstructTypeFlags.Barricade;
            }
            if (interaction.BreakableGroup)
            {
                // Refreshes ObstructFlags whenever the group changes; OnKilled and OnPreDestroy
                // remove this handler.
                interaction.BreakableGroup.OnBreakableUpdate += UpdateObstructionFlags;
                ObstructTypeFlags |= DoorObstructTypeFlags.Barricade;
            }

            // Physics Property Groups
            int colliderCount = physics.Colliders.Length;
            if (colliderCount > 0)
            {
                for (int i = 0; i < colliderCount; i++)
                {
                    physics.Colliders[i].SetOwner(this);
                }
                PhysicsFlags |= PhysicsComponentFlags.Colliders;
            }
            // Blocker add/remove events only refresh ObstructFlags; the blocking decision itself
            // is made by CheckBlock.
            int blockCount = physics.BlockerCount;
            if (blockCount > 0)
            {
                for (int i = 0; i < blockCount; i++)
                {
                    var block = physics.GetBlocker(i);
                    block.SetOwner(this);
                    block.OnAddBlocker += OnAddBlocker;
                    block.OnRemoveBlocker += OnRemoveBlocker;
                }
                PhysicsFlags |= PhysicsComponentFlags.Blockers;
            }
            // Crushers need no setup here, only the flag that enables UpdateCrushers and
            // UpdateCrusherAllowList.
            if (physics.CrusherCount > 0)
            {
                PhysicsFlags |= PhysicsComponentFlags.Crushers;
            }

            EntityHealth health;
            // Health state changes swap collider convexity, occlusion and sound blocking; death
            // opens the portal and sound blocker and stops carving.
            if (TryGetComponent<EntityHealth>(out health))
            {
                health.OnStateChange += OnHealthStateChange;
                health.OnKilled += OnKilled;
            }

            // Sound channels are optional; HasSoundChannel guards every later use of
            // sfxSoundSource and motionSoundSource.
            if (HasComponent(EntityComponentFlags.Sound))
            {
                if (sound.TryGetChannelSource(EntitySoundChannels.SFX, out sfxSoundSource))
                {
                    SoundChannelFlags |= DoorSoundChannelFlags.SFX;
                }
                if (sound.TryGetChannelSource(EntitySoundChannels.MotionBody, out motionSoundSource))
                {
                    // The motion loop asset is set on the channel up front; config is read here
                    // without a null check, so sound setup requires a DoorConfig.
                    if (config.MotionLoopSound)
                    {
                        motionSoundSource.SetSoundAsset(config.MotionLoopSound);
                    }
                    SoundChannelFlags |= DoorSoundChannelFlags.Motion;
                }

                soundParams = SoundParams.Default;
            }

            // With a frob override the door's own model is made unselectable, and
            // CreateInputEvents returns without registering anything.
            if (base.model && base.model.Interaction)
            {
                if (interaction.FrobOverride)
                {
                    base.model.Interaction.SetSelectable(false);
                }
                if (events.createInputEvents && base.model.Interaction)
                {
                    CreateInputEvents();
                }
            }

            // Registers the door with the save system, which then calls ShouldSave, SaveData and
            // LoadData through ISaveComponent.
            SaveLoadManager.AddSaveComponent(this, this);
        }

        #endregion

        #region Door Logic

        /// <summary>
        /// Computes the first obstruction set and applies the authored start amount, unless a load
        /// already applied a saved amount.
        /// </summary>
        private void Start()
        {
            ObstructFlags = GetObstructFlags();
            // Kept for StartLocked; later ObstructFlags changes do not touch it.
            startObstructFlags = ObstructFlags;
            
            if (!HasSetOpenState)
            {
                SetOpenAmount(motion.StartOpenAmount);
                HasSetOpenState = true;
            }
            else
            {
                // A loaded door keeps its amount and only has its obstruction flags recomputed
                // from the live locks and blockers.
                UpdateObstructionFlags();
            }
        }

        /// <summary>
        /// Runs the open/close delay and the occlusion timer; the door itself is moved in
        /// FixedUpdate, which waits for the delay through InMotion.
        /// </summary>
        protected override void OnUpdate(float deltaTime)
        {
            if (delayTimer > 0.0f)
            {
                delayTimer -= deltaTime;
                if (delayTimer <= 0.0f)
                {
                    // The deferred motion loop starts only if motion is still wanted when the
                    // delay ends and the motion sound thresholds allow it.
                    if (InMotion &&
                        ShouldPlayMotionSound(moveDirection, openAmount) &&
                        HasSoundChannel(DoorSoundChannelFlags.Motion))
                    {
                        motionSoundSource.Play(nextSoundAsset, soundParams);
                    }
                }
            }

            if (occlusionTimer > 0f)
            {
                occlusionTimer -= deltaTime;
                if (occlusionTimer <= 0f)
                {
                    UpdateAreaPortal();
                }
            }
        }

        /// <summary>
        /// Advances the door by one physics step while InMotion; otherwise, for doors with
        /// AutoMoveOnClear, watches an interrupted move and restarts it once the path is clear.
        /// </summary>
        private void FixedUpdate()
        {
            if (InMotion)
            {
                float fixedTime = Time.fixedDeltaTime;
                int moveDir = (moveState == MoveStates.Opening) ? 1 : -1;
                // Obstructions are recomputed every step in the direction of travel, so a blocker
                // entering the path stops the door mid-swing.
                ObstructFlags = GetObstructFlags(moveDir);

                // Unless forced, any obstruction plays the obstructed sound, cuts the motion loop
                // and leaves the door where it is. The resting state comes from the amount: 0.4
                // becomes Opened, 0 becomes Closed.
                if (ObstructFlags != 0 && !forceOpen)
                {
                    if (HasSoundChannel(DoorSoundChannelFlags.SFX) && config.ObstructedSound)
                    {
                        sfxSoundSource.Play(config.ObstructedSound, soundParams);
                    }
                    if (HasSoundChannel(DoorSoundChannelFlags.Motion))
                    {
                        motionSoundSource.Stop();
                    }
                    WasMotionInterrupted = true;

                    MoveStates nextState = (openAmount > 0f) ? MoveStates.Opened : MoveStates.Closed;
                    SetMoveState(nextState);
                    return;
                }

                // Signed step for this frame: speed times curve(openAmount) times direction times
                // fixedDeltaTime; closing at speed 1 with a flat curve and a 0.02 s step gives
                // -0.02.
                float motionSpeed = GetMotionSpeed(moveState, moveDir, IsCracking, openAmount) * fixedTime;
                float nextOpenAmount = openAmount + motionSpeed;

                // Captured before SetOpenAmount, which clears IsCracking at either end, so the
                // settle sound below still uses the crack modifiers.
                bool cracking = IsCracking;

                // Target mode ignores speed and jumps straight to the target each step; after
                // targetResetDelay (about 17 steps at 0.02 s) it stops, and the next settle sound
                // is skipped.
                if (hasTarget)
                {
                    nextOpenAmount = targetOpenAmount;
                    moveDirection = moveDir;
                    targetResetTimer += fixedTime;
                    if (targetResetTimer >= targetResetDelay)
                    {
                        hasTarget = false;
                        Stop();
                        noStopSound = true;
                    }
                }

                // SetOpenAmount may switch the state to Opened or Closed on reaching an end, which
                // the block below detects.
                SetOpenAmount(nextOpenAmount);

                // Settling at either end: play the end sound, clear force and speed modifier, fire
                // the end event and re-enable selection if input was disabled during motion.
                if (moveState == MoveStates.Opened || moveState == MoveStates.Closed) // in case someone sets motion to 0
                {
                    soundParams.instigator = lastInstigator;
                    if (cracking)
                    {
                        soundParams.volumeMod = motion.CrackVolumeModifier;
                        soundParams.typeMod = motion.CrackSoundTypeModifier;
                    }
                    else
                    {
                        soundParams.volumeMod = 1f;
                        soundParams.typeMod = 0;
                    }

                    SoundAsset sa;
                    // The sound for the reached state comes from the config; noStopSound, set when
                    // target mode timed out, skips it once.
                    if (sfxSoundSource && config.TryGetSound(moveState, out sa) && !noStopSound)
                    {
                         sfxSoundSource.Play(sa, soundParams);
                    }
                    noStopSound = false;

                    forceOpen = false;
                    moveSpeedModifier = 1f;
                    if (moveState == MoveStates.Opened)
                    {
                        events.OnOpenEnd?.Invoke(lastInstigator);
                    }
                    if (moveState == MoveStates.Closed)
                    {
                        events.OnCloseEnd?.Invoke(lastInstigator);
                        // A lock deferred by SetLockOnClose is applied on arrival at Closed,
                        // without requiring keys.
                        if (lockOnClose)
                        {
                            TryLock(lastInstigator, false);
                            lockOnClose = false;
                        }
                    }

                    if (events.disableInputDuringMotion)
                    {
                        base.model.Interaction.SetSelectable(true);
                    }

                    if (hasTarget)
                    {
                        hasTarget = false;
                    }

                    hasOverrideOpenMax = false;
                }
            }
            else if (WasMotionInterrupted && physics.AutoMoveOnClear)
            {
                if (hasTarget)
                {
                    // In target mode the retry direction follows the current move state rather
                    // than the last Open/Close request.
                    moveDirection = (moveState == MoveStates.Opening) ? 1 : -1;
                }
                ObstructFlags = GetObstructFlags(moveDirection);
                // While still obstructed, the crushers are allowed to damage the entity that
                // blocks the door; once clear, their allow lists are emptied.
                UpdateCrusherAllowList();

                if (ObstructFlags == 0)
                {
                    // Move repeats Open or Close with the last instigator, which also clears
                    // WasMotionInterrupted.
                    Move(moveDirection);
                    if (HasSoundChannel(DoorSoundChannelFlags.Motion))
                    {
                        motionSoundSource.Play(config.MotionLoopSound, lastInstigator);
                    }
                    WasMotionInterrupted = false;
                }
            }
        }

        /// <summary>
        /// The door stays awake while a timer runs, while it moves, or while an interrupted
        /// auto-resuming door waits to continue.
        /// </summary>
        protected override bool ShouldSleep()
        {
            if (delayTimer > 0f
                || occlusionTimer > 0f)
                return false;

            if (InMotion || WasMotionInterrupted && physics.AutoMoveOnClear)
            {
                return false;
            }

            return true;
        }

        public void SetDoorGroup(DoorGroup group)
        {
            doorGroup = group;
        }

        /// <summary>
        /// Repeats the last requested direction with the last instigator.
        /// </summary>
        public void Move()
        {
            Move(moveDirection);
        }

        /// <summary>
        /// Any direction above zero opens; zero or negative closes.
        /// </summary>
        public void Move(int direction)
        {
            if (direction > 0)
            {
                Open(lastInstigator);
            }
            else
            {
                Close(lastInstigator);
            }
        }

        public void TryToggleOpen(GameObject instigator)
        {
            TryToggleOpen(false, instigator);
        }

        public void TryCrackToggle(GameObject instigator)
        {
            TryToggleOpen(true, instigator);
        }

        /// <summary>
        /// Picks the direction the user most likely wants from the current state and calls TryOpen
        /// or TryClose. A living AI interactor locks players out of the toggle.
        /// </summary>
        public bool TryToggleOpen(bool crack, GameObject instigator)
        {
            TryInitialize();

            if (aiInteractor && aiInteractor.Health && aiInteractor.Health.IsAlive)
            {
                PlayerEntity player;
                if (instigator.TryFindPlayer(out player))
                {
                    return false;
                }
            }

            // Without CanInterrupt a moving door ignores toggles; a delayed or interrupted door is
            // not InMotion and passes this check.
            if (InMotion && !interaction.CanInterrupt) { return false; }

            // dir is the current travel direction: +1 for Opened/Opening, -1 for Closed/Closing.
            int dir = moveState == MoveStates.Opened || moveState == MoveStates.Opening ? 1 : -1;
            int opposite = dir;
            // After an interruption the door retries its previous direction, and reverses only
            // when that direction is still obstructed and reversing is possible.
            if (WasMotionInterrupted)
            {
                if (GetObstructFlags(opposite, true) != 0 && AllowDirection(-dir))
                {
                    opposite = -dir;
                }
                WasMotionInterrupted = false;
            }
            else if (AllowDirection(-dir))
            {
                opposite = -dir;
            }

            // Opening goes through TryOpen so locks, power and bars can be handled; any other
            // outcome falls through to TryClose.
            if (opposite > 0 && AllowDirection(opposite))
            {
                return TryOpen(crack, interaction.ControlLocks, true, instigator);
            }
            else
            {
                return TryClose(crack, instigator);
            }
        }

        /// <summary>
        /// Unlike TryToggleOpen, this does not reverse after interruptions or handle locks; Open
        /// and Close still refuse while obstructed.
        /// </summary>
        public void ToggleOpen(GameObject instigator)
        {
            if (moveState == MoveStates.Opened || moveState == MoveStates.Opening)
            {
                Close(instigator);
            }
            else if (moveState == MoveStates.Closed || moveState == MoveStates.Closing)
            {
                Open(instigator);
            }
        }

        public bool TryOpen(GameObject instigator)
        {
            return TryOpen(false, true, true, instigator);
        }

        /// <summary>
        /// Tries to clear what stops the door from opening (power, locks, a trapped combination
        /// lock) and opens only if nothing is left to refuse. A successful unlock returns false
        /// without opening.
        /// </summary>
        public bool TryOpen(bool crack, bool tryUnlock, bool openConnected, GameObject instigator)
        {
            TryInitialize();

            bool result = true;

            // Obstructions are measured in the opening direction; locks only count while
            // openAmount is 0.
            ObstructFlags = GetObstructFlags(1);
            if (ObstructFlags != 0)
            {
                bool playerHandle = false;
                bool trapped = false;

                // With no power, the electrical behaviour gets a chance to react to the
                // instigator; if that fails the attempt ends here.
                if (HasObstruction(DoorObstructFlags.Electric) && 
                    !interaction.ElectricBehaviour.TryInteract(instigator))
                {
                    return false;
                }

                if (HasObstruction(DoorObstructFlags.Locked))
                {
                    // Locked key locks are unlocked one by one when tryUnlock is set; the first
                    // refusal stops the loop and makes the handle jiggle.
                    if (HasKeyLocks)
                    {
                        int keyLockCount = KeyLockCount;
                        for (int i = 0; i < keyLockCount; i++)
                        {
                            KeyLock keyLock = GetKeyLock(i);
                            if (keyLock.IsLocked && tryUnlock)
                            {
                                if (!keyLock.TryUnlock(instigator))
                                {
                                    result = false;
                                    playerHandle = true;
                                    break;
                                }
                            }
                        }
                    }

                    if (HasCombinationLocks)
                    {
                        int combinationLockCount = CombinationLockCount;
                        for (int i = 0; i < combinationLockCount; i++)
                        {
                            CombinationLock combinationLock = GetCombinationLock(i);
                            // A lock in its trap configuration fires the area effect, is disarmed,
                            // and the combination lock type is ignored from then on, so the door
                            // may open now.
                            if (interaction.AreaEffect && combinationLock.InTrapConfiguration())
                            {
                                interaction.AreaEffect.Play(gameObject, instigator);
                                combinationLock.SetTrapped(false);
                                trapped = true;
                                ignoreObstructTypeFlags |= DoorObstructTypeFlags.ComboLock;
                                result = true;
                                break;
                            }
                            else
                            {
                                // Otherwise each combination lock must accept the instigator; the
                                // first refusal fails the attempt without a jiggle.
                                if (!combinationLock.TryUnlock(instigator))
                                {
                                    result = false;
                                    break;
                                }
                            }
                        }
                    }

                    // A successful unlock clears Locked and updates navmesh pieces, yet returns
                    // false without opening, so unlocking takes one interaction and opening
                    // another.
                    if (result && !trapped)
                    {
                        ObstructFlags &= ~DoorObstructFlags.Locked;
                        UpdateAIPathing();
                        result = false;
                    }
                }

                // Bars and barricades cannot be cleared here; they fail the attempt and jiggle the
                // handle.
                if (HasObstruction(DoorObstructFlags.Barred) || HasObstruction(DoorObstructFlags.Barricaded))
                {
                    result = false;
                    playerHandle = true;
                }

                if (playerHandle)
                {
                    PlayHandleAnimation(handleJiggleAnimId, 1f, false, instigator);
                }
            }

            // Open repeats its own obstruction check, so an obstruction such as a blocker still
            // stops the door there.
            if (result)
            {
                Open(false, crack, openConnected, instigator);
            }

            return result;
        }

        /// <summary>
        /// Opens toward a partial target: a value in [0,1] caps the opening, for example 0.5
        /// settles as Opened at half open; out-of-range values leave the current cap as it is.
        /// </summary>
        public void Open(float target) 
        {
            if (target >= 0f && target <= 1f)
            {
                overrideOpenMax = target;
                hasOverrideOpenMax = true;
            }
            Open(false, false, true, null);
        }

        /// <summary>
        /// Clears any partial cap from Open(float) so the door opens fully.
        /// </summary>
        public void Open(GameObject instigator)
        {
            hasOverrideOpenMax = false;
            Open(false, false, true, instigator);
        }

        /// <summary>
        /// Starts opening: skips if already opening, delayed or fully open, and refuses when
        /// obstructed unless forced. Otherwise it sets the instigator, animations, sounds and
        /// state, and notifies connected doors, AI, physics and the level trigger.
        /// </summary>
        public void Open(bool force, bool crack, bool openConnected, GameObject instigator)
        {
            TryInitialize();

            if (IsDelayed || moveState == MoveStates.Opening || openAmount >= 1f) { return; }

            // A refused open still pings the electrical behaviour, so an unpowered door can react
            // to the attempt.
            if (!force && GetObstructFlags(1) != 0)
            {
                if (HasObstruction(DoorObstructFlags.Electric))
                {
                    interaction.ElectricBehaviour.TryInteract(instigator);
                }
                return;
            }

            lastInstigator = instigator;
            IsCracking = crack;
            moveDirection = 1;
            WasMotionInterrupted = false;
            
            // The animator trigger, open delay and handle turn happen only when opening from fully
            // closed, not when resuming from ajar.
            if (openAmount <= 0f)
            {
                if (rendering.Animator)
                {
                    rendering.Animator.SetTrigger(openAnimID);
                }
                float animSpeed = IsCracking ? motion.CrackHandleSpeed : 1f;
                delayTimer = motion.OpenDelay;
                PlayHandleAnimation(handleTurnAnimId, animSpeed, false, instigator);
            }

            if (!IsMuted)
            {
                soundParams.instigator = instigator;

                if (IsCracking)
                {
                    soundParams.volumeMod = motion.CrackVolumeModifier;
                    soundParams.typeMod = motion.CrackSoundTypeModifier;
                }
                else
                {
                    soundParams.volumeMod = 1f;
                    soundParams.typeMod = 0;
                }

                SoundAsset sa;
                // The opening sound plays only from fully closed; the motion loop waits in
                // nextSoundAsset while the open delay runs.
                if (openAmount <= 0f && HasSoundChannel(DoorSoundChannelFlags.SFX) &&
                    config.TryGetSound(MoveStates.Opening, out sa))
                {
                    sfxSoundSource.Play(sa, soundParams);
                }

                if (ShouldPlayMotionSound(moveDirection, openAmount) && HasSoundChannel(DoorSoundChannelFlags.Motion) &&
                    config.TryGetMotionLoop(true, out sa))
                {
                    if (delayTimer > 0f)
                    {
                        nextSoundAsset = sa;
                    }
                    else
                    {
                        motionSoundSource.Play(sa, soundParams);
                    }
                }
            }

            // With motion disabled the door snaps straight to fully open and never enters Opening.
            if (motion.Enabled)
            {
                SetMoveState(MoveStates.Opening);
                if (events.disableInputDuringMotion)
                {
                    base.model.Interaction.SetSelectable(false);
                }
            }
            else
            {
                SetOpenAmount(1.0f);
            }

            // Cracking never propagates to connected doors, and openConnected is false for doors
            // opened by another door, which keeps the chain one level deep.
            if (HasConnectedDoors && openConnected && !crack)
            {
                OpenConnectedDoors(force, instigator);
            }

            RefreshReactionTarget(instigator);

            events.OnOpenStart?.Invoke(instigator);

            // Touching rigidbodies are woken so they respond to the door moving away.
            if (physics.Listener)
            {
                physics.Listener.WakeTouching();
            }

            if (interaction.LevelTrigger)
            {
                interaction.LevelTrigger.StartTransition();
            }
        }

        /// <summary>
        /// Skips only the obstruction check; the early return for delayed, already-opening or fully
        /// open doors still applies.
        /// </summary>
        public void ForceOpen(GameObject instigator)
        {
            Open(true, false, true, instigator);
        }

        private Door GetConnectedDoor(int i)
        {
            return interaction.ConnectedDoors[i];
        }

        /// <summary>
        /// Acts only when the instigator carries a Door component that is not one of this door's
        /// connected doors; for any other instigator, including null, it does nothing.
        /// </summary>
        private void OpenConnectedDoors(bool force, GameObject instigator)
        {
            Door instigatorDoor;
            if (instigator && instigator.TryGetComponent<Door>(out instigatorDoor))
            {
                // test for loops
                int i = 0;
                bool hasReference = false;
                int count = ConnectedDoorCount;
                while (!hasReference && i < count)
                {
                    if (GetConnectedDoor(i) == instigatorDoor) { hasReference = true; }
                    i++;
                }

                if (!hasReference)
                {
                    for (int j = 0; j < count; j++)
                    {
                        Door door = GetConnectedDoor(j);
                        // Connected doors open with openConnected false, so they do not open their
                        // own connected doors in turn.
                        door.Open(force, false, false, instigator);
                    }
                }
            }
        }

        public bool TryClose(GameObject instigator)
        {
            return TryClose(false, instigator);
        }

        /// <summary>
        /// The result is true on every call; whether the door actually starts closing is decided
        /// inside Close, which can return early.
        /// </summary>
        public bool TryClose(bool crack, GameObject instigator)
        {
            bool result = true;
            if (result)
            {
                Close(false, crack, instigator);
            }
            return result;
        }

        public void Close(GameObject instigator)
        {
            Close(false, false, instigator);
        }

        /// <summary>
        /// Starts closing: skips when already shut or when delayed in the Closed state, and refuses
        /// when obstructed unless forced. Otherwise it mirrors Open with the close delay, sounds
        /// and events.
        /// </summary>
        public void Close(bool force, bool crack, GameObject instigator)
        {
            if (openAmount <= 0f) { return; }
            if (IsDelayed && moveState == MoveStates.Closed) { return; }
            if (!force && GetObstructFlags(-1) != 0)
            {
                if (HasObstruction(DoorObstructFlags.Electric))
                {
                    interaction.ElectricBehaviour.TryInteract(instigator);
                }
                return;
            }

            lastInstigator = instigator;
            IsCracking = crack;
            
            // The close delay applies only from fully open; a door at 0.6 starts closing at once.
            delayTimer = (openAmount >= 1f) ? motion.CloseDelay : 0f;
            moveDirection = -1;
            WasMotionInterrupted = false;

            if (rendering.Animator)
            {
                rendering.Animator.SetTrigger(closeAnimID);
            }

            if (!IsMuted)
            {
                soundParams.instigator = instigator;

                if (IsCracking)
                {
                    soundParams.volumeMod = motion.CrackVolumeModifier;
                    soundParams.typeMod = motion.CrackSoundTypeModifier;
                }
                else
                {
                    soundParams.volumeMod = 1f;
                    soundParams.typeMod = 0;
                }

                SoundAsset sa;
                // The closing sound plays only when starting from fully open.
                if (openAmount >= 1f && HasSoundChannel(DoorSoundChannelFlags.SFX) &&
                    config.TryGetSound(MoveStates.Closing, out sa))
                {
                    sfxSoundSource.Play(sa, soundParams);
                }

                if (ShouldPlayMotionSound(moveDirection, openAmount) && HasSoundChannel(DoorSoundChannelFlags.Motion) &&
                    config.TryGetMotionLoop(false, out sa))
                {
                    if (delayTimer > 0f)
                    {
                        nextSoundAsset = sa;
                    }
                    else
                    {
                        motionSoundSource.Play(sa, soundParams);
                    }
                }
            }

            if (motion.Enabled)
            {
                SetMoveState(MoveStates.Closing);
                if (events.disableInputDuringMotion)
                {
                    base.model.Interaction.SetSelectable(false);
                }
            }
            else
            {
                SetOpenAmount(0f);
            }

            // Uses the same instigator-is-a-Door gate as OpenConnectedDoors, but through
            // Close(instigator), so the connected doors run their own CloseConnectedDoors with the
            // same instigator.
            CloseConnectedDoors(instigator);
            RefreshReactionTarget(instigator);

            events.OnCloseStart?.Invoke(instigator);

            if (physics.Listener)
            {
                physics.Listener.WakeTouching();
            }
        }

        public void ForceClose(GameObject instigator)
        {
            Close(true, false, instigator);
        }

        private void CloseConnectedDoors(GameObject instigator)
        {
            Door instigatorDoor;
            if (instigator && instigator.TryGetComponent<Door>(out instigatorDoor))
            {
                // test for loops
                int i = 0;
                int count = ConnectedDoorCount;
                bool hasReference = false;
                while (!hasReference && i < count)
                {
                    if (GetConnectedDoor(i) == instigatorDoor) { hasReference = true; }
                    i++;
                }

                if (!hasReference)
                {
                    for (int j = 0; j < count; j++)
                    {
                        Door connect = GetConnectedDoor(j);
                        connect.Close(instigator);
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether the motion loop may start at this openAmount. Opening needs openAmount
        /// at or above the open threshold, closing needs it at or below the close threshold, and
        /// direction 0 never plays unless the config plays it every time.
        /// </summary>
        private bool ShouldPlayMotionSound(int direction, float openAmount)
        {
            if (config.AlwaysPlayMotionSound) { return true; }
            if (direction > 0)
            {
                return openAmount >= config.GetMotionSoundThreshold(true);
            }
            else if (direction < 0)
            {
                return openAmount <= config.GetMotionSoundThreshold(false);
            }
            return false;
        }

        #endregion

        #region Motion

        /// <summary>
        /// The single place that writes openAmount. It poses the motion transform, moves the state
        /// to Opened or Closed at the ends, and then updates sound blocking, reaction target,
        /// crushers, AI paths, portal, frob links and events in that order.
        /// </summary>
        public void SetOpenAmount(float amount)
        {
            TryInitialize();

            // The cap is CrackOpenAmountMax while cracking, overrideOpenMax after Open(float), and
            // 1 otherwise.
            float max = GetOpenAmountMax(IsCracking);

            // The amount is clamped and stored whether or not motion is enabled.
            openAmount = Mathf.Clamp(amount, 0.0f, max);

            // With motion disabled, openAmount still changes and everything that depends on it
            // updates, but the transform is not moved.
            if (motion.Enabled)
            {
                lastPosition = motionTr.position;
                lastRotation = motionTr.rotation;

                if (motion.HasMotionFlag(DoorMotionFlags.Position))
                {
                    // Linear blend between the two poses; at openAmount 0.25 a door sliding from
                    // (0,0,0) to (2,0,0) in parent space sits at (0.5,0,0).
                    motionTr.position = Vector3.Lerp(GetStartPosition(), GetEndPosition(), openAmount);
                }
                if (motion.HasMotionFlag(DoorMotionFlags.Rotation))
                {
                    motionTr.rotation = Quaternion.Lerp(GetStartRotation(), GetEndRotation(), openAmount);
                }
            }

            // Reaching the cap counts as Opened even when the cap is below 1. With a cap of 0, as
            // after Open(0f), this branch wins and the state becomes Opened at 0.
            if (openAmount >= max) { SetMoveState(MoveStates.Opened); }
            else if (openAmount <= 0.0f) { SetMoveState(MoveStates.Closed); }

            if (sounds.SoundBlocker)
            {
                sounds.SoundBlocker.SetOpenState(openAmount > 0f);
            }

            // At either end the motion loop fades out and cracking is cleared, so the next motion
            // starts with normal speeds.
            if (moveState == MoveStates.Opened || moveState == MoveStates.Closed) // in case someone sets motion to 0
            {
                if (HasSoundChannel(DoorSoundChannelFlags.Motion))
                {
                    motionSoundSource.Stop(motionFadeOutTime);
                }

                if (moveState == MoveStates.Opened) { forceOpen = false; }
                IsCracking = false;
                WasCracking = false;
            }

            if (AI.ReactionTarget)
            {
                TryActivateReactionTarget(lastInstigator);
            }

            // Crushers use the direction implied by the state, while frob links and events use the
            // last requested moveDirection.
            int moveDir = GetMoveDirIndex(moveState);
            UpdateCrushers(moveDir, openAmount);
            UpdateAIPathing();
            UpdateAreaPortal();
            UpdateFrobLinks(moveDirection, openAmount, ObstructFlags);
            TryPlayEvents(moveDirection, openAmount);
            HasSetOpenState = true;
        }

        /// <summary>
        /// Moves the door toward an exact amount in target mode. FixedUpdate then jumps to the
        /// target and ends target mode after targetResetDelay.
        /// </summary>
        public void SetTargetOpenAmount(float amount)
        {
            // Nothing to do when already there or already heading to the same target.
            if (openAmount == amount || targetOpenAmount == amount && hasTarget)
            {
                return;
            }

            // Only the first target set in a frame is taken; later ones in the same frame are
            // dropped.
            if (setTargetTime == Time.time)
            {
                return;
            }
            else if (!hasTarget)
            {
                if (amount <= 0f || amount >= 1f)
                {
                    SetOpenAmount(amount);
                    SetSleeping(true);
                    return;
                }
            }

            // Direction comes from comparing with the current amount: 0.7 requested at 0.4 is
            // Opening, 0.2 requested is Closing.
            MoveStates forceState;
            if (amount > openAmount)
            {
                forceState = MoveStates.Opening;
            }
            else
            {
                forceState = MoveStates.Closing;
            }

            int moveDir = GetMoveDirIndex(forceState);
            // A blocked target is dropped entirely; no target is stored and the state does not
            // change.
            if (GetObstructFlags(moveDir) != 0)
            {
                return;
            }
            else if (forceState != moveState && HasSoundChannel(DoorSoundChannelFlags.Motion))
            {
                motionSoundSource.Play(config.MotionLoopSound, lastInstigator);
            }

            SetMoveState(forceState);
            targetOpenAmount = amount;
            hasTarget = true;
            setTargetTime = Time.time;
            targetResetTimer = 0f;
        }

        /// <summary>
        /// Scales the next move's speed; FixedUpdate resets it to 1 when the door settles at an
        /// end.
        /// </summary>
        public void SetNextMoveActionSpeedModifier(float value)
        {
            moveSpeedModifier = value;
        }

        public void SetMuted(bool muted)
        {
            IsMuted = muted;
        }

        public void SetInstigator(GameObject instigator)
        {
            lastInstigator = instigator;
        }

        public void SetAIInteractor(AIEntity ai)
        {
            aiInteractor = ai;
        }

        /// <summary>
        /// Records the previous state for the crack release logic and calls Wake; ShouldSleep
        /// decides when the entity may sleep again.
        /// </summary>
        private void SetMoveState(MoveStates nextState)
        {
            lastMoveState = moveState;
            moveState = nextState;
            Wake();
        }

        /// <summary>
        /// World start point: parent.TransformPoint(authored local position + StartPosition), so
        /// the offset follows the parent's rotation and scale.
        /// </summary>
        private Vector3 GetStartPosition()
        {
            return motionParentTr.TransformPoint(startPositionOffset + motion.StartPosition);
        }

        private Quaternion GetStartRotation()
        {
            return motionParentTr.rotation * Quaternion.Euler(motion.StartRotation);
        }

        /// <summary>
        /// Inverted negates only the end offset, not the authored base: EndPosition (1,0,0) with
        /// Inverted set ends at base + (-1,0,0).
        /// </summary>
        private Vector3 GetEndPosition()
        {
            float culture = motion.Inverted ? -1f : 1f;
            return motionParentTr.TransformPoint(startPositionOffset + motion.EndPosition * culture);
        }

        private Quaternion GetEndRotation()
        {
            float culture = motion.Inverted ? -1f : 1f;
            return motionParentTr.rotation * Quaternion.Euler(motion.EndRotation * culture);
        }

        /// <summary>
        /// Chooses the open or close profile from the state, evaluates it at the current
        /// openAmount, and signs it by direction. Opening at speed 1.5 with curve value 1 gives
        /// +1.5 per second.
        /// </summary>
        private float GetMotionSpeed(MoveStates moveState, float direction, bool crack, float time)
        {
            float result = 1f;
            if (moveState == MoveStates.Opening || moveState == MoveStates.Opened)
            {
                result = GetOpenMotionSpeed(crack, time);
            }
            else if (moveState == MoveStates.Closing || moveState == MoveStates.Closed)
            {
                result = GetCloseMotionSpeed(crack, time);
            }
            result *= direction;
            return result;
        }

        private float GetOpenMotionSpeed(bool crack, float time)
        {
            float result;
            if (crack)
            {
                result = motion.CrackOpenSpeed * motion.CrackOpenSpeedCurve.Evaluate(time);
            }
            else
            {
                result = motion.OpenSpeed * motion.OpenSpeedCurve.Evaluate(time);
            }
            result *= moveSpeedModifier;
            return result;
        }

        /// <summary>
        /// Cracking takes precedence over an Open(float) cap; with neither, the door may open to 1.
        /// </summary>
        private float GetOpenAmountMax(bool crack)
        {
            if (crack) { return motion.CrackOpenAmountMax; }
            else if (hasOverrideOpenMax) { return overrideOpenMax; }
            return 1f;
        }

        private float GetCloseMotionSpeed(bool crack, float time)
        {
            float result;
            if (crack)
            {
                result = motion.CrackCloseSpeed * motion.CrackCloseSpeedCurve.Evaluate(time);
            }
            else
            {
                result = motion.CloseSpeed * motion.CloseSpeedCurve.Evaluate(time);
            }
            result *= moveSpeedModifier;
            return result;
        }

        /// <summary>
        /// A moving door counts as heading toward a point when its travel normal and the XZ
        /// direction from MathHelper.DirectionXZ(point, target position) are less than 120 degrees
        /// apart.
        /// </summary>
        public bool MovingTowardsPoint(Vector3 point)
        {
            if (!InMotion) { return false; }

            Vector3 n = (moveState == MoveStates.Opening) ? motionTargetTr.forward : -motionTargetTr.forward;
            if (motion.Inverted) { n = -n; }
            Vector3 d = MathHelper.DirectionXZ(point, motionTargetTr.position);
            return Vector3.Angle(n, d) < moveTowardsAngle;
        }

        /// <summary>
        /// Opening is allowed below 1 and closing above 0; direction 0 is allowed at any amount.
        /// </summary>
        private bool AllowDirection(int direction)
        {
            if (direction > 0f) { return openAmount < 1f; }
            else if (direction < 0f) { return openAmount > 0f; }
            return true;
        }

        /// <summary>
        /// Places the motion target point in the moving part's local space, re-poses it at the
        /// start or end pose (position plus parent-relative rotation), and returns the normalized
        /// displacement. The blockers test along this direction.
        /// </summary>
        public Vector3 GetTargetDirectionNormal(int direction)
        {
            Vector3 pos = direction > 0 ? GetEndPosition() : GetStartPosition();
            Quaternion rot = Quaternion.Euler(direction > 0 ? motion.EndRotation : motion.StartRotation);
            Vector3 point = motionTargetTr.position;
            Vector3 localPoint = motionTr.InverseTransformPoint(point);
            return (Matrix4x4.TRS(pos, motionParentTr.rotation * rot, Vector3.one).MultiplyPoint3x4(localPoint) - point).normalized;
        }

        /// <summary>
        /// Points less than 90 degrees from the target's forward are in front (1); anything else,
        /// including exactly 90, is behind (-1).
        /// </summary>
        public int GetSideFacingPoint(Vector3 point)
        {
            Vector3 direction = (point - motionTargetTr.position).normalized;
            float angle = Vector3.Angle(motionTargetTr.forward, direction);
            // in front
            if (angle < faceCheckAngle) { return 1; }
            // behind
            return -1;
        }

        public Vector3 GetSideNormal(Vector3 point)
        {
            int facing = GetSideFacingPoint(point);
            if (facing <= 0) { return -motionTargetTr.forward; }
            return motionTargetTr.forward;
        }

        /// <summary>
        /// A surface normal counts as blockable when it points more than 120 degrees away from the
        /// travel normal, that is, roughly against the motion.
        /// </summary>
        public bool IsBlockableDirection(Vector3 normal)
        {
            Vector3 n = (moveState == MoveStates.Opening) ? motionTargetTr.forward : -motionTargetTr.forward;
            if (motion.Inverted) { n = -n; }
            return Vector3.Angle(n, normal) > moveTowardsAngle;
        }

        /// <summary>
        /// Halts only while InMotion, settling in Opened if any opening remains and Closed at 0. It
        /// does not call SetOpenAmount, so no end sound or end events fire here.
        /// </summary>
        public void Stop()
        {
            if (InMotion)
            {
                hasTarget = false;
                SetMoveState((openAmount > 0f) ? MoveStates.Opened : MoveStates.Closed);
                if (HasSoundChannel(DoorSoundChannelFlags.Motion))
                {
                    motionSoundSource.Stop();
                }
            }
        }

        private int GetMoveDirIndex()
        {
            return GetMoveDirIndex(moveState);
        }

        /// <summary>
        /// Opening and Opened map to +1; Closed and Closing map to -1.
        /// </summary>
        private int GetMoveDirIndex(MoveStates moveState)
        {
            int moveDir = 0;
            if (moveState == MoveStates.Opening || moveState == MoveStates.Opened)
            {
                moveDir = 1;
            }
            else
            {
                moveDir = -1;
            }
            return moveDir;
        }

        private Vector3 GetMotionDirection()
        {
            return GetMotionDirection(GetMoveDirIndex());
        }
        /// <summary>
        /// Returns the target's forward for a positive direction after applying Inverted, otherwise
        /// its backward.
        /// </summary>
        private Vector3 GetMotionDirection(int direction)
        {
            if (motion.Inverted) { direction = -direction; }
            if (direction > 0) { return motionTargetTr.forward; }
            return -motionTargetTr.forward;
        }

        #endregion

        #region Door Occupants 

        /// <summary>
        /// While leaning on a door that allows eavesdropping, the sound blocker stays open; when
        /// leaning stops it follows whether the door is open.
        /// </summary>
        public void SetLeaning(GameObject instigator, bool leaning)
        {
            if (sounds.SoundBlocker && sounds.AllowEavesdrop)
            {
                bool leaningSound = leaning || openAmount > 0f;
                sounds.SoundBlocker.SetOpenState(leaningSound);
            }
        }

        #endregion

        #region Obstructions

        /// <summary>
        /// Reads the cached flags from the last recomputation, not a fresh check.
        /// </summary>
        public bool IsObstructed { get { return ObstructFlags != 0; } }

        public bool HasObstructedDirection(int direction)
        {
            return GetObstructFlags(direction) != 0;
        }

        public bool HasObstructedDirection(int direction, bool motion)
        {
            return GetObstructFlags(direction, motion) != 0;
        }

        public bool HasAIInteractFlags()
        {
            return AI.InteractFlags != 0;
        }

        public bool HasAIInteractFlags(DoorAIInteractFlags flags)
        {
            return (AI.InteractFlags & flags) != 0;
        }

        /// <summary>
        /// True only when every requested bit is set in the cached ObstructFlags; zero is never an
        /// obstruction.
        /// </summary>
        public bool HasObstruction(DoorObstructFlags flags)
        {
            return flags != 0 && (ObstructFlags & flags) == flags;
        }

        public DoorObstructFlags GetObstructFlags()
        {
            return GetObstructFlags(GetMoveDirIndex());
        }

        /// <summary>
        /// True only when every requested type is configured and none of them has been ignored
        /// after a sprung trap.
        /// </summary>
        public bool HasObstructType(DoorObstructTypeFlags flags)
        {
            return flags != 0 && !HasIgnoreObstructTypeFlag(flags) && (ObstructTypeFlags & flags) == flags;
        }

        public void UpdateObstructionFlags()
        {
            ObstructFlags = GetObstructFlags();
        }

        public DoorObstructFlags GetObstructFlags(int direction)
        {
            return GetObstructFlags(direction, InMotion);
        }

        public bool CanMoveDirection(int direction)
        {
            return GetObstructFlags(direction, InMotion) == DoorObstructFlags.None;
        }

        /// <summary>
        /// Builds the current obstruction set for a direction: blockers, missing power, intact
        /// barricades or breakable group, the first failing condition, and, only while fully
        /// closed, any locked key or combination lock.
        /// </summary>
        public DoorObstructFlags GetObstructFlags(int direction, bool motion)
        {
            DoorObstructFlags flags = DoorObstructFlags.None;

            // The motion argument is passed to the blockers, which report blocking for a moving or
            // interrupted door.
            if (HasPhysics(PhysicsComponentFlags.Blockers))
            {
                bool hasBlocker = CheckBlock(direction, motion);
                if (hasBlocker)
                {
                    flags |= DoorObstructFlags.Blocked;
                }
            }

            if (HasObstructType(DoorObstructTypeFlags.Electric) && !interaction.ElectricBehaviour.HasPowerRequirements())
            {
                flags |= DoorObstructFlags.Electric;
            }

            if (HasObstructType(DoorObstructTypeFlags.Barricade))
            {
                int barricadeCount = BarricadeCount;
                for (int i = 0; i < barricadeCount; i++)
                {
                    Barricade barricade = GetBarricade(i);
                    if (!barricade.IsDestroyed)
                    {
                        flags |= DoorObstructFlags.Barricaded;
                        break;
                    }
                }
                BreakableGroup breakableGroup;
                if (TryGetBreakableGroup(out breakableGroup))
                {
                    if (!breakableGroup.IsBroken)
                    {
                        flags |= DoorObstructFlags.Barricaded;
                    }
                }
            }

            // Conditions are tested against the last instigator, and only the flags of the first
            // failing condition are added.
            if (HasObstructType(DoorObstructTypeFlags.Condition))
            {
                int conditionCount = interaction.Conditions.Length;
                for (int i = 0; i < conditionCount; i++)
                {
                    DoorConditionProperty property = interaction.Conditions[i];
                    if (!property.IsValid(lastInstigator))
                    {
                        flags |= property.ObstructFlags;
                        break;
                    }
                }
            }

            // Locks only obstruct a fully closed door, so a door left ajar can still be opened or
            // closed while its lock reports locked.
            if (openAmount <= 0f)
            {
                if (HasObstructType(DoorObstructTypeFlags.KeyLock))
                {
                    int keyLockCount = KeyLockCount;
                    for (int i = 0; i < keyLockCount; i++)
                    {
                        KeyLock keyLock = GetKeyLock(i);
                        if (keyLock.IsLocked)
                        {
                            flags |= DoorObstructFlags.Locked;
                            break;
                        }
                    }
                }

                if (HasObstructType(DoorObstructTypeFlags.ComboLock))
                {
                    int combinationLockCount = CombinationLockCount;
                    for (int i = 0; i < combinationLockCount; i++)
                    {
                        CombinationLock combinationLock = GetCombinationLock(i);
                        if (combinationLock.IsLocked())
                        {
                            flags |= DoorObstructFlags.Locked;
                            break;
                        }
                    }
                }
            }

            return flags;
        }

        private bool HasIgnoreObstructTypeFlag(DoorObstructTypeFlags flags)
        {
            return flags != 0 && (ignoreObstructTypeFlags & flags) == flags;
        }

        private Barricade GetBarricade(int index)
        {
            return interaction.Barricades[index];
        }

        private bool TryGetBreakableGroup(out BreakableGroup breakableGroup)
        {
            if (interaction.BreakableGroup)
            {
                breakableGroup = interaction.BreakableGroup;
                return true;
            }
            breakableGroup = null;
            return false;
        }

        /// <summary>
        /// Asks each blocker whether something blocks the given direction from the target point;
        /// the first hit records the entity behind it for the crushers.
        /// </summary>
        private bool CheckBlock(int direction, bool motion)
        {
            Vector3 origin = motionTargetTr.position;
            Vector3 normal = GetTargetDirectionNormal(direction);
            int blockerCount = physics.BlockerCount;
            // An interrupted door keeps checking as if moving, so the auto-resume in FixedUpdate
            // sees the same blockers that stopped it.
            bool detectMove = motion || WasMotionInterrupted;

            for (int i = 0; i < blockerCount; i++)
            {
                Collider hitCollider;
                if (physics.GetBlocker(i).TryGetBlocker(direction, origin, normal, detectMove, out hitCollider))
                {
                    hitCollider.TryFindEntity(out doorBlockerEntity);
                    return true;
                }
            }
            doorBlockerEntity = null;
            return false;
        }

        private bool IsCrushing()
        {
            if (HasPhysics(PhysicsComponentFlags.Crushers))
            {
                int crusherCount = physics.CrusherCount;
                for (int i = 0; i < crusherCount; i++)
                {
                    PhysicsCrusherProperty crusher = physics.GetCrusherProperty(i);
                    if (crusher.DamageTrigger && crusher.DamageTrigger.EntityCount > 0)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A crusher damages only while the door moves or is interrupted, in a direction its flags
        /// allow, and with openAmount inside its cycle range. A crusher for closing from 0 to 0.2
        /// is live only in the last fifth of a close.
        /// </summary>
        private void UpdateCrushers(int direction, float openAmount)
        {
            if (HasPhysics(PhysicsComponentFlags.Crushers))
            {
                int crusherCount = physics.CrusherCount;
                for (int i = 0; i < crusherCount; i++)
                {
                    PhysicsCrusherProperty crusher = physics.GetCrusherProperty(i);
                    if (crusher.DamageTrigger)
                    {
                        bool isCrushing = (InMotion || WasMotionInterrupted) &&
                                          crusher.HasMotionFlag(direction) &&
                                          openAmount >= crusher.CyclePositionMin && openAmount <= crusher.CyclePositionMax;
                        crusher.DamageTrigger.SetDamageable(isCrushing);
                    }
                }
            }
        }

        /// <summary>
        /// While obstructed, each damaging crusher may damage the blocking entity; once the
        /// obstruction clears, each crusher's allow list is emptied.
        /// </summary>
        private void UpdateCrusherAllowList()
        {
            if (HasPhysics(PhysicsComponentFlags.Crushers) && doorBlockerEntity != null)
            {
                int crusherCount = physics.CrusherCount;
                for (int i = 0; i < crusherCount; i++)
                {
                    PhysicsCrusherProperty crusher = physics.GetCrusherProperty(i);
                    if (crusher.DamageTrigger && crusher.DamageTrigger.CanDamage)
                    {
                        if (ObstructFlags != 0)
                        {
                            crusher.DamageTrigger.AddToAllowList(doorBlockerEntity);
                        }
                        else
                        {
                            crusher.DamageTrigger.ClearAllowList();
                        }
                    }
                }
            }
        }

        private bool HasPhysics(PhysicsComponentFlags flags)
        {
            return (PhysicsFlags & flags) != 0;
        }

        #endregion

        #region Frob

        public bool IsControlFrob(FrobEntity frob)
        {
            return frob == controlFrob;
        }

        /// <summary>
        /// Duplicates are ignored; a new frob is pointed at this door and reports physics to it.
        /// </summary>
        public void AddFrobLink(FrobEntity frob)
        {
            if (FrobLinkCount == 0) { frobLinkList = new System.Collections.Generic.List<FrobEntity>(); }
            if (!frobLinkList.Contains(frob))
            {
                frob.SetDoorTarget(this);
                frob.AddPhysicsReporter(this);
                frobLinkList.Add(frob);
                FrobLinkCount++;
            }
        }

        /// <summary>
        /// Marks every linked frob other than the controlling one as remote controlled, so only
        /// that one follows input.
        /// </summary>
        public void SetControlFrob(FrobEntity controlFrob, GameObject instigator)
        {
            this.controlFrob = controlFrob;
            lastInstigator = instigator;
            if (FrobLinkCount > 0)
            {
                for (int i = 0; i < FrobLinkCount; i++)
                {
                    FrobEntity frob = frobLinkList[i];
                    frob.SetRemoteControlled(controlFrob != frob);
                }
            }
        }

        /// <summary>
        /// Copies the door's state to each linked frob except the controller: instigator, hold
        /// direction and openAmount as hold percentage. When a controller exists, its hold
        /// direction replaces the door's.
        /// </summary>
        public void UpdateFrobLinks(int direction, float openAmount, DoorObstructFlags obstructFlags)
        {
            if (FrobLinkCount > 0)
            {
                if (controlFrob)
                {
                    direction = controlFrob.HoldDirection;
                }
                for (int i = 0; i < FrobLinkCount; i++)
                {
                    FrobEntity frob = frobLinkList[i];
                    if (frob != controlFrob)
                    {
                        frob.SetInstigator(lastInstigator);
                        frob.SetHoldDirection(direction);
                        frob.SetHoldPercentage(openAmount, false);
                    }
                }
            }
        }

        /// <summary>
        /// Undoes AddFrobLink for a frob that is in the list; others are ignored.
        /// </summary>
        public void RemoveFrobLink(FrobEntity frob)
        {
            if (FrobLinkCount > 0 && frobLinkList.Contains(frob))
            {
                frob.SetDoorTarget(null);
                frob.RemovePhysicsReporter(this);
                frobLinkList.Remove(frob);
                FrobLinkCount--;
            }
        }

        #endregion

        #region Handle

        private FrobHandle GetHandle(int index)
        {
            return interaction.Handles[index];
        }

        public void AddHandleRotationTime(float time)
        {
            AddHandleRotationTime(time, lastInstigator);
        }
        /// <summary>
        /// Advances every handle's rotator by the same time with the given instigator; does nothing
        /// when the door has no handles.
        /// </summary>
        public void AddHandleRotationTime(float time, GameObject instigator)
        {
            if (HandleCount > 0)
            {
                for (int i = 0; i < HandleCount; i++)
                {
                    FrobHandle handle = GetHandle(i);
                    handle.AddRotatorTime(time, instigator, false, true);
                }
            }
        }

        /// <summary>
        /// Plays the animation on every handle and records whether the handles now control the
        /// door; with no handles, handleInControl keeps its previous value.
        /// </summary>
        public void PlayHandleAnimation(int animationIndex, float speed, bool inControl, GameObject instigator)
        {
            if (HandleCount > 0)
            {
                for (int i = 0; i < HandleCount; i++)
                {
                    FrobHandle handle = GetHandle(i);
                    handle.PlayAnimation(animationIndex, speed, instigator);
                }
                handleInControl = inControl;
            }
        }


        public void PlayHandleAnimation(PropertyName animationId, float speed, bool inControl, GameObject instigator)
        {
            if (HandleCount > 0)
            {
                for (int i = 0; i < HandleCount; i++)
                {
                    FrobHandle handle = GetHandle(i);
                    handle.PlayAnimation(animationId, speed, instigator);
                }
                handleInControl = inControl;
            }
        }

        #endregion

        #region Key Locks

        public KeyLock GetKeyLock(int index)
        {
            return interaction.KeyLocks[index];
        }

        public bool TryGetKeyLock(int index, out KeyLock keyLock)
        {
            return interaction.TryGetKeyLock(index, out keyLock);
        }

        public CombinationLock GetCombinationLock(int index)
        {
            return interaction.CombinationLocks[index];
        }

        /// <summary>
        /// Locks a closed door at once, using the door itself as instigator if none is known.
        /// Otherwise it stores the request for FixedUpdate to apply on the next arrival at Closed,
        /// and passing false cancels a stored request.
        /// </summary>
        public void SetLockOnClose(bool lockOnClose)
        {
            if (lockOnClose && openAmount <= 0f)
            {
                if (!lastInstigator)
                {
                    lastInstigator = gameObject;
                }
                TryLock(lastInstigator);
            }
            else
            {
                this.lockOnClose = lockOnClose;
            }
        }

        /// <summary>
        /// Returns the first key any key lock finds for the instigator, limited to locked locks
        /// when requireLocked is set.
        /// </summary>
        public bool TryGetKey(GameObject instigator, bool requireLocked, out InventoryItem keyItem)
        {
            if (HasKeyLocks)
            {
                int keyLockCount = KeyLockCount;
                if (keyLockCount > 0)
                {
                    KeyLock keyLock;
                    for (int i = 0; i < keyLockCount; i++)
                    {
                        keyLock = GetKeyLock(i);
                        if (!requireLocked || keyLock.IsLocked)
                        {
                            if (keyLock.TryGetKey(instigator, out keyItem))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            keyItem = null;
            return false;
        }

        /// <summary>
        /// Returns the last instigator recorded by the first key lock that has one, limited to
        /// locked locks when requireLocked is set.
        /// </summary>
        public bool TryGetLockInstigator(bool requireLocked, out GameObject instigator)
        {
            if (HasKeyLocks)
            {
                int keyLockCount = KeyLockCount;
                if (keyLockCount > 0)
                {
                    KeyLock keyLock;
                    for (int i = 0; i < keyLockCount; i++)
                    {
                        keyLock = GetKeyLock(i);
                        if ((!requireLocked || keyLock.IsLocked) && keyLock.LastInstigator)
                        {
                            {
                                instigator = keyLock.LastInstigator;
                                return true;
                            }
                        }
                    }
                }
            }
            instigator = null;
            return false;
        }


        /// <summary>
        /// Toggles every key lock independently, so locks in different states stay different.
        /// </summary>
        public void ToggleLock(GameObject instigator)
        {
            if (HasKeyLocks)
            {
                int keyLockCount = KeyLockCount;
                if (keyLockCount > 0)
                {
                    for (int i = 0; i < keyLockCount; i++)
                    {
                        KeyLock keyLock = GetKeyLock(i);
                        keyLock.ToggleLock(instigator);
                    }
                }
            }
        }

        /// <summary>
        /// Asks every key lock to lock; each one may refuse through AllowLockState while the door
        /// is open or moving.
        /// </summary>
        public void SetLocked(GameObject instigator)
        {
            if (HasKeyLocks)
            {
                int keyLockCount = KeyLockCount;
                if (keyLockCount > 0)
                {
                    for (int i = 0; i < keyLockCount; i++)
                    {
                        KeyLock keyLock = GetKeyLock(i);
                        keyLock.TryLock(instigator);
                    }
                }
            }
        }

        public void SetUnlocked(GameObject instigator)
        {
            if (HasKeyLocks)
            {
                int keyLockCount = KeyLockCount;
                if (keyLockCount > 0)
                {
                    for (int i = 0; i < keyLockCount; i++)
                    {
                        KeyLock keyLock = GetKeyLock(i);
                        keyLock.TryUnlock(instigator);
                    }
                }
            }
        }

        /// <summary>
        /// True as soon as any key lock reports that the instigator can unlock it.
        /// </summary>
        public bool CanUnlock(GameObject instigator)
        {
            bool result = false;
            if (HasKeyLocks)
            {
                int keyLockCount = KeyLockCount;
                if (keyLockCount > 0)
                {
                    for (int i = 0; !result && i < keyLockCount; i++)
                    {
                        KeyLock keyLock = GetKeyLock(i);
                        result = keyLock.CanUnlock(instigator);
                    }
                }
            }
            return result;
        }

        public bool TryUnlock(GameObject instigator)
        {
            return TryUnlock(instigator, true);
        }

        /// <summary>
        /// Unlocks key locks in order and returns false at the first refusal, leaving earlier locks
        /// unlocked. When all succeed it returns true and records the door itself as the last lock
        /// instigator.
        /// </summary>
        public bool TryUnlock(GameObject instigator, bool requireKeys)
        {
            bool result = false;
            if (HasKeyLocks)
            {
                int keyLockCount = KeyLockCount;
                if (keyLockCount > 0)
                {
                    for (int i = 0; !result && i < keyLockCount; i++)
                    {
                        if (!GetKeyLock(i).TryUnlock(instigator, false, true, false, requireKeys)) { return result; }
                    }
                    result = true;
                    if (result) { lastLockInstigator = gameObject; }
                }
            }
            return result;
        }

        public bool TryLock(GameObject instigator)
        {
            return TryLock(instigator, true);
        }

        /// <summary>
        /// Asks every key lock to lock; true if at least one accepted, in which case the door
        /// records itself as the last lock instigator.
        /// </summary>
        public bool TryLock(GameObject instigator, bool requireKeys)
        {
            bool result = false;
            if (HasKeyLocks)
            {
                int keyLockCount = KeyLockCount;
                if (keyLockCount > 0)
                {
                    for (int i = 0; i < keyLockCount; i++)
                    {
                        if (GetKeyLock(i).TryLock(instigator, false, true, false, requireKeys))
                        {
                            result = true;
                        }
                    }
                    if (result) { lastLockInstigator = gameObject; }
                }
            }
            return result;
        }

        /// <summary>
        /// Passed to the locks as their permission check: they may change state only while the door
        /// is fully closed and not moving.
        /// </summary>
        public bool AllowLockState()
        {
            return !InMotion && openAmount <= 0f;
        }

        /// <summary>
        /// Any lock change recomputes obstructions and AI paths, so navmesh carving for Locked
        /// follows the lock at once.
        /// </summary>
        public void OnChangeLockState(bool isLocked)
        {
            UpdateObstructionFlags();
            UpdateAIPathing();
        }

        #endregion

        #region AI

        /// <summary>
        /// Makes the reaction target reactive when a reaction flag currently matches and the
        /// target's recorded instigator is the given one.
        /// </summary>
        public bool TryActivateReactionTarget(GameObject instigator)
        {
            bool result = false;

            DoorReactionFlags reactionFlags;
            if (TryGetReactionFlags(out reactionFlags) && AI.ReactionTarget.Instigator == instigator)
            {
                AI.ReactionTarget.SetReactive(true);
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Collects the reaction flags that match now. A dead door reports only Broken, and a
        /// damaged one adds Damaged to the others. Opened, Closed, Locked and Burning are tested
        /// against the thresholds, the lock state and the flammable component.
        /// </summary>
        public bool TryGetReactionFlags(out DoorReactionFlags reactionFlags)
        {
            reactionFlags = DoorReactionFlags.None;
            if (AI.ReactionFlags != 0)
            {
                bool targetHasHealthState = true;
                if (HasComponent(EntityComponentFlags.Health))
                {
                    if ((AI.ReactionFlags & DoorReactionFlags.Broken) != 0 && health.IsDead)
                    {
                        reactionFlags |= DoorReactionFlags.Broken;
                        targetHasHealthState = false;
                    }
                    else if ((AI.ReactionFlags & DoorReactionFlags.Damaged) != 0 && health.HasChangedDamageState)
                    {
                        reactionFlags |= DoorReactionFlags.Damaged;
                    }
                }

                if (targetHasHealthState)
                {
                    if ((AI.ReactionFlags & DoorReactionFlags.Opened) != 0 && openAmount >= AI.ReactOpenThreshold)
                    {
                        reactionFlags |= DoorReactionFlags.Opened;
                    }
                    if ((AI.ReactionFlags & DoorReactionFlags.Closed) != 0 && openAmount <= AI.ReactCloseThreshold)
                    {
                        reactionFlags |= DoorReactionFlags.Closed;
                    }
                    if ((AI.ReactionFlags & DoorReactionFlags.Locked) != 0 && IsLocked)
                    {
                        reactionFlags |= DoorReactionFlags.Locked;
                    }
                    if ((AI.ReactionFlags & DoorReactionFlags.Burning) != 0 && HasComponent(EntityComponentFlags.Flammable) && flammable.IsBurning)
                    {
                        reactionFlags |= DoorReactionFlags.Burning;
                    }
                }
            }
            return reactionFlags != 0;
        }

        /// <summary>
        /// Hands the instigator to the reaction target; when it accepts, earlier investigation is
        /// cleared so AI looks again.
        /// </summary>
        public void RefreshReactionTarget(GameObject instigator)
        {
            if (AI.ReactionTarget && AI.ReactionTarget.TrySetInstigator(instigator))
            {
                AI.ReactionTarget.ClearInvestigated();
            }
        }

        public void ClearReactionTargetInfo()
        {
            if (AI.ReactionTarget)
            {
                AI.ReactionTarget.ClearActors();
            }
        }

        /// <summary>
        /// True while openAmount is below InteractOpenThreshold.
        /// </summary>
        public bool ShouldAIOpen()
        {
            if (openAmount < AI.InteractOpenThreshold)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sets every path to carve or not carve; the death and disable handlers call it with
        /// false, turning obstacles off and re-enabling links and clip objects.
        /// </summary>
        private void SetAIPathCarve(bool carve)
        {
            int pathCount = AI.Paths.Length;
            for (int i = 0; i < pathCount; i++)
            {
                SetAIPathCarve(AI.Paths[i], carve);
            }
        }

        private void SetAIPathCarve(AIPathProperty path, bool carve)
        {
            if (path.PathObstacle)
            {
                path.PathObstacle.enabled = carve;
                path.PathObstacle.carving = carve;
            }
            if (path.PathLink) { path.PathLink.enabled = !carve; }
            if (path.PathClip) { path.PathClip.SetActive(!carve); }
        }

        private void UpdateAIPathing()
        {
            int pathCount = AI.Paths.Length;
            for (int i = 0; i < pathCount; i++)
            {
                UpdateAIPath(AI.Paths[i]);
            }
        }

        /// <summary>
        /// Applies one path's state: the obstacle follows ShouldAIPathCarve, the clip and colliders
        /// do the opposite, and the links follow the open-amount range on their own.
        /// </summary>
        private void UpdateAIPath(AIPathProperty path)
        {
            bool carve = ShouldAIPathCarve(path);
            if (path.PathObstacle)
            {
                path.PathObstacle.enabled = carve;
                path.PathObstacle.carving = carve;
            }
            bool linkOpen = (openAmount >= path.OpenAmountMin && openAmount <= path.OpenAmountMax);
            if (path.PathLink)
            {
                path.PathLink.SetNavMeshLinksActive(linkOpen);
            }
            if (path.PathClip)
            {
                path.PathClip.SetActive(!carve);
            }
            if (path.PathCollider)
            {
                path.PathCollider.enabled = !carve;
            }
            if (path.NavMeshCollider)
            {
                path.NavMeshCollider.enabled = !carve;
            }
        }

        /// <summary>
        /// Carves when any configured condition matches. With Closed set and the default close
        /// threshold of 1, every amount from 0 to 1 matches, so such a path always carves.
        /// </summary>
        private bool ShouldAIPathCarve(AIPathProperty path)
        {
            if (path.PathCarveFlags != 0)
            {
                if (path.HasCarveFlag(DoorCarveFlags.Opened) && openAmount >= path.PathOpenThreshold)
                {
                    return true;
                }

                if (path.HasCarveFlag(DoorCarveFlags.Closed) && openAmount <= path.PathCloseThreshold)
                {
                    return true;
                }

                if (path.HasCarveFlag(DoorCarveFlags.Locked) && IsLocked)
                {
                    return true;
                }

                if (path.HasCarveFlag(DoorCarveFlags.Blocked) && IsBlocked)
                {
                    return true;
                }

                if (path.HasCarveFlag(DoorCarveFlags.Barred) && IsBarred)
                {
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region Rendering

        /// <summary>
        /// Decides whether the area portal is open for occlusion and which culling flags apply.
        /// With the Closed flag a shut door occludes only while it has health, is alive, and its
        /// current damage state (if any) occludes.
        /// </summary>
        private void UpdateAreaPortal()
        {
            if (rendering.AreaPortal && rendering.AreaPortal.gameObject.activeSelf && rendering.OccludeFlags != 0)
            {
                AreaPortalFlags flags = AreaPortalFlags.None;

                // Without the Closed flag, the portal counts as open whatever the door's amount.
                bool occludeOpen = rendering.HasOccluderFlag(DoorOccludeFlags.Closed) ? openAmount > 0f : true;

                if (!occludeOpen)
                {
                    // A dead door, or one without health, does not occlude; a living door without
                    // damage states keeps occluding while shut.
                    if (HasComponent(EntityComponentFlags.Health) && health.IsAlive)
                    {
                        if (health.HasDamageStates)
                        {
                            if (health.GetDamageState().occlude)
                            {
                                occludeOpen = openAmount > 0f;
                            }
                            else
                            {
                                occludeOpen = true;
                            }
                        }
                    }
                    else
                    {
                        occludeOpen = true;
                    }
                }

                // The distance flags add distance and plane culling on the open or closed side;
                // with neither set, the portal gets no flags.
                if (occludeOpen)
                {
                    if (rendering.HasOccluderFlag(DoorOccludeFlags.OpenDistance))
                    {
                        flags |= AreaPortalFlags.Distance;
                        flags |= AreaPortalFlags.Plane;
                    }
                }
                else
                {
                    if (rendering.HasOccluderFlag(DoorOccludeFlags.CloseDistance))
                    {
                        flags |= AreaPortalFlags.Distance;
                        flags |= AreaPortalFlags.Plane;
                    }
                }

                rendering.AreaPortal.SetPortalFlags(flags, false, true);
                rendering.AreaPortal.SetOcclusionOpen(occludeOpen, true);
            }
        }

        #endregion

        #region Sound

        private bool HasSoundChannel(DoorSoundChannelFlags channelFlags)
        {
            return (SoundChannelFlags & channelFlags) != 0;
        }

        #endregion

        #region Reporting

        /// <summary>
        /// Blocker enter and exit events only refresh the cached flags; a moving door reacts on its
        /// next FixedUpdate.
        /// </summary>
        public void OnAddBlocker(Collider collider)
        {
            UpdateObstructionFlags();
        }

        public void OnRemoveBlocker(Collider collider)
        {
            UpdateObstructionFlags();
        }

        /// <summary>
        /// Crush reports mark the motion as interrupted, which makes InMotion false; with
        /// AutoMoveOnClear FixedUpdate then waits for the path to clear.
        /// </summary>
        public void OnCrushStart(EntityBehaviour entity)
        {
            WasMotionInterrupted = true;
        }

        public void OnCrushDamage(EntityBehaviour entity)
        {
            WasMotionInterrupted = true;
        }

        public void OnCrushClear()
        {
            WasMotionInterrupted = false;
        }

        /// <summary>
        /// Puts the state to Closed without touching openAmount, opens sound blocking and
        /// occlusion, and stops all navmesh carving.
        /// </summary>
        public void OnDoorDisabled()
        {
            SetMoveState(MoveStates.Closed);

            if (sounds.SoundBlocker) sounds.SoundBlocker.SetOpenState(true, false);

            if (rendering.AreaPortal && rendering.AreaPortal.gameObject.activeInHierarchy)
            {
                rendering.AreaPortal.SetOcclusionOpen(true);
            }

            SetAIPathCarve(false);
        }

        #endregion

        #region Save

        public string LoadID { get { return loadID; } }
        /// <summary>
        /// Saves only when the door differs from its authored state: a door resting at
        /// StartOpenAmount is skipped, a moving one is kept.
        /// </summary>
        public bool ShouldSave
        {
            get
            {
                return !(openAmount == motion.StartOpenAmount && !InMotion);
            }
        }
        public SaveVersion SaveVersion { get { return saveVersion; } }
        public SaveComponentFlags SaveFlags { get { return SaveComponentFlags.None; } }
        /// <summary>
        /// A door under an Open(float) cap is saved as Opened, since the cap itself is not stored.
        /// </summary>
        public object SaveData()
        {
            DoorData doorData = new DoorData
            {
                amount = openAmount,
                stopped = WasMotionInterrupted,
                moveState = hasOverrideOpenMax ? (int)MoveStates.Opened : (int)moveState,
                blockFlags = (int)ObstructFlags,
            };
            SaveObjectId lastInstigatorId;
            // The instigator is saved by save id only when it has one; otherwise instigatorId
            // keeps its default.
            if (lastInstigator && SaveLoadManager.TryGetGameObjectSaveId(lastInstigator, out lastInstigatorId))
            {
                doorData.instigatorId = lastInstigatorId;
            }
            return doorData;
        }
        /// <summary>
        /// Restores interruption, obstructions and instigator, then the amount, and restarts a
        /// saved Opening or Closing move. The saved state is written back last because Open and
        /// Close change it.
        /// </summary>
        public void LoadData(object dataIn)
        {
            if (dataIn is DoorData)
            {
                DoorData data = (DoorData)dataIn;
                MoveStates moveState = (MoveStates)data.moveState;
                WasMotionInterrupted = data.stopped;
                ObstructFlags = (DoorObstructFlags)data.blockFlags;

                GameObject instigator;
                if (SaveLoadManager.TryFindGameObject(data.instigatorId, out instigator))
                {
                    lastInstigator = instigator;
                }

                // Doors with a level trigger come back closed whatever was saved.
                if (interaction.LevelTrigger)
                {
                    SetOpenAmount(0f);
                }
                else
                {
                    // Setting the amount also sets HasSetOpenState, so Start will not overwrite it
                    // with the authored start amount.
                    SetOpenAmount(data.amount);

                    if (moveState == MoveStates.Closing)
                    {
                        Close(lastInstigator);
                    }
                    else if (moveState == MoveStates.Opening)
                    {
                        Open(lastInstigator);
                    }
                    this.moveState = moveState;
                }
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Runs on every SetOpenAmount, so an event whose filters keep passing fires on each
        /// physics step, not once.
        /// </summary>
        private void TryPlayEvents(int direction, float cyclePosition)
        {
            int eventCount = events.EventCount;
            if (eventCount > 0)
            {
                for (int i = 0; i < eventCount; i++)
                {
                    EventProperty property = events.GetProperty(i);
                    if (ShouldPlayEvent(property, direction, cyclePosition))
                    {
                        property.OnActivateEvent?.Invoke(lastInstigator);
                    }
                }
            }
        }

        /// <summary>
        /// An event passes when its motion filter (OnMove while moving, OnStop otherwise), its
        /// direction filter and its cycle range all match; zero flags skip their filter.
        /// </summary>
        private bool ShouldPlayEvent(EventProperty property, int direction, float cyclePosition)
        {
            if (property.MotionFlags != 0)
            {
                if (InMotion)
                {
                    if (!property.HasMotionFlag(DoorEventFlags.OnMove))
                    {
                        return false;
                    }
                }
                else
                {
                    if (!property.HasMotionFlag(DoorEventFlags.OnStop))
                    {
                        return false;
                    }
                }
            }

            if (property.DirectionFlags != 0)
            {
                if (direction > 0)
                {
                    if (!property.HasDirectionFlag(DoorDirectionFlags.Forward))
                    {
                        return false;
                    }
                }
                else
                {
                    if (!property.HasDirectionFlag(DoorDirectionFlags.Backward))
                    {
                        return false;
                    }
                }
            }

            if (cyclePosition < property.CyclePositionMin || cyclePosition > property.CyclePositionMax)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Registers the door's own input bindings unless a frob override handles input; the Hold
        /// binding also receives motionFadeOutTime.
        /// </summary>
        private void CreateInputEvents()
        {
            if (interaction.FrobOverride) { return; }

            AddInputEvent(InputActions.Interact, InputActivateTypes.Press, OnInputInteractPress);
            AddInputEvent(InputActions.Interact, InputActivateTypes.Hold, motionFadeOutTime, OnInputInteractHold);
            AddInputEvent(InputActions.Interact, InputActivateTypes.Release, OnInputInteractRelease);
            AddInputEvent(InputActions.PrimaryFire, InputActivateTypes.Press, OnInputPrimaryFirePress);
            AddInputEvent(InputActions.AlternateFire, InputActivateTypes.Press, OnInputAlternateFirePress);
            AddInputEvent(InputActions.AlternateFire, InputActivateTypes.Release, OnInputAlternateFireRelease);
            AddInputEvent(InputActions.ReloadWeapon, InputActivateTypes.Press, OnInputReloadPress);
        }

        /// <summary>
        /// A crackable door waits for the release to act, so a hold can turn the same press into a
        /// crack instead.
        /// </summary>
        private void OnInputInteractPress(GameObject instigator)
        {
            if (motion.AllowCracking)
            {
                MoveOnInputRelease = true;
            }
            else if (!InMotion || interaction.CanInterrupt)
            {
                TryToggleOpen(false, instigator);
            }
        }

        /// <summary>
        /// A hold on a crackable door cracks it in the opposite direction without opening connected
        /// doors. It blocks repeated holds and the toggle on release until the button is released.
        /// </summary>
        private void OnInputInteractHold(GameObject instigator)
        {
            if (motion.AllowCracking && !WaitForInteractInputRelease)
            {
                if (!InMotion || interaction.CanInterrupt)
                {
                    if (moveState == MoveStates.Opening || moveState == MoveStates.Opened)
                    {
                        TryClose(true, instigator);
                    }
                    else
                    {
                        TryOpen(true, true, false, instigator);
                    }
                }
                MoveOnInputRelease = false;
                WaitForInteractInputRelease = true;
            }
        }

        /// <summary>
        /// Release ends an active crack and remembers it. A press without a hold then toggles;
        /// after a crack it continues the crack (open if it was opening or is shut, otherwise
        /// close).
        /// </summary>
        private void OnInputInteractRelease(GameObject instigator)
        {
            if (motion.AllowCracking)
            {
                if (IsCracking)
                {
                    Stop();
                    IsCracking = false;
                    WasCracking = true;
                }
                else if (MoveOnInputRelease)
                {
                    if (!InMotion || interaction.CanInterrupt)
                    {
                        if (WasCracking)
                        {
                            if (lastMoveState == MoveStates.Opening || openAmount <= 0f)
                            {
                                TryOpen(false, false, false, instigator);
                            }
                            else
                            {
                                TryClose(false, instigator);
                            }
                            WasCracking = false;
                        }
                        else
                        {
                            TryToggleOpen(false, instigator);
                        }
                    }
                }
                MoveOnInputRelease = false;
            }
            WaitForInteractInputRelease = false;
        }

        /// <summary>
        /// The primary fire button toggles the door only while the player's luggage is open.
        /// </summary>
        private void OnInputPrimaryFirePress(GameObject instigator)
        {
            if (!InMotion || interaction.CanInterrupt)
            {
                PlayerEntity player;
                if (instigator.TryFindPlayer(out player))
                {
                    if (player.Equipment.IsLuggageOpen)
                    {
                        TryToggleOpen(false, instigator);
                    }
                }
            }
        }

        /// <summary>
        /// The alternate fire button cracks the door when no weapon is drawn or the drawn weapon
        /// has no secondary attack; releasing it stops the crack.
        /// </summary>
        private void OnInputAlternateFirePress(GameObject instigator)
        {
            if (!InMotion || interaction.CanInterrupt)
            {
                PlayerEntity player;
                if (instigator.TryFindPlayer(out player))
                {
                    if (!player.Equipment.IsWeaponDrawn || !player.Equipment.CurrentWeapon.HasSecondaryAttack)
                    {
                        TryToggleOpen(true, instigator);
                        WaitForAltInputRelease = true;
                    }
                }
            }
        }

        private void OnInputAlternateFireRelease(GameObject instigator)
        {
            if (WaitForAltInputRelease)
            {
                Stop();
                IsCracking = false;
                WasCracking = true;
            }
            WaitForAltInputRelease = false;
        }

        /// <summary>
        /// Each scroll step moves the crack target by CrackAxisStrength within 0..1; with 0.1,
        /// three forward steps from 0 ask for 0.3.
        /// </summary>
        private void OnInputScrollForward(GameObject instigator)
        {
            if (motion.CrackAxisStrength > 0f)
            {
                crackScrollAmount = Mathf.Clamp(crackScrollAmount + motion.CrackAxisStrength, 0f, 1f);
                SetTargetOpenAmount(crackScrollAmount);
            }
        }

        private void OnInputScrollBackward(GameObject instigator)
        {
            if (motion.CrackAxisStrength > 0f)
            {
                crackScrollAmount = Mathf.Clamp(crackScrollAmount - motion.CrackAxisStrength, 0f, 1f);
                SetTargetOpenAmount(crackScrollAmount);
            }
        }

        /// <summary>
        /// The reload button locks the door only while it is still and no AI is interacting with
        /// it.
        /// </summary>
        private void OnInputReloadPress(GameObject instigator)
        {
            if (!InMotion && !aiInteractor)
            {
                TryLock(instigator);
            }
        }

        public override void OnInputSelect(GameObject instigator)
        {
            if (interaction.FrobOverride) { return; }
            base.OnInputSelect(instigator);
        }

        /// <summary>
        /// Losing focus mid-crack stops the door where it is and clears the hold wait, so the next
        /// press starts fresh.
        /// </summary>
        public override void OnInputDeselect(GameObject instigator)
        {
            if (interaction.FrobOverride) { return; }
            base.OnInputDeselect(instigator);
            if (motion.AllowCracking && IsCracking)
            {
                Stop();
                IsCracking = false;
                WaitForInteractInputRelease = false;
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Damage state changes can switch colliders between convex and concave, and update
        /// occlusion and sound blocking; a soundBlocking of None leaves the blocker as it is.
        /// </summary>
        private void OnHealthStateChange(EntityHealthStateInfo state)
        {
            if (HasPhysics(PhysicsComponentFlags.Colliders))
            {
                int colliderCount = physics.Colliders.Length;
                for (int i = 0; i < colliderCount; i++)
                {
                    physics.Colliders[i].SetColliderConvex(state.convexCollider);
                }
            }

            UpdateAreaPortal();

            if (sounds.SoundBlocker && state.soundBlocking != SoundBlockerFlags.None)
            {
                sounds.SoundBlocker.SetOpenState(state.soundBlocking);
            }
        }

        /// <summary>
        /// A destroyed door stops blocking sound and sight, stops listening to its breakable group,
        /// and removes its navmesh carving.
        /// </summary>
        private void OnKilled(DamageEventInfo damageEvent)
        {
            SetMoveState(MoveStates.Closed);

            if (sounds.SoundBlocker)
            {
                sounds.SoundBlocker.SetOpenState(true);
            }

            if (rendering.AreaPortal)
            {
                rendering.AreaPortal.SetOcclusionOpen(true);
            }

            if (interaction.BreakableGroup)
            {
                interaction.BreakableGroup.OnBreakableUpdate -= UpdateObstructionFlags;
            }

            SetAIPathCarve(false);
        }

        /// <summary>
        /// Unlinks frobs and removes every handler added in OnInitialize; the frob loop runs
        /// backwards because RemoveFrobLink shrinks the list.
        /// </summary>
        protected override void OnPreDestroy()
        {
            if (FrobLinkCount > 0)
            {
                for (int i = FrobLinkCount-1; i >= 0; i--)
                {
                    RemoveFrobLink(frobLinkList[i]);
                }
            }

            if (interaction.BreakableGroup)
            {
                interaction.BreakableGroup.OnBreakableUpdate -= UpdateObstructionFlags;
            }

            if (HasPhysics(PhysicsComponentFlags.Blockers))
            {
                int blockerCount = physics.BlockerCount;
                for (int i = 0; i < blockerCount; i++)
                {
                    var block = physics.GetBlocker(i);
                    block.OnAddBlocker -= OnAddBlocker;
                    block.OnRemoveBlocker -= OnRemoveBlocker;
                }
            }

            if (HasKeyLocks)
            {
                int keyLockCount = KeyLockCount;
                for (int i = 0; i < keyLockCount; i++)
                {
                    KeyLock keyLock = GetKeyLock(i);
                    keyLock.CanLockStateEvent -= AllowLockState;
                    keyLock.OnChangeLockStateEvent -= OnChangeLockState;
                }
            }

            if (HasCombinationLocks)
            {
                int combinationLockCount = CombinationLockCount;
                for (int i = 0; i < combinationLockCount; i++)
                {
                    CombinationLock combinationLock = GetCombinationLock(i);
                    combinationLock.CanLockStateEvent -= AllowLockState;
                    combinationLock.OnChangeLockStateEvent -= OnChangeLockState;
                }
            }

            if (health)
            {
                health.OnStateChange -= OnHealthStateChange;
                health.OnKilled -= OnKilled;
            }
        }

        #endregion
    }
}
