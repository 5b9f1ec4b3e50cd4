/*
 * Tracks living entities inside a set of trigger colliders and hurts them on a per-entity timer.
 * OnTriggerEnter filters by layer, noclip, bounds overlap and optional config, then AddEntity
 * registers the entity with its own tick timer. OnUpdate counts each timer down and calls
 * ApplyDamage, which picks between config target properties, inline TargetProperty entries and the
 * plain force and damage configs. Entities leave when their last collider exits, when they are
 * killed or destroyed, or when they die or reach the tick limit, and OnClearTarget fires whenever
 * none remain. Start applies startDamageable only if LoadData has not already restored the saved
 * state.
 */
using UnityEngine;
using Debug = UnityEngine.Debug;
using static UnityEngine.Mathf;
using System;
using System.Collections.Generic;
using Elnevel.Sound;
using Elnevel.Entity;
using Elnevel.Saving;
using Elnevel.Players;
using Elnevel.Entity.Sound;
using Elnevel.AI;
using Elnevel.Physics;
using Elnevel.VFX;

namespace Elnevel.World
{
    /// <summary>
    /// OnInitialize, OnUpdate, ShouldSleep and OnPreDestroy override GameLoopComponent hooks, and
    /// the save members implement ISaveComponent.
    /// </summary>
    public class DamageTrigger : GameLoopComponent, ISaveComponent
    {
        public Action<EntityBehaviour> OnHasTarget;
        /// <summary>
        /// Raised after a hit on both the config path and the damageConfig fallback path of
        /// ApplyDamage.
        /// </summary>
        public Action<EntityBehaviour> OnDamageTarget;
        /// <summary>
        /// Raised by RemoveEntity each time the tracked count is zero after a removal, so repeated
        /// removals can raise it more than once.
        /// </summary>
        public Action OnClearTarget;

        /// <summary>
        /// Checked on both enter and exit, so an entity outside these layers is never tracked or
        /// removed through trigger events.
        /// </summary>
        [SerializeField] private LayerMask damageLayers = LayerHelper.CreateMask(LayerTypes.Player, LayerTypes.AI);
        [SerializeField] private DamageTriggerConfig config;
        [SerializeField] private DamageConfig damageConfig;
        [SerializeField] private PhysicsForceConfig forceConfig;
        [SerializeField] private AimTarget aimTarget;

        [SerializeField] private bool shouldSave;
        [SerializeField] private bool startDamageable = true;
        [SerializeField] private TargetProperty[] targetProperties;
        [SerializeField] private bool requireGrounded;
        /// <summary>
        /// A value of -1 turns the limit off; with the default of 1 an entity is hit once and then
        /// dropped until it enters again.
        /// </summary>
        [SerializeField] private int tickCountMax = 1;
        /// <summary>
        /// Seconds before the first hit after entering, added to any per-target delay from the
        /// config.
        /// </summary>
        [SerializeField] private float tickDelay;
        /// <summary>
        /// Seconds added back to the timer after each hit, so any overshoot carries over: a timer
        /// at -0.02 becomes 0.98 with the default of 1.0.
        /// </summary>
        [SerializeField] private float tickFrequency = 1.0f;
        /// <summary>
        /// Replaces normal damage with an immediate kill in both TryDamageTarget and ApplyDamage.
        /// </summary>
        [SerializeField] private bool autoKill;
        [SerializeField] private bool fallDeath;
        [SerializeField] private bool playerIntersectCheck = true;
        [SerializeField] private VFXGroup fxGroup;
        [SerializeField] private SoundSource soundSource;
        [SerializeField] private SoundAsset damageSound;
        [SerializeField] private bool playDamageSoundOnTarget;
        /// <summary>
        /// When true, trigger enter and exit are ignored, and so is OnPhysicsDisabled, because it
        /// goes through OnTriggerExit.
        /// </summary>
        public bool ignoreEvents;
        public DamageTypeFlags damageType;
        public AIFactionFlags aiFactions;
        public Vector3 pushForce;

