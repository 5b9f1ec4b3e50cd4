/*
 * Turns a dead entity's body into a persistent, interactive corpse: it plays a death, throw or
 * drop animation, or blends into a fixed pose, then settles its bounds, collider and fire shape.
 * Playback and pose requests set flags such as updateBounds and InAnimation; FixedUpdate then
 * snaps the body to the ground, aligns it to slopes and, once the animation callback fires or a
 * one-frame delay ends, finalises bounds and restores physics and selection. Attached entities are
 * kept in a lazily created list that interaction, carrying, death and destruction all walk.
 * SaveData and LoadData store the owner type, pose, elapsed death time, instigator and attachment
 * save ids.
 */
using System.Collections.Generic;
using UnityEngine;
using Elnevel.AI;
using Elnevel.Animation;
using Elnevel.Input;
using Elnevel.Entity.Items;
using Elnevel.Entity.Sound;
using Elnevel.Sound;
using Elnevel.Physics;
using Elnevel.Saving;
using Elnevel.VFX;
using Elnevel.World;

namespace Elnevel.Entity
{
    public class EntityCorpse : EntityBehaviour, ISaveComponent
    {
        [Header("Corpse")]
        [SerializeField] protected EntityConfig ownerType;
        /// <summary>
        /// When set, Start spawns the entities listed in spawners and pins them to the model,
        /// unless a save is being loaded.
        /// </summary>
        [SerializeField] private bool spawnAttachments;
        [SerializeField] private bool playAnimation;
        /// <summary>
        /// When set, Start applies corpsePoseIndex unless a pose has already been applied, for
        /// example by LoadData.
        /// </summary>
        [SerializeField] private bool applyPoseImmediate;
        /// <summary>
        /// Blend position on the motion layer's 1D blend tree; SetCorpsePose writes it and
        /// ThrowCorpse resets it to 0.
        /// </summary>
        [SerializeField] private int corpsePoseIndex;
        /// <summary>
        /// Adds the hitbox to the bounds flags in every bounds pass, not only the final one.
        /// </summary>
        [SerializeField] private bool updateHitbox;
        /// <summary>
        /// Enabled while the death animation plays; the final bounds pass in FixedUpdate disables
        /// it again when clipBounds is set.
        /// </summary>
        [SerializeField] protected BoundsClipHandler clipHandler;
        [SerializeField] private BoxCollider contactTrigger;
        /// <summary>
        /// Added to the sphere collider's centre in UpdateCollision after the ground-adjusted
        /// height is applied.
        /// </summary>
        [SerializeField] private Vector3 colliderOffset;
        [SerializeField] protected BoxCollider trigger;
        [SerializeField] protected EntitySpawn[] spawners;
        [SerializeField] protected AIReactionTarget suspiciousTarget;
        [SerializeField] private Vector3 fireOffset;
        [SerializeField] private ObjectRecycle recycler;

        [Header("Blood")]
        [SerializeField] private bool createBloodStain;
        [SerializeField] private VFXSystem[] bloodFX;

        private static readonly PropertyName entityTypeId = new PropertyName("entity_corpse");

        /// <summary>
        /// Minimum angle in degrees between the ground normal and world up for IsOnSlope to report
        /// a slope.
        /// </summary>
        private const float slopeAngleMin = 5f;
        private const string loadID = "corpse";

        private static readonly int corpseAnimId = Animator.StringToHash("Corpse");
        private static readonly int poseAnimId = Animator.StringToHash("CorpsePose");
        private static readonly int poseIndexAnimId = Animator.StringToHash("PoseIndex");
        private static readonly int poseShapeAnimId = Animator.StringToHash("PoseShape");
        private static readonly int deathAnimId = Animator.StringToHash("Death");
        private static readonly int deadAnimId = Animator.StringToHash("Dead");
        private static readonly int thrownAnimId = Animator.StringToHash("Thrown");
        private static readonly int droppedAnimId = Animator.StringToHash("Drop");

        /// <summary>
        /// Surfaces a blood stain can land on when TryCreateBloodStain casts downward.
        /// </summary>
        private static readonly LayerMask bloodLayer = LayerHelper.CreateMask(LayerTypes.World, LayerTypes.Platform,
            LayerTypes.PhysicsLarge);
        /// <summary>
        /// Wider set of surfaces used by IsOnSlope, including clipping, pass-through and
        /// translucent layers.
        /// </summary>
        private static readonly LayerMask slopeLayer = LayerHelper.CreateMask(LayerTypes.World, LayerTypes.Clipping,
            LayerTypes.Platform, LayerTypes.PassThrough, LayerTypes.Translucent,
            LayerTypes.PhysicsLarge);

        private static float bloodTimer = 2f;
        /// <summary>
        /// Maximum length of the downward ray in TryCreateBloodStain.
        /// </summary>
        private static float bloodDripDistance = 5f;

        /// <summary>
        /// Per-axis multipliers applied to the corpse bounds before they are passed on as the fire
        /// effect shape.
        /// </summary>
        [SerializeField] private Vector3 fireScale = Vector3.one;

        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

