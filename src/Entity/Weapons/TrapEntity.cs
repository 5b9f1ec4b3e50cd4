/*
 * Runs a placeable trap as a small state machine over TrapState. Arm, Disarm and Release start
 * stateTimer with a queued nextTrapState that OnUpdate applies when the timer runs out, while
 * triggering, breaking and SetArmed change the state at once. A target entering the trap, or an
 * attack on the trap with a configured damage type, is handled through the TrapConfig property
 * found for that target and instigator: TryAffectTarget damages the target, applies effects and
 * modifiers, may pin the trap to it and spends charges. Entities that enter while the trap cannot
 * fire are listed and hit on the next trigger. A held target stays until its release timer ends,
 * it dies or a player acts, and ClearActiveTarget undoes what was applied. State, charges,
 * instigator, target and pre-snap pose go through the save system, and Start applies inspector
 * defaults only if LoadData has not already set HasSetup.
 */
namespace Elnevel.Entity.Weapons
{
    using Elnevel.AI;
    using Elnevel.Entity.AI;
    using Elnevel.Entity.Effects;
    using Elnevel.Entity.Items;
    using Elnevel.Entity.Sound;
    using Elnevel.Input;
    using Elnevel.Players;
    using Elnevel.Saving;
    using Elnevel.Sound;
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// Acts both as an entity ticked through OnUpdate and LateUpdate and as an ISaveComponent,
    /// which OnInitialize registers with SaveLoadManager for itself.
    /// </summary>
    public class TrapEntity : EntityBehaviour, ISaveComponent
    {
        /// <summary>
        /// Charges given in Start when nothing else has set the trap up; SetActionCount clamps the
        /// value to 0..ActionCountMax. ShouldSave compares the live count with this value to decide
        /// whether anything changed.
        /// </summary>
        [SerializeField]
        private int startActionCount = 1;
        /// <summary>
        /// When false, OnInitialize registers no primary-fire or interact handlers, so input can't
        /// arm, disarm, release, carry or pick up this trap.
        /// </summary>
        [SerializeField]
        private bool createInputEvents = true;

        /// <summary>
        /// May be left empty; OnInitialize then looks for an ItemPickup on the root entity. It
        /// drives item conversion hooks, the item link that mirrors the charge count, placing and
        /// pickup on interact release.
        /// </summary>
        [Header("Trap")]
        [SerializeField]
        private ItemPickup pickup = default;

        [SerializeField]
        private TrapTrigger trigger = default;

        /// <summary>
        /// Initial state for Start. ShouldSave treats Armed as the unchanged state when this is
        /// true, and None when it is false.
        /// </summary>
        [SerializeField]
        private bool startArmed = false;

        /// <summary>
        /// If the link holds an entity at Start, that entity becomes the instigator credited for
        /// hits instead of the trap itself.
        /// </summary>
        [SerializeField]
        private EntityLink startInstigatorLink = default;

        private const float groundNormalAngle = 70f;

        private const float targetSnapTime = 0.05f;

        private const string loadId = "trap";

        /// <summary>
        /// True while the trap's root is pinned to a target; LateUpdate then moves the root each
        /// frame and SaveData writes the pre-snap pose.
        /// </summary>
        private bool snapTargetIntoPlace = false;
        /// <summary>
        /// Set by ArmOnGrounded. OnUpdate keeps testing IsGrounded and calls Arm once it passes,
        /// and ShouldSleep returns false meanwhile so the test keeps running.
        /// </summary>
        private bool waitingToArm = false;

        /// <summary>
        /// Countdown before nextTrapState is applied. While it is above zero CanTrigger is false
        /// and every input handler returns early.
        /// </summary>
        private float stateTimer = 0f;
        private float animationTimer = 0f;
        private float armTimer = 0f;
        /// <summary>
        /// Counted down in OnUpdate; while positive it blocks triggering, input and sleep.
        /// </summary>
        private float delayTimer = 0f;
        private float snapTimer = 0f;
        /// <summary>
        /// Seconds left before a held target is let go, copied from the target property's
        /// ReleaseTime. OnUpdate only counts it when above zero, so a ReleaseTime of zero or less
        /// gives no timed release and the hold ends by death, input or removal.
        /// </summary>
        private float releaseTimer = 0f;

        /// <summary>
        /// Remaining uses. Each affected target subtracts its property's ActionCost; at zero
        /// CanTrigger fails and Release breaks the trap.
        /// </summary>
        private int actionCount = 0;

        private Vector3 snapTargetPosition = Vector3.zero;
        /// <summary>
        /// Added in world space to the attachment's position by GetSnapTargetPosition.
        /// </summary>
        private Vector3 snapTargetPositionOffset = Vector3.zero;
        /// <summary>
        /// Pose of the root before it was pinned. ClearSnapAttachment falls back to it when no
        /// ground is found below, and SaveData stores it so a load can restore it.
        /// </summary>
        private Vector3 lastTrapPosition = Vector3.zero;

        private Quaternion lastTrapRotation = Quaternion.identity;

        /// <summary>
        /// Transform of the root entity, which is what snapping moves; it is tr itself when this
        /// component sits on the root.
        /// </summary>
        private Transform rootTr = default;
        /// <summary>
        /// Bone or target transform the trap follows; null when not snapped.
        /// </summary>
        private Transform snapTargetAttachment = default;

        /// <summary>
        /// Applied by OnUpdate when stateTimer expires and then reset to None. Interact handlers
        /// read nextTrapState == Armed to ignore input while arming.
        /// </summary>
        private TrapState trapState = TrapState.None;
        private TrapState nextTrapState = TrapState.None;

        /// <summary>
        /// Shared output of IsGrounded and ClearSnapAttachment's ground cast; each call overwrites
        /// it.
        /// </summary>
        private RaycastHit groundCastHit = default;

        /// <summary>
        /// Entity credited for damage, sounds, hostility checks and the target property lookup.
        /// OnInitialize sets it to the trap itself, and Arm, Disarm, Release, Trigger and Break
        /// replace it with whoever acted.
        /// </summary>
        private EntityBehaviour activeInstigator = default;
        /// <summary>
        /// Entity currently held, paired with HasActiveTarget. When the flag is set but the target
        /// has been destroyed, LateUpdate releases it.
        /// </summary>
        private EntityBehaviour activeTarget = default;

        private EntityEffectInstance effectInstance = default;
        private EntityAnimatedModel animatedModel = default;

        /// <summary>
        /// Created lazily by AddTriggerEntity; every use is guarded by HasCachedTriggerList so a
        /// null list is never read.
        /// </summary>
        private List<EntityBehaviour> triggerEntityList = default;