        /// <summary>
        /// Read only by ApplyDamage(GameObject); the tracked-entity path takes its amounts from the
        /// configs instead.
        /// </summary>
        public int damageAmount = 10;
        public float damageFrequency = 1.0f;
        public bool CanDamage { get; private set; }
        public bool HasDamaged { get; private set; }
        /// <summary>
        /// Gathered once in OnInitialize and used only for the player bounds test in
        /// OnTriggerEnter.
        /// </summary>
        private Collider[] colliders;
        /// <summary>
        /// A single reused instance whose direction, strength and mode are overwritten before every
        /// push.
        /// </summary>
        private PhysicsForceParams forceParams;
        private GameObject instigator;

        /// <summary>
        /// Kept in insertion order and walked backwards so that entries can be removed during the
        /// walk.
        /// </summary>
        private List<EntityBehaviour> entityList;
        private HashSet<EntityBehaviour> allowList;
        /// <summary>
        /// Holds struct values, so every change has to be written back with the indexer.
        /// </summary>
        private Dictionary<EntityBehaviour, DamageTargetInfo> entityInfo;
        /// <summary>
        /// Counts colliders per entity, so an entity with several colliders stays tracked until the
        /// last one leaves.
        /// </summary>
        private ColliderGroupSet colliderGroup;
        /// <summary>
        /// An empty allow list means no filtering; adding a single entity restricts damage to
        /// listed entities only.
        /// </summary>
        private bool HasAllowList => allowList.Count > 0;

        /// <summary>
        /// Reports 0 before the lists exist, so callers need no null checks.
        /// </summary>
        public int EntityCount => HasCreatedEntityList ? entityList.Count : 0;
        private bool HasConfig { get; set; }
        private bool HasSetup { get; set; }
        private bool HasCreatedEntityList { get; set; }

        const string loadID = "damage_trigger";
        public string LoadID => loadID;
        /// <summary>
        /// Saves only a changed state; with startDamageable true, a trigger switched off is saved
        /// and one left on is not.
        /// </summary>
        public bool ShouldSave => shouldSave && CanDamage != startDamageable;
        public SaveVersion SaveVersion => saveVersion;
        public SaveComponentFlags SaveFlags => SaveComponentFlags.None;


        static SaveVersion saveVersion = new SaveVersion(0, 0, 0);
        /// <summary>
        /// Per-entity tick state: tickTimer counts down to the next hit and tickCount counts the
        /// hits so far.
        /// </summary>
        public struct DamageTargetInfo
        {
            public int tickCount;
            public float tickTimer;
        }

        [Serializable]
        public struct StateData
        {
            public bool active;
        }
        [Serializable]
        public class TargetProperty 
        {
            [SerializeField] private string propertyId;
            [SerializeField] private EntityGroupFlags groupFlags;
            [SerializeField, EnumMask] private DamageConditionFlags conditionFlags;
            [SerializeField] private DamageConfig damage;
            [SerializeField] private PhysicsForceConfig force;
            [SerializeField] private float fadeTime;

            public string PropertyId => propertyId;
            public EntityGroupFlags GroupFlags => groupFlags;
            public DamageConditionFlags ConditionFlags => conditionFlags;
            public DamageConfig Damage => damage;
            public PhysicsForceConfig Force => force;
            public float FadeTime => fadeTime;
        }
        public object SaveData()
        {
            return new StateData { active = CanDamage };
        }
        public void LoadData(object dataIn)
        {
            // The cast throws InvalidCastException if dataIn is not a boxed StateData.
            StateData data = (StateData)dataIn;
            SetDamageable(data.active);
            // Marking setup done stops Start from overwriting the loaded state with
            // startDamageable.
            HasSetup = true;
        }

        protected override void OnInitialize()
        {
            HasConfig = config != null;
            // GetComponentsInChildren also includes colliders on this GameObject itself.
            colliders = GetComponentsInChildren<Collider>();
            forceParams = new PhysicsForceParams();
            allowList = new HashSet<EntityBehaviour>();
            if (shouldSave)
                SaveLoadManager.AddSaveComponent(gameObject, this);
        }

