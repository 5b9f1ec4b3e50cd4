/*
 * Tracks whether an entity is on fire and spreads fire between entities through collisions,
 * triggers and fire sources. Contacts with other flammables are counted per entity in
 * touchCountDict and listed in touchList. Each update, while not burning and once touchDelayTimer
 * has run out, the component checks the active fire source first and then each touched burning
 * flammable, and calls Ignite when one qualifies. While burning, it applies BurnDamage every
 * BurnInterval until Lifetime runs out, then calls Douse. Ignite and Douse switch isBurning, spawn
 * or return the fire VFX, and add or remove the self stim tag; the burning state and the
 * instigator go through the save system.
 */
using FullSerializer;
using Elnevel.Saving;
using Elnevel.Sound;
using System;
using System.Collections.Generic;
using Elnevel.World;
using Elnevel.World.Lighting;
using Elnevel.VFX;
using UnityEngine;

namespace Elnevel.Entity
{
    public class EntityFlammable : EntityComponent, ISaveComponent
    {
        /// <summary>
        /// Largest angle in degrees between a contact normal and world up for which a surface
        /// counts as upward-facing and can receive contact fire in OnCollisionEnter.
        /// </summary>
        private const float contactNormalAngle = 45f;

        /// <summary>
        /// Layers a burning entity can set contact fire on when it collides with a flammable
        /// surface that is not an entity.
        /// </summary>
        private static LayerMask contactFireMask = LayerHelper.CreateMask(LayerTypes.World, LayerTypes.PassThrough, LayerTypes.Platform);

        /// <summary>
        /// The "burning" property reads and sets the fire state, while the "douse" property can
        /// only put the fire out; both report 1 when burning and 0 otherwise.
        /// </summary>
        private static readonly PropertyName componentId = "component_flammable";
        private static readonly PropertyName burningPropertyId = "burning";
        private static readonly PropertyName dousePropertyId = "douse";

        [SerializeField]
        private FlammableConfig config;

        [SerializeField]
        private bool startBurning;

        [SerializeField]
        private bool debugMode;

        [Header("FX")]
        [SerializeField]
        private Transform flameContainer;

        [SerializeField]
        private bool useModelBounds;

        [SerializeField]
        private float fxScaleMultiplier = 1;

        [SerializeField]
        private Vector3 orientation;

        [SerializeField]
        private Vector3 fxPositionOffset;

        /// <summary>
        /// Seconds OnFlammableTouch waits between ignition rolls and touch damage, unless it is
        /// called with ignoreTouchTimer.
        /// </summary>
        protected const float touchCooldown = 2.5f;
        protected bool isBurning = false;

        /// <summary>
        /// Seconds since the last Ignite call, compared against Lifetime here and against
        /// SelfImmolationGraceTime by other flammables in IsValidFlammable.
        /// </summary>
        private float burnTimer;
        /// <summary>
        /// Counts down to the next burn damage tick while burning.
        /// </summary>
        private float burnIntervalTimer;

        /// <summary>
        /// Counts down before contact can ignite this entity; it is set to TouchDelayTime in Start
        /// and when the last contact leaves, and to a source's SpreadContactTime in SetFireSource.
        /// </summary>
        private float touchDelayTimer;
        protected float touchTimer;

        /// <summary>
        /// Touch flags copied from the last fire source in SetFireSource and passed to Ignite from
        /// OnUpdate.
        /// </summary>
        private FlammableTouchFlags lastTouchFlags;

        private VFXSystem fxInstance;
        protected EntityHealth health;

        /// <summary>
        /// Number of overlapping contacts per entity, so an entity touching through several
        /// colliders is removed only after its last exit; touchList holds the same entities for
        /// indexed backwards iteration, and both stay null until InitializeTouch sets
        /// HasInitializedTouch.
        /// </summary>
        private Dictionary<EntityBehaviour, int> touchCountDict;
        private List<EntityBehaviour> touchList;

        /// <summary>
        /// Fire source set by SetFireSource; it is cleared once it stops burning, both during burn
        /// ticks and on Douse.
        /// </summary>
        private FireSource activeFireSource;
        private GameObject lastSource;

        protected GameObject lastInstigator = null;

        /// <summary>
        /// Fire sources found among this entity's children at initialization, used by
        /// IsValidFlammable to keep fires this entity started from lighting it during the grace
        /// time.
        /// </summary>
        protected List<FireSource> entityFireSources = null;

