/*
 * Simulates a rigidbody entity and tracks its state (awake, carried, placing, in water) as flags
 * in currentState, with bone attachment held in separate fields. FixedUpdate does the per-step
 * work: it runs timers, ground checks, custom gravity, queued kinematic moves, interpolation
 * restore, push clearing and follow steering for carrying, then ends with TrySleep, whose
 * conditions ShouldSleep lists. It returns at once unless the Awake flag is set, so every per-step
 * behaviour depends on that flag. Collision and trigger callbacks feed Impact, which turns throws
 * and long falls into damage, contact effects and self-damage, while water triggers swap drag,
 * gravity and constraints. Carry, Drop, StopCarry and SetPlacing change the flags and restore
 * start values captured in OnEntityInitialize. SaveData and LoadData persist the flags, kinematic
 * and gravity settings, carrier and bone attachment.
 */
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Animations;
using UnityEngine.Events;
using System;
using System.Collections;
using System.Collections.Generic;
using NewBlood;
using Elnevel.Players;
using Elnevel.World;
using Elnevel.VFX;
using Elnevel.Sound;
using Elnevel.AI;
using Elnevel.Rendering;
using Elnevel.Physics;
using Elnevel.World.Lighting;
using Elnevel.World.Rooms;
using Elnevel.Saving;

namespace Elnevel.Entity
{
    /// <summary>
    /// Physics behaviour for entities that possess a rigidbody and collider, such as props, items and corpses.
    /// Handles carrying, throwing, impacts, water and saving of the physics state.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class PhysicsBehaviour : EntityComponent, ISaveComponent, IPoolRentHandler {
        #region Const

        /// <summary>
        /// Layers treated as ground by FindGroundSurface, TryGetGroundSurface, AlignToGroundNormal
        /// and the only-up decal raycast.
        /// </summary>
        public static LayerMask groundLayer = LayerHelper.CreateMask(LayerTypes.World,
            LayerTypes.Platform,
            LayerTypes.PhysicsLarge);

        private static PropertyName componentId = "component_physics";

        const string loadID = "physics";

        /// <summary>
        /// ApplyGravity destroys the game object once its y position drops below this height; it is
        /// checked only on the custom-gravity path.
        /// </summary>
        static float killHeight = -10000.0f;
        const float forceDeltaMax = 100.0f;
        /// <summary>
        /// Scales the follow velocity: velocity = offset * 700 * followStrengthModifier *
        /// fixedDeltaTime, so with a 0.02 s step an object 0.5 units from its target moves at 7
        /// units per second.
        /// </summary>
        const float followPositionStrength = 700.0f;
        const float followRotationStrength = 1.0f;
        /// <summary>
        /// Squared distance under which following counts as reached, about 0.032 units; below it
        /// velocity is zeroed instead of steered.
        /// </summary>
        const float followDeltaMinSq = 0.001f;
        const float followRotationDistanceSq = 0.25f; //(0.5)^2
        const float followDrag = 0.05f;
        const float followAngleMin = 0.1f;
        /// <summary>
        /// Upper bound in radians per second on the angular velocity used to turn a followed object
        /// toward its target rotation.
        /// </summary>
        const float followAngVelocityMax = 25.0f;
        const float holdDeltaPickup = 0.5f;
        const float holdDeltaMax = 1.5f;

        const float gravityStrength = -22.0f;
        /// <summary>
        /// Floor for the accumulated downward gravity term in ApplyGravity, scaled by the room's
        /// terminal velocity multiplier.
        /// </summary>
        const float gravityTerminalVelocity = -9.82f;
        const float sleepTime = 0.25f;
        const float pushSoundTime = 0.1f;
        const float impactMuteTime = 0.15f;

        const float impactImpulseMin = 0.75f;
        /// <summary>
        /// Minimum mass-normalised impact force (impulse / fixed step / mass) for an untimed
        /// collision sound to play.
        /// </summary>
        const float impactForceMin = 15.0f;
        const float impactForceMax = 350.0f;
        static float impactForceMinSqr = impactForceMin * impactForceMin;
        static float impactForceMaxSqr = impactForceMax * impactForceMax;
        const float pushSoundVelocityMin = 0.5f;
        /// <summary>
        /// Square of pushSoundVelocityMin (0.5 * 0.5), compared against sqrMagnitude to avoid a
        /// square root.
        /// </summary>
        const float pushSoundVelocityMinSqr = 0.25f;
        const float maxAngularVelocity = 30.0f;
        /// <summary>
        /// Cap on linear speed in ClampVelocity, also used as the magnitude cap for forces in
        /// ClampForce.
        /// </summary>
        const float maxVelocity = 100.0f;
        static float maxVelocitySqr = maxVelocity * maxVelocity;
        /// <summary>
        /// Drop damage needs the object to have been falling at least 0.6 s, with its last falling
        /// y velocity at or below -8.
        /// </summary>
        const float dropDamageAirborneTime = 0.6f;
        const float dropDamageVelocityThreshold = 8.0f;
        // Sound
        const float impactSoundDistanceMin = 12.0f;
        const float impactSoundDistanceMax = 20.0f;

        /// <summary>
        /// Entering water multiplies both linear and angular velocity by this, keeping 10% of the
        /// entry speed.
        /// </summary>
        const float waterEntryVelocityDamp = 0.1f;

        /// <summary>
        /// Delay written to an item pickup on drop or stop-carry so it cannot be picked up again at
        /// once.
        /// </summary>
        const float dropPickupDelayTime = 0.25f;

        /// <summary>
        /// Triggers on these layers still reach the water check in OnTriggerEnter but never reach
        /// Impact.
        /// </summary>
        static LayerMask impactIgnoreLayer = LayerHelper.CreateMask(LayerTypes.Room, LayerTypes.Trigger, LayerTypes.Water);


        // Angular velocity
        const float angularVelocityCoef = 0.017453292f;

        // Mantle cooldown
        static WaitForSeconds mantleWait = new WaitForSeconds(0.25f);
        const float mantleCarryCooldown = 0.25f;

        // Collider dampen
        const float collideDampenTime = 0.3f;

        #endregion
        
        #region Private/Hidden Members
        /// <summary>
        /// Awake state applied in Start unless SetAwake ran earlier; when false, Start also turns
        /// off gravity and makes the body kinematic.
        /// </summary>
        [SerializeField]
        bool startAwake = true;

        bool isAttached;

        // Carry states
        bool beingPickedUp;
        bool ignoreCarry;

        // State
        bool wasPushed;
        /// <summary>
        /// Set through SetThrown and cleared at the end of every OnCollisionEnter, so throw damage
        /// and full-volume throw sounds apply to the first collision only.
        /// </summary>
        bool wasThrown;
        bool wasDropped;
        bool hasParent;
        bool isGrounded;
        bool muteCollideSounds;
        bool onMovingObject;
        bool onMovingDoor;

        // Constraints
        bool startParentConstraint;
        bool hasConstraint;

        // Follow state
        bool isFollowing;
        bool stopFollowOnReach;
        bool moveToPosition;

        // Gravity
        bool startGravity;
        bool hasGravity;
        /// <summary>
        /// Gravity accumulated across steps by ApplyGravity; reset to zero whenever the step's
        /// gravity multiplier is zero, such as when grounded.
        /// </summary>
        Vector3 gravityForce;

        // Surfaces
        bool lerpToGroundNormal;

        // Velocity
        Vector3 velocity;

        // Parent transform
        Vector3 platformLocalPoint;
        Vector3 platformGlobalPoint;

        // Initial values
        Vector3 startPosition;
        Quaternion startRotation;
        float startMass;
        float startDrag;
        Color startColor;
        float sleepTimer;
        /// <summary>
        /// While above zero the body will not sleep and untimed impact sounds are held back;
        /// counted down in FixedUpdate and refilled by PlayImpactSound and other objects'
        /// collisions.
        /// </summary>
        float impactMuteTimer;
        float pushTimer;
        float impactImpulseSoftMinSqr;

        // Collide sleep wait
        float collideDampenTimer;
        int collideCount;
        /// <summary>
        /// Number of FixedUpdate steps left with interpolation forced to None; when it reaches zero
        /// the saved or queued mode is restored.
        /// </summary>
        int interpolateIgnoreFrames;
        /// <summary>
        /// Collisions that may still play an impact sound regardless of force or mute timer; each
        /// one that does decrements it.
        /// </summary>
        int impactSoundFrames;
        bool ignoreImpactDamage;

        // Follow
        Vector3 followPosition;
        Quaternion followRotation;
        /// <summary>
        /// Target for MoveToPoint, applied with MovePosition on the next kinematic FixedUpdate.
        /// </summary>
        Vector3 movePosition;

        // Follow modifier
        float followStrengthModifier = 1.0f;

        // Mass modifier
        float massModifier = 1.0f;

        // Kinematic knockback
        Vector3 knockbackForce;

        // Water
        Vector3 waterPushForce;
        Vector3 waterFlowForce;

        // Owner
        GameObject owner;

        // Instigator
        GameObject instigator;
        /// <summary>
        /// carrier is cleared on drop, while lastCarrier keeps the most recent one for saving,
        /// contact-sound instigation and WasCarriedAtAnyPoint.
        /// </summary>
        GameObject carrier;
        GameObject lastCarrier;
        EntityBehaviour carrierEntity;
        Vector3 colliderCenterOffset;
        Vector3 startColliderCenterOffset;
        Vector3 dropPosition;
        Vector3 lastVelocity;
        Vector3 lastAngularVelocity;
        /// <summary>
        /// Seconds spent moving downward while free; compared with dropDamageAirborneTime in Impact
        /// and cleared by TryResetAirborneTimer.
        /// </summary>
        float airborneTimer;
        float lastAirborneYVelocity;

        // Collider
        ColliderTypes colliderType;

        // Attached state
        EntityBoneAttachInfo attachInfo;

        // Physics state flags
        PhysicsStateFlags currentState;

        // Action Events
        public Action<SurfaceContact> OnImpact;
        public Action<GameObject> OnCarryPickup;
        public Action<GameObject> OnCarryDrop;
        /// <summary>
        /// One-shot callback for MoveToPoint, invoked and cleared once the queued move is applied.
        /// </summary>
        Action OnMoveComplete;


        // Water
        public Action OnEnterWater;
        public Action OnExitWater;

        /// <summary>
        /// Lets Start skip applying startAwake when SetAwake has already run, so an earlier
        /// explicit state is not overwritten.
        /// </summary>
        private bool HasAppliedAwakeState { get; set; }

        #endregion
        #region Component Members

        // Collider containers
        BoxCollider boxCol;
        SphereCollider sphereCol;
        CapsuleCollider capCol;
        CharacterController charCol;
        MeshCollider meshCol;

        [SerializeField]
        PhysicsConfig config;
        [SerializeField]
        bool simpleMode;
        [Header("Carry")]
        [SerializeField]
        PhysicsCarryConfig carryConfig;
        [SerializeField]
        Vector3 carryPositionOffset;
        [SerializeField]
        Vector3 carryRotationOffset;

        // State
        DamageEventInfo damageEvent;
        /// <summary>
        /// Entities already damaged since the last drop, so one throw or fall hits each entity
        /// once; created lazily by RegisterImpactEntity or Drop.
        /// </summary>
        HashSet<EntityBehaviour> impactCount;
        int startLayer;
        // Water
        Water activeWater;
        /// <summary>
        /// One entry per water cell currently touched, duplicates included, so leaving one cell of
        /// a water body keeps the object in water while others remain.
        /// </summary>
        List<Water> waterTouchList;

        // Controller state
        PhysicsParenter activePhysicsParenter;
        Door activeDoor;
        PhysicsBehaviour underPhysObj;

        [Header("Components")]
        [SerializeField]
        Collider collider;
        [SerializeField]
        ParentConstraint parentConstraint;
        [SerializeField]
        Animator animator;
        [SerializeField]
        LightSource lightSource;
        [SerializeField]
        FireSource fireSource;
        [SerializeField]
        NavMeshObstacle navMeshObstacle;
        [SerializeField]
        ObjectRecycle recycle;

        // Other colliders
        [SerializeField]
        Collider[] otherColliders;

        [Header("Events")]
        [SerializeField]
        Events events;

        [Header("Editor")]
        [SerializeField]
        bool debugMode;