        /// <summary>
        /// Lazily creates the three tracking collections on the first AddEntity; until then
        /// EntityCount reports zero and exit and removal do nothing.
        /// </summary>
        private void TryCreateEntityLists()
        {
            if (!HasCreatedEntityList)
            {
                entityList = new List<EntityBehaviour>();
                entityInfo = new Dictionary<EntityBehaviour, DamageTargetInfo>();
                colliderGroup = new ColliderGroupSet();
                HasCreatedEntityList = true;
            }
        }

        void Start()
        {
            if (!HasSetup)
            {
                SetDamageable(startDamageable);
                HasSetup = true;
            }
        }

        protected override void OnUpdate(float deltaTime)
        {
            // While disabled, timers are not advanced, so tracked entities resume with their
            // timers frozen where they were.
            if (!CanDamage || EntityCount <= 0) return;
            EntityBehaviour target;
            DamageTargetInfo info;
            float timer;
            // Reverse order, because ApplyDamage and RemoveEntity can drop the current entity from
            // entityList.
            for (int i = EntityCount - 1; i >= 0; i--)
            {
                target = entityList[i];
                // info is a copy of the struct; the branches below store it back into entityInfo.
                info = entityInfo[target];
                timer = info.tickTimer;
                timer -= deltaTime;
                // Entities missing from a non-empty allow list are still counted down but not hit,
                // so once allowed they are hit on the next update.
                bool applyDamage = !HasAllowList || allowList.Contains(target);
                if (timer <= 0 && applyDamage)
                {
                    ApplyDamage(target);
                    info.tickCount++;
                    // With tickCountMax 3, the entity is hit when tickCount reaches 1, 2 and 3 and
                    // is removed after the third hit.
                    if (target.Health.IsDead || (tickCountMax != -1 && info.tickCount >= tickCountMax))
                    {
                        RemoveEntity(target);
                    }
                    else
                    {
                        timer += tickFrequency;
                        info.tickTimer = timer;
                        entityInfo[target] = info;
                    }
                }
                else
                {
                    info.tickTimer = timer;
                    entityInfo[target] = info;
                }
            }
        }

        protected override bool ShouldSleep() => false;

        /// <summary>
        /// Toggles the VFX group with the flag but leaves tracked entities in place.
        /// </summary>
        public void SetDamageable(bool active)
        {
            CanDamage = active;
            if (fxGroup)
            {
                if (active)
                    fxGroup.Play();
                else fxGroup.Stop();
            }
        }
        /// <summary>
        /// Refuses when the trigger is off, the target is invulnerable or immune to damageConfig's
        /// damage type, or the allow list excludes it.
        /// </summary>
        public bool CanDamageTarget(EntityHealth health)
        {
            if (!CanDamage)
                return false;
            if (health.Invulnerable || (damageConfig && health.IsImmune(damageConfig.DamageTypeConfig)))
                return false;
            if (HasAllowList && !allowList.Contains(health.EntityBehaviour))
                return false;
            return true;
        }

        /// <summary>
        /// One-off hit outside the tick timer; the entity does not have to be tracked, and removing
        /// an untracked entity only drops nothing from the list.
        /// </summary>
        public bool TryDamageTarget(EntityBehaviour entity)
        {
            if (entity.TryGetComponent(EntityComponentFlags.Health, out EntityHealth health) && CanDamageTarget(health))
            {
                if (autoKill)
                {
                    health.KillImmediate();
                    return true;
                }
                else
                    return ApplyDamage(entity);
            }
            return false;
        }

        /// <summary>
        /// Simple path that takes damageAmount and damageType and ignores configs, force and
        /// tracking; requireGrounded applies only to players.
        /// </summary>
        public void ApplyDamage(GameObject target)
        {
            if (target.TryFindEntity(out EntityBehaviour entity))
            {
                if (requireGrounded && entity is PlayerEntity player && !player.Mobility.IsGrounded)
                    return;

                if (entity.TryGetComponent(EntityComponentFlags.Health, out EntityHealth health))
                {
                    health.TakeDamage(damageAmount, damageType);
                    if (soundSource && damageSound)
                        soundSource.Play(damageSound, target);
                }
            }
        }

