/*
 * Turns damage, death and stim events on its entity into area-effect emissions, either at once or
 * after a random delay. OnDamage and OnKilled are subscribed to the entity's health in
 * OnEntityInitialize and removed in OnPreDestroy, while stims arrive through OnStimTag. Each of
 * these picks the first matching trigger property from the config and calls Trigger. Trigger
 * either emits at once or stores the source, instigator and damage, plays feedback and starts
 * delayTimer, which OnUpdate counts down before calling Emit. Emit spawns the area-effect prefab
 * and any spawner entity, damages its own health and raises OnEmit, and emitCount, delayTimer and
 * the remembered objects are saved so a pending delay survives a reload.
 */
using FullSerializer;
using Elnevel.Entity.Sound;
using Elnevel.Saving;
using Elnevel.Sound;
using Elnevel.VFX;
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel.Entity
{
    public class AreaEffectEmitter : EntityComponent, ISaveComponent
    {
        [Header("Emission")]
        [SerializeField] int emitCountMax = 1;

        [SerializeField] AreaEffectEmitterConfig config;

        [SerializeField] AreaEffectConfig areaEffect;

        /// <summary>
        /// Random delay range used only by the public Trigger overloads, since trigger properties
        /// supply their own range; a rolled value of zero or less emits immediately.
        /// </summary>
        [SerializeField] float delayTimeMin;
        [SerializeField] float delayTimeMax;

        /// <summary>
        /// Feedback played only when a trigger starts a delay, never on an immediate emission.
        /// </summary>
        [SerializeField] VFXSystem triggerFX;
        [SerializeField] TransformShake shakeFX;
        [SerializeField] SoundAsset triggerSound;

        /// <summary>
        /// When set, the spawned area effect ignores this transform's rotation; the position offset
        /// below is still applied in local space.
        /// </summary>
        [SerializeField] bool useIdentityRotation;
        [SerializeField] Vector3 emitPositionOffset;

        [SerializeField] EntitySpawn emitSpawner;

        public UnityEvent OnEmit;

        /// <summary>
        /// Counts every emission, including direct calls to the public Emit, and is never reset by
        /// this class.
        /// </summary>
        private int emitCount;
        /// <summary>
        /// Seconds left before a pending emission; a value above zero means one is pending, which
        /// blocks new triggers and keeps the component awake.
        /// </summary>
        private float delayTimer;

        /// <summary>
        /// Source and instigator captured when a delayed trigger starts, so OnUpdate can pass them
        /// to Emit when the timer runs out.
        /// </summary>
        private GameObject lastSource;
        private GameObject lastInstigator;
        /// <summary>
        /// Set by SetOwner; when present, spawned AI inherits combat detection from it instead of
        /// targeting the instigator.
        /// </summary>
        private GameObject owner;

        /// <summary>
        /// Damage to apply to this entity when the pending delayed emission fires.
        /// </summary>
        private DamageConfig triggerDamage;

        #region Save & Load
        private const string loadId = "areaEffectEmitter";
        public string LoadID => loadId;
        /// <summary>
        /// Saves only when there is state to restore: at least one emission has happened or a delay
        /// is still pending.
        /// </summary>
        public bool ShouldSave => emitCount > 0 || delayTimer > 0f;

        private static PropertyName componentId = "component_areaEffectEmitter";
        private readonly static SaveVersion saveVersion = new SaveVersion(0, 0, 0);
        public SaveVersion SaveVersion => saveVersion;
        public SaveComponentFlags SaveFlags => SaveComponentFlags.Transform;

        protected struct StateData
        {
            public int emitCount;
            public float delayTimer;

            /// <summary>
            /// Object references are stored as save ids; an id left at its default means no
            /// reference was recorded.
            /// </summary>
            public SaveObjectId sourceId;
            public SaveObjectId instigatorId;
            public SaveObjectId ownerId;
        }

        public virtual object SaveData()
        {
            StateData data = new StateData()
            {
                emitCount = emitCount,
                delayTimer = delayTimer,
            };
            // A reference to this emitter's own object, or to an object with no save id, is not
            // written, so its id stays at the default.
            if (lastSource && lastSource != gameObject
                && SaveLoadManager.TryGetGameObjectSaveId(lastSource, out SaveObjectId sourceId))
            {
                data.sourceId = sourceId;
            }
            if (lastInstigator && lastInstigator != gameObject
                && SaveLoadManager.TryGetGameObjectSaveId(lastInstigator, out SaveObjectId instigatorId))
            {
                data.instigatorId = instigatorId;
            }
            if (owner && owner != gameObject
                && SaveLoadManager.TryGetGameObjectSaveId(owner, out SaveObjectId ownerId))
            {
                data.ownerId = ownerId;
            }
            return data;
        }

        /// <summary>
        /// dataIn must be the StateData returned by SaveData, since the unboxing cast throws for
        /// any other type. Counters are restored directly, but each reference is replaced only when
        /// its id resolves to an existing object; otherwise the field keeps its current value.
        /// </summary>
        public virtual void LoadData(object dataIn)
        {
            StateData data = (StateData)dataIn;
            emitCount = data.emitCount;
            delayTimer = data.delayTimer;
            if (SaveLoadManager.TryFindGameObject(data.sourceId, out GameObject source))
            {
                lastSource = source;
            }
            if (SaveLoadManager.TryFindGameObject(data.instigatorId, out GameObject instigator))
            {
                lastInstigator = instigator;
            }
            if (SaveLoadManager.TryFindGameObject(data.ownerId, out GameObject owner))
            {
                this.owner = owner;
            }
        }
        #endregion

        public override PropertyName GetComponentId()
        {
            return componentId;
        }

        public void SetOwner(GameObject owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Without an EntityHealth on the entity, damage and death can never trigger this emitter;
        /// only stims and direct calls can.
        /// </summary>
        protected override void OnEntityInitialize()
        {
            base.OnEntityInitialize();
            if (HasEntityBehaviour
                && entityBehaviour.TryGetComponent<EntityHealth>(EntityComponentFlags.Health, out EntityHealth health))
            {
                health.OnTakeDamage += OnDamage;
                health.OnKilled += OnKilled;
            }
        }

        /// <summary>
        /// Counts down only while a delay is pending and fires the stored emission once, on the
        /// frame the timer crosses zero. Example: 0.3 seconds left with 0.2-second frames becomes
        /// 0.1 and then -0.1, emitting on the second frame.
        /// </summary>
        protected override void OnUpdate(float deltaTime)
        {
            if (delayTimer > 0f)
            {
                delayTimer -= deltaTime;
                if (delayTimer <= 0f)
                {
                    Emit(lastSource, lastInstigator, triggerDamage);
                }
            }
        }

        protected override bool ShouldSleep()
        {
            // Prevent sleep while delay timer is active.
            if (delayTimer > 0f)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Tests the config-wide flags and is true if any queried bit is set, which is looser than
        /// the all-bits rule in AreaEffectTriggerProperty.HasTriggerFlag.
        /// </summary>
        public bool HasTrigger(AreaEffectEmitterTriggerFlags flags)
        {
            return (config.TriggerFlags & flags) != 0;
        }

        public bool HasTriggerDamageType(DamageTypeConfig damageType)
        {
            return config.HasTriggerDamageType(damageType);
        }

        /// <summary>
        /// Refuses a new trigger while a delay is pending or while this entity carries any of the
        /// config's blocker stim tags.
        /// </summary>
        public bool CanTrigger()
        {
            if (delayTimer > 0f)
            {
                return false;
            }

            if (HasEntityBehaviour 
                && entityBehaviour.TryGetComponent(out EntityStimReceiver stimReceiver)
                && stimReceiver.HasAnyStimTags(config.BlockerStimTags))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The public overloads use the emitter's own delay range and the config's trigger damage,
        /// with this object as the default source.
        /// </summary>
        public void Trigger(GameObject instigator)
        {
            Trigger(gameObject, instigator);
        }

        public void Trigger(GameObject source, GameObject instigator)
        {
            Trigger(source, instigator, delayTimeMin, delayTimeMax, config.TriggerDamage);
        }

        private void Trigger(GameObject source, GameObject instigator, AreaEffectTriggerProperty triggerProperty)
        {
            Trigger(source, instigator, 
                triggerProperty.DelayMin, triggerProperty.DelayMax,
                triggerProperty.TriggerDamage);
        }

        /// <summary>
        /// Repeats the cap and CanTrigger checks because the public overloads reach this method
        /// without them. A positive rolled delay stores the context and defers to OnUpdate; any
        /// other value emits now.
        /// </summary>
        private void Trigger(GameObject source, GameObject instigator,
            float delayTimeMin, float delayTimeMax, DamageConfig triggerDamage)
        {
            if (AtMaxEmitCount() || !CanTrigger())
            {
                return;
            }

            delayTimer = MathHelper.RandomFloat(delayTimeMin, delayTimeMax);

            if (delayTimer > 0f)
            {
                lastSource = source;
                lastInstigator = instigator;
                if (triggerFX)
                {
                    triggerFX.Play(instigator);
                }
                if (shakeFX)
                {
                    shakeFX.Play();
                }
                // The trigger sound plays only if the entity has a sound component with an SFX
                // channel source.
                if (triggerSound && HasEntityBehaviour
                    && entityBehaviour.TryGetComponent(
                        EntityComponentFlags.Sound, out EntitySound sound)
                    && sound.TryGetChannelSource(
                        EntitySoundChannels.SFX, out SoundSource soundSource))
                {
                    soundSource.Play(triggerSound, instigator);
                }
                this.triggerDamage = triggerDamage;
                // Wake so that OnUpdate runs the countdown; ShouldSleep then refuses sleep until
                // the timer ends.
                Wake();
                return;
            }

            Emit(source, instigator, triggerDamage);
        }

        /// <summary>
        /// Fires immediately with the config damage, bypassing the cap, the delay and the blocker
        /// checks.
        /// </summary>
        public void Emit(GameObject instigator)
        {
            Emit(gameObject, instigator, config.TriggerDamage);
        }

        public void Emit(GameObject source, GameObject instigator)
        {
            Emit(source, instigator, config.TriggerDamage);
        }

        /// <summary>
        /// The count is raised before anything is spawned. controller.Play receives this emitter's
        /// gameObject and the instigator, not the source argument.
        /// </summary>
        private void Emit(GameObject source, GameObject instigator, DamageConfig triggerDamage)
        {
            emitCount += 1;

            if (areaEffect && areaEffect.Prefab)
            {
                // TransformPoint treats the offset as local: on an unscaled transform, (0,1,0)
                // places the effect one unit along this object's up axis.
                Vector3 effectPosition = tr.TransformPoint(emitPositionOffset);
                Quaternion effectRotation = useIdentityRotation ?
                     Quaternion.identity : tr.rotation;
                Transform entityRoot = GameObjectGenerator.DynamicTransform;
                AreaEffectController controller = areaEffect.CreateEntity<AreaEffectController>(
                    effectPosition, effectRotation, entityRoot, true);
                controller.Play(gameObject, instigator);
            }

            // A spawned entity counts only if it is an AIEntity with a Sense component. It
            // inherits combat detection from the owner when one is set, and otherwise starts
            // detection on the instigator.
            if (emitSpawner)
            {
                if (emitSpawner.Spawn() is AIEntity spawnEntity
                    && spawnEntity.HasComponent(Entity.AI.AIComponentFlags.Sense))
                {
                    if (owner)
                    {
                        spawnEntity.Sense.TryInheritCombatTargetDetection(owner);
                    }
                    else
                    {
                        spawnEntity.Sense.CreateCombatTargetDetection(instigator);
                    }
                }
            }

            // Self-damage applies only while the entity is alive, so an emission triggered by
            // death does not damage the dead entity again.
            if (triggerDamage && HasEntityBehaviour
                && entityBehaviour.TryGetComponent(
                    EntityComponentFlags.Health, out EntityHealth health)
                && health.IsAlive)
            {
                health.TakeDamage(triggerDamage, instigator);
            }

            // Raised last, after the count, the spawns and the self-damage.
            OnEmit?.Invoke();
        }

        /// <summary>
        /// Example: with emitCountMax 1 and emitCount 1 this returns true; with emitCountMax 0 it
        /// always returns false.
        /// </summary>
        private bool AtMaxEmitCount()
        {
            return emitCountMax > 0 && emitCount >= emitCountMax;
        }

        /// <summary>
        /// Scans the properties in order and returns the first match. The flags must fit and no
        /// blocker tag may be on self; then an incoming stim tag, a stim tag on self, or the
        /// incoming damage type can match. Without a stim receiver, blockers and stims are skipped
        /// and only the damage type is tested. A property with no damage types can match only
        /// through stims, because of the DamageTypeCount guard.
        /// </summary>
        private bool TryFindTriggerProperty(
            AreaEffectEmitterTriggerFlags triggerFlags, DamageEventInfo damageEvent,
            out AreaEffectTriggerProperty property)
        {
            // Find matching trigger property.
            int triggerPropertyCount = config.TriggerPropertyCount;
            if (triggerPropertyCount > 0)
            {
                DamageTypeConfig incomingDamageType = damageEvent.DamageType;
                bool stimReceiverFound = entityBehaviour.TryGetComponent(
                    EntityComponentFlags.StimReceiver, out EntityStimReceiver stimReceiver);
                for (int i = 0; i < triggerPropertyCount; i++)
                {
                    property = config.GetTriggerProperty(i);

                    if (!property.HasTriggerFlag(triggerFlags))
                    {
                        continue;
                    }
                    if (stimReceiverFound)
                    {
                        EntityStimTagGroup incomingTags = damageEvent.StimGroup;
                        if (property.HasAnyBlockerStimTags()
                            && stimReceiver.HasAnyStimTags(property.BlockerTags))
                        {
                            continue;
                        }
                        if (property.StimTagCount > 0
                            && incomingTags.HasAnyStimTag(property.StimTags))
                        {
                            return true;
                        }
                        if (property.StimTagOnSelfCount > 0
                            && stimReceiver.HasAnyStimTags(property.StimTagsOnSelf))
                        {
                            return true;
                        }
                    }

                    if (property.DamageTypeCount > 0
                        && property.HasDamageType(incomingDamageType))
                    {
                        return true;
                    }
                }
            }

            property = null;
            return false;
        }

        /// <summary>
        /// Uses the same order as the damage overload but can match only through stim tags. Both
        /// the blocker test and the tag test need a stim receiver, so an entity without one never
        /// matches here.
        /// </summary>
        private bool TryFindTriggerProperty(
            AreaEffectEmitterTriggerFlags triggerFlags, EntityStimTag[] stimTags,
            out AreaEffectTriggerProperty property)
        {
            // Find matching trigger property.
            int triggerPropertyCount = config.TriggerPropertyCount;
            if (triggerPropertyCount > 0)
            {
                bool stimReceiverFound = entityBehaviour.TryGetComponent(
                    EntityComponentFlags.StimReceiver, out EntityStimReceiver stimReceiver);
                for (int i = 0; i < triggerPropertyCount; i++)
                {
                    property = config.GetTriggerProperty(i);

                    if (!property.HasTriggerFlag(triggerFlags))
                    {
                        continue;
                    }
                    if (stimReceiverFound)
                    {
                        if (property.HasAnyBlockerStimTags()
                            && stimReceiver.HasAnyStimTags(property.BlockerTags))
                        {
                            continue;
                        }
                        if (property.StimTagCount > 0
                            && property.HasAnyStimTags(stimTags))
                        {
                            return true;
                        }
                    }
                }
            }

            property = null;
            return false;
        }

        /// <summary>
        /// Routes incoming stims through the Stim flag; the matched property supplies the delay
        /// range and the damage.
        /// </summary>
        public override void OnStimTag(EntityStimTag[] tags, GameObject source, GameObject instigator)
        {
            if (AtMaxEmitCount() || !CanTrigger())
            {
                return;
            }
            if (TryFindTriggerProperty(AreaEffectEmitterTriggerFlags.Stim, tags, out var property))
            {
                Trigger(source, instigator, property);
            }
        }

        /// <summary>
        /// Damage uses the Damage flag and OnKilled uses the Death flag; both pass the event's
        /// source and instigator on to Trigger.
        /// </summary>
        private void OnDamage(DamageEventInfo damageEvent)
        {
            if (AtMaxEmitCount() || !CanTrigger())
            {
                return;
            }
            if (TryFindTriggerProperty(AreaEffectEmitterTriggerFlags.Damage, damageEvent, out var property))
            {
                Trigger(damageEvent.source, damageEvent.instigator, property);
            }
        }

        private void OnKilled(DamageEventInfo damageEvent)
        {
            if (AtMaxEmitCount() || !CanTrigger())
            {
                return;
            }
            if (TryFindTriggerProperty(AreaEffectEmitterTriggerFlags.Death, damageEvent, out var property))
            {
                Trigger(damageEvent.source, damageEvent.instigator, property);
            }
        }

        /// <summary>
        /// True when the entity itself is a burning FireSource, or else when it has a burning
        /// flammable component.
        /// </summary>
        private bool HasBurnTrigger()
        {
            if (entityBehaviour is World.FireSource fireSource)
            {
                return fireSource.IsBurning;
            }
            return entityBehaviour.TryGetComponent(
                EntityComponentFlags.Flammable, out EntityFlammable fireReceiver)
                && fireReceiver.IsBurning;
        }

        /// <summary>
        /// Mirrors the subscriptions made in OnEntityInitialize, so that health events stop calling
        /// into this component once it is destroyed.
        /// </summary>
        protected override void OnPreDestroy()
        {
            if (HasEntityBehaviour
                && entityBehaviour.TryGetComponent(
                    EntityComponentFlags.Health, out EntityHealth health))
            {
                health.OnTakeDamage -= OnDamage;
                health.OnKilled -= OnKilled;
            }
        }
    }
}
