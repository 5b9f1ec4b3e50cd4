/*
 * Implements a pooled, saveable projectile whose hits are found three ways: a ray or sphere cast
 * over each FixedUpdate step, Unity collision callbacks, and trigger callbacks. All three funnel
 * into OnImpactSurface, which drops contacts with itself, its owner or source, and filtered
 * sibling projectiles, applies the attack through TryAffectTarget, and reports whether the
 * projectile should be destroyed. DestroyOnImpact then fires any armed trigger, spawns impact
 * objects and destroy FX, and calls OnDeath. OnDeath detaches the trails and either returns the
 * object to its pool or destroys it. A fuse armed by ArmTrigger counts down in OnUpdate, and
 * Trigger creates the configured area effects. Owner, source, weapon, target and attack event
 * arrive only through the Set* methods or LoadData.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using NewBlood;
using Elnevel.AI;
using Elnevel.World;
using Elnevel.World.Rooms;
using Elnevel.Entity.Effects;
using Elnevel.Physics;
using Elnevel.Saving;
using Elnevel.Sound;
using Elnevel.Utility;
using Elnevel.VFX;

namespace Elnevel.Entity.Weapons
{
    /// <summary>
    /// Implements ISaveComponent so SaveLoadManager can persist it, and IPoolRentHandler so a pool
    /// can call OnRent. Per-life state is reset in OnRent, not in OnInitialize, so each fresh rent
    /// starts from zero travel and zero accumulated gravity.
    /// </summary>
    public class ProjectileEntity : EntityBehaviour, ISaveComponent, IPoolRentHandler, IEventSystemHandler
    {
        /// <summary>
        /// Records which detection path reported an impact. CreateHitSpawnObject checks for
        /// Trigger, because trigger contacts carry the projectile's own position and forward rather
        /// than a surface point, so a stick surface must be found by raycast.
        /// </summary>
        public enum CollideEventType
        {
            None,
            Raycast,
            Collider,
            Trigger
        }

        /// <summary>
        /// The projectile's own collider, falling back to GetComponent in OnInitialize. It is
        /// compared against every hit collider so the projectile never reacts to itself, and its
        /// GameObject's layer decides whether Parry may act.
        /// </summary>
        [HeaderAttribute("Components"), SerializeField]
        private new Collider collider;
        [SerializeField]
        private EntityStimActor stimActor;
        /// <summary>
        /// Scratch transform that is moved onto a stick point so that HitStickOffset can be
        /// converted from surface-local to world space with TransformPoint.
        /// </summary>
        [SerializeField]
        private Transform hitSpawnerTransform;
        [HeaderAttribute("FX"), SerializeField]
        private TrailRenderer trailRenderer;
        [SerializeField]
        private VFXSystem trailFX;
        [SerializeField]
        private VFXSystem triggerFX;
        [SerializeField]
        private FadeOverTime fadeOverTime;
        [HeaderAttribute("Sound"), SerializeField]
        private SoundSource soundSource;
        [SerializeField]
        private SoundSource loopSoundSource;

        private static PropertyName entityTypeId = "entity_projectile";

        /// <summary>
        /// FindCollision skips hits on World-layer objects while travelDistance is below
        /// ignoreDistance, unless the hit object is the current target.
        /// </summary>
        private static LayerMask ignoreHitLayers = LayerHelper.CreateMask(LayerTypes.World);

        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

        /// <summary>
        /// Snapshot returned by SaveData. Object references are stored as SaveObjectIds and
        /// resolved back in LoadData, and any reference whose id could not be found stays default.
        /// </summary>
        protected struct StateData
        {
            public bool triggerable;
            public float fuseTimer;
            public Vector3 targetDirection;
            public Vector3 velocity;
            public Vector3 torque;
            public SaveObjectId ownerId;
            public SaveObjectId sourceId;
            public SaveObjectId instigatorId;
            public SaveObjectId weaponId;
            public WeaponAttackLink weaponLink;
        }

        /// <summary>
        /// Seconds the timer fuse is held back after speed last exceeded TriggerVelocityThreshold.
        /// OnUpdate refills the timer to this value on every frame the projectile is above the
        /// threshold.
        /// </summary>
        private const float velocityThresholdTime = 0.25F;
        /// <summary>
        /// FixedUpdate calls OnDeath once the summed step distance reaches this value. At a speed
        /// of 50 and a fixed step of 0.02 s, each step covers 1 unit, so the projectile dies after
        /// 1000 steps, or about 20 seconds.
        /// </summary>
        private const float maxTravelDistance = 1000.0F;
        private const float gravityTerminalVelocity = 9.82F;

        private const string loadId = "projectile";

        /// <summary>
        /// Armed flag, set by ArmTrigger, the "fuse" property or LoadData. Trigger clears it, so
        /// each arming yields at most one Trigger call.
        /// </summary>
        private bool canTrigger;
        /// <summary>
        /// Latched by OnHitProjectile and cleared in OnRent.
        /// </summary>
        private bool hasHitProjectile;
        /// <summary>
        /// Set in OnParried. CanBeParried checks it so the same projectile cannot be parried twice
        /// in one life.
        /// </summary>
        private bool hasParried;
        /// <summary>
        /// Guards both SpawnImpactObjects overloads, so hit-spawn objects are created at most once
        /// per life whether the projectile dies by impact or by parry. OnRent clears it.
        /// </summary>
        private bool hasSpawnedImpactObjects;

        /// <summary>
        /// Written by OnImpactSurface from the latest contact's surface type and read by
        /// CreateHitSpawnObject to filter spawns by surface.
        /// </summary>
        private ProjectileSpawnCondition projectileSurfaceCondition;

        /// <summary>
        /// Set at the start of OnDeath. It turns collision callbacks and DestroyOnImpact into
        /// no-ops, so several contacts in one physics step cannot kill the projectile twice.
        /// </summary>
        private bool wasDestroyed;

        /// <summary>
        /// Extra forward speed added by AddImpulseForce on top of config MoveSpeed; cleared on
        /// rent.
        /// </summary>
        private float impulseForce;
        /// <summary>
        /// Vertical speed accumulated from gravity across FixedUpdate steps; cleared on rent, so
        /// each life starts with a flat trajectory.
        /// </summary>
        private float gravityForce;
        private float ignoreDistance;
        /// <summary>
        /// While positive, the model and trail stay hidden until travelDistance reaches this value,
        /// after which FixedUpdate resets it to zero.
        /// </summary>
        private float delayRenderDistance;
        private float travelDistance;
        /// <summary>
        /// Counts down from velocityThresholdTime once speed falls to or below the threshold, and
        /// stops decrementing once it drops below zero.
        /// </summary>
        private float velocityThresholdTimer;

        /// <summary>
        /// Remaining fuse seconds, decremented in OnUpdate only while armed and when the config has
        /// the Timer trigger flag.
        /// </summary>
        private float fuseTimer;
        private float fuseTime;

        private Vector3 targetDirection;
        /// <summary>
        /// Local offsets and parents captured in OnInitialize. OnDeath reparents the trail objects,
        /// so OnRent uses these values to put them back.
        /// </summary>
        private Vector3 trailRendererStartOffset;
        private Vector3 trailFXStartOffset;
        private Quaternion trailFXStartRotation;

        /// <summary>
        /// Taken from GetComponent in OnInitialize. FixedUpdate drives it with MovePosition.
        /// </summary>
        private Rigidbody rb;
        private EntityBehaviour ownerEntity;
        private EntityBehaviour sourceEntity;
        private GameObject instigator;
        private WeaponEntity weapon;
        private GameObject target;
        private TargetInfo targetInfo;
        /// <summary>
        /// Attack data created by SetTargetAttackEvent and updated in place on each hit by
        /// TryAffectTarget. A weapon hit can replace it with the weapon's returned copy.
        /// </summary>
        private AttackHitInfo targetEvent;
        private Transform trailRendererParent;
        private Transform trailFXParent;

        /// <summary>
        /// Scratch copy of the current cast hit being examined in FindCollision.
        /// </summary>
        private RaycastHit raycastHit;
        private SurfaceContact surfaceContact;

        /// <summary>
        /// Reused force parameters, filled field by field in ApplyHitSpawnPhysics before each
        /// AddForce call.
        /// </summary>
        private PhysicsForceParams forceParams;
        private SoundParams soundParams;

        /// <summary>
        /// Non-null only between OnRent and Return. OnDeath reads it to choose between returning to
        /// the pool and destroying the object, and to choose where detached trails are parented.
        /// </summary>
        private IPool<GameObject> ownerPool;

        /// <summary>
        /// Becomes true the first time SetTargetAttackEvent runs. OnImpactSurface only calls
        /// TryAffectTarget while it is true, so hits before that still filter and trigger but apply
        /// no attack.
        /// </summary>
        private bool HasCreatedTargetAttackEvent { get; set; }

        // public properties

        public EntityBehaviour Owner
        {
            get { return ownerEntity; }
        }

        public WeaponEntity Weapon
        {
            get { return weapon; }
        }

        // private properties

        private DifficultyPreset DifficultyPreset
        {
            // Read fresh on every call, so a difficulty change takes effect on the next
            // FixedUpdate step of a flying projectile.
            get { return GameManager.DifficultySettings.GetDifficultyPreset(); }
        }

        private ProjectileConfig config
        {
            // Typed view of the base entity config. Movement, filtering, destruction, spawns and
            // FX all read their tuning through it.
            get { return base.config as ProjectileConfig; }
        }

        // pooling

        public void OnRent(IPool<GameObject> pool)
        {
            // Stored first so that Return, and OnDeath's choice of path, know this life is pooled.
            ownerPool = pool;

            hasHitProjectile = false;
            hasParried = false;
            wasDestroyed = false;
            hasSpawnedImpactObjects = false;

            ignoreDistance = 0.0F;
            travelDistance = 0.0F;
            delayRenderDistance = 0.0F;

            gravityForce = 0.0F;
            impulseForce = 0.0F;

            if (rb)
            {
                // Clears motion left over from the previous life, so the projectile does not start
                // with old velocity or spin.
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }

            if (loopSoundSource)
            {
                loopSoundSource.Play(instigator);
            }

            if (trailRenderer)
            {
                // Reattaches the trail that OnDeath may have detached, restores its start offset,
                // and clears old points so it does not streak from the previous position.
                trailRenderer.transform.SetParent(trailRendererParent);
                trailRenderer.transform.localPosition = trailRendererStartOffset;
                trailRenderer.Clear();
            }

            if (trailFX)
            {
                trailFX.transform.SetParent(trailFXParent);

                trailFX.transform.localPosition = trailFXStartOffset;
                trailFX.transform.localRotation = trailFXStartRotation;
                trailFX.Play(instigator);
            }

            // Trigger leaves the entity asleep, so a reused projectile must be woken before
            // OnUpdate runs again.
            Wake();
            RefreshPriority();

            // Return marks pooled objects DontSave; clearing the flag here makes the active
            // projectile saveable again.
            SaveLoadManager.RemoveSaveObjectFlags(gameObject, SaveObjectFlags.DontSave);
        }

        /// <summary>
        /// Stops motion, stim tags and the loop sound. When the object is not pooled, it stops
        /// there. Otherwise it hands the object back to the pool, forgets the pool, and marks the
        /// object DontSave so an idle pooled instance is not written to a save.
        /// </summary>
        public void Return()
        {
            // Stop physics
            if (rb)
            {
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }

            // Clear stim tags
            if (TryGetComponent<EntityStimReceiver>(out var stimReceiver))
            {
                stimReceiver.ClearStimTags();
            }

            if (loopSoundSource)
            {
                loopSoundSource.Stop();
            }

            if (ownerPool == null)
            {
                return;
            }

            ownerPool.TryReturn(gameObject);
            ownerPool = null;

            SaveLoadManager.AddSaveObjectFlags(gameObject, SaveObjectFlags.DontSave);
        }

        // saving

        public string LoadID
        {
            get { return loadId; }
        }

        public bool ShouldSave
        {
            get { return true; }
        }

        public SaveVersion SaveVersion
        {
            get { return saveVersion; }
        }

        public SaveComponentFlags SaveFlags
        {
            get { return SaveComponentFlags.Transform; }
        }

        /// <summary>
        /// Captures fuse, direction and rigidbody motion, and converts each reference to a save id.
        /// A reference with no id, such as a null owner, leaves its field default. The weapon id is
        /// written both as a plain id and into the attack link.
        /// </summary>
        public object SaveData()
        {
            StateData state = new StateData()
            {
                triggerable = canTrigger,
                fuseTimer = fuseTimer,
                targetDirection = targetDirection
            };

            if (rb)
            {
                state.velocity = rb.velocity;
                state.torque = rb.angularVelocity;
            }

            if (SaveLoadManager.TryFindEntitySaveId(ownerEntity, out var id))
            {
                state.ownerId = id;
            }
            
            if (SaveLoadManager.TryFindEntitySaveId(sourceEntity, out id))
            {
                state.sourceId = id;
            }

            if (SaveLoadManager.TryFindEntitySaveId(weapon, out id))
            {
                state.weaponId = id;    
                state.weaponLink.weaponId = id;
            }

            if (instigator && SaveLoadManager.TryGetGameObjectSaveId(instigator, out id))
            {
                state.instigatorId = id;
            }

            return state;
        }

        public void LoadData(object dataIn)
        {
            // Data of any other type is ignored and leaves the current state untouched.
            if (dataIn is StateData)
            {
                StateData data = (StateData)dataIn;

                canTrigger = data.triggerable;
                fuseTimer = data.fuseTimer;
                targetDirection = data.targetDirection;

                // Find references to owner, source, and weapon.
                if (SaveLoadManager.TryFindEntity(data.ownerId, out var entity))
                {
                    ownerEntity = entity;
                }

                if (SaveLoadManager.TryFindEntity(data.sourceId, out entity))
                {
                    sourceEntity = entity;
                }

                // Tries the attack link's weapon id first and the plain weapon id second. When the
                // link id is valid, the weapon is asked for the linked attack state before it is
                // assigned.
                if (SaveLoadManager.TryFindGameObject(data.weaponLink.weaponId, out var go) ||
                    SaveLoadManager.TryFindGameObject(data.weaponId, out go))
                {
                    if (go.TryGetComponent<WeaponEntity>(out var w))
                    {
                        if (data.weaponLink.weaponId.IsValid)
                        {
                            w.TryGetAttackStateInfo(data.weaponLink, out _);
                        }

                        weapon = w;
                    }
                }

                if (SaveLoadManager.TryFindGameObject(data.instigatorId, out go))
                {
                    instigator = go;
                }

                // Restore FX
                if (canTrigger && fuseTimer > 0.0F)
                {
                    PlayFX();
                }

                if (rb)
                {
                    // Motion is restored last, after references and FX, straight onto the
                    // rigidbody.
                    rb.velocity = data.velocity;
                    rb.angularVelocity = data.torque;
                }
            }
        }

        // messages

        private void OnCollisionEnter(Collision collision)
        {
            // Contacts that arrive after death in the same physics step are dropped.
            if (wasDestroyed)
            {
                return;
            }

            var otherCollider = collision.collider;

            if (!config.AllowCollisionEventFlags(CollisionEventFlags.Collider) ||
                !config.AllowCollisionCollider(CollisionEventFlags.Collider, otherCollider))
            {
                return;
            }

            // Collision contacts are only processed when DestroyOnImpact is set. Without it, the
            // projectile relies on FindCollision or external OnImpactSurface calls.
            if (config.DestroyOnImpact)
            {
                // Only the first contact point of the collision is used for position and normal.
                var contact = collision.GetContact(0);

                surfaceContact = default;
                surfaceContact.collider = collision.collider;
                surfaceContact.point = contact.point;
                surfaceContact.normal = contact.normal;
                surfaceContact.contactFlags = SurfaceContactFlags.All;
                surfaceContact.surfaceType = SurfaceLookup.GetSurfaceType(otherCollider);

                // Trigger colliders keep VFX and other contact effects but lose the Sound flag, so
                // a passing volume does not play an impact sound.
                if (otherCollider.isTrigger)
                {
                    surfaceContact.contactFlags &= ~SurfaceContactFlags.Sound;
                }

                OnImpactSurface(surfaceContact, CollideEventType.Collider, out var destroyProjectile);

                if (destroyProjectile)
                {
                    DestroyOnImpact(surfaceContact, CollideEventType.Collider);
                }
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            if (wasDestroyed)
            {
                return;
            }

            if (!config.AllowCollisionEventFlags(CollisionEventFlags.Trigger) ||
                !config.AllowCollisionCollider(CollisionEventFlags.Trigger, other))
            {
                return;
            }

            if (config.DestroyOnImpact)
            {
                // A trigger gives no contact point, so the projectile's own position and forward
                // stand in as point and normal, and only Sound and VFX flags are set.
                surfaceContact = default;
                surfaceContact.collider = other;
                surfaceContact.point = tr.position;
                surfaceContact.normal = tr.forward;
                surfaceContact.contactFlags = SurfaceContactFlags.Sound | SurfaceContactFlags.VFX;
                surfaceContact.surfaceType = SurfaceLookup.GetSurfaceType(other);

                OnImpactSurface(surfaceContact, CollideEventType.Trigger, out var destroyProjectile);

                if (destroyProjectile)
                {
                    DestroyOnImpact(surfaceContact, CollideEventType.Trigger);
                }
            }
        }

        /// <summary>
        /// Entry point for other code. It reports whether the contact counted as a hit and discards
        /// the destruction decision, so the caller must kill the projectile itself if needed.
        /// </summary>
        public bool OnImpactSurface(SurfaceContact surfaceContact)
        {
            return OnImpactSurface(surfaceContact, CollideEventType.None, out _);
        }

        /// <summary>
        /// Returns true when the contact counted as a hit, and false for its own collider, its
        /// owner or source (directly or through a hitbox), or a sibling projectile when both ignore
        /// owner projectiles. shouldDestroy starts from the collider-based rule and can be raised
        /// by the entity-based rule. On a counted hit it may apply the attack and fire an Impact
        /// trigger.
        /// </summary>
        public bool OnImpactSurface(SurfaceContact surfaceContact, CollideEventType collideType, out bool shouldDestroy)
        {
            var otherCollider = surfaceContact.collider;
            var otherGameObject = otherCollider.gameObject;
            bool foundOtherEntity = otherCollider.TryFindEntity(out var otherEntity);
            shouldDestroy = false;
            int otherHitboxIndex = -1;

            // A hitbox stands in for its owning entity, and its index is passed on so damage can
            // be routed to that part. A hitbox with a null owner leaves foundOtherEntity false.
            if (otherCollider.TryGetComponent<EntityHitbox>(out var hitbox))
            {
                otherEntity = hitbox.Owner;
                otherHitboxIndex = hitbox.HitboxIndex;

                // Ignore hit owner and source
                if (hitbox.Owner == ownerEntity || hitbox.Owner == sourceEntity)
                {
                    return false;
                }

                foundOtherEntity = otherEntity != null;
            }

            if (foundOtherEntity)
            {
                // Ignore hit owner and source
                if (otherEntity == ownerEntity || otherEntity == sourceEntity)
                {
                    return false;
                }

                // A sibling is skipped only when both projectiles opt in and share an owner, so
                // one side opting out is enough for them to collide.
                if (otherEntity is ProjectileEntity otherProjectile)
                {
                    // Ignore hit projectiles owned by our owner
                    if (config.IgnoreOwnerProjectiles && otherProjectile.config.IgnoreOwnerProjectiles &&
                        otherProjectile.Owner == ownerEntity)
                    {
                        return false;
                    }
                }

                // Entity hits are judged against the entity's root object rather than the
                // collider's child object for AllowTarget.
                otherGameObject = otherEntity.gameObject;
            }

            if (otherCollider != collider)
            {
                // Example: if the surface type's bit is in SurfaceMask, the condition becomes
                // AllowedSurfaces, otherwise RestrictedSurfaces. CreateHitSpawnObject compares
                // each spawn's condition against this value.
                bool isSurfaceContactHit = (surfaceContact.surfaceType.ToBitmask() & config.SurfaceMask) != 0;
                projectileSurfaceCondition = isSurfaceContactHit
                    ? ProjectileSpawnCondition.AllowedSurfaces
                    : ProjectileSpawnCondition.RestrictedSurfaces;

                // Additional condition check for destroy condition.
                shouldDestroy = ShouldDestroyOnImpact(otherCollider);

                if (config.AllowTarget(otherGameObject))
                {
                    // Entity
                    if (foundOtherEntity)
                    {
                        if (HasCreatedTargetAttackEvent)
                        {
                            TryAffectTarget(otherEntity, surfaceContact, otherHitboxIndex);
                        }

                        if (ShouldDestroyOnImpact(otherEntity))
                        {
                            shouldDestroy = true;
                        }
                    }
                    // Non-Entity
                    else if (!config.HasSpawnObjects)
                    {
                        // We don't want to apply damage for collider objects that spawn (entities)
                        if (HasCreatedTargetAttackEvent)
                        {
                            TryAffectTarget(otherCollider.gameObject, surfaceContact, otherHitboxIndex);
                        }
                    }
                }

                // Impact triggering happens on any counted hit, even when AllowTarget rejected the
                // object.
                if (canTrigger && HasTriggerCondition(ProjectileTriggerFlags.Impact))
                {
                    Trigger();
                }

                return true;
            }

            return false;
        }

        private void OnHitProjectile(ProjectileEntity otherProjectile)
        {
            // Latches on the first qualifying projectile hit; later calls do nothing until the
            // next rent.
            if (hasHitProjectile || otherProjectile == null)
            {
                return;
            }
            
            if (config.IgnoreOwnerProjectiles && otherProjectile.Owner == ownerEntity)
            {
                return;
            }

            hasHitProjectile = true;
        }

        private void OnDeath()
        {
            // Death-triggered effects fire before teardown, while the projectile's position and
            // model are still valid.
            if (canTrigger && HasTriggerCondition(ProjectileTriggerFlags.Death))
            {
                Trigger();
            }

            wasDestroyed = true;

            // A trail on its own child object is detached so that Return or Destroy of the
            // projectile does not take it along. Pooled projectiles move it to the scene root and
            // mark it DontDestroyOnLoad; others put it under the dynamic transform. OnRent
            // reattaches pooled trails.
            if (trailRenderer && trailRenderer.gameObject != gameObject)
            {
                if (ownerPool != null)
                {
                    trailRenderer.transform.SetParent(null);
                    DontDestroyOnLoad(trailRenderer.gameObject);
                }
                else
                {
                    trailRenderer.transform.SetParent(GameObjectGenerator.DynamicTransform);
                }
            }

            if (trailFX && trailFX.gameObject != gameObject)
            {
                if (ownerPool != null)
                {
                    trailFX.transform.SetParent(null);
                    DontDestroyOnLoad(trailFX.gameObject);
                }
                else
                {
                    trailFX.transform.SetParent(GameObjectGenerator.DynamicTransform);
                }

                // Stops emitting without clearing, so existing trail particles can still play out.
                trailFX.Stop(false);
            }

            if (fadeOverTime)
            {
                fadeOverTime.FadeOut();
            }

            if (ownerPool != null)
            {
                Return();
            }
            else
            {
                Destroy(gameObject);
            }
        }
        
        /// <summary>
        /// Unregisters from saving and destroys any trail objects that are separate from the
        /// projectile, because by then they may no longer be its children.
        /// </summary>
        protected override void OnPreDestroy()
        {
            SaveLoadManager.RemoveSaveObject(gameObject);

            if (trailRenderer && trailRenderer.gameObject != gameObject)
            {
                Destroy(trailRenderer.gameObject);
            }

            if (trailFX && trailFX.gameObject != gameObject)
            {
                Destroy(trailFX.gameObject);
            }
        }

        // methods

        public override PropertyName GetEntityTypeId()
        {
            return entityTypeId;
        }

        /// <summary>
        /// Captures trail parents and offsets before OnDeath can ever reparent them, and registers
        /// this component with SaveLoadManager.
        /// </summary>
        protected override void OnInitialize()
        {
            base.OnInitialize();

            if (collider == null)
            {
                collider = GetComponent<Collider>();
            }

            rb = GetComponent<Rigidbody>();

            if (trailRenderer)
            {
                trailRendererParent = trailRenderer.transform.parent;
                trailRendererStartOffset = trailRenderer.transform.localPosition;
            }

            if (trailFX)
            {
                trailFXParent = trailFX.transform.parent;
                trailFXStartOffset = trailFX.transform.localPosition;
                trailFXStartRotation = trailFX.transform.localRotation;

                trailFX.Play(instigator);
            }

            forceParams = default;

            SaveLoadManager.AddSaveComponent(this, this);
        }

        protected override void OnUpdate(float deltaTime)
        {
            // Velocity threshold impact check
            if (config.TriggerVelocityThreshold >= 0.0F && rb &&
                rb.velocity.magnitude > config.TriggerVelocityThreshold)
            {
                velocityThresholdTimer = velocityThresholdTime;
            }
            else if (velocityThresholdTimer >= 0.0F)
            {
                velocityThresholdTimer -= deltaTime;
            }

            // Arm trigger
            if (canTrigger && HasTriggerCondition(ProjectileTriggerFlags.Timer))
            {
                fuseTimer -= deltaTime;

                // When the fuse runs out while the projectile is still fast, it returns and
                // retries each frame, since fuseTimer stays at or below zero, until the velocity
                // timer has expired.
                if (fuseTimer <= 0.0F)
                {
                    if (velocityThresholdTimer > float.Epsilon)
                    {
                        return;
                    }

                    Trigger();
                }
            }
        }

        /// <summary>
        /// Never sleeps on its own. Only Trigger puts the projectile to sleep through SetSleeping.
        /// </summary>
        protected override bool ShouldSleep()
        {
            return false;
        }

        /// <summary>
        /// Projectiles with a positive MoveSpeed are moved by MovePosition along their forward axis
        /// each physics step, not by rigidbody forces. Each step is swept for hits, added to
        /// travelDistance, and checked against the death and delayed-render distances.
        /// </summary>
        private void FixedUpdate()
        {
            // Provide control to non-moving projectiles
            if (config.MoveSpeed > 0.0F)
            {
                float deltaTime = Time.fixedDeltaTime;

                bool foundRoom = TryGetActiveRoom(out var room);
                Vector3 deltaVelocity = deltaTime * GetMoveSpeed(foundRoom, room) * tr.forward;

                // Add velocity movement gravity
                if (config.GravityMod > 0.0F)
                {
                    float gravityMod = config.GravityMod;
                    float terminalVelocityMod = 1.0F;

                    if (foundRoom)
                    {
                        gravityMod *= room.Config.GravityForceMultiplier;
                        terminalVelocityMod *= room.Config.GravityTerminalVelocityMultiplier;
                    }

                    // Gravity builds speed over time and is then applied to this step's
                    // displacement. Example: with g = -9.81, mod 1 and dt 0.02, the first step
                    // adds -0.196 to gravityForce and drops the projectile about 0.0039 units.
                    gravityForce += UnityEngine.Physics.gravity.y * gravityMod * deltaTime;
                    deltaVelocity.y += gravityForce * deltaTime;
                }

                Vector3 start = rb.position;
                Vector3 end = start + deltaVelocity;
                float deltaDistance = Vector3.Distance(start, end);
                Vector3 direction = (end - start).normalized;

                // The move is issued before the sweep, and the sweep covers start to end of this
                // same step, so hits along the path are found in the step they happen.
                rb.MovePosition(end);

                // Check collision
                if (config.CheckCollision && FindCollision(start, direction, deltaDistance, out surfaceContact, out var shouldDestroy))
                {
                    // A hit that does not destroy the projectile, such as piercing, lets travel
                    // continue and the distance still counts.
                    if (shouldDestroy)
                    {
                        DestroyOnImpact(surfaceContact, CollideEventType.Raycast);
                        return;
                    }
                }

                travelDistance += deltaDistance;

                // Destroy when at max travel distance
                if (travelDistance >= maxTravelDistance)
                {
                    OnDeath();
                    return;
                }

                // Reveals the projectile once it has traveled its delay distance. Zeroing the
                // value makes this happen only once.
                if (delayRenderDistance > 0.0F && travelDistance >= delayRenderDistance)
                {
                    delayRenderDistance = 0.0F;
                    SetRendered(true);
                }
            }
        }

        protected override void AddProperties()
        {
            AddProperty(new EntityProperty("fuse", SetFusePropertyValue, GetFusePropertyResult));
        }

        /// <summary>
        /// Example: MoveSpeed 20 plus impulse 5 gives 25. With an AI owner and a speed mod of 0.8,
        /// that becomes 20, and a room multiplier of 1.5 brings it to 30.
        /// </summary>
        private float GetMoveSpeed(bool foundRoom, Room room)
        {
            float moveSpeed = config.MoveSpeed;
            moveSpeed += impulseForce;

            // Diffiulty Setting Change
            if (ownerEntity is AIEntity)
            {
                moveSpeed *= DifficultyPreset.AIProjectileSpeedMod;
            }

            // Apply speed multipliers (Rooms)
            if (foundRoom)
            {
                moveSpeed *= room.Config.ProjectileSpeedMultiplier;
            }

            return moveSpeed;
        }

        public void SetOwnerEntity(EntityBehaviour owner)
        {
            ownerEntity = owner;
        }

        public void SetSourceEntity(EntityBehaviour source)
        {
            sourceEntity = source;
        }

        public void SetWeapon(WeaponEntity weapon)
        {
            this.weapon = weapon;
        }

        public void SetTarget(TargetInfo targetInfo)
        {
            this.targetInfo = targetInfo;
        }

        public void SetTargetDirection(Vector3 direction)
        {
            targetDirection = direction;
        }

        /// <summary>
        /// Creates targetEvent only once, then copies the incoming attack into it on every call.
        /// The incoming event's instigator is remembered, its source is set to this projectile, and
        /// its damage is configured from config.Damage before ApplyValues copies it.
        /// </summary>
        public void SetTargetAttackEvent(AttackHitInfo attackEvent)
        {
            if (!HasCreatedTargetAttackEvent)
            {
                targetEvent = new AttackHitInfo();
                HasCreatedTargetAttackEvent = true;
            }

            var damageEvent = attackEvent.DamageEvent;
            instigator = attackEvent.instigator;

            attackEvent.source = gameObject;

            if (config.Damage)
            {
                damageEvent.SetConfiguration(config.Damage);
            }

            targetEvent.ApplyValues(attackEvent);
        }

        public void SetInstigator(GameObject instigator)
        {
            this.instigator = instigator;
        }

        /// <summary>
        /// Forwarded to the physics behaviour if one exists; otherwise nothing happens.
        /// </summary>
        public void SetThrown(bool thrown)
        {
            if (physicsBehaviour)
            {
                physicsBehaviour.SetThrown(thrown);
            }
        }

        /// <summary>
        /// Accumulates across calls, so two calls of 5 add 10 to speed. It is reset only on rent.
        /// </summary>
        public void AddImpulseForce(float force)
        {
            impulseForce += force;
        }

        public void AddTorque(Vector3 torque, ForceMode forceMode)
        {
            // Needs the rigidbody found in OnInitialize.
            rb.AddTorque(torque, forceMode);
        }

        public void SetIgnoreSolidDistance(float distance)
        {
            ignoreDistance = distance;
        }

        /// <summary>
        /// The fuse time is only stored when Timer is a trigger condition, but the projectile is
        /// armed in every case, so Impact and Death triggers also need this call.
        /// </summary>
        public void ArmTrigger(float delayTime)
        {
            if (HasTriggerCondition(ProjectileTriggerFlags.Timer))
            {
                fuseTimer = delayTime;
            }

            canTrigger = true;
        }

        public bool HasTriggerCondition(ProjectileTriggerFlags triggerFlags)
        {
            // True if any of the given flag bits is set in the config's trigger flags.
            return (config.TriggerFlags & triggerFlags) != 0;
        }

        /// <summary>
        /// Spawns area effects at the current position, hides the trail, plays trigger FX, then
        /// disarms and sleeps. A sleeping projectile's OnUpdate fuse logic no longer runs until
        /// OnRent wakes it.
        /// </summary>
        public void Trigger()
        {
            CreateAreaEffect();

            if (trailRenderer)
            {
                trailRenderer.enabled = false;
            }

            if (triggerFX)
            {
                triggerFX.Play(instigator);
            }

            // Exit fuse state and sleep
            canTrigger = false;
            SetSleeping(true);
        }

        public void SetRendered(bool value)
        {
            if (HasModel)
            {
                base.model.SetRendered(value);
            }

            if (trailRenderer)
            {
                trailRenderer.enabled = value;

                // Clearing on hide drops the trail's old points, so it does not draw a line across
                // the skipped distance when shown again.
                if (!value)
                {
                    trailRenderer.Clear();
                }
            }
        }

        /// <summary>
        /// A positive distance hides the projectile at once. FixedUpdate shows it again after it
        /// has traveled that far; zero or less changes no visibility.
        /// </summary>
        public void SetDelayRenderDistance(float distance)
        {
            delayRenderDistance = distance;

            if (distance > 0.0F)
            {
                SetRendered(false);
            }
        }

        public void PlayFX()
        {
            if (soundSource)
            {
                // The sound's room and propagation are rebuilt from the current position before it
                // plays, since the projectile may have been moved by loading or spawning.
                soundSource.ClearSoundRoom();
                soundSource.ClearPropagation();
                soundSource.UpdateSoundRoom();
                soundSource.Play(instigator);
            }

            // The trail is left off while a delayed-render distance is pending.
            if (delayRenderDistance <= 0 && trailRenderer)
            {
                trailRenderer.enabled = true;
            }

            if (fadeOverTime)
            {
                fadeOverTime.Clear();
            }
        }

        private bool HasBlockerStimTag(EntityStimTag[] tags)
        {
            // An empty tag list never blocks. Otherwise the effect is blocked when this
            // projectile's stim receiver holds any of the tags.
            if (tags.Length > 0 && TryGetComponent<EntityStimReceiver>(out var stimReceiver) &&
                stimReceiver.HasAnyStimTags(tags))
            {
                return true;
            }

            return false;
        }

        public bool CanBeParried()
        {
            // A projectile can be parried only once, and only if its config marks it as a parry
            // receiver.
            return !hasParried && (config.ParryFlags & ProjectileParryFlags.Receiver) != 0;
        }

        /// <summary>
        /// Projectile parry check
        /// </summary>
        public void Parry(EntityBehaviour targetEntity, SurfaceContact surfaceContact)
        {
            // The check is on this projectile's own collider layer, not the target's, so only
            // projectiles on ParryLayers can parry.
            if (!LayerHelper.Contains(config.ParryLayers, collider.gameObject))
            {
                return;
            }

            if (targetEntity is ProjectileEntity otherProjectile && otherProjectile.CanBeParried())
            {
                otherProjectile.OnParried(this, surfaceContact);
            }
        }

        /// <summary>
        /// Spawns impact objects at the projectile's own position using ParryForce, then plays
        /// parry FX facing the contact normal, then kills the projectile.
        /// </summary>
        public void OnParried(EntityBehaviour source, SurfaceContact surfaceContact)
        {
            hasParried = true;

            SpawnImpactObjects();

            if (config.ParryFX)
            {
                // Instantiate parry FX
                var fxPoint = surfaceContact.point;
                var fxRotation = Quaternion.LookRotation(surfaceContact.normal);
                var fxEffect = GameObjectGenerator.Create<VFXSystem>(config.ParryFX, fxPoint, fxRotation);

                if (config.ParrySound)
                {
                    fxEffect.Play(source.gameObject, config.ParrySound);
                }
                else
                {
                    fxEffect.Play(source.gameObject);
                }
            }

            Kill();
        }

        /// <summary>
        /// Uses a sphere cast when CollisionCastWidth is positive and a ray otherwise, writing into
        /// a shared buffer. Hits are sorted nearest first and fed to OnImpactSurface, and scanning
        /// stops at the first hit that destroys the projectile. Non-destroying hits keep going, so
        /// one step can hit several objects. Returns true if any hit counted.
        /// </summary>
        private bool FindCollision(Vector3 origin, Vector3 direction, float distance, out SurfaceContact surfaceContact, out bool shouldDestroy)
        {
            bool hasCollided = false;
            shouldDestroy = false;
            surfaceContact = default;

            float width = config.CollisionCastWidth;
            LayerMask layers = config.CollisionCastLayers;

            try
            {
                int hitCount = width > 0.0F
                    ? UnityEngine.Physics.SphereCastNonAlloc(origin, width, direction,
                        ReusableArrayHolder.RaycastHits, distance, layers)
                    : UnityEngine.Physics.RaycastNonAlloc(
                        origin, direction, ReusableArrayHolder.RaycastHits, distance, layers);

                if (hitCount > 0)
                {
                    Array.Sort(ReusableArrayHolder.RaycastHits, 0, hitCount,
                        RaycastHitDistanceComparer.Default);

                    for (int i = 0; i < hitCount; i++)
                    {
                        raycastHit = ReusableArrayHolder.RaycastHits[i];

                        bool isProjectile = raycastHit.transform.TryGetComponent<ProjectileEntity>(out var otherProjectile);

                        // Skips its own collider and sibling projectiles when both sides ignore
                        // owner projectiles and share an owner.
                        if (raycastHit.collider == collider ||
                            isProjectile && config.IgnoreOwnerProjectiles && otherProjectile.config.IgnoreOwnerProjectiles &&
                            otherProjectile.Owner == ownerEntity)
                        {
                            continue;
                        }

                        // Example: with ignoreDistance 2 and travelDistance 1.5, a World-layer
                        // wall is passed through unless it is the target object. From 2 units
                        // onward the wall counts.
                        if (travelDistance < ignoreDistance && raycastHit.collider.gameObject != targetInfo.target &&
                            LayerHelper.Contains(ignoreHitLayers, raycastHit.collider.gameObject))
                        {
                            continue;
                        }

                        surfaceContact = default;
                        surfaceContact.contactType = SurfaceContactTypes.Projectile;
                        surfaceContact.collider = raycastHit.collider;
                        surfaceContact.point = raycastHit.point;
                        surfaceContact.normal = raycastHit.normal;
                        surfaceContact.contactFlags = SurfaceContactFlags.All;
                        surfaceContact.surfaceType = SurfaceLookup.GetSurfaceType(raycastHit);

                        // Trigger colliders found by the cast keep VFX but lose the Sound flag, as
                        // in OnCollisionEnter.
                        if (raycastHit.collider.isTrigger)
                        {
                            surfaceContact.contactFlags &= ~SurfaceContactFlags.Sound;
                        }

                        if (OnImpactSurface(surfaceContact, CollideEventType.Raycast, out shouldDestroy))
                        {
                            hasCollided = true;

                            if (shouldDestroy)
                            {
                                return hasCollided;
                            }
                        }
                    }

                    return hasCollided;
                }
            }
            finally
            {
                // The buffer is shared, so it is cleared on every exit path, including exceptions,
                // to keep stale hits and references out of the next query.
                Array.Clear(ReusableArrayHolder.RaycastHits, 0, ReusableArrayHolder.RaycastHits.Length);
            }

            return hasCollided;
        }

        /// <summary>
        /// Resolves an entity from the object directly or through an InteractiveBehaviour's target
        /// and hands it to the entity overload. A plain object only gets the weapon's hit callback,
        /// when a weapon exists, and impact FX.
        /// </summary>
        private void TryAffectTarget(GameObject gameObject, SurfaceContact surfaceContact, int hitboxIndex)
        {
            bool foundEntity = gameObject.TryFindEntity(out var targetEntity);

            // Entity found indirectly via interactive entity component
            if (!foundEntity && gameObject.TryGetComponent<InteractiveBehaviour>(out var interactive) &&
                interactive.TargetEntity)
            {
                targetEntity = interactive.TargetEntity;
                foundEntity = true;
            }

            if (foundEntity)
            {
                TryAffectTarget(targetEntity, surfaceContact, hitboxIndex);
                return;
            }

            if (weapon)
            {
                weapon.OnHitTarget(gameObject, surfaceContact, targetEvent);
            }

            CreateImpactFX(surfaceContact, targetEvent.instigator);
        }

        /// <summary>
        /// Fills targetEvent with this contact, then runs frob activation, a parry attempt, and
        /// either the weapon's hit or the entity's OnAttacked. A guard result of Success or Partial
        /// counts as a parry and kills the projectile. Status effects, stim and impact FX follow.
        /// </summary>
        private void TryAffectTarget(EntityBehaviour entity, SurfaceContact surfaceContact, int hitboxIndex)
        {
            targetEvent.source = gameObject;
            targetEvent.point = surfaceContact.point;
            targetEvent.normal = surfaceContact.normal;
            // Example: origin (0,0,0) and point (0,0,10) give direction (0,0,1). The origin is
            // whatever SetTargetAttackEvent copied in.
            targetEvent.direction = (targetEvent.point - targetEvent.origin).normalized;
            targetEvent.hitLayer = config.TargetLayers;
            targetEvent.senseFlags = config.SenseFlags;
            targetEvent.hitboxIndex = hitboxIndex;

            // A contact table already on the attack takes precedence over the config's table.
            if (!targetEvent.contactTable && config.TargetContactFXTable)
            {
                targetEvent.contactTable = config.TargetContactFXTable;
            }

            if (config.FrobActivateTypes != FrobMotionFlags.None)
            {
                if (entity is FrobEntity frobbableEntity)
                {
                    frobbableEntity.OnActivatorStim(config.FrobActivateTypes, gameObject, targetEvent.instigator);
                }
            }

            if ((config.ParryFlags & ProjectileParryFlags.Instigator) != 0)
            {
                Parry(entity, surfaceContact);
            }

            if (weapon)
            {
                if (weapon.CanHitTarget(entity, targetEvent))
                {
                    // The weapon returns the updated attack, which replaces targetEvent, so its
                    // guard result can be read next.
                    targetEvent = weapon.OnHitTarget(entity.gameObject, surfaceContact, targetEvent);

                    var guardResult = targetEvent.guardResult;

                    if (guardResult == WeaponGuardResult.Success || guardResult == WeaponGuardResult.Partial)
                    {
                        OnParried(entity, surfaceContact);
                    }
                }
            }
            else
            {
                entity.OnAttacked(targetEvent);
            }

            if (config.Effect && entity.TryGetComponent<EntityStatus>(EntityComponentFlags.Status, out var entityStatus))
            {
                entityStatus.AddEffect(config.Effect, gameObject, targetEvent.instigator);
            }

            if (stimActor && entity)
            {
                stimActor.TryAct(entity.gameObject, gameObject, targetEvent.instigator);
            }

            CreateImpactFX(surfaceContact, targetEvent.instigator);
        }

        private VFXSystem CreateImpactFX(SurfaceContact surfaceContact, GameObject instigator)
        {
            // Plays nothing and returns null unless TargetFX has an entry with an effect for this
            // surface type. The effect is pushed 0.02 units off the surface along the normal.
            if (config.TargetFX && config.TargetFX.TryGetContactFX(surfaceContact.surfaceType, out SurfaceContactFXConfig surfaceContactConfig) &&
                surfaceContactConfig.contactFX)
            {
                var fxPoint = surfaceContact.point + surfaceContact.normal * 0.02F;
                var fxRotation = Quaternion.LookRotation(surfaceContact.normal);
                var trailFX = GameObjectGenerator.Create<VFXSystem>(surfaceContactConfig.contactFX, fxPoint, fxRotation);

                soundParams = new SoundParams(instigator);

                if (surfaceContactConfig.contactSound)
                {
                    trailFX.Play(surfaceContactConfig.contactSound, soundParams);
                }
                else
                {
                    trailFX.Play(instigator);
                }

                return trailFX;
            }

            return null;
        }

        /// <summary>
        /// Parry variant: spawns at the model's position when HitSpawnUseModelPosition is set and a
        /// model exists, and at the projectile's own position otherwise. No layer, surface or stick
        /// checks are made, and physics is always non-sticking with the given force.
        /// </summary>
        private void CreateHitSpawnObject(ProjectileHitSpawnProperty hitSpawnObject, PhysicsForceConfig force)
        {
            if (hitSpawnObject.SpawnEntity == null && hitSpawnObject.HitSpawnObject == null)
            {
                return;
            }

            bool useModelPosition = hitSpawnObject.HitSpawnUseModelPosition && base.model != null;
            var position = useModelPosition ? base.model.transform.position : tr.position;
            var rotation = useModelPosition ? base.model.transform.rotation : tr.rotation;
            Transform parent = null;
            GameObject target;

            if (hitSpawnObject.SpawnEntity)
            {
                target = hitSpawnObject.SpawnEntity.CreateEntity<EntityBehaviour>(position,
                    rotation, parent).gameObject;
            }
            else
            {
                target = GameObjectGenerator.Create(hitSpawnObject.HitSpawnObject,
                    position, rotation, parent);
            }

            if (target.TryGetComponent<PhysicsBehaviour>(out var targetPhysics))
            {
                ApplyHitSpawnPhysics(targetPhysics, force, false);
            }

            if (target.TryGetComponent<ObjectRecycle>(out var objectRecycle))
            {
                objectRecycle.Play();
            }
        }

        /// <summary>
        /// Contact variant: a spawn is skipped if the surface's layer is not in HitSpawnLayers or
        /// the surface condition does not match. Stick layers parent the spawn to the surface, with
        /// position and rotation taken from the contact. Trigger contacts first raycast for a real
        /// surface, and when the raycast fails the spawn falls back to non-sticking.
        /// </summary>
        private void CreateHitSpawnObject(ProjectileHitSpawnProperty hitSpawnProperty,
            SurfaceContact surfaceContact, CollideEventType collideType)
        {
            if (hitSpawnProperty.SpawnEntity == null && hitSpawnProperty.HitSpawnObject == null)
            {
                return;
            }

            bool useModelPosition = hitSpawnProperty.HitSpawnUseModelPosition && base.model != null;
            var positionTransform = useModelPosition ? base.model.transform : tr;
            var position = positionTransform.position;
            var forward = positionTransform.forward;
            var rotation = positionTransform.rotation;
            var surfaceCollider = surfaceContact.collider;
            Transform parent = null;
            bool shouldFindStickSurface = false;

            // Ignore hit check for specified colliders
            if (!LayerHelper.Contains(hitSpawnProperty.HitSpawnLayers, surfaceCollider.gameObject))
            {
                return;
            }

            // Check surface spawn conditions
            if (hitSpawnProperty.HitSurfaceSpawnCondition != ProjectileSpawnCondition.AllSurfaces)
            {
                if (projectileSurfaceCondition != hitSpawnProperty.HitSurfaceSpawnCondition)
                {
                    return;
                }
            }

            // Check stick surface layer
            if (LayerHelper.Contains(hitSpawnProperty.HitSpawnStickLayers, surfaceCollider.gameObject))
            {
                parent = surfaceCollider.transform;
                shouldFindStickSurface = true;
            }

            if (shouldFindStickSurface && collideType == CollideEventType.Trigger &&
                hitSpawnProperty.HitStickDistanceCheck > 0.0F)
            {
                // The raycast ignores triggers and only looks along the projectile's forward on
                // the stick layers.
                bool hasHit = UnityEngine.Physics.Raycast(position, forward, out RaycastHit raycastHit,
                    hitSpawnProperty.HitStickDistanceCheck, hitSpawnProperty.HitSpawnStickLayers,
                    QueryTriggerInteraction.Ignore);

                if (hasHit)
                {
                    surfaceContact.point = raycastHit.point;
                    surfaceContact.normal = raycastHit.normal;
                }
                else
                {
                    shouldFindStickSurface = false;
                }
            }

            if (shouldFindStickSurface)
            {
                var otherRotationMode = hitSpawnProperty.RotationMode;
                var otherPoint = surfaceContact.point;

                Vector3 otherNormal;

                switch (otherRotationMode)
                {
                    // Any unlisted rotation mode behaves like ProjectileForward.
                    default:
                    case ProjectileHitSpawnRotationMode.ProjectileForward:
                        otherNormal = tr.forward;
                        break;

                    case ProjectileHitSpawnRotationMode.SurfaceNormal:
                        otherNormal = surfaceContact.normal.normalized;
                        break;
                }

                var surfaceNormal = otherNormal;

                var otherOffset = hitSpawnProperty.HitStickOffset;
                var otherRotationOffset = hitSpawnProperty.HitStickRotationOffset;

                if (hitSpawnerTransform)
                {
                    // Pointing the helper along the chosen normal makes HitStickOffset a local
                    // offset: z along the normal, x and y across it.
                    hitSpawnerTransform.position = otherPoint;
                    hitSpawnerTransform.forward = otherNormal;
                    position = hitSpawnerTransform.TransformPoint(otherOffset);
                    rotation = hitSpawnerTransform.rotation;
                }
                else
                {
                    // Without the helper, the offset is scaled per axis by the normal. Example:
                    // normal (0,1,0) and offset (0.1,0.05,0.1) move the spawn by (0,0.05,0).
                    position = surfaceContact.point + new Vector3(otherNormal.x * otherOffset.x,
                            otherNormal.y * otherOffset.y, otherNormal.z * otherOffset.z);
                }

                rotation = Quaternion.LookRotation(surfaceNormal, Vector3.up) * Quaternion.Euler(otherRotationOffset);
            }

            if (hitSpawnProperty.ShouldSave)
            {
                // The global spawn flag is raised only around creation and always lowered
                // afterwards, so saveable spawns are tagged without affecting later spawns.
                SaveLoadManager.SetGlobalSpawnFlag(true);
            }

            // Instantiate hit object
            GameObject target;
            EntityBehaviour targetEntity;

            if (hitSpawnProperty.SpawnEntity)
            {
                targetEntity = hitSpawnProperty.SpawnEntity.CreateEntity<EntityBehaviour>(position,
                    rotation, parent);
                target = targetEntity.gameObject;
            }
            else
            {
                target = GameObjectGenerator.Create(hitSpawnProperty.HitSpawnObject,
                    position, rotation, parent);
                target.TryFindEntity(out targetEntity);
            }

            SaveLoadManager.SetGlobalSpawnFlag(false);

            // Push back
            if (target.TryGetComponent<PhysicsBehaviour>(out var targetPhysics))
            {
                ApplyHitSpawnPhysics(targetPhysics, hitSpawnProperty.HitBounceForce, shouldFindStickSurface);
            }

            // Play recycle (FX effects system)
            if (target.TryGetComponent<ObjectRecycle>(out var objectRecycle))
            {
                objectRecycle.Play();
            }

            // Set instigator for reaction target and update reaction data
            if (instigator && target.TryGetComponent<AIReactionTarget>(out var reactionTarget))
            {
                // AI reaction targets learn who caused the spawn, which only happens when an
                // instigator is known.
                reactionTarget.TrySetInstigator(instigator);
            }

            // If target is entity, create contact fx for model object
            if (targetEntity && targetEntity.HasModel)
            {
                SurfaceLookup.CreateContactFX(hitSpawnProperty.ContactFX,
                    targetEntity.Model, surfaceContact, instigator);
            }
        }

        /// <summary>
        /// Sticking spawns become kinematic with gravity off and receive no force. Others get
        /// gravity and dynamics back, and the optional force direction is converted from the
        /// projectile's local space to world space.
        /// </summary>
        private void ApplyHitSpawnPhysics(PhysicsBehaviour physicsBehaviour,
            PhysicsForceConfig force, bool shouldStick)
        {
            // Disable gravity for sticking surface
            if (shouldStick)
            {
                physicsBehaviour.SetGravity(false);
                physicsBehaviour.SetKinematic(true);
                return;
            }

            physicsBehaviour.SetGravity(true);
            physicsBehaviour.SetKinematic(false);

            if (force)
            {
                // Add force and torque
                forceParams.direction = tr.TransformDirection(new Vector3(
                    force.Direction.x, force.Direction.y, force.Direction.z));
                forceParams.forceMode = force.ForceMode;
                forceParams.strength = force.Strength;
                forceParams.torqueMin = force.TorqueMin;
                forceParams.torqueMax = force.TorqueMax;
                forceParams.torqueMode = force.TorqueMode;
                physicsBehaviour.AddForce(forceParams, false);
            }
        }

        private void CreateAreaEffect()
        {
            // One effect is created per configured entry, in index order; a count of zero or less
            // creates nothing.
            int areaEffectCount = config.AreaEffectCount;

            if (areaEffectCount > 0)
            {
                for (int i = 0; i < areaEffectCount; i++)
                {
                    CreateAreaEffect(config.GetAreaEffectProperty(i));
                }
            }
        }

        /// <summary>
        /// Does nothing without an area-effect prefab. When a blocker stim tag is present, it plays
        /// FailedFX instead of the effect. Both paths can attach to a model bone, and only the real
        /// effect can align to the ground.
        /// </summary>
        private void CreateAreaEffect(AreaEffectProperty property)
        {
            if (property.AreaEffect && property.AreaEffect.Prefab)
            {
                if (!HasBlockerStimTag(property.BlockerStimTags))
                {
                    var boneAttachParams = property.BoneAttachment;

                    Vector3 fxPosition = tr.position;
                    Quaternion fxRotation = tr.rotation;
                    Transform fxParent = GameObjectGenerator.DynamicTransform;
                    
                    // SPAWN PARENTING

                    // Use bone attachment if found in configuration
                    if (boneAttachParams.TargetBone && base.model)
                    {
                        if (base.model is EntitySkeletalModel entityModel && entityModel.TryGetBone(
                            boneAttachParams.TargetBone, out var bone))
                        {
                            fxPosition = bone.TransformPoint(boneAttachParams.PositionOffset);
                            fxRotation = bone.rotation * boneAttachParams.RotationOffset;
                            fxParent = boneAttachParams.Parented ? bone : null;
                        }
                    }
                    
                    // GROUND NORMAL ALIGNMENT
                    
                    // Use ground normal alignment for effect spawn orientation
                    if (property.AlignGroundNormal)
                    {
                        // Find a surface below
                        if (UnityEngine.Physics.Raycast(fxPosition, Vector3.down, out RaycastHit groundRaycastHit,
                            property.GroundNormalDistance, property.GroundNormalLayers, QueryTriggerInteraction.Ignore))
                        {
                            var alignment = groundRaycastHit.normal;

                            // Apply contraint angle for ground normal alignment
                            if (property.GroundNormalAngleMax < 180.0F && Vector3.Angle(alignment, Vector3.up) >
                                property.GroundNormalAngleMax)
                            {
                                alignment = Vector3.up;
                            }

                            // Apply orientation for area effect spawn
                            fxRotation = Quaternion.LookRotation(alignment) * boneAttachParams.RotationOffset;
                        }
                        // No ground found. Use fallback alignment
                        else
                        {
                            var alignment = property.FallbackAlignment;

                            // Apply orientation for area effect spawn
                            fxRotation = Quaternion.LookRotation(alignment) * boneAttachParams.RotationOffset;
                        }
                    }

                    // Marks the area effect as a saveable spawn only for the duration of its
                    // creation.
                    SaveLoadManager.SetGlobalSpawnFlag(true);

                    var equipAreaEffect = property.AreaEffect.CreateEntity<AreaEffectController>(fxPosition,
                        fxRotation, fxParent, true);

                    SaveLoadManager.SetGlobalSpawnFlag(false);

                    // Play effect
                    equipAreaEffect.Play(gameObject, instigator);
                }
                else
                {
                    if (property.FailedFX && property.FailedFX.contactFX)
                    {
                        var boneAttachParams = property.BoneAttachment;

                        Vector3 fxPosition = tr.position;
                        Quaternion fxRotation = tr.rotation;
                        Transform fxParent = GameObjectGenerator.DynamicTransform;

                        // Use bone attachment if found in configuration
                        if (boneAttachParams.TargetBone && base.model)
                        {
                            if (base.model is EntitySkeletalModel entityModel && entityModel.TryGetBone(
                                boneAttachParams.TargetBone, out var bone))
                            {
                                fxPosition = bone.TransformPoint(boneAttachParams.PositionOffset);
                                fxRotation = bone.rotation * boneAttachParams.RotationOffset;
                                fxParent = boneAttachParams.Parented ? bone : null;
                            }
                        }

                        var trailFX = GameObjectGenerator.Create<VFXSystem>(property.FailedFX.contactFX,
                            fxPosition, fxRotation, fxParent);

                        soundParams = new SoundParams(instigator);

                        if (property.FailedFX.contactSound)
                        {
                            trailFX.Play(property.FailedFX.contactSound, soundParams);
                        }
                        else
                        {
                            trailFX.Play(instigator);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True only when the config destroys on impact and its target rule accepts the collider's
        /// object.
        /// </summary>
        private bool ShouldDestroyOnImpact(Collider collider)
        {
            return config.DestroyOnImpact && config.ShouldDestroyOnTarget(collider.gameObject);
        }

        private bool ShouldDestroyOnImpact(EntityBehaviour otherEntity)
        {
            if (config.DestroyOnImpact)
            {
                // Bullet hit a projectile owned by the weapon. Don't destroy.
                if (otherEntity is ProjectileEntity otherProjectile && otherProjectile.Weapon == Weapon)
                {
                    return false;
                }

                return config.ShouldDestroyOnTarget(otherEntity.gameObject);
            }

            return false;
        }

        public void CreateDestroyFX()
        {
            // With no DestroyFX configured, nothing is created.
            if (!config.DestroyFX)
            {
                return;
            }
            
            var position = tr.position;
            var rotation = tr.rotation;
            var destroyFX = GameObjectGenerator.Create<VFXSystem>(config.DestroyFX, position, rotation);
            destroyFX.Play();
        }
        
        /// <summary>
        /// Fires any armed trigger first, so area effects appear at the impact position, then
        /// spawns impact objects using the contact and plays destroy FX before death. The
        /// wasDestroyed guard makes repeated calls harmless.
        /// </summary>
        public void DestroyOnImpact(SurfaceContact surfaceContact, CollideEventType collideType)
        {
            if (wasDestroyed)
            {
                return;
            }

            if (canTrigger)
            {
                Trigger();
            }

            SpawnImpactObjects(surfaceContact, collideType);

            if (config.DestroyFX)
            {
                CreateDestroyFX();
            }

            OnDeath();
        }

        public void SpawnImpactObjects(SurfaceContact surfaceContact, CollideEventType collideType)
        {
            // Runs at most once per life, and each configured spawn gets the same contact and
            // collide type.
            if (config.HasSpawnObjects && !hasSpawnedImpactObjects)
            {
                var spawnObjects = config.HitSpawnObjects;

                foreach (var property in spawnObjects)
                {
                    CreateHitSpawnObject(property, surfaceContact, collideType);
                }

                hasSpawnedImpactObjects = true;
            }
        }

        /// <summary>
        /// Spawn impact objects when direct trigger or death conditions are fulfilled.
        /// Used to set observed condition when the projectile has been destroyed (Timer).
        /// </summary>
        public void SpawnImpactObjects()
        {
            if (config.HasSpawnObjects && !hasSpawnedImpactObjects)
            {
                var spawnObjects = config.HitSpawnObjects;
                
                for (int i = 0; i < spawnObjects.Length; i++)
                {
                    // Every spawn uses ParryForce, so all of them share one push regardless of
                    // their own bounce force.
                    CreateHitSpawnObject(spawnObjects[i], config.ParryForce);
                }

                hasSpawnedImpactObjects = true;
            }
        }

        /// <summary>
        /// Kills the projectile through the same path as impact death, so Death triggers and
        /// pooling still apply.
        /// </summary>
        public void Kill()
        {
            OnDeath();
        }

        private EntityPropertyResult GetFusePropertyResult()
        {
            var result = EntityPropertyResult.Default;
            // Reports 1 while armed and 0 otherwise; the remaining fuse time is not exposed.
            result.intValue = canTrigger ? 1 : 0;

            return result;
        }

        private void SetFusePropertyValue(EntityPropertyParams propertyParams)
        {
            // Arming this way keeps the current fuseTimer. Example: with the Timer flag and a fuse
            // left at 0, the projectile triggers on the next OnUpdate.
            if (propertyParams.intValue > 0)
            {
                canTrigger = true;
            }
            else
            {
                // Disarming also zeroes the fuse and silences trail, trail FX and both sounds,
                // without killing the projectile.
                canTrigger = false;
                fuseTimer = 0.0F;

                if (trailRenderer && trailRenderer.enabled)
                {
                    trailRenderer.enabled = false;
                }

                if (trailFX)
                {
                    trailFX.Stop();
                }

                if (soundSource)
                {
                    soundSource.Stop();
                }

                if (loopSoundSource)
                {
                    loopSoundSource.Stop();
                }
            }
        }
    }
}