        /// <summary>
        /// Example: with entries for Player then None, an AI entity with no Player flag matches the
        /// second entry.
        /// </summary>
        public bool TryFindTargetProperty(EntityBehaviour entity, out TargetProperty property)
        {
            int propertyCount = targetProperties.Length;
            if (propertyCount > 0)
            {
                for (int i = 0; i < propertyCount; i++)
                {
                    property = targetProperties[i];
                    if ((property.GroupFlags == EntityGroupFlags.None) || (entity.EntityGroupFlags & property.GroupFlags) != 0)
                        return true;
                }
            }
            property = null;
            return false;
        }

        /// <summary>
        /// Force goes to both the mobility knockback and the physics behaviour when present. Damage
        /// reuses health's LastDamageEvent after clearing it. The method returns true when damage
        /// is applied, otherwise whether force was applied.
        /// </summary>
        private bool ApplyTargetProperty(EntityBehaviour entity, TargetProperty property, GameObject instigator)
        {
            bool forceApplied = false;
            if (property.Force)
            {
                forceParams.direction = GetForceDirection(entity.Position);
                forceParams.strength = property.Force.Strength;
                forceParams.forceMode = property.Force.ForceMode;
                if (entity.TryGetComponent(EntityComponentFlags.Mobility, out EntityMobility mobility))
                    mobility.AddKnockbackForce(forceParams);
                if (entity.PhysicsBehaviour)
                    entity.PhysicsBehaviour.AddForce(forceParams);
                forceApplied = true;
            }
            if (property.Damage && entity.TryGetComponent(EntityComponentFlags.Health, out EntityHealth health))
            {
                DamageEventInfo damageEvent = health.LastDamageEvent;
                damageEvent.Clear();
                damageEvent.target = entity.gameObject;
                damageEvent.instigator = instigator;
                damageEvent.conditionFlags = property.ConditionFlags;
                damageEvent.ApplyValues(property.Damage);
                health.TakeDamage(damageEvent);
                return true;
            }
            return forceApplied;
        }

        private bool TryFindConfigTargetProperty(EntityBehaviour target, GameObject instigator, out DamageTriggerTargetProperty property)
        {
            EntityBehaviour entityInstigator = target;
            if (instigator == null)
                entityInstigator = target;

            return TryFindConfigTargetProperty(target, entityInstigator, out property);
        }

        /// <summary>
        /// Delegates to the config, which decides by both target and instigator whether a property
        /// applies.
        /// </summary>
        private bool TryFindConfigTargetProperty(EntityBehaviour target, EntityBehaviour instigator, out DamageTriggerTargetProperty property)
        {
            return config.TryGetTargetProperty(target, instigator, out property);
        }

        /// <summary>
        /// Applies damage first, then force only if the target survived, then sound. It returns
        /// true only when a damage event was applied; force or sound alone return false.
        /// </summary>
        private bool TryApplyConfigTargetProperty(DamageTriggerTargetProperty property, EntityBehaviour target, EntityBehaviour instigator)
        {
            bool stateChanged = false;
            if (target == null)
                return stateChanged;

            if (instigator == null)
                instigator = target;

            GameObject soundInstigator = instigator.gameObject;

            bool targetStillAlive = true;

            // Damage needs a DamageConfig, a Health component and a damage event from health; if
            // any is missing, only force and sound can follow.
            if (property.DamageConfig && target.TryGetComponent(EntityComponentFlags.Health, out EntityHealth health) && health.TryGetDamageEvent(out DamageEventInfo damageEvent))
            {

                if (property.DamageConfig)
                    damageEvent.ApplyValues(property.DamageConfig);

                damageEvent.target = target.gameObject;
                damageEvent.instigator = instigator.gameObject;
                damageEvent.conditionFlags = property.ConditionFlags;

                health.TakeDamage(damageEvent);
                // Unity's bool conversion is false for a destroyed object, so this detects a
                // target destroyed by TakeDamage.
                if (target)
                {
                    OnDamageTarget?.Invoke(target);
                    targetStillAlive = health.IsAlive;
                    if (!targetStillAlive)
                        RemoveEntity(target);
                }
                else
                {
                    if (instigator == null)
                        soundInstigator = gameObject;
                    targetStillAlive = false;
                }
                stateChanged = true;
            }
            if (targetStillAlive && property.ForceConfig)
            {
                PhysicsForceConfig forceConfig = property.ForceConfig;
                forceParams.direction = GetForceDirection(target.Position);
                forceParams.strength = forceConfig.Strength;
                forceParams.forceMode = forceConfig.ForceMode;
                if (target.TryGetComponent(EntityComponentFlags.Mobility, out EntityMobility mobility))
                    mobility.AddKnockbackForce(forceParams);
                if (target.TryGetComponent(EntityComponentFlags.Physics, out PhysicsBehaviour physics))
                    physics.AddForce(forceParams);
            }

            // Either a sound asset or a cue id is enough. The soundSource fallback plays only the
            // asset, with the instigator as its position source.
            if (property.SoundEvent.SoundAsset || property.SoundEvent.SoundCue.HasCueId)
            {
                if (targetStillAlive && property.PlaySoundOnTarget)
                {
                    if (target.TryGetComponent(EntityComponentFlags.Sound, out EntitySound sound))
                    {
                        sound.PlayChannelAction(property.SoundEvent, soundInstigator);
                    }
                }
                else if (soundSource)
                {
                    soundSource.Play(property.SoundEvent.SoundAsset, soundInstigator);
                }
            }
            return stateChanged;
        }