        protected FlammableConfig Config => config;

        private bool HasInitializedTouch { get; set; } = false;

        public bool IsBurning => isBurning;
        /// <summary>
        /// A burning entity can be carried only when the config allows carrying while on fire.
        /// </summary>
        public bool CanCarry => !isBurning || config.CanCarryOnFire;
        public bool InstantIgnite => config.instantIgnite;
        public bool CanSpread => config.canSpread;
        public float SpreadContactTime => config.SpreadContactTime;
        public float TouchDelayTime => config.TouchDelayTime;
        public LayerMask IgniteLayers => config.IgniteLayers;

        /// <summary>
        /// False when there is no entity behaviour or physics behaviour; being in water cancels
        /// Ignite and skips contact ignition in OnUpdate.
        /// </summary>
        private bool InWater => HasEntityBehaviour && entityBehaviour.PhysicsBehaviour && entityBehaviour.PhysicsBehaviour.InWater;

        public float TouchIgniteChance => config.TouchIgniteChance;
        public FlammableTouchFlags TouchFlags => config.TouchFlags;

        public LayerMask TouchLayers => config.TouchLayers;

        public Vector3 Position => tr.position;

        public GameObject Instigator
        {
            get => lastInstigator;
            set => lastInstigator = value;
        }

        public string LoadID => loadId;

        /// <summary>
        /// Only burning flammables are saved, so an entity with no saved entry loads as not
        /// burning.
        /// </summary>
        public bool ShouldSave => isBurning;

        public SaveVersion SaveVersion => saveVersion;

        public SaveComponentFlags SaveFlags => SaveComponentFlags.None;
    
        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

        private const string loadId = "flammable";

        private struct StateData
        {
            public bool burning;
            public SaveObjectId instigatorId;
        }
    
        /// <summary>
        /// The instigator is stored as a save id; when it has none, instigatorId stays default and
        /// LoadData falls back to this object.
        /// </summary>
        public object SaveData()
        {
            var data = new StateData
            {
                burning = this.isBurning,
                instigatorId = default
            };

            if (lastInstigator && SaveLoadManager.TryGetGameObjectSaveId(lastInstigator, out var instigatorID))
            {
                data.instigatorId = instigatorID;
            }
            return data;
        }
    
        public void LoadData(object dataIn)
        {
            // lastInstigator is restored before Ignite, so the reloaded fire keeps the saved
            // instigator.
            StateData data = (StateData)dataIn;

            if (SaveLoadManager.TryFindGameObject(data.instigatorId, out GameObject instigatorGO))
            {
                lastInstigator = instigatorGO;
            }
            else
            {
                lastInstigator = gameObject;
            }

            if (data.burning)
            {
                Ignite(lastInstigator);
            }
        }
    
        public override PropertyName GetComponentId() => componentId;

        /// <summary>
        /// Child fire sources are collected once, so sources added later are not in
        /// entityFireSources. Subscribing to OnKilled makes death put the fire out, and
        /// OnPreDestroy removes the subscription.
        /// </summary>
        protected override void OnEntityInitialize()
        {
            lastInstigator = gameObject;
            
            entityFireSources = new List<FireSource>(entityBehaviour.GetComponentsInChildren<FireSource>());

            if (entityBehaviour.Health)
            {
                health = entityBehaviour.Health;
                health.OnKilled += OnKilled;
            }

            SaveLoadManager.AddSaveComponent(gameObject, this);
        }

        protected override void AddProperties()
        {
            AddProperty(new EntityProperty(burningPropertyId, SetBurningPropertyValue, GetBurningPropertyResult));
            AddProperty(new EntityProperty(dousePropertyId, SetDousePropertyValue, GetBurningPropertyResult));
        }

        private void InitializeTouch()
        {
            touchCountDict = new Dictionary<EntityBehaviour, int>();
            touchList = new List<EntityBehaviour>();
            HasInitializedTouch = true;
        }

        /// <summary>
        /// A config of any other type is ignored and the current one is kept.
        /// </summary>
        public override void SetConfiguration(EntityComponentConfig config)
        {
            if (config is FlammableConfig fConfig)
            {
                this.config = fConfig;
            }
        }