        private SoundSource soundSource = default;

        public TrapState State => trapState;

        private bool HasActiveTarget { get; set; } = false;
        private bool HasCachedTriggerList { get; set; } = false;

        /// <summary>
        /// Set by LoadData, SetArmed and SetActionCount. Start skips its inspector defaults once it
        /// is true, so a state loaded before Start is not overwritten.
        /// </summary>
        private bool HasSetup { get; set; } = false;

        /// <summary>
        /// Cast of the base config with as, so it is null when the assigned config is not a
        /// TrapConfig; most methods here read from it directly.
        /// </summary>
        private TrapConfig TrapConfig => base.config as TrapConfig;

        public string LoadID => loadId;

        /// <summary>
        /// True when anything differs from spawn: state against startArmed's baseline, charges
        /// against startActionCount, any instigator reference (including the trap itself), or a
        /// held target.
        /// </summary>
        public bool ShouldSave
        {
            get
            {
                if (startArmed)
                {
                    if (trapState != TrapState.Armed)
                    {
                        return true;
                    }
                }
                else
                {
                    if (trapState != TrapState.None)
                    {
                        return true;
                    }
                }

                if (actionCount != startActionCount)
                {
                    return true;
                }

                if (activeInstigator)
                {
                    return true;
                }

                if (HasActiveTarget)
                {
                    return true;
                }

                return false;
            }
        }

        public SaveVersion SaveVersion => saveVersion;
        public SaveComponentFlags SaveFlags => SaveComponentFlags.Transform;

        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

        /// <summary>
        /// Packs state, charges and release timer into StateData. The instigator id is written only
        /// for an entity other than the trap, and the target id and snap pose only while a target
        /// is held and has a save id; otherwise those fields keep their defaults.
        /// </summary>
        public object SaveData()
        {
            var state = new StateData()
            {
                stateIndex = (int)trapState,
                actionCount = actionCount,
                releaseTimer = releaseTimer,
            };

            if (activeInstigator && activeInstigator != this)
            {
                if (SaveLoadManager.TryGetGameObjectSaveId(activeInstigator.gameObject, out var saveId))
                {
                    state.instigatorId = saveId;
                }
            }

            if (HasActiveTarget && activeTarget)
            {
                if (SaveLoadManager.TryGetGameObjectSaveId(activeTarget.gameObject, out var saveId))
                {
                    state.targetId = saveId;
                    if (snapTargetIntoPlace)
                    {
                        // The pre-snap pose, not the current pinned one, is saved so that
                        // releasing after a load can fall back to where the trap rested.
                        state.snapPosition = lastTrapPosition;
                        // Rotation is stored as Euler angles and rebuilt with Quaternion.Euler in
                        // LoadData.
                        state.snapRotation = lastTrapRotation.eulerAngles;
                    }
                }
            }

            return state;
        }

        /// <summary>
        /// Restores from StateData; any other object is ignored, but HasSetup is still set so Start
        /// won't apply its defaults either way.
        /// </summary>
        public void LoadData(object dataIn)
        {
            if (dataIn is StateData)
            {
                var state = (StateData)dataIn;

                // This local hides the field; the field is written only by ApplyState at the end.
                var trapState = (TrapState)state.stateIndex;

                // A saved None loads as Disarmed, so a reloaded trap has a concrete state.
                if (trapState == TrapState.None)
                {
                    trapState = TrapState.Disarmed;
                }

                // A saved count of zero or less loads as ActionCountMax: with a maximum of 3, a
                // saved 0 gives 3 and a saved 2 gives 2. The value is not clamped here.
                actionCount = state.actionCount > 0 ? state.actionCount : TrapConfig.ActionCountMax;

                // If the saved instigator can't be found, activeInstigator keeps what OnInitialize
                // set, the trap itself.
                if (SaveLoadManager.TryFindGameObject(state.instigatorId, out var instigatorGo))
                {
                    if (instigatorGo.TryFindEntity(out var instigatorEntity))
                    {
                        activeInstigator = instigatorEntity;
                    }
                }

                // Only a Triggered save rebuilds the hold. Modifiers are applied again and the
                // trap reattaches, but the damage, effects, sounds and charge cost of
                // TryAffectTarget are not repeated.
                if (trapState == TrapState.Triggered)
                {
                    if (SaveLoadManager.TryFindGameObject(state.targetId, out var targetGo))
                    {
                        if (targetGo.TryFindEntity(out var targetEntity))
                        {
                            activeTarget = targetEntity;

                            if (TrapConfig.TryGetTargetProperty(activeTarget, activeInstigator, out var property))
                            {
                                if (property.TargetComponentModifiers.Length > 0)
                                {
                                    activeTarget.ApplyComponentModifiers(property.TargetComponentModifiers, gameObject, activeInstigator.gameObject);
                                }

                                if (property.SnapTarget)
                                {
                                    // AttachToSnapTarget records the current pose as
                                    // lastTrapPosition and lastTrapRotation; those are then
                                    // replaced with the saved pre-snap pose so a later release
                                    // returns the trap to where it was before the save.
                                    AttachToSnapTarget(targetEntity, property);
                                    lastTrapPosition = state.snapPosition;
                                    lastTrapRotation = Quaternion.Euler(state.snapRotation);
                                }
                            }

                            // The saved release countdown resumes, and Wake keeps OnUpdate running
                            // so it is counted down.
                            releaseTimer = state.releaseTimer;

                            HasActiveTarget = true;
                            Wake();
                        }
                    }
                }

                // Applies the loaded state without a timer, setting the animator parameters and
                // playing Apply.
                ApplyState(trapState);
            }

            HasSetup = true;
        }