        /// <summary>
        /// Public overload that takes health from entity.Health.
        /// </summary>
        public bool ApplyDamage(EntityBehaviour entity) => ApplyDamage(entity, entity.Health);
        /// <summary>
        /// Priority order: autoKill, then a config target property, then an inline TargetProperty,
        /// then the forceConfig and damageConfig fallback. HasDamaged is set even when nothing ends
        /// up applied.
        /// </summary>
        private bool ApplyDamage(EntityBehaviour entity, EntityHealth health)
        {
            HasDamaged = true;

            if (autoKill)
            {
                health.KillImmediate();
                // If the kill does not leave the entity dead, the call falls through to normal
                // damage.
                if (health.IsDead)
                {
                    RemoveEntity(entity);
                    return true;
                }
            }

            // The cached instigator field is reused across targets. When it is not set, each
            // damaged entity stands in as its own instigator.
            if (instigator == null || !instigator.TryFindEntity(out EntityBehaviour instigatorEntity))
            {
                instigatorEntity = entity;
            }

            if (HasConfig)
            {
                if (TryFindConfigTargetProperty(entity, instigatorEntity, out DamageTriggerTargetProperty configProperty))
                {
                    return TryApplyConfigTargetProperty(configProperty, entity, instigatorEntity);
                }
            }
            if (TryFindTargetProperty(entity, out TargetProperty property))
            {
                return ApplyTargetProperty(entity, property, gameObject);
            }

            // The fallback force applies even without damageConfig; in that case the method
            // returns false.
            if (forceConfig)
            {
                forceParams.direction = GetForceDirection(entity.Position);
                forceParams.strength = forceConfig.Strength;
                forceParams.forceMode = forceConfig.ForceMode;
                if (entity.TryGetComponent(EntityComponentFlags.Mobility, out EntityMobility mobility))
                    mobility.AddKnockbackForce(forceParams);
                if (entity.PhysicsBehaviour)
                    entity.PhysicsBehaviour.AddForce(forceParams);
            }
            if (damageConfig)
            {
                health.TakeDamage(damageConfig, gameObject);
                if (damageSound)
                {
                    if (playDamageSoundOnTarget)
                    {
                        if (entity.TryGetComponent(out EntitySound sound))
                            sound.PlaySound(damageSound, EntitySoundChannels.SFX, entity.gameObject);
                    }
                    else if (soundSource)
                        soundSource.Play(damageSound, entity.gameObject);
                }
                 
                // Raised before the death check, so listeners also hear about the killing blow.
                OnDamageTarget?.Invoke(entity);

                if (health.IsDead)
                {
                    RemoveEntity(entity);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// aimTarget's direction overrides the computed one. Otherwise y is zeroed after
        /// normalizing, so the result is shorter than unit length when heights differ: an offset of
        /// (3,4,0) becomes (0.6,0.8,0) and then (0.6,0,0).
        /// </summary>
        private Vector3 GetForceDirection(Vector3 targetPosition)
        {
            if (aimTarget)
                return aimTarget.TargetDirection;

            Vector3 direction = (targetPosition - tr.position).normalized;
            direction.y = 0.0f;
            return direction;
        }


        /// <summary>
        /// Needs the layer mask. With a config, the entity is also allowed only if the config has a
        /// property for it, and that property's DelayTime is returned; without one, any entity on
        /// the layers is allowed.
        /// </summary>
        private bool AllowEntity(EntityBehaviour entity, out float delayTime)
        {
            bool allowed = false;
            delayTime = 0.0f;
            if (LayerHelper.Contains(damageLayers, entity.gameObject))
            {
                if (HasConfig)
                {
                    EntityBehaviour instigatorEntity = entity;
                    if (instigator && instigator.TryFindEntity(out EntityBehaviour entityInstigator))
                        instigatorEntity = entityInstigator;

                    if (config.TryGetTargetProperty(entity, instigatorEntity, out DamageTriggerTargetProperty property))
                    {
                        delayTime += property.DelayTime;
                        allowed = true;
                    }
                    return allowed;
                }
                else allowed = true;
            }
            return allowed;
        }

        /// <summary>
        /// The first collider of an entity registers it, resets its count and sets its timer to
        /// tickDelay plus delayTime. Later colliders of the same entity only join colliderGroup.
        /// </summary>
        private void AddEntity(EntityBehaviour entity, Collider collider, float delayTime)
        {
            TryInitialize();
            TryCreateEntityLists();

            if (!colliderGroup.ContainsGameObject(entity.gameObject))
            {
                if (entityInfo.TryGetValue(entity, out DamageTargetInfo info))
                {
                    info.tickCount = 0;
                    // Existing and new entries both wait tickDelay plus delayTime before the
                    // first hit.
                    info.tickTimer = tickDelay + delayTime;
                    entityInfo[entity] = info;
                }
                else 
                    entityInfo.Add(entity, new DamageTargetInfo { tickTimer = tickDelay + delayTime });
                entityList.Add(entity);
                // Subscribed once per registration and unsubscribed in RemoveEntity.
                entity.OnEntityKilled += OnEntityKilled;
                entity.OnEntityDestroy += OnEntityDestroy;
            }
            colliderGroup.AddCollider(entity.gameObject, collider);
        }
        private void RemoveEntity(EntityBehaviour entity) => RemoveEntity(entity, -1);
        /// <summary>
        /// An index of -1 means searching by value. A null or destroyed entity instead sweeps every
        /// list entry that compares as null.
        /// </summary>
        private void RemoveEntity(EntityBehaviour entity, int index)
        {
            if (HasCreatedEntityList)
            {
                if (entity)
                {
                    if (index != -1)
                        entityList.RemoveAt(index);
                    else
                        entityList.Remove(entity);
                    entityInfo.Remove(entity);
                    colliderGroup.RemoveGroup(entity.GetInstanceID());

                    entity.OnEntityKilled -= OnEntityKilled;
                    entity.OnEntityDestroy -= OnEntityDestroy;
                }
                else
                {
                    if (entityList.Count > 0)
                    {
                        EntityBehaviour other;
                        for (int i = entityList.Count - 1; i >= 0; i--)
                        {
                            other = entityList[i];
                            if (other == null)
                                entityList.RemoveAt(i);
                        }
                    }
                }
                if (EntityCount <= 0)
                    OnClearTarget?.Invoke();
            }
        }
        /// <summary>
        /// Duplicates are ignored.
        /// </summary>
        public void AddToAllowList(EntityBehaviour entity)
        {
            if (!allowList.Contains(entity))
                allowList.Add(entity);
        }
        public void RemoveFromAllowList(EntityBehaviour entity)
        {
            if (allowList.Contains(entity))
                allowList.Remove(entity);
        }
        /// <summary>
        /// Clearing turns filtering off, so every tracked entity becomes eligible again on its next
        /// tick.
        /// </summary>
        public void ClearAllowList() => allowList.Clear();


        /// <summary>
        /// Restarts the count and the timer of every tracked entity to tickDelay alone, without any
        /// config delay, and keeps them tracked.
        /// </summary>
        public void Reset()
        {
            if (EntityCount > 0)
            {
                EntityBehaviour target;
                DamageTargetInfo info;
                for (int i = EntityCount - 1; i >= 0; i--)
                {
                    target = entityList[i];
                    info = entityInfo[target];
                    info.tickTimer = tickDelay;
                    info.tickCount = 0;
                    entityInfo[target] = info;
                }
            }
            HasDamaged = false;
        }
        /// <summary>
        /// Filters in order: entity lookup, layer and config, noclip and bounds for players, then
        /// alive health before tracking.
        /// </summary>
        void OnTriggerEnter(Collider other)
        {
            if (ignoreEvents)
                return;

            if (other.TryFindEntity(out EntityBehaviour entity) && AllowEntity(entity, out float delayTime))
            {
                // Initialization runs before colliders is read in the bounds test below.
                TryInitialize();
                if (entity is PlayerEntity player)
                {
                    if (player.Mobility.InNoclip)
                        return;

                    // A player is accepted only if the axis-aligned bounds of at least one child
                    // collider overlap the entering collider's bounds.
                    if (playerIntersectCheck)
                    {
                        bool intersect = false;
                        Collider collider;
                        for (int i = 0, count = colliders.Length; i < count; i++)
                        {
                            collider = colliders[i];
                            if (collider.bounds.Intersects(other.bounds))
                            {
                                intersect = true;
                                break;
                            }
                        }
                        if (!intersect)
                            return;
                    }
                }
                if (entity.TryGetComponent(EntityComponentFlags.Mobility, out EntityMobility mobility))
                {
                    // Lets a loss of physics on the entity act as a trigger exit through
                    // OnPhysicsDisabled.
                    mobility.OnPhysicsDisabled.AddListener(OnPhysicsDisabled);
                }
                if (entity.TryGetComponent(EntityComponentFlags.Health, out EntityHealth health) && health.IsAlive)
                    AddEntity(entity, other, delayTime);
            }
        }
        /// <summary>
        /// Removes a tracked entity when its last collider leaves, and always detaches the physics
        /// listener.
        /// </summary>
        void OnTriggerExit(Collider other)
        {
            if (ignoreEvents)
                return;

            // The config is not asked again here, so an entity it no longer allows still leaves.
            if (other.TryFindEntity(out EntityBehaviour entity) && HasCreatedEntityList)
            {
                if (!LayerHelper.Contains(damageLayers, entity.gameObject))
                    return;

                // Removing one collider leaves the entity tracked while any of its other colliders
                // are still inside.
                colliderGroup.RemoveCollider(entity.gameObject, other);
                if (!colliderGroup.ContainsGameObject(entity.gameObject))
                    RemoveEntity(entity);

                if (entity.TryGetComponent(EntityComponentFlags.Mobility, out EntityMobility mobility))
                {
                    mobility.OnPhysicsDisabled.RemoveListener(OnPhysicsDisabled);
                }
            }
        }
        /// <summary>
        /// Routes to OnTriggerExit with the first Collider on physObj; without a Collider nothing
        /// happens.
        /// </summary>
        public void OnPhysicsDisabled(GameObject physObj)
        {
            if (physObj.TryGetComponent(out Collider collider))
                OnTriggerExit(collider);
        }

        /// <summary>
        /// A kill drops the entity from tracking whatever its tick count.
        /// </summary>
        private void OnEntityKilled(EntityBehaviour entity)
        {
           RemoveEntity(entity);
        }

        private void OnEntityDestroy(EntityBehaviour entity)
        {
            RemoveEntity(entity);
        }

        /// <summary>
        /// Unregisters from saving and detaches the physics listeners of entities still tracked.
        /// </summary>
        protected override void OnPreDestroy()
        {
            if (shouldSave)
                SaveLoadManager.RemoveSaveObject(gameObject);

            if (HasCreatedEntityList)
            {
                if (entityList.Count > 0)
                {
                    foreach (var entity in entityList)
                    {
                        if (entity.TryGetComponent(EntityComponentFlags.Mobility, out EntityMobility mobility))
                        {
                            mobility.OnPhysicsDisabled.RemoveListener(OnPhysicsDisabled);
                        }
                    }
                }
            }
        }
    }
}