        private void Start()
        {
            // Contacts made in the first frames cannot ignite the entity until TouchDelayTime has
            // elapsed.
            touchDelayTimer = config.TouchDelayTime;

            if (startBurning)
            {
                Ignite(gameObject);
            }
        }

        protected override void OnUpdate(float deltaTime)
        {
            if (touchTimer > 0)
            {
                touchTimer -= deltaTime;
            }

            if (touchDelayTimer > 0f)
            {
                touchDelayTimer -= deltaTime;
            }

            if (!isBurning)
            {
                // Contact ignition is tested only after the delay has run out and while there is a
                // fire source or at least one touched entity.
                if (touchDelayTimer <= 0f && (activeFireSource || HasInitializedTouch && touchList.Count > 0))
                {
                    if (!InWater)
                    {
                        bool igniteHit = false;

                        // The active fire source takes priority, and when it ignites, the touch
                        // list is not scanned this frame.
                        if (activeFireSource && activeFireSource.IsBurning && !activeFireSource.ShouldIgnore(gameObject))
                        {
                            lastSource = activeFireSource.gameObject;
                            igniteHit = true;
                        }
                        else
                        {
                            if (HasInitializedTouch && touchList.Count > 0)
                            {
                                // The loop runs backwards so ClearFlammableContact can remove null
                                // entries without skipping the next element.
                                for (int i = touchList.Count - 1; i >= 0; i--)
                                {
                                    var entity = touchList[i];
                                    if (entity == null)
                                    {
                                        ClearFlammableContact(entity);
                                        continue;
                                    }

                                    // A neighbour counts only when this entity may receive spread,
                                    // the neighbour is burning and may send spread, and
                                    // IsValidFlammable does not reject it for self-immolation.
                                    if (HasSpreadContactFlags(FlammableSpreadFlags.Receive) && entity.TryGetComponent(out EntityFlammable entityFlammable) &&
                                        entityFlammable.IsBurning && entityFlammable.HasSpreadContactFlags(FlammableSpreadFlags.Send) &&
                                        IsValidFlammable(entityFlammable))
                                    {
                                        // A burning neighbour whose IgniteLayers include this
                                        // object lights it outright, while one whose TouchLayers
                                        // include it only gets a chance roll through
                                        // OnFlammableTouch. When there are several hits,
                                        // lastSource ends as the one found last, which is the
                                        // lowest index.
                                        if (entityFlammable.IsValidIgniteTarget(gameObject))
                                        {
                                            lastSource = entityFlammable.gameObject;
                                            igniteHit = true;
                                        }
                                        else if (entityFlammable.IsValidTouchTarget(gameObject))
                                        {
                                            OnFlammableTouch(entity, entityFlammable, false);
                                        }
                                    }
                                }
                            }
                        }

                        if (igniteHit)
                        {
                            Ignite(lastSource, lastInstigator, lastTouchFlags);
                        }
                    }
                }
            }
            else
            {
                burnTimer += deltaTime;           
                // A Lifetime of -1 means the fire never burns out on its own; with Lifetime 10,
                // Douse runs on the first update where burnTimer reaches 10.
                if (config.Lifetime == -1f || burnTimer < config.Lifetime)
                {
                    burnIntervalTimer -= deltaTime;
                    if (burnIntervalTimer <= 0f)
                    {
                        // A fire source that has gone out is dropped so it no longer keeps the
                        // entity awake or takes part in OnUpdate.
                        if (activeFireSource && !activeFireSource.IsBurning)
                        {
                            ClearFireSource();
                        }

                        if (health && config.BurnDamage)
                        {
                            health.TakeDamage(config.BurnDamage, lastInstigator, gameObject);
                        }

                        // Adding instead of assigning keeps the tick rate steady: with
                        // BurnInterval 1 and a timer that reached -0.1, the next tick comes 0.9 s
                        // later.
                        burnIntervalTimer += config.BurnInterval;
                    }
                }
                else
                {
                    Douse();
                }
            }
        }

        /// <summary>
        /// The component stays awake while either timer runs, while it is burning, or while it is
        /// out of water with a fire source or contacts to test. Otherwise it may sleep until
        /// Ignite, SetFireSource, AddFlammableContact or OnFlammableTouch calls Wake.
        /// </summary>
        protected override bool ShouldSleep()
        {
            if (touchTimer > 0f || touchDelayTimer > 0f)
            {
                return false;
            }

            if (isBurning)
            {
                return false;
            }
            else
            {
                if (!InWater && (activeFireSource || HasInitializedTouch && touchList.Count > 0))
                {
                    return false;
                }
            }
            return true;
        }