        // Rigidbody
        Rigidbody rb;
        Transform parentTr;
        Quaternion desiredGroundAlignedRot;
        RaycastHit groundHit;
        SurfaceContact groundSurface;
        SurfaceContact impactContact;
        NavMeshObstacle navObstacle;
        Elnevel.Sound.SoundSource impactSoundSource;
        Elnevel.Sound.SoundSource slideSoundSource;
        Coroutine mantleCarryCooldownCoroutine;
        RigidbodyInterpolation startInterpolation;
        RigidbodyInterpolation nextInterpolateMode;
        RigidbodyInterpolation lastInterpolateMode;
        CollisionDetectionMode startCollisionMode;
        RigidbodyConstraints startConstraints;
        AttackHitInfo attackEvent;

        RoomListener roomListener;
        Room currentRoom;
        bool hasCurrentRoom;

        #endregion
        #region Accessors

        public PhysicsParenter ActivePhysicsParenter => activePhysicsParenter;
        /// <summary>
        /// Carrying needs a config with carry enabled, must not be switched off through
        /// IgnoreCarry, and is blocked for 0.25 s after StartMantleCarryCooldown.
        /// </summary>
        public bool CanCarry => !ignoreCarry && carryConfig && carryConfig.CarryEnabled && !RecentlyMantled;
        public bool IgnoreCarry
        {
            get => ignoreCarry;
            set => ignoreCarry = value;
        }

        public bool WasDropped => wasDropped;
        public bool IsAttached => isAttached;
        public bool IsKinematic => rb.isKinematic;

        public bool NoPhysicsPush
        {
            get;
            set;
        }

        public bool RecentlyMantled
        {
            get;
            private set;
        }

        public bool WasThrown
        {
            get => wasThrown;
        }

        /// <summary>
        /// Is this entity experiencing contact with some ground?
        /// </summary>
        public bool IsGrounded => isGrounded;

        /// <summary>
        /// The physics entity is actively interacting with the physics simulation. 
        /// </summary>
        public bool IsAwake => (currentState & PhysicsStateFlags.Awake) != 0;

        /// <summary>
        /// The physics entity is touching some form of water volume.
        /// </summary>
        public bool InWater => (currentState & PhysicsStateFlags.Water) != 0;

        /// <summary>
        /// The physics entity is being carried by a carry entity.
        /// </summary>
        public bool IsCarried => (currentState & PhysicsStateFlags.Carry) != 0;

        /// <summary>
        /// The physics entity is being placed such as through a gadget.
        /// </summary>
        public bool IsPlacing => (currentState & PhysicsStateFlags.Placing) != 0;

        public bool MuteCollideSounds
        {
            get => muteCollideSounds;
            set => muteCollideSounds = value;
        }

        public int ImpactSoundFrames
        {
            get => impactSoundFrames;
            set => impactSoundFrames = value;
        }

        public bool OnMovingObject => onMovingObject;

        public bool AffectNavmesh
        {
            get
            {
                if (navObstacle == false) {
                    return false;
                }

                return navObstacle.enabled;
            }

            set
            {
                if (navObstacle != null) {
                    navObstacle.enabled = value;
                }
            }
        }

        /// <summary>
        /// Effective mass; rb.mass already holds startMass * massModifier after SetMassModifier, so
        /// this multiplies by the modifier a second time.
        /// </summary>
        public float Mass => rb.mass * massModifier;
        public float Radius
        {
            get;
            private set;
        }

        public float ImpactMuteTimer
        {
            get => impactMuteTimer;
            set => impactMuteTimer = value;
        }

        public PhysicsStateFlags CurrentState => currentState;
        public Vector3 Position => Transform.position;
        public Vector3 Center => Collider.bounds.center;

        /// <summary>
        /// Offset of the target center against the collider center
        /// </summary>
        public Vector3 CollisionCenter => tr.position - collider.bounds.center;
        public Vector3 CarryPositionOffset => carryPositionOffset;
        public Vector3 CarryRotationOffset => carryRotationOffset;
        /// <summary>
        /// Kinematic bodies report knockbackForce instead of the rigidbody velocity.
        /// </summary>
        public Vector3 Velocity => !rb.isKinematic ? rb.velocity : knockbackForce;
        public GameObject Carrier => carrier;
        public GameObject LastCarrier => lastCarrier;
        public EntityBehaviour CarrierEntity => carrierEntity;
        public GameObject Instigator => instigator;
        public Collider Collider => collider;
        public PhysicsCarryConfig CarryConfig => carryConfig;
        public LightSource LightSource => lightSource;
        public FireSource FireSource => fireSource;
        public PhysicsConfig Config => config;
        public Transform Transform
        {
            get => tr;
            private set => tr = value;
        }

        public Animator Animator => animator;
        public Rigidbody Rigidbody => rb;
        public ParentConstraint ParentConstraint => parentConstraint;
        public Elnevel.Sound.SoundSource ImpactSoundSource => impactSoundSource;
        /// <summary>
        /// Falls back to Wood when there is no entity or model to ask.
        /// </summary>
        public SurfaceTypes SurfaceType
        {
            get
            {
                if (!HasEntityBehaviour || !entityBehaviour.HasModel) {
                    return SurfaceTypes.Wood;
                }

                return entityBehaviour.Model.GetSurfaceType();
            }
        }

        private bool HasCreatedAttackEvent
        {
            get;
            set;
        }

        private bool HasCreatedWaterTouchList
        {
            get;
            set;
        }

        private bool HasCachedImpactData
        {
            get;
            set;
        }

        PhysicsManager PhysicsManager => GameManager.PhysicsManager;
        #endregion
        #region Saving

        public string LoadID => loadID;