        /// <summary>
        /// Set from the Gravity damage condition in PlayDeathAnimation and cleared on the first
        /// physics impact.
        /// </summary>
        protected bool isFalling;
        /// <summary>
        /// Counts FixedUpdate passes before the final bounds pass; at 1, the next pass decrements
        /// it to 0 and sets ApplyUpdateBoundFlags in the same pass.
        /// </summary>
        private int frameDelayCount;
        protected bool clipBounds;
        /// <summary>
        /// Keeps FixedUpdate working and stops ShouldSleep from letting the entity sleep until the
        /// final bounds pass clears it.
        /// </summary>
        protected bool updateBounds;
        /// <summary>
        /// Written by IsOnSlope and read by AlignToGroundNormal, so alignment uses the normal from
        /// the most recent slope check.
        /// </summary>
        private Vector3 groundNormal;
        /// <summary>
        /// Counted down in OnUpdate; reaching zero triggers one blood stain attempt, and while it
        /// is positive the entity is kept awake.
        /// </summary>
        private float bloodStainTimer;

        /// <summary>
        /// Absolute game time of the owner's death; TimeSinceDeath and SaveData turn it into an
        /// elapsed duration.
        /// </summary>
        private float ownerDeathTime;
        private Bounds localBounds;

        private EntityCorpseConfig.AnimationProperty currentAnimation;
        protected EntitySkeletalModel skeletalModel;
        /// <summary>
        /// Created on first use by AssignAttachment or SpawnAttachments, so it stays null until
        /// CachedAttachments is true.
        /// </summary>
        private List<EntityBehaviour> attachments;
        private ColliderController colliderController;
        protected GameObject instigator;

        public EntityConfig OwnerType
        {
            get { return ownerType; }
        }
        public GameObject Instigator
        {
            get { return instigator; }
        }
        public float TimeSinceDeath
        {
            get { return Time.time - ownerDeathTime; }
        }
        public int AttachmentCount
        {
            // Returns 0 while the list does not exist yet, so callers can test AttachmentCount > 0
            // before indexing attachments.
            get
            {
                if (!CachedAttachments)
                    return 0;
                return attachments.Count;
            }
        }
        /// <summary>
        /// State flags for the bounds pipeline: InAnimation while a clip is driving the skeleton,
        /// ApplyUpdateBoundFlags once the final pass may run, ApplyingPose for a pose blend,
        /// HasAppliedPose so Start does not reapply a pose.
        /// </summary>
        private bool InAnimation { get; set; }
        private bool ApplyUpdateBoundFlags { get; set; }
        private bool ApplyingPose { get; set; }
        private bool HasAppliedPose { get; set; }
        private bool CachedAttachments { get; set; }

        protected EntityCorpseConfig config
        {
            get { return base.config as EntityCorpseConfig; }
        }

