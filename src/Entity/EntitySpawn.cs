/*
 * Creates one or more entity instances from an EntityConfig and sets each one up: position and
 * rotation from a spawn shape or a target model, scale, invulnerability, item quantity, health,
 * physics impulses and recycling. A spawn starts from Start, either at once or after a frame
 * countdown run in OnUpdate, or from Play, Spawn or TrySpawn. Each of these goes through
 * TryCreateSpawnInstance and, on success, PlaySpawnCompleteEvents. EntitySpawnModifier components
 * on the same GameObject can cancel a spawn before anything is created and adjust each instance
 * afterwards. The waiting flag, frame countdown and spawn count are the state saved through the
 * ISaveComponent members, so a capped spawner keeps its count across loads.
 */
using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.Saving;
using Elnevel.Sound;
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel.Entity
{
    public class EntitySpawn : GameLoopComponent, ISaveComponent
    {
        /// <summary>
        /// When left unassigned, every spawn attempt returns false before any other check, and
        /// OnSpawnFail is not raised.
        /// </summary>
        [SerializeField] private EntityConfig entity;
        [SerializeField] private bool spawnOnStart = true;
        /// <summary>
        /// A value of -1 means no limit. The count it is compared with rises once per successful
        /// spawn call, not once per instance, so a cap of 2 with spawnQuantity 3 allows six
        /// instances.
        /// </summary>
        [SerializeField] private int spawnCountMax = -1;
        /// <summary>
        /// Number of instances created by one spawn call; each gets the same setup, but only the
        /// last one is passed to the completion events.
        /// </summary>
        [SerializeField] private int spawnQuantity = 1;
        /// <summary>
        /// Rolled once per spawn call, not once per instance; at exactly 1 the roll is skipped.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float spawnChance = 1f;
        /// <summary>
        /// Update ticks to wait before a spawn started from Start; 0 or less spawns inside Start
        /// itself.
        /// </summary>
        [SerializeField] private int delayFrames = 1;
        /// <summary>
        /// Passed to CreateEntity as the parent; with a target model the instance is attached to
        /// the model afterwards.
        /// </summary>
        [SerializeField] private Transform parent;

        /// <summary>
        /// After a successful spawn it receives the last created instance; DisableSpawn deactivates
        /// its entity.
        /// </summary>
        [SerializeField] private EntityLink targetLink;
        /// <summary>
        /// Its GameObject is deactivated after each successful spawn call.
        /// </summary>
        [SerializeField] private EntityBehaviour replaceTarget;
        /// <summary>
        /// When set, the global spawn flag is raised around each instance's creation and the
        /// instance is tagged with its entity id for saving.
        /// </summary>
        [SerializeField] private bool saveSpawned;
        /// <summary>
        /// Added to every instance that has a Health, whether or not the values in
        /// HealthProperties are enabled.
        /// </summary>
        [SerializeField] private int invulnerabilityFrames;
        /// <summary>
        /// Seconds added to the instance's Health by the same rule as invulnerabilityFrames; these
        /// stack with the HealthProperties values when both are set.
        /// </summary>
        [SerializeField] private float invulnerabilityTimer;
        /// <summary>
        /// Applied as local scale only when setScale is true.
        /// </summary>
        [SerializeField] private Vector3 spawnScale = Vector3.one;

        [SerializeField] private ShapeProperties shape;
        /// <summary>
        /// With alignToDirection the orientation is applied on top of the aligned rotation; without
        /// it, the orientation replaces the rotation outright, including any random one.
        /// </summary>
        [SerializeField] private bool setOrientation;
        [SerializeField] private Vector3 orientation;

        [SerializeField] private bool setScale;

        [SerializeField] private SoundAsset spawnSound;
        /// <summary>
        /// When set, the spawn shape is ignored: instances appear at this model's transform and are
        /// attached to it, through targetBone if it is a skeletal model.
        /// </summary>
        [SerializeField] private EntityModel targetModel;
        [SerializeField] private EntityBoneAttachParams targetBone;
        [SerializeField] private HealthProperties health;
        [SerializeField] private PhysicsProperties physics;
        /// <summary>
        /// Used only when physics.Enabled is false, and takes precedence over spawnForce.
        /// </summary>
        [SerializeField] private bool spawnKinematic;
        /// <summary>
        /// Impulse in tr's local axes, used only when physics is disabled and spawnKinematic is
        /// false; spawnTorque is applied only together with a non-zero force.
        /// </summary>
        [SerializeField] private Vector3 spawnForce;
        [SerializeField] private Vector3 spawnTorque;
        /// <summary>
        /// Its delay range is used only for an ObjectRecycle added to instances that lack one.
        /// </summary>
        [SerializeField] private RecycleProperties recycle;

        [SerializeField]
        private UnityEvent<EntityBehaviour> OnSpawnComplete;

        /// <summary>
        /// Raised with null, and only when a spawn modifier rejects the spawn; the entity, chance
        /// and count checks fail without it.
        /// </summary>
        [SerializeField]
        private UnityEvent<EntityBehaviour> OnSpawnFail;

        [SerializeField]
        private bool previewInEditor;

        [SerializeField] private PreviewMesh[] previewMeshes;
        [SerializeField]
        private bool debugMode;

        #region Const
        protected const string nameFormat = "{0}_{1}";
        #endregion

        #region Var
        /// <summary>
        /// True while a Start-triggered spawn counts down; it also keeps the component from
        /// sleeping.
        /// </summary>
        protected bool waitingToSpawn;
        /// <summary>
        /// Remaining update ticks before the pending spawn.
        /// </summary>
        protected int frameCount;
        /// <summary>
        /// Successful spawn calls so far; compared with spawnCountMax and saved.
        /// </summary>
        protected int spawnCount;

        private bool disableSpawnedEntityOnLoad;
        private static SaveVersion saveVersion = new(0, 0, 0);

        protected SoundSource soundSource;

        #endregion
        #region Data

        [System.Serializable]
        private class PreviewMesh
        {
            public Mesh mesh;
            public Material[] materials;
            public Vector3 positionOffset;
            public Vector3 rotationOffset;
            public float scale = 1f;
        }

        [System.Serializable]
        private class ShapeProperties
        {
            public SpawnShape shape;
            public Vector3 size = Vector3.one;
            /// <summary>
            /// Distance range used by the Sphere and Cone shapes.
            /// </summary>
            [SerializeField] private float radiusMin, radiusMax;
            /// <summary>
            /// Degree range used by the Cone shape; x and y each get their own random value and
            /// sign from it.
            /// </summary>
            [SerializeField, Range(0f, 180f)] private float angleMin, angleMax;
            public Vector3 rotationMin, rotationMax;
            /// <summary>
            /// When true, the spawn rotation looks along the sampled direction instead of using the
            /// random rotation range.
            /// </summary>
            [SerializeField] private bool alignToDirection;
            #region Get

            public SpawnShape Shape
            {
                get { return shape; }
            }

            public Vector3 Size
            {
                get { return size; }
            }

            public float RadiusMin
            {
                get { return radiusMin; }
            }

            public float RadiusMax
            {
                get { return radiusMax; }
            }

            public float AngleMin
            {
                get { return angleMin; }
            }

            public float AngleMax
            {
                get { return angleMax; }
            }

            public Vector3 RotationMin
            {
                get { return rotationMin; }
            }

            public Vector3 RotationMax
            {
                get { return rotationMax; }
            }

            public bool AlignToDirection
            {
                get { return alignToDirection; }
            }

            #endregion
        }

        [System.Serializable]
        private class HealthProperties
        {
            [SerializeField] private bool enabled;
            /// <summary>
            /// Applied to every instance with health while enabled, so the default of 1 sets life
            /// to full.
            /// </summary>
            [SerializeField, Range(0, 1f)] private float startLifePercentage = 1f;
            [SerializeField] private EntityDefenseConfig defenseOverride;
            [SerializeField] private int invulnerabilityFrames;
            [SerializeField] private float invulnerabilityTimer;
            #region Get

            public bool Enabled
            {
                get { return enabled; }
            }

            public float StartLifePercentage
            {
                get { return startLifePercentage; }
            }

            public EntityDefenseConfig DefenseOverride
            {
                get { return defenseOverride; }
            }

            public int InvulnerabilityFrames
            {
                get { return invulnerabilityFrames; }
            }

            public float InvulnerabilityTime
            {
                get { return invulnerabilityTimer; }
            }

            #endregion
        }

        /// <summary>
        /// Chooses whose local axes turn the random spawn force into world space.
        /// </summary>
        enum PhysicsDirectionType
        {
            Spawner,
            Instance,
        }

        enum SpawnShape
        {
            Point,
            Box,
            Sphere,
            Cone
        }

        [System.Serializable]
        private class PhysicsProperties
        {
            [SerializeField] private bool enabled;
            [SerializeField] private bool hasGravity;
            [SerializeField] private bool isKinematic;
            [SerializeField] private PhysicsDirectionType directionType = PhysicsDirectionType.Instance;
            [SerializeField] private ForceMode forceMode = ForceMode.Impulse;
            [SerializeField] private Vector3 spawnForceMin;
            [SerializeField] private Vector3 spawnForceMax;
            [SerializeField] private Vector3 spawnTorqueMin;
            [SerializeField] private Vector3 spawnTorqueMax;
            /// <summary>
            /// Extra rotation applied after the force is added, so it does not change the force
            /// direction.
            /// </summary>
            [SerializeField] private Vector3 rotationOffset;
            [SerializeField] private bool ignoreImpactDamage;
            #region Get

            public bool Enabled
            {
                get { return enabled; }
            }

            public bool HasGravity
            {
                get { return hasGravity; }
            }

            public bool IsKinematic
            {
                get { return isKinematic; }
            }

            public PhysicsDirectionType DirectionType
            {
                get { return directionType; }
            }

            public ForceMode ForceMode
            {
                get { return forceMode; }
            }

            public Vector3 SpawnForceMin
            {
                get { return spawnForceMin; }
            }

            public Vector3 SpawnForceMax
            {
                get { return spawnForceMax; }
            }

            public Vector3 SpawnTorqueMin
            {
                get { return spawnTorqueMin; }
            }

            public Vector3 SpawnTorqueMax
            {
                get { return spawnTorqueMax; }
            }

            public Vector3 RotationOffset
            {
                get { return rotationOffset; }
            }

            public bool IgnoreImpactDamage
            {
                get { return ignoreImpactDamage; }
            }

            /// <summary>
            /// Samples each axis between its min and max, flips the sign of x and y at random but
            /// never z, and offsets center by the result.
            /// </summary>
            public Vector3 GetSpawnForce(Vector3 center)
            {
                Vector3 force;
                force.x = MathHelper.RandomFloat(spawnForceMin.x, spawnForceMax.x) * MathHelper.RandomSign();
                force.y = MathHelper.RandomFloat(spawnForceMin.y, spawnForceMax.y) * MathHelper.RandomSign();
                force.z = MathHelper.RandomFloat(spawnForceMin.z, spawnForceMax.z);
                return center + force;
            }

            #endregion
        }

        [System.Serializable]
        private class RecycleProperties
        {
            [SerializeField] private bool enabled;
            [SerializeField] private float delayTimeMin, delayTimeMax;
            #region Get

            public bool Enabled
            {
                get { return enabled; }
            }

            public float DelayTimeMin
            {
                get { return delayTimeMin; }
            }

            public float DelayTimeMax
            {
                get { return delayTimeMax; }
            }

            #endregion
        }

        /// <summary>
        /// Boxed by SaveData and unboxed by LoadData; the three fields mirror waitingToSpawn,
        /// frameCount and spawnCount.
        /// </summary>
        public struct StateData
        {
            public bool waiting;
            public int frameCount;
            public int spawnCount;
        }

        #endregion
        #region Property

        public EntityConfig SpawnEntity
        {
            get { return entity; }
            set { entity = value; }
        }

        public int SpawnQuantity
        {
            get { return spawnQuantity; }
            set { spawnQuantity = value; }
        }

        public EntityModel TargetModel
        {
            get { return targetModel; }
            set { targetModel = value; }
        }

        public Transform Transform
        {
            get { return tr; }
        }

        public EntityBoneAttachParams Attachment
        {
            get { return targetBone; }
        }

        protected bool SaveSpawned
        {
            get { return saveSpawned; }
        }

        protected EntityLink TargetLink
        {
            get { return targetLink; }
        }

        /// <summary>
        /// Saving is needed only when a cap is set and something has spawned; without a cap the
        /// count never blocks a spawn.
        /// </summary>
        public bool ShouldSave
        {
            get { return spawnCount > 0 && spawnCountMax != -1; }
        }

        public SaveVersion SaveVersion
        {
            get { return saveVersion; }
        }

        public SaveComponentFlags SaveFlags
        {
            get { return SaveComponentFlags.None; }
        }

        const string loadId = "spawn";
        public string LoadID { get { return loadId; } }

        #endregion

        public object SaveData()
        {
            return new StateData { waiting = waitingToSpawn, frameCount = frameCount, spawnCount = spawnCount };
        }

        /// <summary>
        /// The object must be a StateData as produced by SaveData; anything else makes the unboxing
        /// cast throw.
        /// </summary>
        public void LoadData(object dataIn)
        {
            StateData state = (StateData)dataIn;
            waitingToSpawn = state.waiting;
            frameCount = state.frameCount;
            spawnCount = state.spawnCount;
        }

        /// <summary>
        /// Caches the SoundSource used for the spawn sound, if there is one, and registers this
        /// component with the save system; OnPreDestroy undoes the registration.
        /// </summary>
        protected override void OnInitialize()
        {
            soundSource = GetComponent<SoundSource>();
            SaveLoadManager.AddSaveComponent(gameObject, SaveObjectType.Logic, this);
        }

        /// <summary>
        /// Auto-spawns only when nothing has spawned yet, so a positive spawnCount restored before
        /// Start suppresses it. Example: delayFrames 1 sets frameCount to 1; the first OnUpdate
        /// decrements it to 0 and returns, and the second spawns.
        /// </summary>
        private void Start()
        {
            if (spawnOnStart && spawnCount <= 0)
            {
                if (delayFrames > 0)
                {
                    frameCount = delayFrames;
                    waitingToSpawn = true;
                    return;
                }

                Spawn();
            }
        }

        /// <summary>
        /// Counts down first and spawns on the tick after frameCount reaches zero; the waiting flag
        /// is cleared only after the spawn call.
        /// </summary>
        protected override void OnUpdate(float deltaTime)
        {
            if (waitingToSpawn)
            {
                if (frameCount > 0)
                {
                    frameCount--;
                    return;
                }

                Spawn();
                waitingToSpawn = false;
            }
        }

        /// <summary>
        /// Stays awake only while a delayed spawn is pending, so the countdown in OnUpdate keeps
        /// running.
        /// </summary>
        protected override bool ShouldSleep()
        {
            if (waitingToSpawn)
            {
                return false;
            }

            return true;
        }

        public void Play()
        {
            Spawn();
        }

        public virtual EntityBehaviour Spawn() { return Spawn(gameObject); }

        /// <summary>
        /// Returns null when the spawn is skipped or rejected; instigator is handed to the physics
        /// setup of each instance.
        /// </summary>
        public virtual EntityBehaviour Spawn(GameObject instigator)
        {
            EntityBehaviour instance;
            if (TrySpawn(instigator, out instance)) return instance;
            return null;
        }

        /// <summary>
        /// Completion events run once per call after all instances exist, using the last instance;
        /// on failure the only event is the modifier-rejection one raised inside
        /// TryCreateSpawnInstance.
        /// </summary>
        public virtual bool TrySpawn(GameObject instigator, out EntityBehaviour instance)
        {
            bool result = false;
            if (TryCreateSpawnInstance(instigator, out instance))
            {
                PlaySpawnCompleteEvents(instance);
                result = true;
            }
            else
            {
                instance = null;
            }

            return result;
        }

        /// <summary>
        /// Checks run in a fixed order: entity, chance, cap, then modifiers, and nothing is created
        /// until all of them pass. It returns true even when spawnQuantity is zero or less, with
        /// instance left null.
        /// </summary>
        protected bool TryCreateSpawnInstance(GameObject instigator, out EntityBehaviour instance)
        {
            TryInitialize();

            instance = null;

            if (entity == null)
            {
                return false;
            }

            if (spawnChance < 1f && !MathHelper.RandomChance(spawnChance))
            {
                return false;
            }

            if (spawnCountMax != -1 && spawnCount >= spawnCountMax)
            {
                return false;
            }

            //get and pre-initialize modifiers
            EntitySpawnModifier[] modifiers = GetComponents<EntitySpawnModifier>();
            // The first modifier that returns false stops the rest and cancels the spawn before
            // any instance exists.
            if (!TryPreInstantiateModifiers(modifiers))
            {
                PlaySpawnFailEvents();
                return false;
            }

            // Called only once the spawn is certain to go ahead.
            Wake();

            int i = 0;
            Vector3 position = Vector3.zero;
            Quaternion rotation = Quaternion.identity;
            Vector3 scale = Vector3.one;
            bool isChild = false;

            for (; i < spawnQuantity; i++)
            {
                // Position and rotation are read on each pass, so every instance starts at the
                // model's current transform.
                if (targetModel)
                {
                    position = targetModel.Transform.position;
                    rotation = targetModel.Transform.rotation;
                    isChild = true;
                }
                else
                {
                    Vector3 localPoint = Vector3.zero, point = localPoint;
                    Quaternion spawnRotation = tr.rotation;
                    Vector3 direction;
                    Vector3 localDir = localPoint;
                    switch (shape.shape)
                    {
                        // A random point in a box of shape.size around the local origin, moved
                        // into world space through tr; the direction runs from tr's position to
                        // that point and is zero if the point lands on the origin.
                        case SpawnShape.Box:
                            localDir = MathHelper.RandomPointInBox(localPoint, shape.size);
                            point = tr.TransformPoint(localDir);
                            direction = (point - tr.position).normalized;
                            break;
                        // Same as Box, but the local point lies between RadiusMin and RadiusMax
                        // from the origin.
                        case SpawnShape.Sphere:
                            localDir = MathHelper.RandomPointInSphere(localPoint, shape.RadiusMin, shape.RadiusMax);
                            point = tr.TransformPoint(localDir);
                            direction = (point - tr.position).normalized;
                            break;
                        // The random angles, converted to radians, become the x and y of an
                        // unnormalised local direction with a z of 1, so the distance grows with
                        // the angle. Example: x 45° and y 0° give (0.785, 0, 1), about 1.27 long,
                        // so the point sits about 1.27 × radius away.
                        case SpawnShape.Cone:
                            float radius = MathHelper.RandomFloat(shape.RadiusMin, shape.RadiusMax);
                            float x = MathHelper.RandomFloat(shape.AngleMin, shape.AngleMax) * MathHelper.RandomSign();
                            float y = MathHelper.RandomFloat(shape.AngleMin, shape.AngleMax) * MathHelper.RandomSign();
                            Vector3 dir = tr.TransformDirection(x * Mathf.Deg2Rad, y * Mathf.Deg2Rad, 1f);
                            point = tr.position + dir * radius;
                            direction = dir;
                            break;
                        // Point, and any other value, spawns at tr's position facing tr's forward.
                        default:
                            point = tr.position;
                            direction = tr.forward;
                            break;
                    }

                    // A zero direction leaves tr's rotation in place instead of passing zero to
                    // LookRotation.
                    if (shape.AlignToDirection)
                    {
                        if (direction != Vector3.zero)
                        {
                            spawnRotation = Quaternion.LookRotation(direction);
                        }

                        if (setOrientation)
                        {
                            spawnRotation *= Quaternion.Euler(orientation);
                        }
                    }
                    else
                    {
                        // Equal bounds mean no random rotation, so tr's rotation is kept.
                        if (shape.rotationMin != shape.rotationMax)
                        {
                            spawnRotation = Quaternion.Euler(MathHelper.RandomVector3(shape.rotationMin, shape.rotationMax));
                        }

                        if (setOrientation)
                        {
                            spawnRotation = Quaternion.Euler(orientation);
                        }
                    }

                    if (setScale)
                    {
                        scale = spawnScale;
                    }

                    position = point;
                    rotation = spawnRotation;
                }

                // Raised before CreateEntity and lowered only after the instance's own save flag
                // is set, so every step in between, modifiers included, runs with it raised.
                if (saveSpawned)
                {
                    SaveLoadManager.SetGlobalSpawnFlag(true);
                }

                //instantiate entity
                instance = entity.CreateEntity(entity.EntityName, position, rotation, parent);
                if (setScale)
                {
                    instance.Transform.localScale = scale;
                }

                // These top-level invulnerability values add to whatever HealthProperties adds
                // further down.
                if (invulnerabilityFrames > 0 && instance.Health != null)
                {
                    instance.Health.AddInvincibilityFrames(invulnerabilityFrames);
                }

                if (invulnerabilityTimer > 0f && instance.Health != null)
                {
                    instance.Health.AddInvincibilityTime(invulnerabilityTimer);
                }

                //initialize item pickup
                ItemPickup pickup = instance as ItemPickup;
                // Pickups start with a quantity of 1; the second argument comes from the linked
                // item's LoadedQuantity, or is 0 when no item link can be obtained.
                if (pickup != null)
                {
                    InventoryItem item;
                    if (pickup.TryGetOrCreateItemLink(out item))
                    {
                        item.SetQuantity(1, item.LoadedQuantity);
                    }
                    else
                    {
                        pickup.SetStartQuantity(1, 0);
                    }
                }

                //post instantiate custom function
                OnPostSpawnInstance(instance);

                //apply modifiers
                ApplyAfterInstantiateModifiers(modifiers, instance);

                //attach as child
                if (isChild)
                {
                    // Non-skeletal models use SetParent, which keeps the world position the
                    // instance already has at the model's origin.
                    var skeletalModel = targetModel as EntitySkeletalModel;
                    if (skeletalModel != null)
                    {
                        skeletalModel.AttachToBone(instance.transform, targetBone);
                    }
                    else
                    {
                        instance.Transform.SetParent(targetModel.Transform);
                    }
                }

                //health properties
                EntityHealth health;
                // Runs after the spawn modifiers, so these settings are applied on top of whatever
                // the modifiers changed.
                if (this.health.Enabled && instance.TryGetComponent(EntityComponentFlags.Health, out health))
                {
                    if (this.health.InvulnerabilityFrames > 0)
                    {
                        health.AddInvincibilityFrames(this.health.InvulnerabilityFrames);
                    }

                    if (this.health.InvulnerabilityTime > 0f)
                    {
                        health.AddInvincibilityTime(this.health.InvulnerabilityTime);
                    }

                    health.SetLifePercentageOfMax(this.health.StartLifePercentage);

                    if (this.health.DefenseOverride)
                    {
                        health.SetDefenseConfigOverride(this.health.DefenseOverride);
                    }
                }

                //physics properties
                if (physics.Enabled)
                {
                    // Only instances whose Physics component is found by flag get configured;
                    // kinematic bodies get no force, torque, instigator, thrown state or rotation
                    // offset.
                    PhysicsBehaviour physicsA;
                    if (instance.TryGetComponent(EntityComponentFlags.Physics, out physicsA))
                    {
                        physicsA.SetKinematic(physics.IsKinematic);
                        physicsA.SetGravity(physics.HasGravity);
                        physicsA.SetAwake(true);

                        if (!physics.IsKinematic)
                        {
                            Vector3 spawnForceMin = physics.SpawnForceMin;
                            Vector3 spawnForceMax = physics.SpawnForceMax;
                            // Each axis is drawn independently from its own min and max in local
                            // space; the direction type below converts the result to world space.
                            Vector3 localForce = new Vector3(MathHelper.RandomFloat(spawnForceMin.x, spawnForceMax.x),
                                MathHelper.RandomFloat(spawnForceMin.y, spawnForceMax.y),
                                MathHelper.RandomFloat(spawnForceMin.z, spawnForceMax.z));
                            // Torque is sampled around zero from the min and max extents and is
                            // passed on without any change of space.
                            Vector3 localTorque = MathHelper.RandomPointInEllipsis(Vector3.zero, physics.SpawnTorqueMin, physics.SpawnTorqueMax);
                            float randomForceZ = MathHelper.RandomFloat(physics.SpawnForceMin.z, physics.SpawnForceMax.z);
                            Vector3 force;
                            switch (physics.DirectionType)
                            {
                                case PhysicsDirectionType.Spawner:
                                    force = tr.TransformDirection(localForce);
                                    break;
                                default:
                                case PhysicsDirectionType.Instance:
                                    force = instance.Transform.TransformDirection(localForce);
                                    break;
                            }

                            physicsA.AddForce(force, physics.ForceMode);
                            physicsA.AddTorque(localTorque, physics.ForceMode);
                            physicsA.SetInstigator(instigator);
                            physicsA.SetThrown(true);
                            physicsA.SetIgnoreImpactDamage(physics.IgnoreImpactDamage);
                            if (physics.RotationOffset != Vector3.zero)
                            {
                                instance.Transform.rotation *= Quaternion.Euler(physics.RotationOffset);
                            }
                        }
                    }
                }
                else if (spawnKinematic || spawnForce != Vector3.zero)
                {
                    // Reached only when physics is disabled; this path finds the component by type
                    // rather than by entity flag.
                    PhysicsBehaviour newPhysics;
                    if (instance.TryGetComponent(out newPhysics))
                    {
                        // Kinematic spawns are frozen: no gravity, not awake, and spawnForce is
                        // ignored.
                        if (spawnKinematic)
                        {
                            newPhysics.SetKinematic(true);
                            newPhysics.SetGravity(false);
                            newPhysics.SetAwake(false);
                        }
                        else if (spawnForce != Vector3.zero)
                        {
                            Vector3 localForce = tr.TransformDirection(spawnForce);
                            newPhysics.AddForce(localForce, ForceMode.Impulse);
                            newPhysics.AddTorque(spawnTorque, ForceMode.Impulse);
                            newPhysics.SetInstigator(instigator);
                            newPhysics.SetThrown(true);
                        }
                    }
                }

                //recycle instance
                ObjectRecycle recycler;
                // An ObjectRecycle already on the instance is always played, even with recycle
                // disabled.
                if (TryGetOrAddRecycler(instance, out recycler))
                {
                    recycler.Play();
                }

                // Clearing happens per instance, so each loop pass raises and lowers the global
                // flag once.
                if (saveSpawned)
                {
                    SaveLoadManager.SetSaveObjectSpawnFlag(instance.gameObject, instance.EntityId);
                    SaveLoadManager.SetGlobalSpawnFlag(false);
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true with an existing ObjectRecycle; otherwise, when recycling is enabled, adds
        /// one with a random delay between DelayTimeMin and DelayTimeMax. Otherwise it returns
        /// false with a null recycler.
        /// </summary>
        protected bool TryGetOrAddRecycler(EntityBehaviour instance, out ObjectRecycle recycler)
        {
            bool result = false;
            if (instance.TryGetComponent(out recycler))
            {
                result = true;
            }
            else if (recycle.Enabled)
            {
                recycler = instance.gameObject.AddComponent<ObjectRecycle>();
                recycler.SetDelayTime(MathHelper.RandomFloat(recycle.DelayTimeMin, recycle.DelayTimeMax));
                result = true;
            }
            else
            {
                recycler = null;
            }

            return result;
        }

        /// <summary>
        /// Override hook run for each instance before the spawn modifiers, parenting, health and
        /// physics setup, so those later steps can overwrite what it sets.
        /// </summary>
        protected virtual void OnPostSpawnInstance(EntityBehaviour instance)
        { }

        /// <summary>
        /// An empty array passes; otherwise modifiers are asked in the order GetComponents returned
        /// them.
        /// </summary>
        protected bool TryPreInstantiateModifiers(EntitySpawnModifier[] modifiers)
        {
            int length = modifiers.Length;
            if (length > 0)
            {
                for (int i = 0; i < length; i++)
                {
                    if (!modifiers[i].OnBeforeInstantiate(this))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Only stops the Start-triggered spawn; a countdown already running and later Spawn calls
        /// still go ahead.
        /// </summary>
        public virtual void DisableSpawn()
        {
            if (targetLink)
            {
                targetLink.SetEntityActive(false);
            }

            spawnOnStart = false;
        }

        /// <summary>
        /// Called once per created instance, in the same order as the pre-instantiate check.
        /// </summary>
        protected void ApplyAfterInstantiateModifiers(EntitySpawnModifier[] modifiers, EntityBehaviour instance)
        {
            int length = modifiers.Length;
            if (length > 0)
            {
                for (int i = 0; i < length; i++)
                {
                    modifiers[i].OnAfterInstantiate(this, instance);
                }
            }
        }

        protected void PlaySpawnFailEvents()
        {
            OnSpawnFail?.Invoke(null);
        }

        /// <summary>
        /// Runs only after a successful TryCreateSpawnInstance; the sound plays only when both a
        /// SoundAsset and a SoundSource are present.
        /// </summary>
        protected void PlaySpawnCompleteEvents(EntityBehaviour instance)
        {
            if (spawnSound && soundSource)
            {
                soundSource.Play(spawnSound);
            }

            if (targetLink)
            {
                targetLink.SetEntity(instance);
            }

            if (replaceTarget)
            {
                replaceTarget.gameObject.SetActive(false);
            }

            // Incremented before OnSpawnComplete, so listeners already see the new count through
            // ShouldSave.
            spawnCount++;

            OnSpawnComplete?.Invoke(instance);
        }

        /// <summary>
        /// Removes the registration made in OnInitialize.
        /// </summary>
        protected override void OnPreDestroy()
        {
            SaveLoadManager.RemoveSaveObject(gameObject);
        }
    }
}