        public bool IsValidIgniteTarget(GameObject target) => LayerHelper.Contains(config.IgniteLayers, target);

        /// <summary>
        /// Rejects a burning flammable whose instigator is one of this entity's own child fire
        /// sources until that flammable has burned for this entity's SelfImmolationGraceTime. For
        /// example, with a grace time of 1 s, another flammable that has burned for 0.4 s gives
        /// false and one that has burned for 1 s gives true. A flammable with no instigator is
        /// accepted.
        /// </summary>
        public bool IsValidFlammable(EntityFlammable flammable)
        {
            if (flammable.Instigator == null)
            {
                return true;
            }

            var count = entityFireSources.Count;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    if (flammable.Instigator == entityFireSources[i].gameObject)
                    {
                        if (flammable.burnTimer < config.SelfImmolationGraceTime)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        public bool IsValidTouchTarget(GameObject target) => LayerHelper.Contains(config.TouchLayers, target);

        public bool HasTouchPhysicsFlag(FlammablePhysicsTouchFlags touchPhysicsFlag) => (config.TouchPhysicsFlags & touchPhysicsFlag) != 0;

        public bool HasSpreadContactFlags(FlammableSpreadFlags flags) => config.HasSpreadContactFlags(flags);


        /// <summary>
        /// Returns false when the target is in water, true when TouchFlags has Ignite, and true
        /// with Contact only while this flammable is itself burning.
        /// </summary>
        public bool CanIgnite(EntityFlammable targetFlammable)
        {
            if (targetFlammable.InWater)
            {
                return false;
            }

            if ((TouchFlags & FlammableTouchFlags.Ignite) != 0)
            {
                return true;
            }
            else if (isBurning && (TouchFlags & FlammableTouchFlags.Contact) != 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null when no fire effect is configured, so callers test the result before using
        /// it.
        /// </summary>
        private VFXSystem CreateFireFX()
        {
            if (config.fireFX == null)
            {
                return null;
            }

            Transform parent = flameContainer ? flameContainer : entityBehaviour.Transform;
            Vector3 position = parent.position;
            Quaternion rotation = parent.rotation;

            // With model bounds, fxPositionOffset is added in world space to the bounds centre;
            // otherwise it is a local offset from the parent.
            if (entityBehaviour.Model && useModelBounds)
            {
                position = entityBehaviour.Model.GetBounds().center + fxPositionOffset;
            }
            else
            {
                position = parent.TransformPoint(fxPositionOffset);
            }

            VFXSystem fx = GameObjectGenerator.Create(config.fireFX, position, rotation, parent, true);

            if (fxScaleMultiplier != 1)
            {
                fx.SetScaleModifier(fxScaleMultiplier);
            }

            if (entityBehaviour.Model && entityBehaviour.Model.RoomListener)
            {
                fx.SetRoomListener(entityBehaviour.Model.RoomListener);
            }

            if (config.setParticleMesh && entityBehaviour.Model.RendererGroup.TryGetSkinnedMeshRenderer(out var smr))
            {
                fx.SetParticleMeshShape(smr);
                fx.SetPrewarm(config.prewarmParticles);
            }

            // BoundsScale scales the emission shape per axis: a bounds size of (2, 2, 2) with
            // BoundsScale (0.5, 1, 0.5) gives (1, 2, 1).
            if (useModelBounds)
            {
                var bounds = entityBehaviour.Model.GetBounds();
                bounds.size = Vector3.Scale(bounds.size, config.BoundsScale);
                fx.SetShapeBounds(bounds);
            }
            else
            {
                fx.ResetShapeBounds();
            }

            if (config.lockOrientation && fx.LockOrientator)
            {
                fx.LockOrientator.SetTarget(entityBehaviour.Transform, fxPositionOffset, Vector3.forward);
            }

            if (fx.TryGetComponent(out LightSource lightSource))
            {
                // The fire's light becomes the priority light of the model's probe lighting.
                if (entityBehaviour.Model && entityBehaviour.Model.ProbeLighting)
                {
                    entityBehaviour.Model.ProbeLighting.SetPriorityLight(lightSource);
                }
            }

            if (fx.TryGetComponent(out SoundSource soundSource))
            {
                soundSource.SetVolume(config.fireVolume, true);
            }
            return fx;
        }

        public void SetFireFXShape(Bounds bounds)
        {
            if (fxInstance)
            {
                fxInstance.SetShapeBounds(bounds);
            }
        }

        public void SetBurning(bool burning, GameObject instigator)
        {
            if (burning)
            {
                Ignite(instigator);
            }
            else
            {
                Douse();
            }
        }

        /// <summary>
        /// Treats the entity itself as the source and uses Contact flags.
        /// </summary>
        public void Ignite(GameObject instigator) => Ignite(gameObject, instigator, FlammableTouchFlags.Contact);

        /// <summary>
        /// The call does nothing when the entity is in water, inactive, ignored by the active fire
        /// source, dead, or carrying a blocker stim tag. burnTimer resets even when the entity is
        /// already burning, so igniting a burning entity restarts its Lifetime; everything below
        /// runs only when the entity changes from not burning to burning.
        /// </summary>
        public void Ignite(GameObject source, GameObject instigator, FlammableTouchFlags igniteFlags)
        {
            if (InWater)
            {
                return;
            }

            if (!gameObject.activeInHierarchy)
            {
                return;
            }

            if (activeFireSource && activeFireSource.ShouldIgnore(gameObject))
            {
                return;
            }

            if (entityBehaviour.TryGetComponent(EntityComponentFlags.Health, out EntityHealth entityHealth) && entityHealth.IsDead)
            {
                return;
            }

            if (HasBlockerStimTag())
            {
                return;
            }

            burnTimer = 0f;

            if (!isBurning)
            {
                // A fire source behind the source object passes its spreadable stim tags to this
                // entity's stim receiver.
                if (source && source.TryFindEntity(out FireSource fireSource) && entityBehaviour.TryGetComponent(EntityComponentFlags.StimReceiver, out EntityStimReceiver attachStimReceiver))
                {
                    attachStimReceiver.TryReact(fireSource.SpreadableStimTags, source, instigator);
                }

                if (TryGetComponent(out EntityCorpse entityCorpse))
                {
                    entityCorpse.ClearAttachments();
                }

                if (config.SelfStimTag && TryGetComponent(out EntityStimReceiver entityStimReceiver))
                {
                    entityStimReceiver.AddStimTag(config.SelfStimTag, instigator);
                }

                lastInstigator = instigator;
                // OnIgnite runs with lastInstigator already updated but before isBurning is set.
                OnIgnite(instigator);

                if (activeFireSource && activeFireSource.IsBurning)
                {
                    // The active fire source pays fireCost from its health for each entity it
                    // lights.
                    activeFireSource.ModifyHealth(-config.fireCost);
                }

                isBurning = true;
                fxInstance = CreateFireFX();
                if (fxInstance)
                {
                    fxInstance.Play();
                }

                if (config.flameMaterial && entityBehaviour.Model)
                {
                    entityBehaviour.Model.SetSpecialFXColor(config.flameMaterial.color);
                }

                // The first damage tick comes after a random 0.1 s to BurnInterval, so entities
                // lit together do not take damage on the same frame.
                burnIntervalTimer = MathHelper.RandomFloat(0.1f, config.BurnInterval);

                Wake();
            }
        }

        private bool HasBlockerStimTag()
        {
            // True only when the entity has a stim receiver carrying any of the configured blocker
            // tags; an empty blocker list never blocks.
            if (HasEntityBehaviour && config.BlockerStimTags.Length > 0 && entityBehaviour.TryGetComponent(out EntityStimReceiver entityStimReceiver) && entityStimReceiver.HasAnyStimTags(config.BlockerStimTags))
            {
                return true;
            }
            return false;
        }

        public void Douse() => Douse(lastInstigator);

        /// <summary>
        /// Does nothing when the entity is not burning. lastInstigator is updated before OnDouse,
        /// so overrides see who put the fire out.
        /// </summary>
        public void Douse(GameObject instigator)
        {
            if (isBurning)
            {
                lastInstigator = instigator;
                OnDouse();
                isBurning = false;
                burnTimer = 0;

                if (activeFireSource && !activeFireSource.IsBurning)
                {
                    ClearFireSource();
                }

                if (config.SelfStimTag && TryGetComponent(out EntityStimReceiver entityStimReceiver))
                {
                    entityStimReceiver.RemoveStimTag(config.SelfStimTag, instigator);
                }

                if (entityBehaviour.Model)
                {
                    entityBehaviour.Model.SetSpecialFX(false);
                }

                if (fxInstance)
                {
                    fxInstance.Return();
                }

                // With destroyOnDouse, the whole GameObject is destroyed after the cleanup above.
                if (config.destroyOnDouse)
                {
                    Destroy(gameObject);
                }
            }
        }

        /// <summary>
        /// The instigator is chosen in this order: the source's owner entity, then whoever carried
        /// this entity at any point, then the source's LastInstigator. A burning source with a
        /// SpreadContactTime of 0 or less lights the entity at once. Otherwise, when no flammable
        /// contact is pending, touchDelayTimer becomes SpreadContactTime and OnUpdate ignites once
        /// it runs out; for example, 1.5 means 1.5 s of exposure.
        /// </summary>
        public void SetFireSource(FireSource fireSource)
        {
            activeFireSource = fireSource;
            lastTouchFlags = fireSource.TouchFlags;

            GameObject instigatorGO = fireSource.LastInstigator;

            if (fireSource.OwnerEntity)
            {
                instigatorGO = fireSource.OwnerEntity.gameObject;
            }
            else if (HasEntityBehaviour && entityBehaviour.TryGetComponent(EntityComponentFlags.Physics, out PhysicsBehaviour pb) && pb.WasCarriedAtAnyPoint())
            {
                instigatorGO = pb.Instigator;
            }

            lastInstigator = instigatorGO;

            if (fireSource.IsBurning)
            {
                lastSource = fireSource.gameObject;
                if (fireSource.SpreadContactTime <= 0)
                {
                    Ignite(lastSource, lastInstigator, lastTouchFlags);
                }
                else if (!HasInitializedTouch || touchList.Count == 0)
                {
                    touchDelayTimer = fireSource.SpreadContactTime;
                }
            }
            Wake();
        }

        public void ClearFireSource()
        {
            activeFireSource = null;
        }

        /// <summary>
        /// Each enter from the same entity is counted, and only the first adds it to touchList and
        /// runs OnFlammableFirstContact; two colliders of one entity entering give a count of 2.
        /// </summary>
        public void AddFlammableContact(EntityBehaviour targetEntity, EntityFlammable flammable)
        {
            if (!HasInitializedTouch)
            {
                InitializeTouch();
            }

            if (touchCountDict.ContainsKey(targetEntity))
            {
                touchCountDict[targetEntity]++;
            }
            else
            {
                touchCountDict.Add(targetEntity, 1);
                touchList.Add(targetEntity);

                OnFlammableFirstContact(targetEntity, flammable);
            }
            Wake();
        }

        /// <summary>
        /// The entity stays in touchList until its count reaches 0. When the list becomes empty,
        /// touchDelayTimer restarts at TouchDelayTime, so a later contact must wait the full delay
        /// again.
        /// </summary>
        public void RemoveFlammableContact(EntityBehaviour targetEntity, EntityFlammable flammable)
        {
            if (HasInitializedTouch && touchCountDict.TryGetValue(targetEntity, out int count))
            {
                count--;
                if (count > 0)
                {
                    touchCountDict[targetEntity] = count;
                    return;
                }

                touchCountDict.Remove(targetEntity);
                touchList.Remove(targetEntity);
                if (touchList.Count == 0)
                {
                    touchDelayTimer = config.TouchDelayTime;
                }
            }
        }

        /// <summary>
        /// Removes the entity whatever its count.
        /// </summary>
        public void ClearFlammableContact(EntityBehaviour targetEntity)
        {
            if (HasInitializedTouch && touchCountDict.ContainsKey(targetEntity))
            {
                touchCountDict.Remove(targetEntity);
                touchList.Remove(targetEntity);
            }
        }

        /// <summary>
        /// Instant ignition on first contact, bypassing touchDelayTimer; it applies when either
        /// side has instantIgnite, the other is burning and this one is not, and the same layer
        /// rules as OnUpdate choose between Ignite and a touch roll.
        /// </summary>
        private void OnFlammableFirstContact(EntityBehaviour targetEntity, EntityFlammable flammable)
        {
            if (flammable.IsBurning && !isBurning)
            {
                if (config.instantIgnite || flammable.InstantIgnite)
                {
                    if (IsValidFlammable(flammable))
                    {
                        if (LayerHelper.Contains(flammable.IgniteLayers, gameObject))
                        {
                            Ignite(flammable.Instigator);
                        }
                        else
                        {
                            if (LayerHelper.Contains(flammable.TouchLayers, gameObject))
                            {
                                OnFlammableTouch(targetEntity, flammable, false);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs at most once per touchCooldown unless ignoreTouchTimer is set, and only while the
        /// other flammable burns and this one does not. A carried target makes its carrier the
        /// damage instigator, and the Carry physics flag raises the chance to 1. For example, a
        /// chance of 0.25 gives a 25% ignition chance per attempt. Touch damage to this entity
        /// applies whether or not it ignites.
        /// </summary>
        public virtual void OnFlammableTouch(EntityBehaviour targetEntity, EntityFlammable flammable, bool ignoreTouchTimer)
        {
            if ((touchTimer <= 0f || ignoreTouchTimer) && !isBurning && flammable.IsBurning)
            {
                float touchChance = flammable.TouchIgniteChance;
                GameObject touchInstigator = flammable.Instigator;

                if (targetEntity && targetEntity.TryGetComponent(out PhysicsBehaviour pb) && pb.IsCarried)
                {
                    touchInstigator = pb.Carrier;
                    if (HasTouchPhysicsFlag(FlammablePhysicsTouchFlags.Carry))
                    {
                        touchChance = 1;
                    }
                }

                if (touchChance > 0f)
                {
                    // A chance of 1 or more skips the random roll.
                    if (touchChance >= 1f || MathHelper.RandomChance(touchChance))
                    {
                        Ignite(flammable.Instigator);
                    }
                }

                if (config.TouchDamage && health)
                {
                    health.TakeDamage(config.TouchDamage, touchInstigator);
                }

                touchTimer = touchCooldown;
                Wake();
            }
        }

        public void ClearFlammableContacts()
        {
            if (HasInitializedTouch)
            {
                touchCountDict.Clear();
                touchList.Clear();
            }
        }

        /// <summary>
        /// Spawns the contact fire prefab unparented, using the prefab's own rotation.
        /// </summary>
        private FireSource CreateContactFire(Vector3 point) => GameObjectGenerator.Create(config.contactFire, point, config.contactFire.transform.rotation, null, true);

        private EntityPropertyResult GetBurningPropertyResult()
        {
            var result = EntityPropertyResult.Default;
            result.intValue = IsBurning ? 1 : 0;

            return result;
        }

        /// <summary>
        /// Any intValue above 0 ignites and 0 or less douses, both with the caller's instigator.
        /// </summary>
        private void SetBurningPropertyValue(EntityPropertyParams propertyParams) => SetBurning(propertyParams.intValue > 0, propertyParams.instigator);

        /// <summary>
        /// Unlike the burning property, an intValue of 0 or less does nothing here.
        /// </summary>
        private void SetDousePropertyValue(EntityPropertyParams propertyParams)
        {
            if (isBurning && propertyParams.intValue > 0)
            {
                Douse(propertyParams.instigator);
            }
        }

        /// <summary>
        /// Hooks for subclasses, called from Ignite and Douse only when the state actually changes.
        /// </summary>
        protected virtual void OnIgnite(GameObject instigator) { }

        protected virtual void OnDouse() { }

        protected void OnKilled(DamageEventInfo damageEvent)
        {
            if (isBurning)
            {
                Douse();
            }
        }

        /// <summary>
        /// Dead entities ignore collisions. Another flammable entity becomes a counted contact, and
        /// while this entity burns, any other collider can receive contact fire.
        /// </summary>
        public void OnCollisionEnter(Collision collision)
        {
            if (entityBehaviour.TryGetComponent(EntityComponentFlags.Health, out EntityHealth entityHealth) && entityHealth.IsDead)
            {
                return;
            }

            if (collision.collider.gameObject.TryFindEntity(out EntityBehaviour other) && other.TryGetComponent(out EntityFlammable otherFlammable))
            {
                AddFlammableContact(other, otherFlammable);
            }
            else
            {
                if (isBurning)
                {
                    if (config.canContactBurn && config.contactFire && LayerHelper.Contains(contactFireMask, collision.gameObject))
                    {
                        var surface = SurfaceLookup.GetSurfaceType(collision.collider);
                        if (SurfaceLookup.IsFlammable(surface))
                        {
                            // The fire spawns at the mean of all contact points, and only when at
                            // least one contact normal is within contactNormalAngle of up; for
                            // example, points (0,0,0) and (2,0,0) give (1,0,0).
                            Vector3 averagePoint = Vector3.zero;
                            ContactPoint contact;
                            bool orientationMatch = false;
                            for (int i = 0; i < collision.contactCount; i++)
                            {
                                contact = collision.GetContact(i);
                                averagePoint += contact.point;
                                if (Vector3.Angle(Vector3.up, contact.normal) < contactNormalAngle)
                                {
                                    orientationMatch = true;
                                }
                            }

                            averagePoint /= collision.contactCount;

                            if (orientationMatch)
                            {
                                CreateContactFire(averagePoint);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only entities with a Flammable are removed, matching the ones added on enter.
        /// </summary>
        public void OnCollisionExit(Collision collision)
        {
            if (collision.collider.gameObject.TryFindEntity(out EntityBehaviour other))
            {
                if (other.Flammable)
                {
                    RemoveFlammableContact(other, other.Flammable);
                }
            }
        }

        /// <summary>
        /// Removes this entity from the contact lists of every entity it touches, then clears its
        /// own lists, so neither side keeps a contact whose exit will never be reported.
        /// </summary>
        private void OnColliderDisable(Collider collider)
        {

            if (!HasInitializedTouch || touchList.Count == 0)
            {
                return;
            }

            for (int i = touchList.Count - 1; i >= 0; i--)
            {
                var ent = touchList[i];
                if (ent && ent.TryGetComponent(out EntityFlammable flammable) && HasEntityBehaviour)
                {
                    flammable.ClearFlammableContact(entityBehaviour);
                }
            }

            ClearFlammableContacts();
        }

        private void OnDisable()
        {
            OnColliderDisable(null);
        }

        public void OnTriggerEnter(Collider other)
        {
            if (entityBehaviour.TryGetComponent(EntityComponentFlags.Health, out EntityHealth entityHealth) && entityHealth.IsDead)
            {
                return;
            }

            // A water trigger douses a burning entity before the trigger's entity is handled.
            if (LayerHelper.IsLayer(other.gameObject, LayerTypes.Water) && isBurning)
            {
                Douse();
            }


            if (other.TryFindEntity(out EntityBehaviour ev))
            {
                if (ev.TryGetComponent(EntityComponentFlags.Flammable, out EntityFlammable ef))
                {
                    AddFlammableContact(ev, ef);
                }
                else
                {
                    // When a burning entity touches a non-flammable entity while being carried, a
                    // configured TouchStim is sent and touch damage is skipped; otherwise
                    // TouchDamage goes to targets on the touch layers.
                    if (isBurning)
                    {
                        if (entityBehaviour)
                        {
                            if (entityBehaviour.TryGetComponent(EntityComponentFlags.Physics, out PhysicsBehaviour physicsBehaviour))
                            {
                                if (physicsBehaviour.IsCarried)
                                {
                                    if (config.TouchStim && ev.TryGetComponent(out EntityStimReceiver esr))
                                    {
                                        esr.TryReact(config.TouchStim, gameObject, lastInstigator);
                                        return;
                                    }
                                }
                            }
                        }

                        if (config.TouchDamage && config.HasTouchLayer(ev.gameObject))
                        {
                            if (ev.TryGetComponent(EntityComponentFlags.Health, out EntityHealth targetHealth))
                            {
                                targetHealth.TakeDamage(config.TouchDamage, gameObject);
                            }
                        }
                    }
                }
            }
        }

        public void OnTriggerExit(Collider other)
        {
            if (other.TryFindEntity(out EntityBehaviour ev))
            {
                if (ev.Flammable)
                {
                    RemoveFlammableContact(ev, ev.Flammable);
                }
            }
        }

        /// <summary>
        /// Clears contacts, unsubscribes from OnKilled and removes this object from saving.
        /// </summary>
        protected override void OnPreDestroy()
        {
            ClearFlammableContacts();

            if (HasEntityBehaviour)
            {
                if (entityBehaviour.Health)
                {
                    entityBehaviour.Health.OnKilled -= OnKilled;
                }
            }

            SaveLoadManager.RemoveSaveObject(gameObject);
        }
    }
}