        /// <summary>
        /// Returns true only when some state differs from how the object started, such as a changed
        /// awake state, carry, attachment, water, constraint, moving platform or gravity; a playing
        /// recycle always suppresses saving.
        /// </summary>
        public bool ShouldSave
        {
            get
            {
                if (recycle && recycle.IsPlaying) {
                    return false;
                }

                if (IsAwake != startAwake) {
                    return true;
                }

                if (IsCarried) {
                    return true;
                }

                if (IsAttached) {
                    return true;
                }

                if (InWater) {
                    return true;
                }

                if (hasConstraint) {
                    return true;
                }

                if (onMovingObject) {
                    return true;
                }

                if (rb.useGravity != startGravity) {
                    return true;
                }

                return false;
            }
        }

        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);
        public SaveVersion SaveVersion => saveVersion;

        public SaveComponentFlags SaveFlags => SaveComponentFlags.Transform;

        /// <summary>
        /// Packs the flags, constraint, kinematic, gravity and collider center offset into a
        /// StateData; carrier and attachment are stored as save ids.
        /// </summary>
        public object SaveData()
        {
            StateData data = new StateData() {
                state = (int)currentState,
                constraint = hasConstraint,
                kinematic = rb.isKinematic,
                gravity = rb.useGravity,
                centerOffset = colliderCenterOffset,
            };

            // The Carry flag is saved only when lastCarrier resolves to a save id, so a load never
            // restores a carry with no one to hold it.
            if (lastCarrier && SaveLoadManager.TryGetGameObjectSaveId(lastCarrier, out var carrierId)) {
                data.carrierId = carrierId;
            } else {
                // Remove flag.
                data.state &= ~(int)PhysicsStateFlags.Carry;
            }

            // Attachment.
            if (isAttached && attachInfo.entity != null && SaveLoadManager.TryGetGameObjectSaveId(attachInfo.entity.gameObject, out var attachTargetId)) {
                data.attached = true;
                data.attachment = new EntityBoneAttachData(attachTargetId, attachInfo);
            } else {
                data.attached = false;
                data.attachment = default(EntityBoneAttachData);
            }
            return data;
        }

        /// <summary>
        /// Restores a StateData written by SaveData; the carrier is resolved first so a Carry flag
        /// without a live carrier can be removed before the state is applied.
        /// </summary>
        public void LoadData(object dataIn)
        {
            StateData data = (StateData)dataIn;

            bool hasCarrier = SaveLoadManager.TryFindGameObject(data.carrierId, out var carrierObj);
            PhysicsStateFlags state = (PhysicsStateFlags)data.state;

            // Can't load the Carry flag without valid carrier object.
            if ((state & PhysicsStateFlags.Carry) != 0 && !hasCarrier) {
                state &= ~PhysicsStateFlags.Carry;
            }

            // SetPhysicsState replaces every flag at once, then kinematic and gravity are applied;
            // the water block below relies on the Water flag being set first.
            SetPhysicsState(state);
            SetKinematic(data.kinematic);
            SetGravity(data.gravity);

            // EnterWater does not run on load, so the water drag and X/Z rotation freeze are
            // reapplied here by hand.
            if (InWater) {
                rb.drag = config.water.drag;
                rb.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
            }

            // A zero offset is treated as none, leaving the collider's own center in place.
            if (data.centerOffset != Vector3.zero) {
                SetCollisionCenterOffset(data.centerOffset);
            }

            // Refresh probe lighting on positions/attachments.
            if (entityBehaviour && entityBehaviour.Model && entityBehaviour.Model.ProbeLighting) {
                entityBehaviour.Model.ProbeLighting.ForceUpdate();
            }

            if (hasCarrier) {
                lastCarrier = carrierObj;
            }

            // Rebuilds attachInfo from saved data, snaps the transform to the bone on the target's
            // skeletal model, and turns off collisions and interpolation while attached.
            if (data.attached) {
                if (SaveLoadManager.TryFindGameObject(data.attachment.targetId, out var targetObj)) {
                    if (targetObj.TryGetComponent<EntityBehaviour>(out var targetEnt) && targetEnt.Model) {
                        var targetAttach = targetEnt.Model as EntitySkeletalModel;

                        attachInfo.entity = targetEnt;
                        attachInfo.boneId = data.attachment.boneId;
                        attachInfo.position = data.attachment.position;
                        attachInfo.rotation = data.attachment.rotation;
                        attachInfo.snap = data.attachment.snap;
                        attachInfo.parented = data.attachment.parented;

                        targetAttach.AttachToBone(tr, attachInfo.boneId, attachInfo.snap, attachInfo.position, Quaternion.Euler(attachInfo.rotation), attachInfo.parented);
                        SetCollidable(false);
                        SetInterpolation(RigidbodyInterpolation.None);
                        isAttached = true;
                    }
                } else {
                    isAttached = false;
                }
            }
        }
        #endregion
        #region Pooling

        /// <summary>
        /// The pool controller instance that manages this physics object.
        /// </summary>
        IPool<GameObject> ownerPool;

        /// <summary>
        /// When our physics object is rented, we're re-activated and our component can get back to doing physics work.
        /// </summary>
        /// <param name="pool"></param>
        public void OnRent(IPool<GameObject> pool)
        {
            // Renting sets the state to Awake alone, clearing any earlier flags, and refills the
            // collide damping timer so the object does not sleep right away.
            ownerPool = pool;

            collideDampenTimer = collideDampenTime;

            SetPhysicsState(PhysicsStateFlags.Awake);
            // Water state and the damaged-entity set from the previous use are wiped so they do
            // not carry over.
            ClearWaterPhysics();
            ClearImpactData();

            if (entityBehaviour.Model) {
                entityBehaviour.Model.UpdateSoundRoom();
            }
        }

        /// <summary>
        /// Attempt to return this instance of the entity back to the pool.
        /// </summary>
        public void Return()
        {
            // Velocity is zeroed even when there is no pool; the rest runs only for pooled
            // instances.
            if (rb) {
                rb.velocity = Vector3.zero;
            }

            if (ownerPool == null) {
                return;
            }

            // The pool reference is cleared after returning, and the object is flagged DontSave so
            // a pooled, inactive instance is not written to saves.
            ownerPool.TryReturn(gameObject);
            ownerPool = null;

            SaveLoadManager.AddSaveObjectFlags(gameObject, SaveObjectFlags.DontSave);
        }
        #endregion
        #region Config

        public override PropertyName GetComponentId()
        {
            return componentId;
        }

        public override void SetConfiguration(EntityComponentConfig config)
        {
            if (config is PhysicsConfig physicsConfig) {
                this.config = physicsConfig;
            }
        }

        /// <summary>
        /// If we change our numbers at runtime? 
        /// We should call this to apply those numbers.
        /// </summary>
        public void SetCarryConfiguration(PhysicsCarryConfig config)
        {
            this.carryConfig = config;
        }
        #endregion

        /// <summary>
        /// Captures start values (position, rotation, layer, mass, drag, gravity, interpolation,
        /// constraints, collision mode, parent constraint) that later resets restore, finds the
        /// collider and sound sources, and registers for saving.
        /// </summary>
        protected override void OnEntityInitialize()
        {
            rb = GetComponent<Rigidbody>();
            navObstacle = GetComponent<NavMeshObstacle>();

            // If a physics object has no collider... then we move on looking for one.
            if (collider == null) {
                // Without an assigned or discoverable collider the component disables itself and
                // skips the rest of initialisation.
                if (TryFindCollider(out var col)) {
                    collider = col;
                } else {
                    Debug.LogWarning($"PhysicsBehaviour '{name}' does not have a set collider nor can find one.", gameObject);
                    enabled = false;
                    return;
                }
            }

            if (collider) {
                colliderType = FindColliderType(collider);
            }

            // collideDampenTimer starts at collideDampenTime, keeping the body awake and skipping
            // bounce damping for the first moments.
            collideCount = 0;
            collideDampenTimer = collideDampenTime;
            startPosition = Transform.position;
            startRotation = Transform.rotation;
            startLayer = collider ? collider.gameObject.layer : gameObject.layer;
            startMass = rb.mass;
            startDrag = rb.drag;
            startGravity = rb.useGravity;
            hasGravity = startGravity;
            startInterpolation = rb.interpolation;
            startConstraints = rb.constraints;
            startCollisionMode = rb.collisionDetectionMode;
            // Whether the parent constraint was active at start; it seeds hasConstraint, which
            // ShouldSave compares against.
            startParentConstraint = parentConstraint && parentConstraint.constraintActive;
            hasConstraint = startParentConstraint;

            if (HasEntityBehaviour) {
                if (entityBehaviour.HasModel) {
                    if (roomListener == null && entityBehaviour.Model.RoomListener) {
                        roomListener = entityBehaviour.Model.RoomListener;
                    }

                    // Impact sound source.
                    if (impactSoundSource == null && entityBehaviour.Model.TryGetSoundSource(0, out impactSoundSource)) {
                        // Model sound source 0 serves impacts with a 12 to 20 unit range; source 1
                        // is used for sliding only if the config has a slide sound.
                        impactSoundSource.MinRange = impactSoundDistanceMin;
                        impactSoundSource.MaxRange = impactSoundDistanceMax;
                        impactSoundSource.SetOwner(entityBehaviour.gameObject);
                        impactSoundSource.SetRoomListener(roomListener);
                    }

                    // Slide sound source.
                    if (config.slideSound && entityBehaviour.Model.TryGetSoundSource(1, out slideSoundSource)) {
                        slideSoundSource.SetSoundAsset(config.slideSound);
                        slideSoundSource.SetRoomListener(roomListener);
                    }
                }

                // Without a model source, the entity's MotionBody sound channel is used for
                // impacts instead.
                if (impactSoundSource == null && entityBehaviour.TryGetComponent<Entity.Sound.EntitySound>(EntityComponentFlags.Sound, out var entitySound)) {
                    if (entitySound.TryGetChannelSource(EntitySoundChannels.MotionBody, out impactSoundSource)) {
                        impactSoundSource.SetOwner(entityBehaviour);
                    }
                }
            }

            // A short starting mute keeps spawn-time collisions from playing impact sounds and
            // lets the body stay awake briefly.
            rb.maxAngularVelocity = maxAngularVelocity;
            impactMuteTimer = 0.5f;

            // Initialize our impact object.
            impactContact = new SurfaceContact() {
                contactType = SurfaceContactTypes.Touch
            };

            // Initialize our attach object.
            attachInfo = new EntityBoneAttachInfo();

            // Creat our damage event object.
            damageEvent = new DamageEventInfo();

            // Create ground hit object.
            groundHit = new RaycastHit();

            // Saves register against the entity when present, otherwise against this game object.
            if (EntityBehaviour) {
                SaveLoadManager.AddSaveComponent(EntityBehaviour, this);
            } else {
                SaveLoadManager.AddSaveComponent(gameObject, this);
            }

            // Add our batch source projector shadow.
            GameManager.RenderManager.TryAddSourceProjectorShadow(transform, out SourceProjectorShadow projShadow);
        }

        /// <summary>
        /// Set wake state here, as in theory we need the LightFXManager to exist first to apply obstacle lighting...
        /// </summary>
        private void Start()
        {
            // Initialize this component to make sure it's ready to go.
            TryInitialize();

            // Apply the object's awake state if it hasn't been done yet.
            if (!HasAppliedAwakeState) {
                // A body that starts asleep is also made kinematic with gravity off, so it stays
                // where it is placed until woken.
                SetAwake(startAwake);
                if (!IsAwake) {
                    SetGravity(false);
                    SetKinematic(true);
                }
                HasAppliedAwakeState = true;
            }

            // Subscribes to room changes and applies the current room at once, so ApplyGravity and
            // ShouldSleep see room custom physics from the start.
            if (roomListener) {
                roomListener.OnRoomActive += OnRoomChanged;
                if (roomListener.TryGetActiveRoom(out var room)) {
                    OnRoomChanged(room);
                }
            }
        }

        // Try and find any collider by searching all colliders on its hierarchy object.
        bool TryFindCollider(out Collider collider)
        {
            // Prefers the first non-trigger collider in the hierarchy; if all are triggers, the
            // first one is used.
            Collider[] cols = GetComponentsInChildren<Collider>();
            int colCount = cols.Length;
            if (colCount > 0) {
                for (int i = 0; i < colCount; ++i) {
                    var col = cols[i];
                    if (!col.isTrigger) {
                        collider = col;
                        return true;
                    }
                }

                collider = cols[0];
                return true;
            }

            collider = null;
            return false;
        }

        /// <summary>
        /// Runs only while awake. Timers and ground checks run first, then gravity; kinematic
        /// bodies stop after any queued move, and dynamic bodies continue to interpolation restore,
        /// push clearing, follow steering, ground alignment and finally TrySleep.
        /// </summary>
        void FixedUpdate()
        {
            if (!IsAwake) {
                return;
            }

            float deltaTime = Time.fixedDeltaTime;
            bool isKinematic = rb.isKinematic;

            // Regardless of physics state, we still want to maintain our sleep state.
            if (IsAwake && !isKinematic) {
                // Dampening collider timer.
                if (collideDampenTimer > 0.0f) {
                    // These three timers count down only while the body is dynamic, so a kinematic
                    // body's timers stay frozen.
                    collideDampenTimer -= deltaTime;
                }

                // Pursue sleep only if impact muting time is below zero.
                if (impactMuteTimer > 0.0f) {
                    impactMuteTimer -= deltaTime;
                }

                // Push sound timer.
                if (pushTimer > 0.0f) {
                    pushTimer -= deltaTime;
                }
            }

            // Update the surface, but only in simple mode or when there is velocity applied.
            if (simpleMode || (wasPushed && !InWater)) {
                // Ground contact is refreshed every step in simple mode, and otherwise only while
                // pushed on land; elsewhere it changes on collisions and drops.
                groundSurface = FindGroundSurface();
                isGrounded = groundSurface.contactType == SurfaceContactTypes.Touch;
            }

            // Apply gravity in specific cases.
            if (simpleMode || InWater || (hasCurrentRoom && currentRoom.Config.CustomPhysics)) {
                // Custom gravity replaces Unity gravity in simple mode, in water, or in rooms with
                // custom physics; otherwise the rigidbody's own gravity is brought back in line
                // with hasGravity.
                ApplyGravity(deltaTime);
            } else {
                if (hasGravity != rb.useGravity) {
                    rb.useGravity = hasGravity;
                }
            }

            // Kinematic path mode.
            if (isKinematic) {
                // A MoveToPoint request is applied only on this kinematic path, and its callback
                // fires once.
                if (moveToPosition) {
                    rb.MovePosition(movePosition);
                    moveToPosition = false;

                    OnMoveComplete?.Invoke();
                    OnMoveComplete = null;
                }
                return;
            }

            // End kinematic

            lastVelocity = rb.velocity;
            // Velocities before the step's collisions are kept so Impact can restore them when an
            // object passes through a dead entity.
            lastAngularVelocity = rb.angularVelocity;

            // Update airborne time.
            if (lastVelocity.y < -float.Epsilon && !IsCarried && !onMovingObject && !isAttached && !IsPlacing) {
                // Only free downward motion counts as airborne; carried, placing, attached or
                // riding bodies reset the timer every step.
                airborneTimer += deltaTime;
                lastAirborneYVelocity = lastVelocity.y;
            }
            else {
                airborneTimer = 0.0f;
            }

            // Reset interpolation back to original mode.
            if (interpolateIgnoreFrames > 0) {
                // Example: SetInterpolationIgnoreFrames(2) stores 3, so interpolation stays None
                // for three dynamic steps and is restored on the third, preferring a mode queued
                // by SetInterpolation over the one saved earlier.
                interpolateIgnoreFrames--;

                if (interpolateIgnoreFrames == 0) {
                    if (nextInterpolateMode != RigidbodyInterpolation.None) {
                        rb.interpolation = nextInterpolateMode;
                        nextInterpolateMode = RigidbodyInterpolation.None;
                    } else {
                        rb.interpolation = lastInterpolateMode;
                    }
                }
            }

            // Clear push state.
            if (wasPushed) {
                // A push ends when the object is in water, when it slows below 0.5 units per
                // second, or when it leaves the ground, and the slide sound stops with it.
                bool clearPush = false;

                if (InWater) {
                    clearPush = true;
                } else {
                    if (lastVelocity.sqrMagnitude < pushSoundVelocityMinSqr || !isGrounded) {
                        clearPush = true;
                    }
                }

                if (clearPush) {
                    if (slideSoundSource) {
                        slideSoundSource.Stop();
                    }

                    wasPushed = false;
                }
            }

            // Follow pos states (carry)
            if (isFollowing) {
                // The bounds center of the model, not the pivot, is steered to the follow
                // position.
                Vector3 currentPos = GetCarryCenter(); 
                Vector3 direction = (followPosition - currentPos);

                if (Vector3.SqrMagnitude(followPosition - currentPos) >= followDeltaMinSq) {
                    // Velocity is set, not added, each step, so it is proportional to the
                    // remaining offset and shrinks as the object closes in.
                    rb.velocity = direction * followPositionStrength * followStrengthModifier * Time.fixedDeltaTime;
                } 
                
                else {
                    rb.velocity = Vector3.zero;
                    // Reaching the target with stopFollowOnReach set clears following and ends the
                    // step before TrySleep.
                    if (stopFollowOnReach) {
                        ClearFollow();
                        return;
                    }
                }

                // Rotation
                Quaternion deltaRot = followRotation * Quaternion.Inverse(rb.rotation);
                // Angle measured on the transform and compared with followAngleMin, so tiny
                // differences do not cause jitter.
                float angle = Quaternion.Angle(tr.rotation, followRotation);

                // Only rotate if the angle exceeds the ANgle Min
                if (!carryConfig.IgnoreRotation && angle > followAngleMin) {
                    float ang;
                    Vector3 axis;
                    deltaRot.ToAngleAxis(out ang, out axis);

                    if (ang > 180.0f) { // convert 180 to -180
                        ang -= 360.0f;
                    }

                    if (ang != 0) {
                        // ang is in degrees, so the coefficient converts it to radians and
                        // dividing by the step turns the whole difference in one step; the Pow
                        // term is 1 because followRotationStrength is 1. Example: 90 degrees with
                        // a 0.02 s step gives about 78.5 rad/s before clamping.
                        Vector3 angWorldVel = (1.0f / Time.fixedDeltaTime) * ang * axis * angularVelocityCoef * Mathf.Pow(followRotationStrength, 90.0f * Time.fixedDeltaTime);
                        angWorldVel = GetConstrainedRotation(angWorldVel);
                        // Frozen axes are removed first, then the result is clamped to 25 rad/s.
                        angWorldVel = Vector3.ClampMagnitude(angWorldVel, followAngVelocityMax);
                        rb.angularVelocity = angWorldVel;
                    }
                } else {
                    rb.angularVelocity = Vector3.zero;
                }
            }

            // Lerp yourself to a normal.
            if (lerpToGroundNormal) {
                RotateToGroundNormal(deltaTime);
            }

            // Runs last so every timer and flag set during this step is seen by ShouldSleep.
            TrySleep();
        }

        /// <summary>
        /// Sleeping is allowed when already asleep, or when awake with no timers running, no push,
        /// move, alignment, follow, interpolation hold, water or custom room physics, and Unity
        /// reporting the rigidbody asleep; simple mode never sleeps.
        /// </summary>
        protected override bool ShouldSleep()
        {
            if (IsAwake) {
                if (simpleMode) {
                    return false;
                }

                if (collideDampenTimer > 0.0f) {
                    return false;
                }

                if (impactMuteTimer > 0.0f || pushTimer > 0.0f) {
                    return false;
                }

                if (airborneTimer > 0.0f) {
                    return false;
                }

                if (wasPushed) {
                    return false;
                }

                if (moveToPosition || lerpToGroundNormal) {
                    return false;
                }

                if (isFollowing) {
                    return false;
                }

                if (interpolateIgnoreFrames > 0) {
                    return false;
                }

                if (InWater || (hasCurrentRoom && currentRoom.Config.CustomPhysics)) {
                    return false;
                }

                if (!Rigidbody.IsSleeping()) {
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Lazy creation keeps objects that never damage anything from allocating the set.
        /// </summary>
        void CacheImpactData()
        {
            impactCount = new HashSet<EntityBehaviour>();
            HasCachedImpactData = true;
        }

        /// <summary>
        /// Safe before the set exists: the flag check runs first and reports false.
        /// </summary>
        bool HasRegisteredImpactEntity(EntityBehaviour entity)
        {
            return HasCachedImpactData && impactCount.Contains(entity);
        }

        void RegisterImpactEntity(EntityBehaviour entity)
        {
            if (!HasCachedImpactData) {
                CacheImpactData();
            }

            impactCount.Add(entity);
        }

        public void ClearImpactData()
        {
            if (HasCachedImpactData) {
                impactCount.Clear();
            }
        }
        /// <summary>
        /// Find physics extents and use that for our center offset for our sphere cast.
        /// </summary>
        ColliderTypes FindColliderType(Collider col)
        {
            // Caches the typed collider for later center reads and writes, records its starting
            // center, and sets Radius for round shapes; mesh and unknown colliders keep Radius
            // unset, and unknown types are reported as Box.
            if (col is BoxCollider) {
                boxCol = (BoxCollider)col;
                this.startColliderCenterOffset = boxCol.center;
                return ColliderTypes.Box;
            }

            if (col is SphereCollider) {
                sphereCol = (SphereCollider)col;
                Radius = sphereCol.radius;
                this.startColliderCenterOffset = sphereCol.center;
                return ColliderTypes.Sphere;
            }

            if (col is CapsuleCollider) {
                capCol = (CapsuleCollider)col;
                Radius = capCol.radius;
                this.startColliderCenterOffset = capCol.center;
                return ColliderTypes.Capsule;
            }

            if (col is CharacterController) {
                charCol = (CharacterController)col;
                Radius = charCol.radius;
                this.startColliderCenterOffset = charCol.center;
                return ColliderTypes.Character;
            }

            if (col is MeshCollider) {
                meshCol = (MeshCollider)col;
                return ColliderTypes.Mesh;
            }

            // Unknown collider types fall back to Box without caching boxCol, so
            // GetCollisionCenter and SetCollisionCenterOffset would then touch a null box
            // collider.
            return ColliderTypes.Box;
        }

        /// <summary>
        /// Adds this component's own gravity to the velocity each step. The multiplier is the water
        /// setting in water, zero when grounded, and otherwise the room's force and terminal
        /// multipliers when a room is known; water flow forces are added as acceleration.
        /// </summary>
        void ApplyGravity(float deltaTime)
        {
            float gravityEQ = 1.0f;
            float gravityEQTerminal = 1.0f;
            bool inWater = InWater;

            // Only apply our own gravity equation where appropriate.
            if (inWater) {
                // Buoyant water keeps full gravity here, otherwise the water's gravity modifier
                // scales it.
                gravityEQ = (config.water.buoyant) ? 1.0f : config.water.gravityMod;
            } else if (isGrounded) {
                gravityEQ = 0f;
            } else {
                if (hasCurrentRoom) {
                    gravityEQ = currentRoom.Config.GravityForceMultiplier;
                    gravityEQTerminal = currentRoom.Config.GravityTerminalVelocityMultiplier;
                }
            }

            // Scales Unity's global gravity, so a change to project gravity changes this path too.
            Vector3 gravityApply = UnityEngine.Physics.gravity * gravityEQ;
            if (inWater && TryGetWaterFlowForce(out var waterFlow)) {
                rb.AddForce(waterFlow, ForceMode.Acceleration);
            }

            // Apply gravity
            if (gravityApply.sqrMagnitude > 0.0f) {
                // Accumulates like a velocity: with multiplier 1, gravityForce.y grows by
                // gravity.y every step until clamped at -9.82 times the terminal multiplier, and
                // rigidbody gravity is switched off so gravity is not applied twice.
                gravityForce.x += gravityApply.x;
                gravityForce.y += gravityApply.y;
                gravityForce.z += gravityApply.z;
                if (hasGravity) {
                    rb.useGravity = false;
                }

                float terminalVel = gravityTerminalVelocity * gravityEQTerminal;
                if (gravityForce.y < terminalVel) {
                    gravityForce.y = terminalVel;
                }
                rb.velocity += gravityForce * deltaTime;
            } else {
                // A zero multiplier, such as when grounded, clears the accumulated term so falling
                // restarts from rest.
                gravityForce.x = 0;
                gravityForce.y = 0;
                gravityForce.z = 0;
            }

            // Delete self
            if (tr.position.y < killHeight) {
                // Destroy happens inside this method, so it is checked only when this
                // custom-gravity path runs.
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Delegates to the entity's room lookup; with no entity it reports no room.
        /// </summary>
        bool TryGetActiveRoom(out Room room)
        {
            if (entityBehaviour) {
                return entityBehaviour.TryGetActiveRoom(out room);
            }
            room = null;
            return false;
        }
        /// <summary>
        /// Check state of the physics object. Useful for physics-based animations.
        /// </summary>
        public bool HasPhysicsState(PhysicsStateFlags state)
        {
            // True if any of the given flags is set, not necessarily all of them.
            return (currentState & state) != 0;
        }

        /// <summary>
        /// Set state.
        /// </summary>
        public void SetPhysicsState(PhysicsStateFlags state)
        {
            // Replaces every flag; use AddPhysicsState or RemovePhysicsState to change one without
            // touching the rest.
            this.currentState = state;
        }

        /// <summary>
        /// Add state, but keep the existing ones.
        /// </summary>
        public void AddPhysicsState(PhysicsStateFlags state)
        {
            currentState |= state;
        }

        public void RemovePhysicsState(PhysicsStateFlags state)
        {
            currentState &= ~state;
        }

        /// <summary>
        /// Is this object awake? Let it sleep via this method for components who have update methods, or by compiling objects in PhysicsManager with fixed update methods.
        /// </summary>
        public void SetAwake(bool awake)
        {
            // Only the Awake flag changes; other flags stay set.
            if (awake) {
                AddPhysicsState(PhysicsStateFlags.Awake);
            } else {
                RemovePhysicsState(PhysicsStateFlags.Awake);
            }

            // Marks the awake state as applied so Start will not overwrite it with startAwake.
            HasAppliedAwakeState = true;
        }

        /// <summary>
        /// Wake our rigidbody up if non-kinematic. It will automatically sleep if sleep conditions are met.
        /// </summary>
        public void WakeRigidbody()
        {
            // Wakes the Unity rigidbody and then this component's own sleep state through Wake.
            if(rb) {
                rb.WakeUp();
            }

            Wake();
        }

        /// <summary>
        /// Reads the current collider center; mesh colliders return zero.
        /// </summary>
        public Vector3 GetCollisionCenter()
        {
            switch (colliderType) {
                case ColliderTypes.Box:
                    return boxCol.center;
                case ColliderTypes.Sphere:
                    return sphereCol.center;
                case ColliderTypes.Capsule:
                    return capCol.center;
                case ColliderTypes.Character:
                    return charCol.center;
            }

            return Vector3.zero;
        }

        /// <summary>
        /// The offset is stored even for mesh colliders, which have no center to set, so SaveData
        /// still records it.
        /// </summary>
        public void SetCollisionCenterOffset(Vector3 offset)
        {
            colliderCenterOffset = offset;

            switch (colliderType) {
                case ColliderTypes.Box:
                    boxCol.center = offset;
                    break;
                case ColliderTypes.Sphere:
                    sphereCol.center = offset;
                    break;
                case ColliderTypes.Capsule:
                    capCol.center = offset;
                    break;
                case ColliderTypes.Character:
                    charCol.center = offset;
                    break;
            }
        }

        /// <summary>
        /// Round-trips through Euler angles so frozen rotation axes can be zeroed.
        /// </summary>
        public Quaternion GetConstraintRotation(Quaternion value)
        {
            Vector3 euler = value.eulerAngles;
            euler = GetConstrainedRotation(euler);
            return Quaternion.Euler(euler);
        }

        /// <summary>
        /// Zeroes the components of a rotation vector whose axes are frozen on the rigidbody. When
        /// X and Z are both frozen the whole vector, Y included, is zeroed.
        /// </summary>
        public Vector3 GetConstrainedRotation(Vector3 value)
        {
            if (rb.constraints == RigidbodyConstraints.None) {
                return value;
            }

            // FreezeRotation covers all three axes, so that case zeroes the whole vector.
            if (HasRBConstraint(rb, RigidbodyConstraints.FreezeRotation) || HasRBConstraint(rb, RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ)) {
                value = Vector3.zero;
            }

            else {
                if (HasRBConstraint(rb, RigidbodyConstraints.FreezeRotationX)) {
                    value.x = 0;
                }

                if (HasRBConstraint(rb, RigidbodyConstraints.FreezeRotationY)) {
                    value.y = 0;
                }

                if (HasRBConstraint(rb, RigidbodyConstraints.FreezeRotationZ)) {
                    value.z = 0;
                }
            }

            return value;
        }

        /// <summary>
        /// True when every flag given is set on the rigidbody.
        /// </summary>
        private static bool HasRBConstraint(Rigidbody rb, RigidbodyConstraints constraints) {
            // Example: constraints FreezeRotationX alone checked against FreezeRotationX |
            // FreezeRotationZ gives false, because every requested bit must be present.
            return (rb.constraints & constraints) == constraints;
        }

        /// <summary>
        /// Uses the model's bounds center when the entity has a model, otherwise the transform
        /// position; following aims this point.
        /// </summary>
        public Vector3 GetCarryCenter()
        {
            Vector3 position;
            if (HasEntityBehaviour && EntityBehaviour.HasModel) {
                position = EntityBehaviour.Model.GetBoundsCenter();
            } else {
                position = tr.position;
            }

            return position;
        }
        /// <summary>
        /// Builds a child game object with an AudioSource and SoundSource, sets its distance range,
        /// propagation and room listener, and places it at this transform's origin.
        /// </summary>
        Elnevel.Sound.SoundSource CreateSoundSource(string name, float minDistance, float maxDistance, RoomListener listener)
        {
            var gameObject = new GameObject(name);
            var source = gameObject.AddComponent<AudioSource>();
            var soundSource = gameObject.AddComponent<Elnevel.Sound.SoundSource>();

            source.minDistance = minDistance;
            source.maxDistance = maxDistance;
            soundSource.SetPropagation(true);
            soundSource.SetRoomListener(listener);

            var objTransform = soundSource.GetComponent<Transform>();
            objTransform.SetParent(Transform);
            objTransform.localPosition = Vector3.zero;
            objTransform.localRotation = Quaternion.identity;

            return soundSource;
        }

        // Sets the gameobject that caused this object to move.
        public void SetOwner(GameObject owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// With an instigator entity, a hitbox collider matches when its owner is that entity;
        /// other colliders match only when they are on the instigator game object itself. Without
        /// an instigator entity the answer is false.
        /// </summary>
        public bool IsInstigator(Collider collider)
        {
            if (instigator && instigator.TryFindEntity(out var entity)) {
                if (collider.TryGetComponent<EntityHitbox>(out var hitbox)) {
                    return entity == hitbox.Owner;
                }

                return instigator.gameObject == collider.gameObject;
            }

            return false;
        }

        public void SetInstigator(GameObject instigator)
        {
            this.instigator = instigator;
        }

        /// <summary>
        /// Toggles the main collider and every extra collider together, so attached or hidden
        /// objects stop colliding entirely.
        /// </summary>
        public void SetCollidable(bool collidable)
        {
            if (collider) {
                collider.enabled = collidable;
            }

            if (otherColliders != null && otherColliders.Length > 0) {
                int count = otherColliders.Length;
                for (int i = 0; i < count; ++i) {
                    otherColliders[i].enabled = collidable;
                }
            }
        }

        /// <summary>
        /// Unlike SetCollidable, colliders stay enabled and only the rigidbody's collision
        /// detection is switched.
        /// </summary>
        public void SetRigidbodyCollisions(bool detectCollisions)
        {
            if (rb) {
                rb.detectCollisions = detectCollisions;
            }
        }

        /// <summary>
        /// Sets the layer on each collider's own game object, not on this object, so child
        /// colliders move too.
        /// </summary>
        public void SetLayer(int targetLayer)
        {
            if (collider) {
                collider.gameObject.layer = targetLayer;
            }

            if (otherColliders != null && otherColliders.Length > 0) {
                int count = otherColliders.Length;
                for (int i = 0; i < count; ++i) {
                    otherColliders[i].gameObject.layer = targetLayer;
                }
            }
        }

        public void RestoreDefaultLayer()
        {
            SetLayer(startLayer);
        }

        /// <summary>
        /// Casts down from just above the bounds point closest to a spot 10 units below, over a
        /// short range of impactMuteTime (0.15) units, and starts from the previous groundSurface
        /// so a miss only changes the contact type to None.
        /// </summary>
        SurfaceContact FindGroundSurface()
        {
            SurfaceContact result = groundSurface;
            Vector3 target = Transform.position + (Vector3.down * 10f);

            // The 0.1 upward offset lets the ray start just inside or above the bottom of the
            // bounds and still hit the surface under it.
            if (UnityEngine.Physics.Raycast(rb.ClosestPointOnBounds(target) + (Vector3.up * 0.1f), Vector3.down, out groundHit, impactMuteTime, groundLayer.value, QueryTriggerInteraction.Ignore)) {
                RaycastHit hit = groundHit;
                result.collider = hit.collider;
                result.contactType = SurfaceContactTypes.Touch;
                result.contactFlags = SurfaceContactFlags.All;
                result.triangleIndex = hit.triangleIndex;
                result.surfaceType = SurfaceLookup.GetSurfaceType(hit);
                result.point = hit.point;
                result.normal = hit.normal;
            } else {
                result.contactType = SurfaceContactTypes.None;
            }

            return result;
        }

        /// <summary>
        /// A non-null carrier adds the Carry flag and wakes the object; null clears only the
        /// carrier entity and the flag, not the carrier's previous pickup events.
        /// </summary>
        public void SetCarrier(GameObject instigator)
        {
            carrier = instigator;
            if (instigator) {
                if (instigator.TryFindEntity(out var carrierEntity)) {
                    this.carrierEntity = carrierEntity;
                }

                OnCarryPickup?.Invoke(instigator);

                AddPhysicsState(PhysicsStateFlags.Carry);

                // Wake up in our hand!
                SetAwake(true);
            } else {
                carrierEntity = null;
                RemovePhysicsState(PhysicsStateFlags.Carry);
            }
        }

        /// <summary>
        /// True while carried or after any carrier has been recorded, since lastCarrier is never
        /// cleared here.
        /// </summary>
        public bool WasCarriedAtAnyPoint()
        {
            if (IsCarried || lastCarrier != null) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Player-only pickup: does nothing unless a carry config exists, the instigator has a
        /// PlayerEntity, and the player's interact allows it. Runs the steps below in order.
        /// </summary>
        public void Carry(GameObject instigator)
        {
            // Both conditions are checked before any state changes, so a refused pickup leaves the
            // object untouched.
            if (carryConfig && instigator.TryGetComponent<PlayerEntity>(out var player)) {
                if (player.Interact.CanCarry(this)) {
                    // Wakeup our physics entity.
                    SetAwake(true);

                    // Do the physics work.
                    SetGravity(false);
                    ClearAttached();
                    // Unparents in world space so the object keeps its position when taken off a
                    // bone or platform.
                    tr.SetParent(null, true);
                    player.Interact.SetCarry(this);

                    if (parentConstraint) {
                        parentConstraint.enabled = false;
                    }

                    if (impactSoundSource) {
                        impactSoundSource.SetInstigator(carrier);
                    }

                    // Set current carrier and carrier entity.
                    carrier = instigator;
                    carrierEntity = player;

                    // Add flag
                    AddPhysicsState(PhysicsStateFlags.Carry);

                    // Set our last carrier (sticks around to help start any non-delayed triggers...)
                    this.lastCarrier = carrier;

                    // Set instigator for flammable
                    if (entityBehaviour.Flammable) {
                        entityBehaviour.Flammable.Instigator = carrier;
                    }

                    // Set navmesh obstacle state
                    if (navObstacle) {
                        navObstacle.enabled = false;
                    }

                    // Clear recycle
                    if (recycle) {
                        recycle.Clear();
                    }

                    // Fire OnStartCarry event.
                    events.OnStartCarry?.Invoke(instigator);
                    OnCarryPickup?.Invoke(instigator);
                }
            }
        }

        /// <summary>
        /// Ends a carry or placement: restores mass, constraints, gravity, nav obstacle and
        /// collision mode, refreshes ground contact, records the drop position, fires the drop
        /// events and restarts the recycle.
        /// </summary>
        public void Drop(GameObject instigator)
        {
            // Don't proceed if not being carried or being placed.
            if (!HasPhysicsState(PhysicsStateFlags.Carry) && !HasPhysicsState(PhysicsStateFlags.Placing)) {
                return;
            }

            // Setup drop instigator
            SetInstigator(instigator);
            // Mass and constraints go back to their start values, so anything changed while
            // carried is lost.
            SetMassModifier(1.0f);
            ResetConstraints();
            SetGravity(true);

            if (navObstacle) {
                navObstacle.enabled = true;
            }

            // Don't allow immediate pickup if this is an item.
            if (entityBehaviour is Elnevel.Entity.Items.ItemPickup itemPickup) {
                // Item pickups get a short delay so the dropping player does not grab the item
                // again straight away.
                itemPickup.DelayTimer = dropPickupDelayTime;
            }

            // Remove states
            RemovePhysicsState(PhysicsStateFlags.Carry);
            RemovePhysicsState(PhysicsStateFlags.Placing);

            // Grounded checks happen in fixed update if still.
            groundSurface = FindGroundSurface();
            // Ground contact is checked at once because FixedUpdate refreshes it only in simple
            // mode or while pushed.
            isGrounded = groundSurface.contactType == SurfaceContactTypes.Touch;

            rb.collisionDetectionMode = startCollisionMode;



            // Events
            carrier = null;
            carrierEntity = null;
            // wasDropped stays set; nothing in this class clears it.
            wasDropped = true;
            dropPosition = tr.position;
            events.OnDropCarry?.Invoke(instigator);
            events.OnStopCarry?.Invoke(instigator);
            OnCarryDrop?.Invoke(instigator);

            if (recycle) {
                recycle.Play();
            }

            // Starts a fresh damaged-entity set for this drop, so a following throw can damage
            // each entity once.
            if(HasCachedImpactData) {
                impactCount.Clear();
            } else {
                CacheImpactData();
            }

        }

        public void SetThrown(bool thrown)
        {
            wasThrown = thrown;
        }

        /// <summary>
        /// Ends a player carry from this side. Only a PlayerEntity carrier gets its interact
        /// cleared and the mass, constraints, gravity and nav obstacle restored, but the carrier
        /// and flag are cleared for any carrier.
        /// </summary>
        public void StopCarry()
        {
            if (IsCarried) {
                if (carrier.TryGetComponent<PlayerEntity>(out var player)) {
                    player.Interact.ClearCarry();
                    SetMassModifier(1.0f);
                    ResetConstraints();
                    SetGravity(true);

                    if (navObstacle) {
                        navObstacle.enabled = true;
                    }

                    // Don't allow immediate pickup if this is an item.
                    if (entityBehaviour is Elnevel.Entity.Items.ItemPickup itemPickup) {
                        itemPickup.DelayTimer = dropPickupDelayTime;
                    }

                    events.OnStopCarry?.Invoke(instigator);
                }

                // Unlike Drop, this keeps the instigator and does not fire the drop events or
                // refresh ground contact.
                carrier = null;
                RemovePhysicsState(PhysicsStateFlags.Carry);

                if (recycle) {
                    recycle.Play();
                }
            }
        }

        /// <summary>
        /// Clears only the carrier reference and flag, leaving mass, gravity and constraints as
        /// they are.
        /// </summary>
        public void ClearCarrier()
        {
            carrier = null;
            RemovePhysicsState(PhysicsStateFlags.Carry);
        }

        /// <summary>
        /// Replaces all flags: placing sets Placing alone, which clears Awake and pauses
        /// FixedUpdate, and finishing sets Awake alone.
        /// </summary>
        public void SetPlacing(GameObject instigator, bool placing)
        {
            this.instigator = instigator;

            if (placing) {
                SetPhysicsState(PhysicsStateFlags.Placing);
                return;
            }

            SetPhysicsState(PhysicsStateFlags.Awake);
        }

        /// <summary>
        /// Always applied to the mass captured at start, so modifiers do not stack; 1.0 restores
        /// the start mass.
        /// </summary>
        public void SetMassModifier(float modifier)
        {
            massModifier = modifier;
            rb.mass = startMass * massModifier;
        }

        public void SetKinematic(bool isKinematic)
        {
            rb.isKinematic = isKinematic;
        }

        /// <summary>
        /// hasGravity is the requested state FixedUpdate syncs back to the rigidbody when custom
        /// gravity is not in use.
        /// </summary>
        public void SetGravity(bool hasGravity)
        {
            this.hasGravity = hasGravity;
            rb.useGravity = hasGravity;
        }

        /// <summary>
        /// Without a ParentConstraint component the recorded state is always false.
        /// </summary>
        public void SetParentConstraint(bool active)
        {
            if (parentConstraint) {
                parentConstraint.constraintActive = active;
                hasConstraint = active;
                return;
            }

            hasConstraint = false;
        }

        public void SetConstraints(RigidbodyConstraints constraints)
        {
            rb.constraints = constraints;
        }

        public void ResetConstraints()
        {
            rb.constraints = startConstraints;
        }

        /// <summary>
        /// During an interpolation hold the mode is queued and applied when the hold ends, instead
        /// of overriding the None mode now.
        /// </summary>
        public void SetInterpolation(RigidbodyInterpolation interpolateMode)
        {
            if (interpolateIgnoreFrames > 0) {
                nextInterpolateMode = interpolateMode;
                return;
            }

            rb.interpolation = interpolateMode;
        }

        public void ResetInterpolation()
        {
            rb.interpolation = startInterpolation;
        }

        /// <summary>
        /// Stores frames + 1, saves the current mode for restoring, forces None, and wakes the body
        /// so FixedUpdate counts down.
        /// </summary>
        public void SetInterpolationIgnoreFrames(int frames)
        {
            interpolateIgnoreFrames = frames + 1;
            lastInterpolateMode = rb.interpolation;
            rb.interpolation = RigidbodyInterpolation.None;
            Wake();
        }

        /// <summary>
        /// Returns (linear + rotational kinetic energy) / mass. Example: mass 2 moving at 3 units
        /// per second with no spin gives (0.5 * 2 * 9) / 2 = 4.5.
        /// </summary>
        float GetMassNormalizedKineticEnergy()
        {
            float eLinear = 0.5f * rb.mass * Mathf.Pow(rb.velocity.magnitude, 2);
            float eAng = (0.5f * rb.inertiaTensor.x * Mathf.Pow(rb.angularVelocity.x, 2)) +
                          (0.5f * rb.inertiaTensor.y * Mathf.Pow(rb.angularVelocity.y, 2)) +
                          (0.5f * rb.inertiaTensor.z * Mathf.Pow(rb.angularVelocity.z, 2));

            return (eLinear + eAng) / rb.mass;
        }

        /// <summary>
        /// Applies the direction and strength only when strength is positive, and random torque
        /// only when TorqueMin is not near zero.
        /// </summary>
        public void AddForce(PhysicsForceConfig forceConfig)
        {
            if (forceConfig.Strength > 0.0f) {
                AddForce(forceConfig.Direction * forceConfig.Strength, forceConfig.ForceMode);
            }
            if (forceConfig.TorqueMin.sqrMagnitude > float.Epsilon) {
                Vector3 torque = MathHelper.RandomVector3(forceConfig.TorqueMin, forceConfig.TorqueMax);
                AddTorque(torque, forceConfig.TorqueMode);
            }
        }

        public void AddForce(PhysicsForceParams force)
        {
            AddForce(force, true);
        }

        /// <summary>
        /// Torque is picked per axis between TorqueMin and TorqueMax, then each axis sign is
        /// flipped at random when asked.
        /// </summary>
        public void AddForce(PhysicsForceParams force, bool randomizeTorqueSign)
        {
            if (force.direction != Vector3.zero && force.strength != 0.0f) {
                AddForce(force.direction * force.strength, force.forceMode);
            }
            if (force.torqueMin != Vector3.zero) {
                Vector3 torque = MathHelper.RandomVector3(force.torqueMin, force.torqueMax);
                if (randomizeTorqueSign) {
                    for (int i = 0; i < 3; ++i) {
                        torque[i] *= MathHelper.RandomSign();
                    }
                }

                AddTorque(torque, force.torqueMode);
            }
        }

        /// <summary>
        /// Ignored on kinematic bodies; otherwise wakes the object, strips the vertical part if the
        /// config is horizontal-only, caps the force magnitude, and caps the resulting speed.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (IsKinematic) {
                return;
            }

            Wake();

            if (config.horizontalForceOnly) {
                force.y = 0.0f;
            }

            rb.AddForce(ClampForce(force), mode);
            ClampVelocity();
        }

        /// <summary>
        /// Dropped when asleep or kinematic, unlike AddForce, which wakes the object itself.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            if (!IsAwake || rb.isKinematic) {
                return;
            }

            rb.AddTorque(torque, mode);
        }

        /// <summary>
        /// Sets the rigidbody velocity directly, with no wake and no awake check.
        /// </summary>
        public void SetVelocity(Vector3 velocity)
        {
            if (rb.velocity.sqrMagnitude > maxVelocitySqr) {
                rb.velocity = rb.velocity.normalized * maxVelocity;
            }

            rb.velocity = velocity;
        }

        public void SetAngularVelocity(Vector3 velocity)
        {
            rb.angularVelocity = velocity;
        }
        /// <summary>
        /// Rescales the direction to 100 units per second when speed exceeds it.
        /// </summary>
        void ClampVelocity()
        {
            if (rb.velocity.sqrMagnitude > maxVelocitySqr) {
                rb.velocity = rb.velocity.normalized * maxVelocity;
            }
        }

        /// <summary>
        /// Example: a force of (300, 0, 400), magnitude 500, is rescaled to (60, 0, 80), magnitude
        /// 100.
        /// </summary>
        Vector3 ClampForce(Vector3 force)
        {
            if (force.sqrMagnitude > maxVelocitySqr) {
                force = force.normalized * maxVelocity;
            }

            return force;
        }

        /// <summary>
        /// Applies an impulse and marks the object pushed so FixedUpdate tracks ground contact and
        /// can end the push. Ignored while asleep.
        /// </summary>
        public void AddPush(Vector3 force)
        {
            if (!IsAwake) {
                return;
            }

            rb.AddForce(force, ForceMode.Impulse);
            wasPushed = true;

            if (!InWater) {
                // The slide sound starts only at 0.5 units per second or more, at most once per
                // 0.1 s push timer, and never in water.
                if (rb.velocity.sqrMagnitude >= pushSoundVelocityMinSqr && pushTimer <= 0.0f) {
                    if (slideSoundSource && !slideSoundSource.IsPlaying) {
                        slideSoundSource.Play();
                    }
                    pushTimer = pushSoundTime;
                }
            }

            Wake();
        }

        /// <summary>
        /// Clears the push state and stops any slide sound, whatever the speed.
        /// </summary>
        public void ClearPush()
        {
            if (wasPushed) {
                wasPushed = false;
            }

            if (slideSoundSource && slideSoundSource.IsPlaying) {
                slideSoundSource.Stop();
            }
        }

        /// <summary>
        /// Starts following at full strength and without stopping on arrival; FixedUpdate steers
        /// toward the target each step until ClearFollow.
        /// </summary>
        public void SetFollowing(Vector3 position, Quaternion rotation)
        {
            followPosition = position;
            followRotation = rotation;
            isFollowing = true;
            stopFollowOnReach = false;
            followStrengthModifier = 1.0f;
            Wake();
        }

        /// <summary>
        /// followStrength scales the follow velocity; stopOnReach clears following once within
        /// about 0.032 units.
        /// </summary>
        public void SetFollowing(Vector3 position, Quaternion rotation, bool stopOnReach, float followStrength)
        {
            followPosition = position;
            followRotation = rotation;
            isFollowing = true;
            stopFollowOnReach = stopOnReach;
            followStrengthModifier = followStrength;
            Wake();
        }

        /// <summary>
        /// Also stops all motion, so the object halts where following ended.
        /// </summary>
        public void ClearFollow()
        {
            rb.velocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            followPosition = Vector3.zero;
            followRotation = Quaternion.identity;
            isFollowing = false;
            stopFollowOnReach = false;
            followStrengthModifier = 1.0f;
        }

        /// <summary>
        /// Moves by an offset relative to the current position; MoveToPosition takes an absolute
        /// point.
        /// </summary>
        public void MovePosition(Vector3 position)
        {
            rb.MovePosition(Transform.position + position);
        }

        public void MoveToPosition(Vector3 position)
        {
            rb.MovePosition(position);
        }

        public void MoveRotation(Quaternion rotation)
        {
            rb.MoveRotation(Transform.rotation * rotation);
        }

        public void MoveToRotation(Quaternion rotation)
        {
            rb.MoveRotation(rotation);
        }

        /// <summary>
        /// Queues a move applied on the next kinematic FixedUpdate; on a dynamic body it stays
        /// queued and keeps the object awake.
        /// </summary>
        public void MoveToPoint(Vector3 position)
        {
            movePosition = position;
            moveToPosition = true;
            Wake();
        }

        public void MoveToPoint(Vector3 position, Action OnComplete)
        {
            movePosition = position;
            moveToPosition = true;
            OnMoveComplete = OnComplete;
            Wake();
        }

        /// <summary>
        /// Skipped on inactive objects, because coroutines cannot start there; an earlier cooldown
        /// is stopped so the 0.25 s always counts from the latest call.
        /// </summary>
        public void StartMantleCarryCooldown()
        {
            // on entity kill - shouldn't bug out when disabling gameObject.
            if (gameObject == null || !gameObject.activeInHierarchy) {
                return;
            }

            if (mantleCarryCooldownCoroutine != null) {
                StopCoroutine(mantleCarryCooldownCoroutine);
            }

            mantleCarryCooldownCoroutine = StartCoroutine(MantleCarryCooldown());
        }

        /// <summary>
        /// RecentlyMantled blocks CanCarry until the shared 0.25 s wait ends.
        /// </summary>
        IEnumerator MantleCarryCooldown()
        {
            RecentlyMantled = true;
            yield return mantleWait;
            RecentlyMantled = false;
        }
        /// <summary>
        /// Records the bone, offsets, snap and parenting for saving and disables interpolation; it
        /// does not move or parent the transform itself.
        /// </summary>
        public void SetAttached(EntityModel model, EntityBoneAttachParams attachment)
        {
            attachInfo.entity = model.Owner;
            attachInfo.boneId = attachment.TargetBone.name;
            attachInfo.snap = attachment.Snap;
            attachInfo.position = attachment.PositionOffset;
            attachInfo.rotation = attachment.RotationOffset.eulerAngles;
            attachInfo.parented = attachment.Parented;
            SetInterpolation(RigidbodyInterpolation.None);
            isAttached = true;
        }

        /// <summary>
        /// Unparents and restores the start interpolation but keeps attachInfo; ClearAttachInfo
        /// wipes it.
        /// </summary>
        public void ClearAttached()
        {
            tr.SetParent(null);
            ResetInterpolation();
            isAttached = false;
        }

        /// <summary>
        /// Resets every recorded attachment field and the attached flag.
        /// </summary>
        public void ClearAttachInfo()
        {
            attachInfo.entity = null;
            attachInfo.boneId = string.Empty;
            attachInfo.snap = false;
            attachInfo.position = Vector3.zero;
            attachInfo.rotation = Vector3.zero;
            attachInfo.parented = false;
            isAttached = false;
        }

        /// <summary>
        /// Creates the shared event once and always reports true afterwards.
        /// </summary>
        bool TryCreateAttackEvent(out AttackHitInfo attackEvent)
        {
            if (!HasCreatedAttackEvent) {
                this.attackEvent = new AttackHitInfo();
                HasCreatedAttackEvent = true;
            }

            attackEvent = this.attackEvent;
            return HasCreatedAttackEvent;
        }

        /// <summary>
        /// Some physics objects should never hurt what they hit when thrown.
        /// </summary>
        public void SetIgnoreImpactDamage(bool value)
        {
            ignoreImpactDamage = value;
        }
        /// <summary>
        /// Decides whether a collision hurts. Throws and long falls become damage events, contact
        /// effects and self-damage, each entity is hit at most once per drop, and nothing happens
        /// while asleep or in water.
        /// </summary>
        void Impact(Collider otherCollider, PhysicsImpactType impactType)
        {
            // Ignore impacts while asleep or in water.
            if (!IsAwake || InWater) {
                return;
            }

            // A throw can damage unless impact damage is ignored; a long enough fall may override
            // it below.
            bool throwDamage = wasThrown && !ignoreImpactDamage;
            bool canDamage = throwDamage;
            AISenseHitFlags senseFlags = AISenseHitFlags.Indirect;

            // Drop damage after falling for long enough.
            if(!IsCarried && !IsPlacing && entityBehaviour.EntityType != EntityTypes.Projectile) {
                // Fall damage needs an impact damage config, 0.6 s of falling and a last falling
                // speed of at least 8 downward, and is never given while riding a moving object.
                if(config.ImpactDamage && airborneTimer >= dropDamageAirborneTime && lastAirborneYVelocity <= -Mathf.Abs(dropDamageVelocityThreshold)) {                         
                    if(!onMovingObject) 
                    {
                        // Impacting an entity - only damage it when landing on top of it.
                        if (impactType == PhysicsImpactType.Entity) {
                            // The other entity must lie within 60 degrees below this object (dot
                            // with down at least 0.5). Example: an entity straight below gives 1
                            // and is hit, while one level beside gives 0 and is not.
                            canDamage = (Vector3.Dot((otherCollider.transform.position - transform.position).normalized, Vector3.down) >= 0.5f) && !IsInstigator(otherCollider);
                        }
                        // Impacting the world.
                        else {
                            canDamage = !IsInstigator(otherCollider);
                        }

                        // Drop damage replaces throw damage.
                        if(canDamage) {
                            // A qualifying fall clears throwDamage, so the impact config, not the
                            // throw config, fills the damage event.
                            throwDamage = false;
                        }
                    }                    
                }
            }

            // Damage needs an instigator; without one, falls and throws only make sound and
            // effects elsewhere.
            if (canDamage && instigator) {
                airborneTimer = 0.0f;

                bool isEntity = otherCollider.TryFindEntity(out EntityBehaviour otherEntity);
                EntityTypes hitObstacleType = isEntity ? otherEntity.EntityType : EntityTypes.None;
                bool allowHitEvent = true;

                // Don't hit the same entity twice.
                if(isEntity && HasRegisteredImpactEntity(otherEntity)) {
                    // An entity already hit since the last drop ends the whole impact, including
                    // effects and self-damage.
                    return;
                } 

                // Get our damage event params.
                if(throwDamage && carryConfig && carryConfig.ThrowDamage) {
                    // The throw damage config applies when present, otherwise the impact damage
                    // config, written into the reused event.
                    carryConfig.ThrowDamage.Apply(ref damageEvent);
                }
                else if(config.ImpactDamage) {
                    config.ImpactDamage.Apply(ref damageEvent);
                }

                // Setup our event.
                damageEvent.target = isEntity ? otherEntity.gameObject : otherCollider.gameObject;
                damageEvent.instigator = this.instigator;

                // Try and project this against our entity's configuration.
                if(isEntity && otherEntity is AIEntity ai && ai.HasComponent(AI.AIComponentFlags.Sense)) {
                    // Lets an AI's senses decide whether the hit counts as direct from the
                    // instigator.
                    senseFlags = ai.Sense.TryGetDirectHitFlags(instigator, senseFlags);
                }

                // Fire event if possible.
                if (isEntity) {
                    // The other entity's own attack event is filled and the damage values copied
                    // into it, so the reused damageEvent can be cleared for self-damage below.
                    if (otherEntity.TryGetAttackEvent(out var attackEvent)) {
                        // Setup our event values.
                        attackEvent.source = gameObject;
                        attackEvent.instigator = instigator;
                        attackEvent.senseFlags = senseFlags;
                        attackEvent.point = Transform.position;
                        attackEvent.normal = -Transform.forward;
                        attackEvent.effect = (throwDamage && carryConfig) ? carryConfig.ThrowEffect : null;
                        // Copy by value! Don't want the other entity referencing our internal struct from here...
                        attackEvent.damageEvent.ApplyValues(damageEvent);
                    }

                    // Flammable interaction
                    if(entityBehaviour.TryGetComponent<EntityFlammable>(out var flamA) && otherEntity.TryGetComponent<EntityFlammable>(out var flamB)) {
                        // Both entities need a flammable component for fire to pass from this
                        // object to the one hit.
                        flamB.OnFlammableTouch(entityBehaviour, flamA, true);
                    }

                    // Notify the other entity.
                    otherEntity.OnAttacked(attackEvent);

                    EntityHealth otherHealth;
                    // Invulnerable targets still receive the attack but get no contact effect.
                    if(otherEntity.TryGetComponent<EntityHealth>(out otherHealth) && otherHealth.Invulnerable) {
                        allowHitEvent = false;
                    }

                    // Don't double-damage by allowing this thing to fly through due to no ongoing physics state.
                    if(otherEntity) {
                        // Registers the hit so later contacts during this flight do not damage the
                        // same entity again.
                        RegisterImpactEntity(otherEntity);
                    }

                    // Let this thing pass through a dead entity that allows it.
                    if(otherEntity.Health && otherEntity.Health.IsDead && otherEntity.Health.AllowProjectilePassthroughOnDeath) {
                        // Restore our pre-impact velocity.
                        Rigidbody.velocity = lastVelocity;
                        // Restores the pre-collision velocities so the object continues through a
                        // dead entity that allows it.
                        Rigidbody.angularVelocity = lastAngularVelocity;
                    }
                }

                // Contact effects.
                if (allowHitEvent) {
                    // Contact effects use the other entity's model surface when it has one,
                    // otherwise the collider's surface, and are attached to that model so they
                    // move with it.
                    if (config.ContactTable) {
                        SoundParams contactSound = SoundParams.Default;
                        contactSound.typeMod = 1;
                        contactSound.soundTypeMax = 3;
                        contactSound.instigator = lastCarrier;
                        impactContact.collider = otherCollider;
                        impactContact.point = tr.position;
                        impactContact.normal = -tr.forward;
                        // The contact point and normal come from this object's position and
                        // facing, not from the collision.
                        impactContact.surfaceType = (isEntity && otherEntity.Model) ? otherEntity.Model.GetSurfaceType() : Elnevel.World.SurfaceLookup.GetSurfaceType(otherCollider);

                        VFXSystem vfxSystem = SurfaceLookup.CreateContactFX(config.ContactTable, impactContact, true, otherCollider.transform, true, contactSound);
                        if (isEntity && vfxSystem && otherEntity.Model) {
                            otherEntity.Model.AddDynamicAttachment(vfxSystem.Transform);
                        }
                    }
                }

                // Apply self-damage or overall self destruct if required.
                if (entityBehaviour.Health) {
                    // The damage event is cleared and reused for damage to this object itself,
                    // always kinetic, with the same instigator.
                    damageEvent.Clear();
                    damageEvent.target = entityBehaviour.gameObject;
                    damageEvent.damageType = DamageTypeFlags.Kinetic;
                    damageEvent.instigator = instigator;

                    // Precedence
                    int selfDamage = 0;           
                    // Hitting an AI destroys this object outright when the carry config says so,
                    // by dealing its whole life amount; otherwise the throw or impact AI
                    // self-damage applies.
                    if(isEntity && hitObstacleType == EntityTypes.AI) {
                        // Without a carry config the object is never destroyed outright by an AI
                        // hit.
                        if(carryConfig && carryConfig.DestroyOnAIHit) {
                            selfDamage = entityBehaviour.Health.LifeAmount;
                        } else {
                            selfDamage = throwDamage ? carryConfig.ThrowSelfDamageAI : config.ImpactSelfDamageAI;
                        }                  
                    }
                    else {
                        // For non-AI hits only a positive configured self-damage is used; zero or
                        // less leaves selfDamage at 0 and nothing is taken.
                        int selfDamageContext = throwDamage ? carryConfig.ThrowSelfDamage : config.ImpactSelfDamage;
                        if(selfDamageContext > 0) {
                            selfDamage = selfDamageContext;
                        }
                    }

                    // Apply.
                    if(selfDamage > 0) {
                        damageEvent.amountMin = selfDamage;
                        damageEvent.amountMax = selfDamage;
                        entityBehaviour.Health.TakeDamage(damageEvent);
                    }
                }

                // After the damping window, hitting an AI stops this object dead.
                if(isEntity && hitObstacleType == EntityTypes.AI && (collideDampenTimer <= 0.0f)) {
                    rb.velocity = Vector3.zero;
                }
            }
        }

        /// <summary>
        /// Sphere-casts down from one unit above the collider center and, when the result is
        /// usable, starts a smooth rotation toward the ground normal that FixedUpdate finishes;
        /// with no hit the normal is taken as straight up.
        /// </summary>
        public void AlignToGroundNormal()
        {
            float dist = (collider.bounds.extents.y + 1f);
            Vector3 final = Vector3.up;
            Quaternion finalRot;

            // Cast distance is the collider's half height plus one, so the cast reaches just past
            // the bottom of the bounds.
            if (UnityEngine.Physics.SphereCast(Center + Vector3.up, 1f, Vector3.down, out ReusableArrayHolder.RaycastHits[0], dist, groundLayer)) {
                RaycastHit hit = ReusableArrayHolder.RaycastHits[0];
                final = hit.normal;
            }

            // Crossing the right axis with the normal gives a forward that lies on the surface; a
            // zero cross product (right parallel to the normal) leaves the rotation unchanged.
            Vector3 dirUp = Vector3.Cross(tr.right, final);
            finalRot = Quaternion.LookRotation(dirUp);

            if (dirUp != Vector3.zero)
            {
                lerpToGroundNormal = true;
                desiredGroundAlignedRot = finalRot;
                Wake();
            }
        }

        /// <summary>
        /// Turns at 150 degrees per second and stops once within 5 degrees. Example: a 90 degree
        /// correction takes about 0.57 s.
        /// </summary>
        void RotateToGroundNormal(float deltaTime)
        {       
            if(Quaternion.Angle(tr.rotation, desiredGroundAlignedRot) < 5.0f) {
                lerpToGroundNormal = false;
                return;
            }

            // Writes the transform rotation directly instead of through the rigidbody.
            tr.rotation = Quaternion.RotateTowards(tr.rotation, desiredGroundAlignedRot, 150f * deltaTime);
        }

        /// <summary>
        /// Ignores or restores collisions between the main collider and the target only; extra
        /// colliders are unaffected.
        /// </summary>
        public void SetIgnoreCollider(Collider target, bool value)
        {
            UnityEngine.Physics.IgnoreCollision(Collider, target, value);
        }

        public void SetIgnoreColliders(Collider[] targets, bool value)
        {
            for(int i=0;i< targets.Length;i++) {
                SetIgnoreCollider(targets[i], value);
            }
        }

        /// <summary>
        /// Records the platform this object rides and whether it is on it; ShouldSave and airborne
        /// tracking read the flag.
        /// </summary>
        public void SetPhysicsParenter(PhysicsParenter parenter, bool value)
        {
            activePhysicsParenter = parenter;
            onMovingObject = value;
        }

        /// <summary>
        /// Returns the stored parenter only while on a moving object.
        /// </summary>
        public bool TryGetPhysicsParenter(out PhysicsParenter parenter)
        {
            if (onMovingObject) {
                parenter = activePhysicsParenter;
                return true;
            }
            else {
                parenter = null;
                return false;
            }
        }

        /// <summary>
        /// Places a decal just off the surface, rotated to face along the normal with a random
        /// roll; returns null when the only-up mode finds no ground.
        /// </summary>
        GameObject CreateImpactDecal(Vector3 point, Vector3 normal)
        {
            // Only-up decals ignore the contact and go on the ground within 2 units below the
            // object.
            if (config.decals.onlyUp) {
                // The ray starts at the object's world position.
                if(UnityEngine.Physics.Raycast(Transform.position, Vector3.down, out var hit, 2.0f, groundLayer)) {
                    normal = hit.normal;
                    point = hit.point + (normal * 0.1f);
                } else {
                    return null;
                }
            }
            else {
                point += (normal * 0.1f);
            }

            // A random roll between 0 and 360 degrees keeps repeated decals from looking
            // identical.
            var targetRotation = new Vector3(0, 0, Elnevel.MathHelper.RandomFloat(0, 360.0f));
            return GameObjectGenerator.Create(config.decals.decalPrefab, point, Quaternion.LookRotation(normal, Vector3.up) * Quaternion.Euler(targetRotation));
        }

        /// <summary>
        /// Compares against impactForceMin, the force floor for untimed impact sounds.
        /// </summary>
        bool HasMinimalImpactForce(float force)
        {
            return (force >= impactForceMin);
        }

        /// <summary>
        /// Needs an impact sound source and sound; refills the mute timer before the carpet check,
        /// so carpet hits also mute follow-up sounds.
        /// </summary>
        void PlayImpactSound(bool wasThrown, float force, SurfaceTypes surfaceType)
        {
            if(impactSoundSource == null || config.impactSound == null) {
                return;
            }

            // Sound: Mute contact sounds for specific set of time
            impactMuteTimer = impactMuteTime;
            // Carpet impacts are silent.
            if(surfaceType == SurfaceTypes.Carpet) {
                return;
            }

            var soundParams = ReusableArrayHolder.SoundParams[0];
            soundParams.Clear();
            soundParams.instigator = instigator;
            // Volume rises with force: 175 of the 350 maximum gives 0.5 and a volume of 0.55, and
            // forces at or above 350 give full volume. Thrown objects always play at full volume
            // with the louder sound type.
            float impactNormalized = force / impactForceMax;
            soundParams.volumeMod = wasThrown ? 1.0f : Mathf.Lerp(0.1f, 1.0f, impactNormalized);
            soundParams.typeMod = wasThrown ? 1 : 0;
            soundParams.soundTypeMax = 3;
            impactSoundSource.Play(config.impactSound, soundParams);
        }

        /// <summary>
        /// Casts along the physics manager's gravity direction instead of straight down.
        /// </summary>
        public bool TryGetGroundSurface(Vector3 origin, float distance, out SurfaceContact surfaceContact)
        {
            return TryGetGroundSurface(origin, PhysicsManager.GravityDirection, distance, out surfaceContact);
        }

        /// <summary>
        /// Returns a touch contact with point, normal, distance and surface type on a hit; triggers
        /// are ignored, and a miss returns a default contact.
        /// </summary>
        public bool TryGetGroundSurface(Vector3 origin, Vector3 direction, float distance, out SurfaceContact surfaceContact)
        {
            if (UnityEngine.Physics.Raycast(origin, direction, out var hit, distance, groundLayer.value, QueryTriggerInteraction.Ignore)) {
                surfaceContact = new SurfaceContact(hit.collider, SurfaceContactTypes.Touch) {
                    point = hit.point,
                    normal = hit.normal,
                    distance = hit.distance,
                    triangleIndex = hit.triangleIndex,
                    contactFlags = SurfaceContactFlags.All,
                    surfaceType = SurfaceLookup.GetSurfaceType(hit.collider)
                };
                return true;
            }

            surfaceContact = default(SurfaceContact);
            return false;
        }

        /// <summary>
        /// This water-touchlist is created dynamically, because not every physics entity will need to touch water in a game.
        /// </summary>
        void CreateWaterTouchList()
        {
            // Only allocated on first water contact.
            waterTouchList = new List<Water>();
            HasCreatedWaterTouchList = true;
        }

        /// <summary>
        /// Called when we enter a water volume. Called in OnTriggerEnter, because 'Water' is considered an isTrigger volume.
        /// </summary>
        void EnterWater(Water water)
        {
            // Runs only on the first water contact and only with a water config, so touching more
            // cells of the same body does nothing more.
            if (!InWater) {
                // We're over a water plane! (This shouldn't impact collider stack, because the water volume is a trigger).
                if (config.water) {

                    // Damp our initial velocity.
                    rb.velocity *= waterEntryVelocityDamp;
                    // Entering water cuts velocity to 10%, then free objects get a downward
                    // impulse; carried ones do not.
                    rb.angularVelocity *= waterEntryVelocityDamp;

                    if (!IsCarried) {
                        AddForce(Vector3.down * config.water.waterEntryForce, ForceMode.Impulse);
                    }
                    rb.useGravity = false;
                    rb.drag = config.water.drag;
                    // Rotation about X and Z is frozen while floating; the start constraints come
                    // back when leaving water.
                    rb.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
                    AddPhysicsState(PhysicsStateFlags.Water);

                    if (lightSource) {
                        // Set light unlit.
                        lightSource.SetLit(false, instigator, true);
                    }

                    // Water with stim tags triggers the entity's stim receiver, if any.
                    if (water.Config && water.Config.StimTagCount > 0 && entityBehaviour && entityBehaviour.TryGetComponent<EntityStimReceiver>(out var stimReceiver)) {
                        stimReceiver.TryReact(water.Config.StimTags, water.gameObject, instigator);
                    }

                    // Do water FX.
                    if (config.water.waterEnterFX) {
                        // The splash effect goes at the model's bounds center when available;
                        // without an effect, the entry sound plays instead.
                        Vector3 point = tr.position;

                        if (entityBehaviour && entityBehaviour.Model) {
                            point = entityBehaviour.Model.GetBoundsCenter();
                        }

                        GameObjectGenerator.Create<VFXSystem>(config.water.waterEnterFX, point, Quaternion.identity).Play();
                    } else if (impactSoundSource) {
                        impactSoundSource.Play(config.water.enterWaterSound);
                    }

                    // OnEnterWater invocation.
                    OnEnterWater?.Invoke();
                    Wake();
                }
            }
        }

        /// <summary>
        /// Sums the flow forces of every touched water body that reports one; returns false and a
        /// zero force when none do.
        /// </summary>
        bool TryGetWaterFlowForce(out Vector3 force)
        {
            bool result = false;
            waterFlowForce.x = 0.0f;
            waterFlowForce.y = 0.0f;
            waterFlowForce.z = 0.0f;
            force = waterFlowForce;

            // A water body listed twice, once per touched cell, adds its flow twice.
            if (HasCreatedWaterTouchList) {
                int listSize = waterTouchList.Count;
                if (listSize > 0) {
                    for (int i = 0; i < listSize; ++i) {
                        if (waterTouchList[i].TryGetFlowForce(out var flowForce)) {
                            force += flowForce;
                            result = true;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Restores gravity, start drag and start constraints and plays the exit sound; does
        /// nothing if not in water.
        /// </summary>
        void ExitWater()
        {
            if (InWater) {
                // This shouldn't impact our stack collider
                rb.useGravity = true;
                rb.drag = startDrag;
                rb.constraints = startConstraints;

                if (impactSoundSource) {
                    impactSoundSource.Play(config.water.exitWaterSound);
                }

                RemovePhysicsState(PhysicsStateFlags.Water);
                OnExitWater?.Invoke();
            }
        }

        /// <summary>
        /// Resets water state without sounds or events; skipped when this object has never touched
        /// water.
        /// </summary>
        public void ClearWaterPhysics()
        {
            if (!HasCreatedWaterTouchList) {
                return;
            }

            // Gravity and drag are restored without calling ExitWater, so OnExitWater is not
            // raised.
            RemovePhysicsState(PhysicsStateFlags.Water);
            rb.useGravity = true;
            rb.drag = startDrag;
            rb.constraints = startConstraints;
            waterTouchList.Clear();
            activeWater = null;
        }

        /// <summary>
        /// Called from ItemGadgetController.
        /// </summary>
        public void OnPlacing(GameObject instigator)
        {
            // Forwards the gadget placement start to the serialized event.
            events.OnPlaceStart?.Invoke(instigator);
        }

        public void OnPlaced(GameObject instigator)
        {
            events.OnPlaced?.Invoke(instigator);
        }

        /// <summary>
        /// Cached so per-step code can check room custom physics without a lookup.
        /// </summary>
        void OnRoomChanged(Room room)
        {
            currentRoom = room;
            hasCurrentRoom = room != null;
        }

        /// <summary>
        /// Handles water entry and then treats any other trigger as an entity impact; ignored
        /// layers and the thrower of a thrown object are skipped.
        /// </summary>
        void OnTriggerEnter(Collider other)
        {
            TryInitialize();
            if (!IsAwake) {
                return;
            }

            // Is this collider a trigger for water? Do the needful.
            if (LayerHelper.IsLayer(other.gameObject, LayerTypes.Water)) {
                // Each water cell's owner is added once per cell entered.
                if (other.TryGetComponent<WaterCell>(out var waterCell)) {
                    if (waterCell.Owner) {
                        if (!HasCreatedWaterTouchList) {
                            CreateWaterTouchList();
                        }
                        var water = waterCell.Owner;
                        waterTouchList.Add(water);
                        EnterWater(water);
                    }
                }
            }

            // This is some kind of decorative thing. Forget impact logic here.
            if (LayerHelper.Contains(impactIgnoreLayer, other.gameObject) || UnityEngine.Physics.GetIgnoreLayerCollision(other.gameObject.layer, gameObject.layer)) {
                return;
            }

            // A thrown object ignores its own thrower, so it cannot hurt the one who threw it.
            if (wasThrown && IsInstigator(other)) {
                return;
            }

            // Check collider impact.
            impactContact.contactFlags = SurfaceContactFlags.VFX;
            // Trigger hits mark the contact as effects only and go through the entity path of
            // Impact.
            Impact(other, PhysicsImpactType.Entity);
        }

        /// <summary>
        /// Removes the water body for the cell left; the object leaves water only once the list is
        /// empty.
        /// </summary>
        void OnTriggerExit(Collider other)
        {
            if (!IsAwake) {
                return;
            }

            // Is this collider a trigger for water? Do the needful.
            if (LayerHelper.IsLayer(other.gameObject, LayerTypes.Water)) {
                if (other.TryGetComponent<WaterCell>(out var waterCell)) {
                    if (waterCell.Owner) {
                        if (!HasCreatedWaterTouchList) {
                            CreateWaterTouchList();
                        }

                        var water = waterCell.Owner;

                        // Removes one entry, matching the one added when this cell was entered.
                        waterTouchList.Remove(water);
                        int waterTouchListSize = waterTouchList.Count;

                        // Still touching other water.
                        if (waterTouchListSize > 0) {
                            // Another touched water body becomes active and the object stays in
                            // water.
                            activeWater = waterTouchList[waterTouchListSize - 1];
                            return;
                        }

                        activeWater = null;
                        ExitWater();
                    }
                }
            }
        }


        // Handle impacts, impact sounds and ground state on collision.
        void OnCollisionEnter(Collision collision)
        {
            // Handles impacts, decals, impact sounds, bounce damping, ground contact and corpse
            // alignment, then clears the thrown flag; ignored while asleep.
            TryInitialize();
            if (!IsAwake) {
                return;
            }

            // A collision with a room-layer object returns early, skipping everything below,
            // sounds and ground checks included.
            GameObject go = collision.gameObject;

            // Player and entity interactions.
            if (!IsInstigator(collision.collider)) {
                // Ignore room volumes entirely.
                if (LayerHelper.Contains(LayerHelper.Room, collision.gameObject)) {
                    return;
                }

                // On impact with the world!
                impactContact.contactFlags = SurfaceContactFlags.All;
                // Non-instigator collisions go through the world path of Impact.
                Impact(collision.collider, PhysicsImpactType.World);

                // Create decal! Don't render impact decals in water.
                if (config.decals.enabled && !InWater) {
                    // Decals use the first contact point; with requireThrown set they appear only
                    // after a throw.
                    ContactPoint contact = collision.GetContact(0);
                    if (!config.decals.requireThrown || wasThrown) {
                        CreateImpactDecal(contact.point, contact.normal);
                    }
                }
            }

            // Mute impact sounds of the other physics object for a moment.
            PhysicsBehaviour otherPhysics;
            // The other physics object is muted for 0.5 s so both sides of one collision do not
            // play impact sounds.
            if(go.TryGetComponent<PhysicsBehaviour>(out otherPhysics)) {
                otherPhysics.ImpactMuteTimer = 0.50f;
            }

            // Impact handling
            float deltaTime = Time.fixedDeltaTime;
            // Force per unit mass: impulse / step / mass. Example: an impulse of 0.6 with a 0.02 s
            // step on mass 2 gives 15, just enough for a sound.
            float impactForce = collision.impulse.magnitude / deltaTime;

            // Modify impact force against our mass for less impact against heavy objects.
            impactForce /= rb.mass;

            // Play an impact sound through the normal SFX channel (NOT CONTACT).
            if (!InWater) {
                // A sound plays for throws, while sound frames remain, or when the mute timer is
                // done and the force reaches 15; dead entities stay quiet.
                if (wasThrown || impactSoundFrames > 0 || (impactMuteTimer <= 0.0f && HasMinimalImpactForce(impactForce))) {           
                    // Don't play sound if entity is dead.
                    if(!TryGetComponent<EntityHealth>(out var health) || health.IsAlive) {
                        SurfaceTypes surface = SurfaceLookup.GetSurfaceType(collision.collider);
                        PlayImpactSound(wasThrown, impactForce, surface);
                    }

                    // Decay our impact frames.
                    if (impactSoundFrames > 0) {
                        impactSoundFrames--;
                    }
                }
            }

            // Bounce count
            if (config.ImpactVelocityDampening > 0.0f) {
                // After the damping window each collision removes that fraction of velocity.
                // Example: 0.3 cuts 10 units per second to 7.
                if (collideDampenTimer <= 0.0f) {
                    rb.AddForce((-rb.velocity) * config.ImpactVelocityDampening, ForceMode.VelocityChange);
                }
            }

            // If we have any force contact the ground in any way, grounded state: true.
            groundSurface = FindGroundSurface();
            // Any collision rechecks the ground directly below instead of trusting the contact.
            isGrounded = (groundSurface.contactType == SurfaceContactTypes.Touch);

            if (OnImpact != null) {
                // OnImpact receives the ground contact, not the collision contact.
                OnImpact(groundSurface);
            }

            EntityCorpse corpseRagdoll;
            // Corpses start turning to lie along the ground after every collision.
            if(TryGetComponent<EntityCorpse>(out corpseRagdoll)) {
                // Rotate to ground normal.
                AlignToGroundNormal();
            }

            // Reset flags.
            wasThrown = false;

            // Attempt to reset our airborne timer..
            TryResetAirborneTimer();
        }

        /// <summary>
        /// Resting contact also keeps the airborne timer reset while falling slower than 8 units
        /// per second.
        /// </summary>
        void OnCollisionStay()
        {
            // Attempt to reset our airborne timer..
            TryResetAirborneTimer();
        }

        /// <summary>
        /// Removes this object from saves and unsubscribes from room changes to avoid callbacks
        /// after destruction.
        /// </summary>
        protected override void OnPreDestroy()
        {
            SaveLoadManager.RemoveSaveObject(gameObject);

            if (roomListener) {
                roomListener.OnRoomActive -= OnRoomChanged;
            }
        }

        /// <summary>
        /// Resets only while downward speed is under 8, so fast falls keep counting toward drop
        /// damage.
        /// </summary>
        bool TryResetAirborneTimer()
        {
            // Reset airborne timer if our velocity.y is less than our drop threshold.
            if (rb && rb.velocity.y > -dropDamageVelocityThreshold) {
                airborneTimer = 0.0f;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Serialized inspector events for placement and carry; Drop raises both drop and stop,
        /// while StopCarry raises only stop.
        /// </summary>
        [Serializable]
        public class Events
        {
            public UnityEvent<GameObject> OnPlaceStart;
            public UnityEvent<GameObject> OnPlaced;
            public UnityEvent<GameObject> OnDropCarry;
            public UnityEvent<GameObject> OnStartCarry;
            public UnityEvent<GameObject> OnStopCarry;

            public bool createInputEvents = true;
        }

        /// <summary>
        /// Saved form of the physics state; state holds PhysicsStateFlags as an int, and the
        /// carrier and attachment target are save ids resolved again on load.
        /// </summary>
        struct StateData
        {
            public int state;
            public bool constraint;
            public bool parentConstraint;
            public bool gravity;
            public bool kinematic;
            public Vector3 centerOffset;
            public SaveObjectId carrierId;
            public bool attached;
            public EntityBoneAttachData attachment;
        }

        /// <summary>
        /// Tells Impact whether the hit came through a trigger (Entity) or a solid collision
        /// (World); only Entity applies the landing-angle check for fall damage.
        /// </summary>
        public enum PhysicsImpactType
        {
            None,
            World,
            Entity,
        }
    }
}