        /// <summary>
        /// Wires the trap to its root entity: pickup conversion hooks, the root's attack and kill
        /// events, a sound source and the animated model, then registers for saving and, if
        /// enabled, input. The root is initialized first so its Transform and components are ready.
        /// </summary>
        protected override void OnInitialize()
        {
            base.OnInitialize();

            var hasPickup = pickup != null;
            var rootEntity = GetRootEntity();

            if (rootEntity != this)
            {
                rootEntity.TryInitialize();
                rootTr = rootEntity.Transform;
            }
            else
            {
                rootTr = tr;
            }

            if (!hasPickup)
            {
                // With no pickup assigned, the root entity's ItemPickup is used if it has one.
                hasPickup = rootEntity.TryGetComponent(out pickup);
            }

            if (hasPickup)
            {
                pickup.OnConvertFromItem += OnTrapConvertFromItem;
                pickup.OnConvertToItem += OnTrapConvertToItem;
            }

            // Until someone arms, triggers or is linked in Start, hits are credited to the trap
            // itself.
            activeInstigator = this;

            if (rootEntity.TryGetComponent<EntityHealth>(EntityComponentFlags.Health, out var healthComponent))
            {
                healthComponent.OnAttack += OnTrapAttacked;
                healthComponent.OnKilled += OnTrapKilled;
            }

            if (rootEntity.TryGetComponent<EntitySound>(EntityComponentFlags.Sound, out var soundComponent))
            {
                // Uses source 1 of the root's SFX channel; without it every trap sound is skipped
                // by the soundSource checks.
                if (soundComponent.TryGetChannelSource(EntitySoundChannels.SFX, 1, out SoundSource source))
                {
                    soundSource = source;
                }
            }

            if (HasModel)
            {
                if (base.model is EntityAnimatedModel animatedModel)
                {
                    this.animatedModel = animatedModel;
                    // Syncs the Armed animator bool with whatever state the trap has at this
                    // point.
                    animatedModel.SetAnimationBool(armedStateId, trapState == TrapState.Armed);
                }
            }

            SaveLoadManager.AddSaveComponent(this, this);

            if (createInputEvents)
            {
                CreateInputEvents();
            }
        }

        /// <summary>
        /// Applies inspector defaults only if nothing has set the trap up yet; LoadData, SetArmed
        /// and SetActionCount each set HasSetup.
        /// </summary>
        private void Start()
        {
            if (!HasSetup)
            {
                TryInitialize();
                SetArmed(startArmed);
                SetActionCount(startActionCount);

                if (startInstigatorLink && startInstigatorLink.HasEntity)
                {
                    SetInstigator(startInstigatorLink.EntityBehaviour);
                }

                HasSetup = true;
            }
        }

        /// <summary>
        /// Advances the timers. When stateTimer crosses zero the queued state is applied once: a
        /// Disarm with DisarmingTime 0.5 keeps the old state for 0.5 s, then sets Disarmed and
        /// resets nextTrapState to None.
        /// </summary>
        protected override void OnUpdate(float deltaTime)
        {
            if (delayTimer > 0)
            {
                delayTimer -= deltaTime;
            }

            if (stateTimer > 0)
            {
                stateTimer -= deltaTime;

                if (stateTimer <= 0)
                {
                    SetState(nextTrapState);
                    nextTrapState = TrapState.None;
                }
            }

            // Grounded arming only fires while the trap is still Disarmed; Arm then starts its own
            // arming timer.
            if (waitingToArm)
            {
                if (trapState == TrapState.Disarmed)
                {
                    if (IsGrounded())
                    {
                        Arm(activeInstigator);
                        waitingToArm = false;
                    }
                }
            }

            // The timed release needs a living target object; a destroyed one is handled in
            // LateUpdate.
            if (HasActiveTarget && activeTarget)
            {
                if (releaseTimer > 0)
                {
                    releaseTimer -= deltaTime;

                    if (releaseTimer <= 0)
                    {
                        Release(activeInstigator);
                    }
                }
            }
        }

        /// <summary>
        /// Runs after the frame's Update calls and animation, so a pinned trap follows the target's
        /// final position for the frame.
        /// </summary>
        private void LateUpdate()
        {
            if (HasActiveTarget)
            {
                // Unity's overloaded bool is false for a destroyed target, so a target removed
                // while held is released here before any snapping.
                if (!activeTarget)
                {
                    Release(activeInstigator);
                    return;
                }

                if (snapTargetIntoPlace)
                {
                    rootTr.position = GetSnapTargetPosition();
                }
            }
        }