        public string LoadID
        {
            get { return loadID; }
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
        /// Stores elapsed time since death rather than the absolute time, because Time.time starts
        /// again in a new session. For example, a death at 30 s saved at 100 s stores 70.
        /// </summary>
        public virtual object SaveData()
        {
            StateData data = new StateData()
            {
                poseIndex = corpsePoseIndex,
                deathTime = Time.time - ownerDeathTime,
                ownerType = string.Empty,
            };

            // An empty owner type is written when no config is assigned, and LoadData then keeps
            // the serialized ownerType.
            if (ownerType)
            {
                data.ownerType = ownerType.EntityId;
            }

            SaveObjectId instigatorId;
            if (instigator && SaveLoadManager.TryGetGameObjectSaveId(instigator, out instigatorId))
            {
                data.instigatorId = instigatorId;
            }

            // The id array has one slot per attachment in list order; an attachment that is
            // destroyed or has no save id keeps its slot with a default id.
            data.attachments = new SaveObjectId[AttachmentCount];

            if (AttachmentCount > 0)
            {
                for (int i = 0; i < attachments.Count; i++)
                {
                    if (attachments[i] && SaveLoadManager.TryGetGameObjectSaveId(attachments[i].gameObject, out var saveId))
                    {
                        data.attachments[i] = saveId;
                    }
                    else
                    {
                        data.attachments[i] = default;
                    }
                }
            }

            return data;
        }
        public virtual void LoadData(object dataIn)
        {
            // Restores the corpse and converts the saved elapsed time back to an absolute one.
            // With a stored 70 s loaded at Time.time 5 s, ownerDeathTime becomes -65, so
            // TimeSinceDeath reads 70 again.
            StateData data = (StateData)dataIn;

            if (EntityManager.TryFindEntityType(data.ownerType, out var entityType))
            {
                ownerType = entityType;
            }

            if (SaveLoadManager.TryFindGameObject(data.instigatorId, out var instigator))
            {
                SetInstigator(instigator);
            }

            // Reapplies the pose through the normal blend path; this also sets HasAppliedPose, so
            // Start skips its own pose step.
            SetCorpsePose(data.poseIndex);
            ownerDeathTime = Time.time - data.deathTime;

            if (data.attachments != null && data.attachments.Length > 0)
            {
                for (int i = 0; i < data.attachments.Length; i++)
                {
                    // Only slots that resolve to a live object with an entity are reattached, so
                    // the restored list can be shorter than the saved array.
                    if (SaveLoadManager.TryFindGameObject(data.attachments[i], out var attachmentGameObject) &&
                        attachmentGameObject.TryFindEntity(out var entityBehaviour))
                    {
                        AssignAttachment(entityBehaviour);
                    }
                }
            }
        }

        private void CreateInputEvents()
        {
            AddInputEvent(InputActions.Interact, InputActivateTypes.Press, OnInputInteractPress);
        }

        /// <summary>
        /// Carrying takes priority; attachments can only be collected from a corpse that cannot
        /// currently be carried.
        /// </summary>
        private void OnInputInteractPress(GameObject instigator)
        {
            if (physicsBehaviour && physicsBehaviour.CanCarry)
            {
                physicsBehaviour.Carry(instigator);
                return;
            }

            if (AttachmentCount > 0)
            {
                EntityBehaviour entity;
                // Walks backwards because matching pickups are removed from the list inside the
                // loop, which would shift later indices in a forward walk.
                for (int i = attachments.Count - 1; i >= 0; i--)
                {
                    entity = attachments[i];

                    if (entity && entity is ItemPickup itemPickup && itemPickup.AllowInventoryPickup(instigator))
                    {
                        attachments.Remove(entity);
                        itemPickup.Pickup(instigator);
                        continue;
                    }
                }
            }
        }
        /// <summary>
        /// Does nothing when the body cannot be carried and has nothing attached. Otherwise it
        /// highlights the model when carriable, or passes the selection on to every active
        /// attachment.
        /// </summary>
        public override void OnInputSelect(GameObject instigator)
        {
            if (physicsBehaviour == null || !physicsBehaviour.CanCarry)
            {
                if (AttachmentCount <= 0)
                    return;
            }

            if (physicsBehaviour && physicsBehaviour.CanCarry)
            {
                if (base.model && base.model.Interaction)
                {
                    base.model.SetHighlight(true);
                }
            }
            else if (AttachmentCount > 0)
            {
                EntityBehaviour entity;
                for (int i = 0; i < AttachmentCount; i++)
                {
                    entity = attachments[i];
                    if (entity && entity.gameObject.activeInHierarchy)
                    {
                        entity.OnInputSelect(instigator);
                    }
                }
            }
        }
        /// <summary>
        /// Mirrors OnInputSelect, but unselects attachments whether or not they are active, so any
        /// that were deactivated while selected are still cleared.
        /// </summary>
        public override void OnInputDeselect(GameObject instigator)
        {
            if (physicsBehaviour && physicsBehaviour.CanCarry)
            {
                if (base.model && base.model.Interaction)
                {
                    base.model.SetHighlight(false);
                }
            }
            else if (AttachmentCount > 0)
            {
                EntityBehaviour entity;
                for (int i = 0; i < AttachmentCount; i++)
                {
                    entity = attachments[i];
                    if (entity)
                    {
                        entity.OnInputDeselect(instigator);
                    }
                }
            }
        }

        public virtual void OnImpact(SurfaceContact surfaceContact)
        {
            isFalling = false;
        }
        /// <summary>
        /// Keeps the animator's pose while the carried object is disabled and puts out fire on
        /// every attached physics entity that has a fire source.
        /// </summary>
        public void OnCarryPickup(GameObject instigator)
        {
            if (HasModel)
            {
                if (base.model is EntityAnimatedModel animatedModel)
                {
                    animatedModel.SetAnimatorKeepStateOnDisable(true);
                }
            }

            if (AttachmentCount > 0)
            {
                for (int i = 0; i < AttachmentCount; i++)
                {
                    if (attachments[i] is PhysicsEntity physicsEntity &&
                        physicsEntity.FireSource)
                    {
                        physicsEntity.FireSource.Douse();
                    }
                }
            }
        }
        /// <summary>
        /// Undoes the keep-state setting made in OnCarryPickup.
        /// </summary>
        public void OnCarryDrop(GameObject instigator)
        {
            if (HasModel)
            {
                if (base.model is EntityAnimatedModel animatedModel)
                {
                    animatedModel.SetAnimatorKeepStateOnDisable(false);
                }
            }
        }

        /// <summary>
        /// Runs when the corpse itself is killed: it frees all attachments and unsubscribes, so it
        /// only ever runs once.
        /// </summary>
        private void OnCorpseDeath(DamageEventInfo damageEvent)
        {
            ClearAttachments();

            if (health)
            { 
                health.OnKilled -= OnCorpseDeath;
            }
        }

        /// <summary>
        /// Removes every event subscription made in OnInitialize, detaches the remaining
        /// attachments from this body and unregisters from saving, so nothing points back to a
        /// destroyed corpse.
        /// </summary>
        protected override void OnPreDestroy()
        {
            if (physicsBehaviour)
            {
                physicsBehaviour.OnImpact -= OnImpact;
                physicsBehaviour.OnCarryPickup -= OnCarryPickup;
                physicsBehaviour.OnCarryDrop -= OnCarryDrop;
            }

            if (health)
            {
                health.OnKilled -= OnCorpseDeath;
            }

            if (AttachmentCount > 0)
            {
                for (int i = 0; i < AttachmentCount; i++)
                {
                    if (attachments[i] != null && 
                        attachments[i].gameObject &&
                        attachments[i].TryGetComponent(out PhysicsBehaviour physicsBehaviour))
                    {
                        physicsBehaviour.ClearAttachInfo();
                    }
                }

                attachments.Clear();
            }

            SaveLoadManager.RemoveSaveObject(gameObject);
        }

        public override PropertyName GetEntityTypeId()
        {
            return entityTypeId;  
        }
        /// <summary>
        /// Caches the skeletal model, which the bounds, pose and animation code all depend on, then
        /// subscribes to health and physics events and registers this component for saving.
        /// </summary>
        protected override void OnInitialize()
        {
            base.OnInitialize();

            if (Model)
            {
                if (Model is EntitySkeletalModel skeletalModel)
                {
                    this.skeletalModel = skeletalModel;
                }
            }

            if (health)
            {
                health.OnKilled += OnCorpseDeath;
            }

            if (physicsBehaviour)
            {
                physicsBehaviour.OnImpact += OnImpact;
                physicsBehaviour.OnCarryPickup += OnCarryPickup;
                physicsBehaviour.OnCarryDrop += OnCarryDrop;
            }

            if (TryGetComponent(out ColliderController colliderController))
            {
                this.colliderController = colliderController;
            }

            CreateInputEvents();

            SaveLoadManager.AddSaveComponent(this, this);
        }
        private void Start()
        {
            // During a load, LoadData restores attachments and pose, so spawning or posing here
            // would duplicate them.
            if (!GameManager.StartBehaviour.IsLoadingState)
            {
                if (spawnAttachments)
                {
                    SpawnAttachments();
                }

                if (applyPoseImmediate && !HasAppliedPose)
                {
                    SetCorpsePose(corpsePoseIndex);
                }
            }

            if (recycler)
            {
                recycler.Play();
            }
        }
        /// <summary>
        /// Blood stains are only attempted on the frame the countdown crosses zero, not on every
        /// later frame.
        /// </summary>
        protected override void OnUpdate(float deltaTime)
        {
            if (bloodStainTimer > 0f)
            {
                bloodStainTimer -= deltaTime;
                if (bloodStainTimer <= 0f)
                {
                    TryCreateBloodStain(out var bloodstain);
                }
            }
        }

        /// <summary>
        /// Runs the bounds pipeline. While a clip plays, it snaps and aligns to the ground and
        /// refreshes renderer bounds each pass. Once ApplyUpdateBoundFlags is set, either by the
        /// animation callback or by the frame delay, it does one full pass with collider and
        /// selection bounds and then restores physics and selection.
        /// </summary>
        private void FixedUpdate()
        {
            if (updateBounds)
            {
                // For a pose set by SetCorpsePose, frameDelayCount is 1, so the first FixedUpdate
                // afterwards both decrements it and runs the final pass below.
                if (frameDelayCount > 0)
                {
                    frameDelayCount--;
                    if (frameDelayCount <= 0)
                        ApplyUpdateBoundFlags = true;
                }

                if (InAnimation)
                {
                    if (currentAnimation != null && currentAnimation.SnapToGround)
                        SnapToGroundNormal(currentAnimation.GroundSurfaceSnapHeight);

                    // Alignment only runs while the physics body is awake and the ground under the
                    // body is tilted at least slopeAngleMin degrees.
                    if (ShouldAlignToGround() && IsOnSlope())
                    {
                        AlignToGroundNormal();
                    }
                }

                // Renderer bounds are always refreshed; hitbox, collider and selection bounds are
                // added only as the settings and the final pass allow.
                EntityModelBoundsFlags boundsFlags = EntityModelBoundsFlags.Renderer;

                if (updateHitbox)
                    boundsFlags |= EntityModelBoundsFlags.Hitbox;

                if (ApplyUpdateBoundFlags)
                {
                    if (clipBounds && clipHandler)
                    {
                        clipHandler.enabled = false;
                        clipBounds = false;
                    }

                    if (config.UpdateBoundsCollision)
                        boundsFlags |= EntityModelBoundsFlags.Collider;

                    if (HasModel)
                    {
                        if (Model.Interaction)
                            boundsFlags |= EntityModelBoundsFlags.Selection;
                    }

                    UpdateBounds(boundsFlags);

                    // The final pass after an animation or pose hands the body back to physics:
                    // collision comes back on, gravity returns only after an animation with a
                    // short impact mute, and the skeleton is stopped and its culling reset.
                    if (InAnimation || ApplyingPose)
                    {
                        if (TryGetComponent(EntityComponentFlags.Physics, out PhysicsBehaviour physics))
                        {
                            physics.SetCollidable(true);

                            if (InAnimation)
                            {
                                physics.ImpactMuteTimer = 0.5f;
                                physics.SetGravity(true);
                            }
                        }

                        if (skeletalModel)
                        {
                            skeletalModel.ResetAnimationCullMode();
                            skeletalModel.ResetOffscreenAnimation();
                            skeletalModel.StopAnimation();
                        }

                        if (HasModel)
                        {
                            if (Model.Interaction)
                            {
                                Model.Interaction.SetSelectable(true);
                            }
                        }

                        if (ApplyingPose)
                            ApplyingPose = false;

                        if (InAnimation)
                            InAnimation = false;
                    }

                    // Clearing updateBounds ends the pipeline, and ShouldSleep may then let the
                    // entity sleep.
                    updateBounds = false;
                    ApplyUpdateBoundFlags = false;
                }
                else if (InAnimation)
                {
                    UpdateBounds(boundsFlags);
                }
            }
        }

        /// <summary>
        /// Completion callback for death and throw clips; it allows the next FixedUpdate to run the
        /// final bounds pass.
        /// </summary>
        private void OnCompleteAnimation()
        {
            ApplyUpdateBoundFlags = true;
        }

        /// <summary>
        /// Requests bounds from the skeletal model for the given flags, moves the sphere collider
        /// when collider bounds are included, and reshapes the fire effect while the body burns.
        /// </summary>
        private void UpdateBounds(EntityModelBoundsFlags boundsFlags)
        {
            Bounds bounds = skeletalModel.UpdateBounds(boundsFlags);

            if ((boundsFlags & EntityModelBoundsFlags.Collider) != 0)
            {
                UpdateCollision(bounds);
            }

            if (TryGetComponent(EntityComponentFlags.Flammable, out EntityFlammable flammable))
            {
                if (flammable.IsBurning)
                {
                    var center = bounds.center;
                    var size = bounds.size;

                    size.x = size.z * fireScale.x;
                    size.y = size.x * fireScale.y;
                    size.z = size.y * fireScale.z;

                    bounds.center = center;
                    bounds.size   = size;

                    flammable.SetFireFXShape(bounds);
                }
            }
        }
        /// <summary>
        /// Moves only a sphere collider: its centre follows the model bounds horizontally, sits at
        /// the radius minus the ground gap vertically, and is then shifted by colliderOffset. With
        /// radius 0.5 and ground 0.1 below, the local y becomes 0.4 before the offset.
        /// </summary>
        private void UpdateCollision(Bounds bounds)
        {
            if (TryGetComponent(EntityComponentFlags.Physics, out PhysicsBehaviour physicsBehaviour))
            {
                if (physicsBehaviour.Collider)
                {
                    if (physicsBehaviour.Collider is SphereCollider sphereCollider)
                    {
                        Vector3 pos = tr.position;
                        float rad = sphereCollider.radius;

                        if (physicsBehaviour.TryGetGroundSurface(pos, rad, out SurfaceContact groundSurface))
                        {
                            rad -= groundSurface.distance;
                        }

                        // The bounds centre is in world space, so it is converted into the
                        // collider transform's local space before being used as a centre offset.
                        var spherePos = sphereCollider.transform.InverseTransformPoint(bounds.center);
                        spherePos.y = rad;
                        spherePos += colliderOffset;

                        sphereCollider.enabled = true;
                        physicsBehaviour.SetCollisionCenterOffset(spherePos);
                    }
                }
            }
        }
        /// <summary>
        /// Keeps the entity awake while a blood stain is pending or the bounds pipeline has not
        /// finished.
        /// </summary>
        protected override bool ShouldSleep()
        {
            if (bloodStainTimer > 0f)
                return false;
            if (updateBounds)
                return false;

            return true;
        }

        /// <summary>
        /// Adds to the list without a duplicate check, so assigning the same entity twice lists it
        /// twice.
        /// </summary>
        public void AssignAttachment(EntityBehaviour entity)
        {
            if (!CachedAttachments)
            {
                attachments = new List<EntityBehaviour>();
                CachedAttachments = true;
            }

            attachments.Add(entity);
        }
        /// <summary>
        /// Spawns one entity per spawner and pins it to its target model part as a kinematic,
        /// non-colliding, gravity-free body. Only entities with a PhysicsBehaviour join the
        /// attachment list, but selection is turned off on every spawned entity that has an
        /// interaction model.
        /// </summary>
        public void SpawnAttachments()
        {
            if (spawners.Length <= 0)
                return;

            if (!CachedAttachments)
            {
                attachments = new List<EntityBehaviour>();
                CachedAttachments = true;
            }

            EntityBehaviour entity;
            PhysicsBehaviour physicsBehaviour;
            foreach (EntitySpawn entitySpawn in spawners)
            {
                entity = entitySpawn.Spawn();
                if (entity.TryGetComponent(out physicsBehaviour))
                {
                    physicsBehaviour.SetInterpolation(RigidbodyInterpolation.None);
                    physicsBehaviour.SetAttached(entitySpawn.TargetModel, entitySpawn.Attachment);
                    physicsBehaviour.SetCollidable(false);
                    physicsBehaviour.SetGravity(false);
                    physicsBehaviour.SetKinematic(true);

                    attachments.Add(entity);
                }

                if (entity.Model && entity.Model.Interaction)
                {
                    entity.Model.Interaction.SetSelectable(false);
                }
            }
        }
        /// <summary>
        /// Undoes the pinning done by SpawnAttachments: each attachment becomes a free, colliding,
        /// gravity-driven body again, and the list is emptied.
        /// </summary>
        public void ClearAttachments()
        {
            if (AttachmentCount > 0)
            {
                for (int i = 0; i < attachments.Count; i++)
                {
                    if (attachments[i] is ItemPickup itemPickup)
                    {
                        itemPickup.ClearAttachment();
                    }

                    PhysicsBehaviour physicsBehaviour = attachments[i].PhysicsBehaviour;
                    if (physicsBehaviour)
                    {
                        physicsBehaviour.ClearAttached();
                        physicsBehaviour.ResetInterpolation();
                        physicsBehaviour.SetCollidable(true);
                        physicsBehaviour.SetKinematic(false);
                        physicsBehaviour.SetGravity(true);
                    }
                }

                attachments.Clear();
            }
        }
        /// <summary>
        /// Deactivates attachments but keeps them listed, so saving, select and destroy still see
        /// them.
        /// </summary>
        public void DisableAttachments()
        {
            if (AttachmentCount > 0)
            {
                for (int i = 0; i < attachments.Count; i++)
                {
                    attachments[i].gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Copies the owner's config and death time from the dying entity so that TimeSinceDeath
        /// and saving describe the original owner.
        /// </summary>
        public virtual void SetOwner(EntityBehaviour entityBehaviour)
        {
            ownerType = entityBehaviour.Config;
            ownerDeathTime = entityBehaviour.Health.DeathTime;
        }
        /// <summary>
        /// The reaction target is only made reactive when it accepts the instigator.
        /// </summary>
        public void SetInstigator(GameObject instigator)
        {
            this.instigator = instigator;

            if (suspiciousTarget && 
                suspiciousTarget.TrySetInstigator(instigator))
            {
                suspiciousTarget.SetReactive(true);
            }
        }

        /// <summary>
        /// Freezes the corpse in a pose by setting the motion layer's 1D blend position to the pose
        /// index, so index 2 becomes blend position 2.0. Collision and clipping are turned off
        /// until FixedUpdate runs the final pass one frame later. TryInitialize comes first so this
        /// also works when called from LoadData before Start.
        /// </summary>
        public virtual void SetCorpsePose(int poseIndex)
        {
            TryInitialize();
            corpsePoseIndex = poseIndex;

            if (TryGetComponent(EntityComponentFlags.Physics, out PhysicsBehaviour physics))
            {
                physics.SetCollidable(false);
            }

            if (clipHandler)
            {
                clipHandler.enabled = false;
            }

            if (skeletalModel)
            {
                if (skeletalModel.TryGetAnimationGraph(out AnimationPlayableGraph animationGraph) &&
                    animationGraph.TryGetLayer(AnimationIDs.Layer_Motion, out AnimationBlendLayer motionLayer))
                {
                    float poseIndex1d = corpsePoseIndex * 1f;

                    // Animation is forced to run offscreen so the blend can settle even when the
                    // corpse is not visible; the final bounds pass resets these settings.
                    skeletalModel.SetAnimationCullMode(AnimatorCullingMode.AlwaysAnimate);
                    skeletalModel.SetOffscreenAnimation(true);

                    motionLayer.SetNodeBlendPositionX(0, AnimationNodeTypes.BlendTree1D, poseIndex1d, true);

                    updateBounds = true;
                    frameDelayCount = 1;

                    InAnimation = false;
                    ApplyingPose = true;

                    Wake();
                }
            }

            // Set even when no animation graph or motion layer is found, so Start will not try the
            // pose again.
            HasAppliedPose = true;
        }
        /// <summary>
        /// Picks the first config animation property matching the damage event's condition and
        /// critical flags, or falls back to the generic Death_Enter clip. Selection is blocked and
        /// delayed for the duration, and the clip handler is enabled to clip bounds while the body
        /// moves.
        /// </summary>
        public virtual void PlayDeathAnimation(DamageEventInfo damageEvent)
        {
            TryInitialize();

            if (physicsBehaviour)
            {
                // Only a damage event with the Gravity condition lets the body fall and collide
                // during the animation.
                isFalling = damageEvent.HasConditionFlags(DamageConditionFlags.Gravity);
                physicsBehaviour.SetGravity(isFalling);
                physicsBehaviour.SetCollidable(isFalling);
            }

            if (HasModel)
            {
                if (base.model.Interaction)
                {
                    base.model.Interaction.SetSelectable(false);
                    base.model.Interaction.SelectDelayTimer = config.SelectDelay;
                }

                if (clipHandler)
                {
                    clipHandler.enabled = true;
                    clipBounds = true;
                }

                if (skeletalModel)
                {
                    if (TryGetAnimationProperty(damageEvent.conditionFlags, damageEvent.criticalFlags, out var property))
                    {
                        PlayAnimationProperty(property, skeletalModel, instigator);
                    }
                    else if (skeletalModel)
                    {
                        AnimationPlayParameters animParams = skeletalModel.GetAnimationParams();
                        animParams.animationId = AnimationIDs.Death_Enter;
                        animParams.blendFlags = AnimationBlendFlags.BlendIn;
                        skeletalModel.PlayAnimation(animParams, OnCompleteAnimation);
                        skeletalModel.SetAnimationCullMode(AnimatorCullingMode.AlwaysAnimate);
                        skeletalModel.SetOffscreenAnimation(true);

                        InAnimation = true;
                    }

                    updateBounds = true;
                }

                Wake();
            }
        }
        /// <summary>
        /// Resets a non-zero pose to blend position 0, then plays either the throw clip on the
        /// action layer, which reports completion, or the drop clip. The bounds pipeline restarts
        /// only when a throw was played or a pose was actually reset; a drop from pose 0 leaves
        /// bounds untouched.
        /// </summary>
        public virtual void ThrowCorpse(bool doThrow)
        {
            if (skeletalModel)
            {
                AnimationPlayParameters animationParams = skeletalModel.GetAnimationParams();
                bool success = false;

                if (corpsePoseIndex != 0 &&
                    skeletalModel.TryGetAnimationGraph(out AnimationPlayableGraph animationGraph) &&
                    animationGraph.TryGetLayer(AnimationIDs.Layer_Motion, out AnimationBlendLayer motionLayer))
                {
                    corpsePoseIndex = 0;

                    motionLayer.SetNodeBlendPositionX(0, AnimationNodeTypes.BlendTree1D, 0f, true);
                    success = true;
                }

                if (doThrow)
                {
                    animationParams.animationId = AnimationIDs.Physics_Carry_Throw;
                    animationParams.layerId = AnimationIDs.Layer_Action;
                    animationParams.orderFlags = AnimationOrderFlags.Interrupt;
                    animationParams.speed = config.ThrowAnimationSpeed;
                    animationParams.blendFlags = AnimationBlendFlags.None;

                    success = true;

                    skeletalModel.PlayAnimation(animationParams, OnCompleteAnimation);
                }
                else
                {
                    skeletalModel.PlayAnimation(droppedAnimId);
                    // The drop animation has no completion callback, so bounds are finalised one
                    // FixedUpdate after the pose reset.
                    if (success)
                        frameDelayCount = 1;
                }

                if (success)
                {
                    skeletalModel.SetAnimationCullMode(AnimatorCullingMode.AlwaysAnimate);
                    skeletalModel.SetOffscreenAnimation(true);

                    InAnimation = true;
                    updateBounds = true;

                    Wake();
                }
            }
        }

        /// <summary>
        /// Checks config entries in order and returns the first one whose condition and critical
        /// flags both match, so entry order sets priority.
        /// </summary>
        private bool TryGetAnimationProperty(DamageConditionFlags conditionFlags, DamageCriticalFlags criticalFlags, out 
                                             EntityCorpseConfig.AnimationProperty property)
        {
            int count = config.AnimationPropertyCount;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    property = config.GetAnimationProperty(i);
                    if (property.HasConditionFlags(conditionFlags) &&
                        property.HasCriticalFlags(criticalFlags))
                    {
                        return true;
                    }
                }
            }

            property = null;
            return false;
        }
        /// <summary>
        /// Plays the property's clip if it has one; with no clip, ApplyUpdateBoundFlags is set at
        /// once so the next FixedUpdate finalises bounds. It then applies the optional collider
        /// parameters, physics settings, sound and model effects.
        /// </summary>
        private void PlayAnimationProperty(EntityCorpseConfig.AnimationProperty property, 
                                           EntitySkeletalModel skeletalModel, GameObject instigator)
        {
            TryInitialize();

            currentAnimation = property;

            if (skeletalModel && property.Animation.Length > 0)
            {
                skeletalModel.PlayAnimationProperty(property.Animation, OnCompleteAnimation);
                skeletalModel.SetOffscreenAnimation(true);
                skeletalModel.SetAnimationCullMode(AnimatorCullingMode.AlwaysAnimate);

                InAnimation = true;
            }
            else
            {
                ApplyUpdateBoundFlags = true;
            }

            if (property.ApplyCollider && TryGetComponent(out colliderController))
            {
                colliderController.SetParameters(property.ColliderParams);
            }

            if (TryGetComponent(EntityComponentFlags.Physics, out PhysicsBehaviour physics))
            {
                physics.SetCollidable(true);
                physics.SetGravity(property.HasGravity);
                physics.SetKinematic(property.IsKinematic);
            }

            if (property.SoundAsset &&
                TryGetComponent(EntityComponentFlags.Sound, out EntitySound entitySound) &&
                entitySound.TryGetChannelSource(property.SoundChannel, out Elnevel.Sound.SoundSource soundSource))
            {
                soundSource.Play(property.SoundAsset, instigator);
            }

            if (property.ModelFX.Length > 0)
            {
                base.model.PlayFXArray(property.ModelFX);
            }
        }

        /// <summary>
        /// Casts up to bloodDripDistance straight down from the renderer bounds centre onto
        /// bloodLayer. No stain is made while the countdown runs, when the config has no stain
        /// prefab, or while the body burns.
        /// </summary>
        protected bool TryCreateBloodStain(out BloodStain bloodStain)
        {
            if (bloodStainTimer > 0f)
            {
                bloodStain = null;
                return false;
            }

            if (config.BloodStain == null)
            {
                bloodStain = null;
                return false;
            }

            if (flammable && flammable.IsBurning)
            {
                bloodStain = null;
                return false;
            }

            Bounds bounds = skeletalModel.SkinnedMeshRenderer.bounds;
            if (UnityEngine.Physics.Raycast(bounds.center, Vector3.down, out RaycastHit hitInfo,
                                bloodDripDistance, bloodLayer))
            {
                // Lifts the stain 0.02 units off the surface along the hit normal so it sits above
                // the geometry it landed on.
                Vector3 position = hitInfo.point + hitInfo.normal * 0.02f;
                Quaternion rotation = Quaternion.LookRotation(hitInfo.normal);

                if (config.LandFX)
                {
                    GameObjectGenerator.Create<VFXSystem>(config.LandFX, 
                                                          position, rotation)
                                       .Play();
                }

                bloodStain = GameObjectGenerator.Create<BloodStain>(config.BloodStain, 
                                                                    position, Quaternion.LookRotation(hitInfo.normal));
                bloodStain.TryGetComponent(out AIReactionTarget reactionTarget);
                return true;
            }

            bloodStain = null;
            return false;
        }

        /// <summary>
        /// Alignment only applies while the physics body is awake.
        /// </summary>
        private bool ShouldAlignToGround()
        {
            if (TryGetComponent(EntityComponentFlags.Physics, out PhysicsBehaviour physics) && physics.IsAwake)
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// The probe length is the body's half-depth plus 0.25. A hit whose normal is 5 degrees or
        /// more from world up counts as a slope, and its normal is stored for AlignToGroundNormal.
        /// </summary>
        private bool IsOnSlope()
        {
            Vector3 startPos = tr.position + (Vector3.up * 0.25f);
            Vector3 direction = Vector3.down;
            float checkDistance = GetSlopeCheckDistance() + 0.25f;

            if (UnityEngine.Physics.Raycast(tr.position, direction, out RaycastHit hitInfo, checkDistance, slopeLayer))
            {
                groundNormal = hitInfo.normal;
                return Vector3.Angle(Vector3.up, groundNormal) >= slopeAngleMin;
            }

            return false;
        }
        /// <summary>
        /// Uses the skinned renderer's z extent when there is one, otherwise the model bounds, and
        /// 0 if neither applies.
        /// </summary>
        private float GetSlopeCheckDistance()
        {
            float distance = 0f;

            if (skeletalModel.SkinnedMeshRenderer)
            {
                distance = skeletalModel.SkinnedMeshRenderer.bounds.extents.z;
            }
            else if (base.model)
            {
                distance = base.model.GetBounds().extents.z;
            }

            return distance;
        }

        /// <summary>
        /// Probes from one radius above the body over radius plus 0.5, then places the body on the
        /// hit point raised by the property's snap height.
        /// </summary>
        private void SnapToGroundNormal(float groundSnapHeight)
        {
            if (TryGetComponent(EntityComponentFlags.Physics, out PhysicsBehaviour physics) && physics.Collider)
            {
                if (physics.Collider is SphereCollider sphereCollider)
                {
                    if (physics.TryGetGroundSurface(tr.position + new Vector3(0f, sphereCollider.radius, 0f),
                        sphereCollider.radius + 0.5f, out SurfaceContact groundSurface))
                    {
                        Vector3 pos = groundSurface.point;
                        pos.y += groundSnapHeight;
                        tr.position = pos;
                    }
                }
            }
        }
        /// <summary>
        /// Crossing the current right axis with the ground normal gives a forward that lies in the
        /// surface plane, so the body tilts onto the slope while keeping its heading. If right is
        /// parallel to the normal, the cross product is zero and the rotation is left as it is.
        /// </summary>
        public void AlignToGroundNormal()
        {
            float dot = Vector3.Dot(tr.forward, groundNormal);
            float angle = Vector3.Angle(tr.forward, groundNormal);

            // Project the new forward axis onto the target surface.
            // This allows rotation to be preserved.
            Vector3 newForward = Vector3.Cross(tr.right, groundNormal);
            if (newForward != Vector3.zero)
            {
                tr.rotation = Quaternion.LookRotation(newForward);
            }
        }

        /// <summary>
        /// Serialized corpse state; deathTime holds the elapsed seconds since death and the
        /// attachments array keeps list order with default ids for unresolved entries.
        /// </summary>
        private struct StateData
        {
            public string ownerType;
            public int poseIndex;
            public SaveObjectId instigatorId;
            public SaveObjectId[] attachments;
            public float deathTime;
        }
    }
}