        /// <summary>
        /// Sleep is allowed only when no timer runs, nothing is held and no grounded arming is
        /// pending; each method that starts one of these calls Wake.
        /// </summary>
        protected override bool ShouldSleep()
        {
            if (delayTimer > 0f)
            {
                return false;
            }

            if (stateTimer > 0f)
            {
                return false;
            }

            if (HasActiveTarget)
            {
                return false;
            }

            if (waitingToArm)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sets the state at once and mirrors it into the State animator int. When the model has
        /// interaction, each call makes it selectable again, which Arm turned off while arming.
        /// </summary>
        public void SetState(TrapState state)
        {
            trapState = state;

            if (HasModel)
            {
                if (animatedModel)
                {
                    animatedModel.SetAnimationInt(stateAnimId, (int)state);
                }

                if (base.model.Interaction)
                {
                    base.model.Interaction.SetSelectable(true);
                }
            }
        }

        /// <summary>
        /// Used by LoadData: besides the State int it sets the Armed bool and plays Apply, and
        /// leaves selection alone.
        /// </summary>
        private void ApplyState(TrapState state)
        {
            trapState = state;

            if (animatedModel)
            {
                animatedModel.SetAnimationInt(stateAnimId, (int)state);
                animatedModel.SetAnimationBool(armedStateId, trapState == TrapState.Armed);
                animatedModel.PlayAnimation(applyId);
            }
        }

        public void SetInstigator(EntityBehaviour instigator)
        {
            activeInstigator = instigator;
        }

        public void SetActionCount(int count)
        {
            SetActionCount(count, true);
        }

        /// <summary>
        /// Clamps to 0..ActionCountMax, so 5 with a maximum of 3 becomes 3 and -1 becomes 0, then
        /// optionally pushes the count to the pickup's item link so the inventory item matches.
        /// </summary>
        public void SetActionCount(int count, bool updateItemLink)
        {
            actionCount = Mathf.Clamp(count, 0, TrapConfig.ActionCountMax);

            if (updateItemLink)
            {
                if (pickup && pickup.TryGetOrCreateItemLink(out var itemLink))
                {
                    itemLink.SetActionCount(actionCount);
                }
            }

            HasSetup = true;
        }

        public void SetActionCountToMax()
        {
            SetActionCount(TrapConfig.ActionCountMax);
        }

        /// <summary>
        /// Pushes the current count to the item link without changing it.
        /// </summary>
        public void ApplyActionCount()
        {
            if (pickup && pickup.TryGetOrCreateItemLink(out var itemLink))
            {
                itemLink.SetActionCount(actionCount);
            }
        }

        /// <summary>
        /// Sets Armed or Disarmed immediately, with no timer, sound or target clearing; Start uses
        /// it for the initial state.
        /// </summary>
        public void SetArmed(bool armed)
        {
            TryInitialize();

            if (armed)
            {
                SetState(TrapState.Armed);
            }
            else
            {
                SetState(TrapState.Disarmed);
            }

            if (HasModel)
            {
                if (animatedModel)
                {
                    animatedModel.SetAnimationBool(armedStateId, armed);
                    animatedModel.PlayAnimation(applyId);
                }
            }

            HasSetup = true;
        }

        /// <summary>
        /// Any state other than Armed, including Triggered and Broken, goes to Arm.
        /// </summary>
        public void ToggleArming(EntityBehaviour instigator)
        {
            if (trapState == TrapState.Armed)
            {
                Disarm(instigator);
            }
            else
            {
                Arm(instigator);
            }
        }

        /// <summary>
        /// Arming clears any held target through ClearActiveTarget, so modifiers and snap are
        /// undone here. Input is disabled until the timer sets Armed.
        /// </summary>
        public void Arm(EntityBehaviour instigator)
        {
            if (trapState == TrapState.Armed)
            {
                return;
            }

            // A null instigator falls back to the trap, since later code reads
            // activeInstigator.gameObject.
            if (instigator == null)
            {
                instigator = this;
            }

            // The state stays as it was during ArmingTime; CanTrigger stays false until OnUpdate
            // sets Armed.
            stateTimer = TrapConfig.ArmingTime;
            nextTrapState = TrapState.Armed;

            ClearActiveTarget(true);
            HasActiveTarget = false;
            activeTarget = null;

            activeInstigator = instigator;

            if (HasModel)
            {
                if (base.model.Interaction)
                {
                    base.model.Interaction.SetSelectable(false);
                }

                if (animatedModel)
                {
                    animatedModel.PlayAnimation(armAnimId);
                }
            }

            if (TrapConfig.ArmingSound)
            {
                if (soundSource)
                {
                    soundSource.Play(TrapConfig.ArmingSound);
                }
            }

            Wake();
        }

        /// <summary>
        /// Resolves the entity on the object; nothing happens if there is none.
        /// </summary>
        public void ArmOnGrounded(GameObject instigator)
        {
            if (instigator)
            {
                if (instigator.TryFindEntity(out var instigatorEntity))
                {
                    ArmOnGrounded(instigatorEntity);
                }
            }
        }

        /// <summary>
        /// Forces Disarmed directly, with no animation or timer, so OnUpdate's grounded check can
        /// call Arm as soon as the trap rests on valid ground.
        /// </summary>
        public void ArmOnGrounded(EntityBehaviour instigator)
        {
            if (instigator == null)
            {
                instigator = this;
            }

            activeInstigator = instigator;
            waitingToArm = true;
            trapState = TrapState.Disarmed;

            Wake();
        }

        /// <summary>
        /// Returns early when already Disarmed. Otherwise the animation and sound start now and the
        /// state changes after DisarmingTime; a held target is not cleared here.
        /// </summary>
        public void Disarm(EntityBehaviour instigator)
        {
            if (trapState == TrapState.Disarmed)
            {
                return;
            }

            if (instigator == null)
            {
                instigator = this;
            }

            activeInstigator = instigator;

            if (HasModel)
            {
                if (animatedModel)
                {
                    animatedModel.PlayAnimation(disarmAnimId);
                }
            }

            if (TrapConfig.DisarmSound)
            {
                if (soundSource)
                {
                    soundSource.Play(TrapConfig.DisarmSound, instigator.gameObject);
                }
            }

            nextTrapState = TrapState.Disarmed;
            stateTimer = TrapConfig.DisarmingTime;

            Wake();
        }

        /// <summary>
        /// Lets go of any target, undoing snap and modifiers, re-enables gravity and queues
        /// Released after ReleaseCooldownTime. With no charges left it also breaks the trap.
        /// </summary>
        public void Release(EntityBehaviour instigator)
        {
            if (instigator == null)
            {
                instigator = this;
            }

            ClearActiveTarget(true);

            stateTimer = TrapConfig.ReleaseCooldownTime;
            nextTrapState = TrapState.Released;

            activeInstigator = instigator;

            if (physicsBehaviour)
            {
                physicsBehaviour.SetGravity(true);
            }

            if (animatedModel)
            {
                animatedModel.PlayAnimation(releaseAnimId);
            }

            // Release plays the same sound as disarming.
            if (TrapConfig.DisarmSound)
            {
                if (soundSource)
                {
                    soundSource.Play(TrapConfig.DisarmSound, instigator.gameObject);
                }
            }

            if (actionCount <= 0)
            {
                Break(instigator);
            }

            Wake();
        }

        /// <summary>
        /// Sets Broken at once and kills the root entity's health if it has one. A second call
        /// returns early.
        /// </summary>
        public void Break(EntityBehaviour instigator)
        {
            if (trapState == TrapState.Broken)
            {
                return;
            }

            activeInstigator = instigator;
            SetState(TrapState.Broken);

            if (GetRootEntity().TryGetComponent<EntityHealth>(EntityComponentFlags.Health, out var healthComponent))
            {
                healthComponent.Kill();
            }
        }

        /// <summary>
        /// Remembers an entity that entered while the trap couldn't fire. Duplicates are skipped so
        /// handlers are subscribed once, and the entity's death or destruction removes it through
        /// OnTargetTriggerExit.
        /// </summary>
        private void AddTriggerEntity(EntityBehaviour target)
        {
            if (!HasCachedTriggerList)
            {
                triggerEntityList = new List<EntityBehaviour>();
                HasCachedTriggerList = true;
            }

            if (!triggerEntityList.Contains(target))
            {
                target.OnEntityKilled += OnTargetTriggerExit;
                target.OnEntityDestroy += OnTargetTriggerExit;
                triggerEntityList.Add(target);
            }
        }

        /// <summary>
        /// Hits every entity that entered while the trap could not trigger. A copy of the list is
        /// walked, so handlers may change the list during the loop.
        /// </summary>
        private void AffectTriggerEntities()
        {
            if (HasCachedTriggerList)
            {
                var entities = triggerEntityList.ToArray();
                var entityCount = entities.Length;

                if (entityCount > 0)
                {
                    for (int i = 0; i < entityCount; i++)
                    {
                        var target = entities[i];
                        // False means these entities are hit but not held. Hit entities stay
                        // listed until they leave, so a later trigger hits them again and spends
                        // charges again.
                        TryAffectTarget(target, activeInstigator, false);
                    }
                }
            }
        }

        /// <summary>
        /// Unsubscribes only entities that are actually listed.
        /// </summary>
        private void RemoveTriggerEntity(EntityBehaviour target)
        {
            if (HasCachedTriggerList)
            {
                if (triggerEntityList.Contains(target))
                {
                    target.OnEntityKilled -= OnTargetTriggerExit;
                    target.OnEntityDestroy -= OnTargetTriggerExit;
                    triggerEntityList.Remove(target);
                }
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt doesn't shift unvisited items; destroyed entries are dropped
        /// without unsubscribing.
        /// </summary>
        private void ClearTriggerEntities()
        {
            if (HasCachedTriggerList)
            {
                for (int i = triggerEntityList.Count - 1; i >= 0; i--)
                {
                    var target = triggerEntityList[i];

                    if (target)
                    {
                        target.OnEntityKilled -= OnTargetTriggerExit;
                        target.OnEntityDestroy -= OnTargetTriggerExit;
                    }

                    triggerEntityList.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// True only when armed, no timer runs, charges remain and nothing is held.
        /// </summary>
        public bool CanTrigger()
        {
            if (delayTimer > 0f)
            {
                return false;
            }

            if (stateTimer > 0f)
            {
                return false;
            }

            if (trapState != TrapState.Armed)
            {
                return false;
            }

            if (actionCount <= 0)
            {
                return false;
            }

            if (HasActiveTarget)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Traps a given target: it becomes the held one, the state flips to Triggered with
        /// animation and sound only if not already Triggered, and listed entities are then hit too.
        /// </summary>
        public bool TryTrapTarget(EntityBehaviour target)
        {
            if (CanTrigger())
            {
                if (TryAffectTarget(target, activeInstigator, true))
                {
                    if (trapState != TrapState.Triggered)
                    {
                        SetState(TrapState.Triggered);

                        if (animatedModel)
                        {
                            animatedModel.PlayAnimation(triggerAnimId);
                        }

                        if (TrapConfig.TriggerSound)
                        {
                            if (soundSource)
                            {
                                soundSource.Play(TrapConfig.TriggerSound, activeInstigator.gameObject);
                            }
                        }
                    }

                    AffectTriggerEntities();
                    Wake();

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sets Triggered without checking CanTrigger and without hitting a new target itself. It
        /// follows OnTargetTriggerEnter's hit, and when the trap is attacked it only affects listed
        /// entities.
        /// </summary>
        private void Trigger(EntityBehaviour instigator)
        {
            activeInstigator = instigator;

            if (trapState != TrapState.Triggered)
            {
                SetState(TrapState.Triggered);

                if (animatedModel)
                {
                    animatedModel.PlayAnimation(triggerAnimId);
                }

                if (TrapConfig.TriggerSound)
                {
                    if (soundSource)
                    {
                        soundSource.Play(TrapConfig.TriggerSound, instigator.gameObject);
                    }
                }
            }

            AffectTriggerEntities();
        }

        /// <summary>
        /// Rejects null or destroyed targets and the target already held, then looks up the
        /// property for this target and instigator; without a property nothing happens.
        /// </summary>
        private bool TryAffectTarget(EntityBehaviour target, EntityBehaviour instigator, bool isActiveTarget)
        {
            if (target == null)
            {
                return false;
            }

            if (!target.gameObject)
            {
                return false;
            }

            if (activeTarget == target)
            {
                return false;
            }

            if (TrapConfig.TryGetTargetProperty(target, instigator, out var property))
            {
                return TryAffectTarget(target, instigator, isActiveTarget, property);
            }

            return false;
        }

        /// <summary>
        /// Applies one hit. Everything except charge cost and self damage needs an attack event
        /// from the target, and the steps after the attack also need the target to have health and
        /// still be alive. It returns true even without an attack event, so callers still trigger
        /// and charges are still spent.
        /// </summary>
        private bool TryAffectTarget(EntityBehaviour target, EntityBehaviour instigator, bool isActiveTarget, TrapTargetProperty property)
        {
            var entityGroup = target.EntityGroupFlags;
            var aiEntity = default(AIEntity);

            var hasAI = false;
            // Copied into the field only when the target becomes the held one.
            var releaseTimer = property.ReleaseTime;

            var surfaceType = SurfaceTypes.Flesh;

            if (target.TryGetAttackEvent(out AttackHitInfo hitInfo))
            {
                // The hit and its damage event both name the instigator and this trap as source,
                // so damage and kills are credited to whoever set the trap.
                hitInfo.instigator = instigator.gameObject;
                hitInfo.source = gameObject;

                var damageEvent = hitInfo.DamageEvent;

                damageEvent.ApplyValues(property.TargetDamage);
                damageEvent.source = gameObject;
                damageEvent.target = target.gameObject;
                damageEvent.instigator = instigator.gameObject;

                if (target.HasModel)
                {
                    // Without a model the target counts as Flesh for the effect's surface test.
                    surfaceType = target.Model.GetSurfaceType();
                }

                var hasHealth = target.TryGetComponent<EntityHealth>(EntityComponentFlags.Health, out var healthComponent);
                if (hasHealth)
                {
                    // Subscribed before the hit so that a kill by this very attack still reaches
                    // OnTrapTargetKilled.
                    if (isActiveTarget && healthComponent.IsAlive)
                    {
                        // Subscribed before the hit so that a kill by this very attack still
                        // reaches OnTrapTargetKilled. Only the active target is subscribed, and it
                        // is unsubscribed in ClearActiveTarget.
                        healthComponent.OnKilled += OnTrapTargetKilled;
                    }
                }

                // For AI with senses the hit is Direct when the AI already targets the instigator,
                // otherwise Indirect.
                if (entityGroup == EntityGroupFlags.AI)
                {
                    aiEntity = target as AIEntity;

                    if (aiEntity.HasComponent(AIComponentFlags.Sense))
                    {
                        var senseFlags = AISenseHitFlags.Indirect;

                        hasAI = aiEntity.HasComponent(AIComponentFlags.Targeting);
                        if (hasAI)
                        {
                            if (aiEntity.Targeting.HasTarget)
                            {
                                if (aiEntity.Targeting.GetTarget() == instigator)
                                {
                                    senseFlags = AISenseHitFlags.Direct;
                                }
                            }
                        }

                        hitInfo.senseFlags = senseFlags;
                    }
                }

                target.OnAttacked(hitInfo);

                if (hasHealth)
                {
                    // Nothing below runs on a target killed by this hit, so this path never snaps
                    // or holds a dead target.
                    if (healthComponent.IsAlive)
                    {
                        if (property.TargetSoundCue.HasCueId)
                        {
                            if (target.TryGetComponent<EntitySound>(EntityComponentFlags.Sound, out var soundComponent))
                            {
                                var soundParams = SoundParams.Default;
                                soundParams.delay = property.TargetSoundDelayTime;
                                soundParams.instigator = instigator.gameObject;

                                soundComponent.PlaySoundCue(property.TargetSoundCue, soundParams);

                                // With a delayed cue, the AI's pain sound timer is pushed back by
                                // the same delay.
                                if (aiEntity && property.TargetSoundDelayTime > 0f)
                                {
                                    aiEntity.Health.PainSFXTimer += property.TargetSoundDelayTime;
                                }
                            }
                        }

                        if (property.TargetEffect)
                        {
                            // The effect applies only if the target's surface type, converted to a
                            // bitmask, is allowed by the property.
                            if (property.AllowSurfaceType(SurfaceTypeHelpers.ToBitmask(surfaceType)))
                            {
                                if (target.TryGetComponent<EntityStatus>(EntityComponentFlags.Status, out var statusComponent))
                                {
                                    if (statusComponent.CanApplyEffect(property.TargetEffect))
                                    {
                                        statusComponent.AddEffect(property.TargetEffect, gameObject, instigator.gameObject);
                                    }
                                }
                            }
                        }

                        if (property.TargetComponentModifiers.Length > 0)
                        {
                            target.ApplyComponentModifiers(property.TargetComponentModifiers, gameObject, instigator.gameObject);
                        }

                        if (entityGroup == EntityGroupFlags.AI)
                        {
                            if (aiEntity.HasComponent(AIComponentFlags.Combat))
                            {
                                if (hasAI)
                                {
                                    // The Trapped morale change applies only when the AI is
                                    // hostile toward the instigator.
                                    if (aiEntity.Targeting.IsHostileTowards(instigator.gameObject))
                                    {
                                        aiEntity.Combat.ModifyMoraleAmount(AIMoraleFlags.Trapped);
                                    }
                                }
                            }
                        }

                        if (property.SnapTarget)
                        {
                            AttachToSnapTarget(target, property);
                        }

                        if (physicsBehaviour)
                        {
                            if (property.TargetForce)
                            {
                                physicsBehaviour.AddForce(property.TargetForce);
                            }
                        }

                        // Only the hit that started the trap becomes the held target; listed
                        // entities are affected and left free.
                        if (isActiveTarget)
                        {
                            activeTarget = target;

                            this.releaseTimer = releaseTimer;

                            HasActiveTarget = true;
                            Wake();
                        }
                    }
                }
            }

            // Cost is taken once per affected target: 3 charges, cost 1 and two targets leave 1.
            // SetActionCount clamps, so a cost of 2 with 1 left gives 0.
            if (property.ActionCost > 0)
            {
                if (actionCount > 0)
                {
                    SetActionCount(actionCount - property.ActionCost);
                }
            }

            // Self damage goes to the root entity's health, credited to the instigator.
            if (property.SelfDamage)
            {
                var rootEntity = GetRootEntity();

                if (rootEntity.TryGetComponent<EntityHealth>(EntityComponentFlags.Health, out var healthComponent))
                {
                    healthComponent.TakeDamage(property.SelfDamage, instigator.gameObject, gameObject);
                }
            }

            return true;
        }

        /// <summary>
        /// Undoes a hold: removes the effect if the property asks for it, applies the modifiers
        /// again with the extra true flag, unsubscribes the kill handler, gives AI a think delay
        /// and immobility, and optionally drops the snap attachment. The property is looked up
        /// again, so the undo matches the hit only if the lookup resolves the same way.
        /// </summary>
        public void ClearActiveTarget(bool clearAttachment)
        {
            // A destroyed target compares equal to null through Unity's overload, so this branch
            // also handles it, without touching effects or modifiers on it.
            if (activeTarget == null)
            {
                if (clearAttachment && snapTargetIntoPlace)
                {
                    ClearSnapAttachment();
                }

                activeTarget = null;
                HasActiveTarget = false;
                return;
            }

            // Falls back to the trap, since the modifier call below reads
            // activeInstigator.gameObject.
            if (activeInstigator == null)
            {
                activeInstigator = this;
            }

            if (TrapConfig.TryGetTargetProperty(activeTarget, activeInstigator, out var property))
            {
                if (property.RemoveEffectOnRelease)
                {
                    if (activeTarget.TryGetComponent<EntityStatus>(EntityComponentFlags.Status, out var health))
                    {
                        health.RemoveEffect(property.TargetEffect);
                    }
                }

                if (property.TargetComponentModifiers.Length > 0)
                {
                    activeTarget.ApplyComponentModifiers(property.TargetComponentModifiers, gameObject, activeInstigator.gameObject, true);
                }

                if (activeTarget.TryGetComponent<EntityHealth>(EntityComponentFlags.Health, out var healthComponent))
                {
                    healthComponent.OnKilled -= OnTrapTargetKilled;
                }

                if (activeTarget is AIEntity aiEntity)
                {
                    aiEntity.Think.AddDelayTime(property.AIExitThinkDelay);

                    if (aiEntity.HasComponent(AIComponentFlags.Mobility))
                    {
                        aiEntity.Mobility.SetImmobilityTime(property.AIExitThinkDelay);
                    }
                }

                // OnPreDestroy passes false, so the trap is not moved back to the ground while
                // being destroyed.
                if (property.SnapTarget && clearAttachment)
                {
                    ClearSnapAttachment();
                }
            }

            activeTarget = null;
            HasActiveTarget = false;
        }

        /// <summary>
        /// Picks the named bone on a skeletal model, or else the target's own transform, pins the
        /// trap there at once, and makes the root's physics kinematic without gravity so the
        /// physics step doesn't move it away from the per-frame placement.
        /// </summary>
        private void AttachToSnapTarget(EntityBehaviour target, TrapTargetProperty property)
        {
            var hasBone = false;

            if (property.SnapTargetBone)
            {
                if (target.HasModel)
                {
                    if (target.Model is EntitySkeletalModel skeletalModel)
                    {
                        if (skeletalModel.TryGetBone(property.SnapTargetBone, out var boneTr))
                        {
                            snapTargetAttachment = boneTr;
                            hasBone = true;
                        }
                    }
                }
            }

            if (!hasBone)
            {
                snapTargetAttachment = target.Transform;
            }

            snapTargetPositionOffset = property.SnapPositionOffset;
            snapTargetPosition = snapTargetAttachment.TransformPoint(snapTargetPositionOffset);

            // Recorded before moving so a later release can return the trap here.
            lastTrapPosition = rootTr.position;
            lastTrapRotation = rootTr.rotation;

            snapTimer = 0f;
            snapTargetIntoPlace = true;

            rootTr.position = GetSnapTargetPosition();

            var rootEntity = GetRootEntity();

            if (rootEntity.TryGetComponent<PhysicsBehaviour>(EntityComponentFlags.Physics, out var physicsBehaviour))
            {
                physicsBehaviour.SetKinematic(true);
                physicsBehaviour.SetGravity(false);
            }
        }

        /// <summary>
        /// Adds the offset in world space, unlike snapTargetPosition which used TransformPoint: an
        /// offset of (0, 0.2, 0) keeps the trap 0.2 units above the attachment however it rotates.
        /// </summary>
        private Vector3 GetSnapTargetPosition()
        {
            return snapTargetAttachment.position + snapTargetPositionOffset;
        }

        /// <summary>
        /// Drops the attachment, then places the trap on ground found within 0.5 units below it,
        /// turned to the ground normal through a fixed extra rotation, or else back at the pre-snap
        /// pose, and returns gravity and non-kinematic physics.
        /// </summary>
        private void ClearSnapAttachment()
        {
            snapTargetAttachment = null;
            snapTargetPosition = default;
            snapTargetPositionOffset = default;
            snapTimer = 0f;
            snapTargetIntoPlace = false;

            var position = lastTrapPosition;
            var rotation = lastTrapRotation;

            if (TryGetGroundSurface(tr.position, 0.5f, out groundCastHit))
            {
                position = groundCastHit.point;
                rotation = Quaternion.LookRotation(groundCastHit.normal) * Quaternion.Euler(-90 * 3, -180, -180);
            }

            rootTr.SetPositionAndRotation(position, rotation);

            var rootEntity = GetRootEntity();

            if (rootEntity.TryGetComponent<PhysicsBehaviour>(EntityComponentFlags.Physics, out var physicsBehaviour))
            {
                physicsBehaviour.SetKinematic(false);
                physicsBehaviour.SetGravity(true);
            }
        }

        /// <summary>
        /// Casts along the trap's own down axis from 0.1 units above origin, so a surface exactly
        /// at origin is still hit; only layers in GroundLayer count.
        /// </summary>
        private bool TryGetGroundSurface(Vector3 origin, float distanceMax, out RaycastHit hit)
        {
            var groundPos = origin;

            groundPos.y += 0.1f;

            var groundDir = -tr.up;
            var layer = TrapConfig.GroundLayer;

            return UnityEngine.Physics.Raycast(groundPos, groundDir, out hit, distanceMax, layer);
        }

        /// <summary>
        /// With RequireGrounded off this is always true. Otherwise it uses the same cast with the
        /// configured distance, and the normal must be strictly within GroundNormalAngleMax of
        /// world up; a limit of 180 or more accepts any slope. With a limit of 45, a normal tilted
        /// 30 degrees passes and one at 60 fails.
        /// </summary>
        private bool IsGrounded()
        {
            if (TrapConfig.RequireGrounded == false)
            {
                return true;
            }

            var groundPos = tr.position;

            groundPos.y += 0.1f;

            var groundDir = -tr.up;
            var distanceMax = TrapConfig.GroundDistanceMax;
            var normalAngle = TrapConfig.GroundNormalAngleMax;
            var layer = TrapConfig.GroundLayer;

            return UnityEngine.Physics.Raycast(groundPos, groundDir, out groundCastHit, distanceMax, layer) && (normalAngle >= 180f || Vector3.Angle(Vector3.up, groundCastHit.normal) < normalAngle);
        }

        /// <summary>
        /// Interact press, a 0.3 s hold and release act differently: press releases or disarms,
        /// hold carries the trap, release picks it up.
        /// </summary>
        private void CreateInputEvents()
        {
            AddInputEvent(InputActions.PrimaryFire, InputActivateTypes.Press, OnInputPrimaryFirePress);

            AddInputEvent(InputActions.Interact, InputActivateTypes.Press, OnInputInteractPress);
            AddInputEvent(InputActions.Interact, InputActivateTypes.Hold, 0.3f, OnInputInteractHold);
            AddInputEvent(InputActions.Interact, InputActivateTypes.Release, OnInputInteractRelease);
        }

        /// <summary>
        /// Acts only for a player whose luggage is open: Triggered re-arms, which clears the
        /// target, Armed disarms, and any other state starts placing the pickup.
        /// </summary>
        private void OnInputPrimaryFirePress(GameObject instigator)
        {
            if (stateTimer > 0f)
            {
                return;
            }

            if (GameObjectExtensions.TryFindPlayer(instigator, out var playerEntity))
            {
                if (playerEntity.Equipment.IsLuggageOpen == false)
                {
                    return;
                }

                if (trapState == TrapState.Triggered)
                {
                    Arm(playerEntity);
                    return;
                }

                if (trapState == TrapState.Armed)
                {
                    Disarm(playerEntity);
                    return;
                }

                if (pickup)
                {
                    playerEntity.Interact.StartPlacing(pickup, true);
                }
            }
        }

        /// <summary>
        /// Ignored while arming, while a timer runs or while the pickup is being picked up.
        /// Triggered releases the target and Armed disarms; other states do nothing on press.
        /// </summary>
        private void OnInputInteractPress(GameObject instigator)
        {
            if (nextTrapState == TrapState.Armed || delayTimer > 0f || stateTimer > 0f)
            {
                return;
            }

            if (pickup)
            {
                if (pickup.IsBeingPickedUp)
                {
                    return;
                }
            }

            if (GameObjectExtensions.TryFindPlayer(instigator, out var playerEntity))
            {
                if (trapState == TrapState.Triggered)
                {
                    Release(playerEntity);
                    return;
                }

                if (trapState == TrapState.Armed)
                {
                    Disarm(playerEntity);
                    return;
                }
            }
        }

        /// <summary>
        /// Only when not armed and nothing is held: forces Disarmed if needed and hands the root's
        /// physics to the instigator to carry.
        /// </summary>
        private void OnInputInteractHold(GameObject instigator)
        {
            if (nextTrapState == TrapState.Armed || delayTimer > 0f || stateTimer > 0f)
            {
                return;
            }

            if (pickup)
            {
                if (pickup.IsBeingPickedUp)
                {
                    return;
                }
            }

            if (trapState != TrapState.Armed && !HasActiveTarget)
            {
                if (trapState != TrapState.Disarmed)
                {
                    SetState(TrapState.Disarmed);

                    if (animatedModel)
                    {
                        animatedModel.PlayAnimation(disarmAnimId);
                    }
                }

                var rootEntity = GetRootEntity();

                if (rootEntity.TryGetComponent<PhysicsBehaviour>(EntityComponentFlags.Physics, out var physicsBehaviour))
                {
                    physicsBehaviour.Carry(instigator);
                }
            }
        }

        /// <summary>
        /// Picks the trap up for the instigator when it is Disarmed or Released and nothing is
        /// held.
        /// </summary>
        private void OnInputInteractRelease(GameObject instigator)
        {
            if (nextTrapState == TrapState.Armed || delayTimer > 0f || stateTimer > 0f)
            {
                return;
            }

            if (pickup)
            {
                if (pickup.IsBeingPickedUp)
                {
                    return;
                }
            }

            if (trapState == TrapState.Disarmed || trapState == TrapState.Released)
            {
                if (!HasActiveTarget)
                {
                    if (pickup)
                    {
                        pickup.Pickup(instigator);
                    }
                }
            }
        }

        /// <summary>
        /// Targets without a property are ignored. If the trap can't fire, or the property ignores
        /// carried targets and this one is carried, the target is listed for a later trigger
        /// instead of being hit.
        /// </summary>
        public void OnTargetTriggerEnter(EntityBehaviour target)
        {
            if (TrapConfig.TryGetTargetProperty(target, activeInstigator, out var property))
            {
                if (!CanTrigger())
                {
                    AddTriggerEntity(target);
                    return;
                }

                if (property.IgnoreCarryTarget)
                {
                    if (target.TryGetComponent<PhysicsBehaviour>(EntityComponentFlags.Physics, out var physicsBehaviour))
                    {
                        if (physicsBehaviour.IsCarried)
                        {
                            AddTriggerEntity(target);
                            return;
                        }
                    }
                }

                // A successful hit makes this the held target, then Trigger sets the state and
                // hits listed entities.
                if (TryAffectTarget(target, activeInstigator, true, property))
                {
                    Trigger(activeInstigator);
                }
            }
        }

        public void OnTargetTriggerExit(EntityBehaviour target)
        {
            RemoveTriggerEntity(target);
        }

        /// <summary>
        /// Clears the hold first so modifiers and snap are undone on the dead target, then Release
        /// credits the killer and starts the cooldown. If the killer has no entity the state is
        /// left as it was, with nothing held.
        /// </summary>
        private void OnTrapTargetKilled(DamageEventInfo damageEvent)
        {
            var killerGO = damageEvent.Instigator;

            ClearActiveTarget(true);

            if (killerGO.TryFindEntity(out var killer))
            {
                Release(killer);
            }
        }

        /// <summary>
        /// Converting from an item gives at least one charge, so an item with 0 yields 1; false
        /// keeps this from writing back to the item link.
        /// </summary>
        private void OnTrapConvertFromItem(InventoryItem item)
        {
            if (item)
            {
                SetActionCount(Mathf.Max(item.ActionCount, 1), false);
            }
        }

        private void OnTrapConvertToItem(InventoryItem item)
        {
            if (item)
            {
                item.SetActionCount(actionCount);
            }
        }

        /// <summary>
        /// Damage of a configured type on the trap sets it off, credited to the attacker, without
        /// checking CanTrigger.
        /// </summary>
        public void OnTrapAttacked(AttackHitInfo hit)
        {
            var damageInstigator = hit.instigator;
            var damageType = hit.DamageEvent.DamageType;

            if (TrapConfig.HasTriggerDamageType(damageType))
            {
                if (damageInstigator.TryFindEntity(out var instigatorEntity))
                {
                    Trigger(instigatorEntity);
                }
            }
        }

        /// <summary>
        /// Unhooks pickup and health events and drops the held target and listed entities; the
        /// target's snap is cleared, so the trap is set back on the ground.
        /// </summary>
        private void OnTrapKilled(DamageEventInfo damageEvent)
        {
            if (pickup)
            {
                pickup.OnConvertFromItem -= OnTrapConvertFromItem;
                pickup.OnConvertToItem -= OnTrapConvertToItem;
            }

            ClearActiveTarget(true);
            ClearTriggerEntities();

            if (GetRootEntity().TryGetComponent<EntityHealth>(EntityComponentFlags.Health, out var healthComponent))
            {
                healthComponent.OnAttack -= OnTrapAttacked;
                healthComponent.OnKilled -= OnTrapKilled;
            }
        }

        /// <summary>
        /// Same cleanup as a kill, but the snap attachment is kept so the trap is not repositioned,
        /// and the object is removed from the save system.
        /// </summary>
        protected override void OnPreDestroy()
        {
            if (pickup)
            {
                pickup.OnConvertFromItem -= OnTrapConvertFromItem;
                pickup.OnConvertToItem -= OnTrapConvertToItem;
            }

            ClearActiveTarget(false);
            ClearTriggerEntities();

            if (GetRootEntity().TryGetComponent<EntityHealth>(EntityComponentFlags.Health, out var healthComponent))
            {
                healthComponent.OnAttack -= OnTrapAttacked;
                healthComponent.OnKilled -= OnTrapKilled;
            }

            SaveLoadManager.RemoveSaveObject(gameObject);
        }

        /// <summary>
        /// Animator parameter hashes, computed once so animator calls avoid string lookups.
        /// </summary>
        private static readonly int applyId = Animator.StringToHash("Apply");
        private static readonly int stateAnimId = Animator.StringToHash("State");
        private static readonly int armedStateId = Animator.StringToHash("Armed");
        private static readonly int armAnimId = Animator.StringToHash("Arm");
        private static readonly int disarmAnimId = Animator.StringToHash("Disarm");
        private static readonly int releaseAnimId = Animator.StringToHash("Release");
        private static readonly int triggerAnimId = Animator.StringToHash("Trigger");
        private static readonly int activatedAnimId = Animator.StringToHash("Activated");

        /// <summary>
        /// Saved by the save system. The ids keep their defaults when no instigator or target was
        /// written, and the snap fields matter only when the held target was snapped.
        /// </summary>
        [System.Serializable]
        public struct StateData
        {
            public int stateIndex;
            public int actionCount;
            public float releaseTimer;
            public Vector3 snapPosition;
            public Vector3 snapRotation;
            public SaveObjectId instigatorId;
            public SaveObjectId targetId;
        }

        /// <summary>
        /// Cast to int for the State animator parameter and for saving, so member order is part of
        /// both.
        /// </summary>
        public enum TrapState
        {
            None,
            Armed,
            Disarmed,
            Triggered,
            Released,
            Broken,
        }
    }
}
