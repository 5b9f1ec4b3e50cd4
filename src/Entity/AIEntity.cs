/*
 * Coordinates an AI actor: it finds its optional AI components at initialisation, records them as
 * bits, and gates most calls to them through HasComponent. Its mode (such as Inactive, Asleep,
 * Awake, Dummy or Dead) changes in three ways: an instant SetMode only stores it, ApplyMode also
 * drives the Think sleep task, and a non-instant SetMode holds it in nextMode until OnUpdate's
 * transition timer runs out. An AI that is not active polls ShouldActivate against the player, and
 * a sentry with an electrical behaviour sleeps and wakes with power. It also saves its mode and
 * non-hostile flag, applies knockback from hits, and answers relationship and target queries
 * through AIManager.
 */
namespace Elnevel.Entity {
    using System;
    using Elnevel.AI;
    using Elnevel.AI.Tasks;
    using Elnevel.Rendering;
    using Elnevel.World.Rooms;
    using Elnevel.Saving;
    using Elnevel.Entity.AI;
    using Elnevel.Entity.Effects;
    using Elnevel.Entity.Weapons;
    using Elnevel.Players;
    using UnityEngine;
    using UnityEngine.Events;

    [SelectionBase]
    public class AIEntity : ActorEntity, ISaveComponent {
        /// <summary>
        /// Which triggers (Range, LOS and any flag passed to TryActivate) may wake this AI from
        /// Inactive or Asleep.
        /// </summary>
        [EnumMask]
        [SerializeField] private AIActivateFlags activateFlags;

        [Header("AI")]
        [SerializeField] private AIModes startMode = AIModes.Awake;
        [SerializeField] private AIFaction faction;
        /// <summary>
        /// When true, GetRelationship(EntityBehaviour) reports Enemy relationships as Neutral.
        /// </summary>
        [SerializeField] private bool nonHostile;
        /// <summary>
        /// Optional; when assigned, a sentry AI sleeps and wakes with this behaviour's power state.
        /// </summary>
        [SerializeField] private ElectricalBehaviour electricalBehaviour;

        /// <summary>
        /// Fired by ApplyMode only when waking actually ends a running sleep task; cleared in
        /// OnPreDestroy.
        /// </summary>
        [Header("Events")] [SerializeField] private UnityEvent OnWakeup;

        /// <summary>
        /// Counts down the delay of a non-instant SetMode; while positive, nextMode is the mode
        /// InMode checks and ShouldSleep returns false.
        /// </summary>
        private float transitionTimer;

        private AIModes mode;
        private AIModes nextMode;
        /// <summary>
        /// One bit per AI component found in OnInitialize; HasComponent tests against it, so
        /// components added later are not seen.
        /// </summary>
        private AIComponentFlags aiComponentFlags;

        private Vector3 startPosition;
        private Quaternion startRotation;

        private Rigidbody rb;
        private RoomListener roomListener;
        private AimTarget aimTarget;
        
        private AISense sense;
        private AITargeting targeting;
        private AIThink think;
        private AIInteract interact;
        private AISounds sounds;
        private AISentry sentry;

        /// <summary> Boolean check if the AI is currently awake </summary>
        public bool IsAwake { get { return mode == AIModes.Awake; } }

        /// <summary> Boolean check if the AI is awake or asleep and thus active  </summary>
        public bool IsActive { get { return mode != AIModes.Inactive && mode != AIModes.Dead; } }
        
        /// <summary> Boolean check if the AI is asleep </summary>
        public bool IsAsleep { get { return (!HasSetMode && startMode == AIModes.Asleep) || mode == AIModes.Asleep; } }
        
        /// <summary> Boolean check if the AI is a dummy  </summary>
        public bool IsDummy { get { return mode == AIModes.Dummy; } }
        
        /// <summary> Boolean check if the AI is non-hostile </summary>
        public bool NonHostile { get { return nonHostile; } }

        /// <summary> Flags regarding how as AI can be put in an active state </summary>
        public AIActivateFlags ActivateFlags { get { return activateFlags; } }

        /// <summary> The mode this AI was last set in </summary>
        public AIModes AIMode { get { return mode; } }

        /// <summary> Boolean check if the AI is in control of their own behaviour </summary>
        public bool InControl { get { return HasControl(); } }

        /// <summary> Faction this AI is a member of </summary>
        public AIFaction Faction { get { return faction; } }

        /// <summary> Rigidbody component </summary>
        public Rigidbody Rigidbody { get { return rb; } }

        /// <summary> Combat component </summary>
        public AICombat Combat { get { return combat as AICombat; } }

        /// <summary> Sense component </summary>
        public AISense Sense { get { return sense; } }
        
        /// <summary> Health component </summary>
        public AIHealth Health { get { return health as AIHealth; } }


        /// <summary> Mobility component </summary>
        public AIMobility Mobility { get { return mobility as AIMobility; } }

        /// <summary> Interact component </summary>
        public AIInteract Interact { get { return interact; } }

        /// <summary> Equipment component </summary>
        public AIEquipment Equipment { get { return equipment as AIEquipment; } }

        /// <summary> Inventory component </summary>
        public AIInventory Inventory { get { return inventory as AIInventory; } }
        
        /// <summary> Targeting component </summary>
        public AITargeting Targeting { get { return targeting; } }
        
        /// <summary> Think component </summary>
        public AIThink Think { get { return think; } }
        
        /// <summary> Sentry component </summary>
        public AISentry Sentry { get { return sentry; } }
        
        /// <summary> Sounds component </summary>
        public AISounds Sounds { get { return sounds; } }

        /// <summary> Model component </summary>
        public AIModel Model { get { return model; } }
        
        /// <summary> Is the AI using an AI model </summary>
        public bool HasAIModel { get { return model != null; } }

        /// <summary> Facing direction of the AI </summary>
        public Vector3 ForwardDirection {

            get { return tr.forward; }

            set {
                tr.forward = value; 
            }
        }

        /// <summary> Position to project attacks etc. towards a target </summary>
        public Vector3 TargetPoint {

            get {
                if (!Model) { return tr.position; }
                return Model.GetAimPoint();
            }
        }

        /// <summary> RoomListener component instance </summary>
        public RoomListener RoomListener {
            get { return roomListener; }
        }

        public AIEntityConfig config { get { return base.config as AIEntityConfig; } }

        private AIModel model { get { return base.model as AIModel; } }
        /// <summary>
        /// Set once any mode is stored; until then IsAsleep falls back to startMode and Start
        /// applies startMode.
        /// </summary>
        private bool HasSetMode { get; set; }

        private static PropertyName entityTypeId = "entity_ai";

        private AIManager AIManager { get { return GameManager.AIManager; } }

        /// <summary>
        /// Only AIs whose mode differs from startMode or that were made non-hostile write save
        /// data.
        /// </summary>
        public bool ShouldSave { get { return mode != startMode || nonHostile; } }

        private const string loadId = "ai";
        public string LoadID { get { return loadId; } }

        public SaveVersion SaveVersion { get { return saveVersion; } }
        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

        public SaveComponentFlags SaveFlags { get { return SaveComponentFlags.None; } }

        /// <summary>
        /// The mode is stored as an int in a boxed StateData, which LoadData casts back.
        /// </summary>
        public object SaveData() {
            return new StateData {
                mode = (int)mode,
                nonHostile = nonHostile
            };
        }

        /// <summary>
        /// SetMode here is instant, so it only stores the mode and marks it as set; the sleep task
        /// is not driven, and once set the mode keeps Start from applying startMode.
        /// </summary>
        public void LoadData(object dataIn) {
            StateData data = (StateData)dataIn;

            SetMode((AIModes)data.mode);
            SetNonHostile(data.nonHostile);
        }

        private struct StateData {
            public int mode;
            public bool nonHostile;
        }

        /// <summary>
        /// Registration with AIManager follows the entity's enabled state; OnPreDestroy also
        /// removes it.
        /// </summary>
        protected override void OnEntityEnabled() {
            AIManager.AddAI(this);
        }

        protected override void OnEntityDisabled() {
            AIManager.RemoveAI(this);
        }

        /// <summary>
        /// Alert and move-goal changes go only to the Think component and are dropped when there is
        /// none.
        /// </summary>
        public void OnAlertLevel(AIAlertLevel alertLevel) {
            if (HasComponent(AIComponentFlags.Think)) {
                think.OnAlertLevel(alertLevel);
            }
        }

        public void OnChangeMoveGoal(AIMoveGoal moveGoal) {
            if (HasComponent(AIComponentFlags.Think)) {
                think.OnChangeMoveGoal(moveGoal);
            }
        }

        /// <summary>
        /// Subscribed to the mobility component's OnReachGoal in OnInitialize.
        /// </summary>
        public void OnReachGoal() {
            RefreshComponents();
        }

        public void OnChangeTarget(GameObject target) {}

        /// <summary>
        /// Power changes from the electrical behaviour take the animated path; OnLoadComplete takes
        /// the instant one.
        /// </summary>
        public void OnPowerChanged(GameObject instigator) {
            UpdatePowerState(false);
        }

        /// <summary>
        /// Does nothing unless there is an electrical behaviour and a Think component that is a
        /// sentry. With power, a sleeping sleep task is woken, animated unless instant. Without
        /// power, an awake AI has its sentry task reset and its reaction cancelled, is put to
        /// sleep, and forgets its detections; the sleep is animated only when it was not
        /// mid-reaction and the call is not instant. The mode field itself is not changed here.
        /// </summary>
        public void UpdatePowerState(bool instant) {
            if (electricalBehaviour) {
                if (!HasComponent(AIComponentFlags.Think)) return;
                if (!think.IsASentry) return;

                AISleepTask task;

                if (electricalBehaviour.HasPowerRequirements()) {
                    if (Think.TryGetSleepTask(out task) && task.IsSleeping) { task.WakeUp(!instant); }
                } else {
                    if (IsAwake) {
                        bool wasInAction = false;

                        AISentryTask sentryTask;
                        if (think.TryGetSentryTask(out sentryTask)) {
                            sentryTask.ResetTask();
                        }

                        AIReactTask reactTask;
                        if (think.TryGetReactTask(out reactTask)) {
                            // Read before the cancel so it reflects the state at the moment power
                            // was lost.
                            wasInAction = reactTask.InAction;
                            reactTask.CancelReaction(false);
                        }

                        if (Think.TryGetSleepTask(out task) && !task.IsSleeping) {
                            task.SetSleep(true, !wasInAction && !instant);
                        }

                        if (HasComponent(AIComponentFlags.Sense)) {
                            sense.ClearDetection();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reacts only when the base accepted the hit. Sense is told of the hit unless this is a
        /// dummy or there is no instigator; knockback needs a positive hit force and a Mobility
        /// component.
        /// </summary>
        public override bool OnAttacked(AttackHitInfo hit) {
            bool r = base.OnAttacked(hit);

            if (r) {
                if (HasComponent(AIComponentFlags.Sense) && !IsDummy && hit.instigator) { sense.OnSenseHit(hit.source, hit.instigator, hit.senseFlags); }

                if (hit.force.strength > 0f && HasComponent(AIComponentFlags.Mobility)) {
                    DamageEventInfo dmg = hit.DamageEvent;

                    GameObject source = hit.source;
                    PhysicsForceParams force = hit.force;
                    Vector3 hitForward = hit.forward;

                    Vector3 dir = force.direction;

                    // The default direction is the hit's forward plus the force direction, not
                    // normalized, so its length also scales the push.
                    Vector3 knockbackDir = new Vector3(hitForward.x + dir.x, hitForward.y + dir.y, hitForward.z + dir.z);
                    // Strength comes from the damage event's force, while the check above used the
                    // hit's own force.
                    float knockbackStr = dmg.force.strength;

                    WeaponEntity weaponEntity;
                    Transform instTr;
                    // When the source is a weapon with an owner transform, the direction becomes
                    // the owner's forward plus the force direction taken from the owner's local
                    // space, normalized.
                    if (source && source.TryFindEntity(out weaponEntity) && weaponEntity.TryGetOwnerForwardTransform(out instTr)) {
                        knockbackDir = (instTr.forward + instTr.TransformDirection(force.direction)).normalized;
                    }

                    PlayerEntity player;
                    // Hits instigated by the player push ten times as hard: a strength of 1.5
                    // becomes 15.
                    if (hit.instigator && hit.instigator.TryGetComponent(out player)) {
                        knockbackStr *= 10f;
                    }

                    mobility.AddKnockbackForce(knockbackDir * knockbackStr);
                }
            }

            return r;
        }

        /// <summary>
        /// Clears the wake event, unhooks from power changes, and leaves both AIManager and the
        /// save system before destruction.
        /// </summary>
        protected override void OnPreDestroy() {
            OnWakeup = null;

            if (electricalBehaviour) {
                electricalBehaviour.OnPowerChanged -= OnPowerChanged;
            }

            AIManager.RemoveAI(this);
            SaveLoadManager.RemoveSaveObject(gameObject);
        }

        public override PropertyName GetEntityTypeId() { return entityTypeId; }

        /// <summary>
        /// Each TryGetComponent fills the field behind the matching property and sets its bit;
        /// mobility, combat, equipment and inventory share fields that
        /// ActorEntity.GetComponentFlags also fills.
        /// </summary>
        protected override void OnInitialize() {
            base.OnInitialize();
            rb = GetComponent<Rigidbody>();
            aimTarget = GetComponent<AimTarget>();

            if (TryGetComponent(out mobility)) { aiComponentFlags |= AIComponentFlags.Mobility; }
            if (TryGetComponent(out interact)) { aiComponentFlags |= AIComponentFlags.Interact; }
            if (TryGetComponent(out health)) { aiComponentFlags |= AIComponentFlags.Health; }
            if (TryGetComponent(out sense)) { aiComponentFlags |= AIComponentFlags.Sense; }
            if (TryGetComponent(out combat)) { aiComponentFlags |= AIComponentFlags.Combat; }
            if (TryGetComponent(out targeting)) { aiComponentFlags |= AIComponentFlags.Targeting; }
            if (TryGetComponent(out think)) { aiComponentFlags |= AIComponentFlags.Think; }
            if (TryGetComponent(out sounds)) { aiComponentFlags |= AIComponentFlags.Sound; }
            if (TryGetComponent(out equipment)) { aiComponentFlags |= AIComponentFlags.Equipment; }
            if (TryGetComponent(out inventory)) { aiComponentFlags |= AIComponentFlags.Inventory; }
            if (TryGetComponent(out effects)) { aiComponentFlags |= AIComponentFlags.Status; }
            if (TryGetComponent(out flammable)) { aiComponentFlags |= AIComponentFlags.Flammable; }
            if (TryGetComponent(out sentry)) { aiComponentFlags |= AIComponentFlags.Sentry; }

            if (HasComponent(AIComponentFlags.Mobility)) {
                Mobility.OnReachGoal += OnReachGoal;
            }

            if (electricalBehaviour) {
                electricalBehaviour.OnPowerChanged += OnPowerChanged;
            }

            // The room listener comes only from the model, so an AI without an AIModel has none.
            if (Model) {
                Model.SetOwner(this);
                roomListener = Model.RoomListener;
            }

            // Pose as placed in the scene, taken at initialisation.
            startPosition = tr.position;
            startRotation = tr.rotation;

            GameManager.RenderManager.TryAddSourceProjectorShadow(transform, out SourceProjectorShadow _);
            SaveLoadManager.AddSaveComponent(this, this);
        }

        /// <summary>
        /// A mode set before Start, for example by a load, takes precedence; otherwise startMode is
        /// applied instantly.
        /// </summary>
        private void Start() {
            if (!HasSetMode) {
                ApplyMode(startMode, true);
            }
        }

        /// <inheritdoc />
        public override void OnLoadComplete() {
            // After loading, the power state is applied instantly so sentries start in the right
            // sleep state without animation.
            if (electricalBehaviour) {
                UpdatePowerState(true);
            }
        }

        /// <inheritdoc />
        public override float GetUpdateIntervalTime() {
            // Returns an interval of 0 while the AI holds a combat target or its sense priority is
            // above Moderate; each && pair binds before the ||. Otherwise the base interval is
            // used.
            float nextInterval = 0f;
            if (HasComponent(AIComponentFlags.Targeting) && Targeting.HasTarget || HasComponent(AIComponentFlags.Sense) && (int)Sense.GetPriority() > (int)AIPriority.Moderate) { return nextInterval; }
            
            nextInterval = base.GetUpdateIntervalTime();
            return nextInterval;
        }

        protected override void OnUpdate(float deltaTime) {
            // Example: WakeTime 1 with deltaTime 0.4 leaves 0.6, then 0.2, then -0.2, so nextMode
            // is stored on the third update. Activation checks wait until the transition ends.
            if (transitionTimer > 0f) {
                transitionTimer -= deltaTime;

                if (transitionTimer <= 0f) {
                    SetMode(nextMode);
                }
            } else {
                // IsActive treats Asleep and Dummy as active, so only a mode other than Awake,
                // Asleep, Dummy and Dead reaches ShouldActivate here.
                if (!IsActive && mode != AIModes.Dead) {
                    // Inactive or asleep AIs check each update whether the player should
                    // wake them.
                    if (ShouldActivate()) { SetMode(AIModes.Awake); }
                }
            }
        }

        /// <summary>
        /// The entity may sleep only with no pending transition and IsActive false, such as in
        /// Inactive or Dead.
        /// </summary>
        protected override bool ShouldSleep() {
            if (transitionTimer > 0f) { return false; }
            if (IsActive) { return false; }

            return true;
        }

        /// <summary>
        /// True when any bit of the argument is present, so a combined mask asks for at least one
        /// of the components, not all.
        /// </summary>
        public bool HasComponent(AIComponentFlags componentFlags) {
            return (aiComponentFlags & componentFlags) != 0;
        }

        /// <summary>
        /// Without a Health component the AI is always in control; with one, death or flinching
        /// takes control away.
        /// </summary>
        private bool HasControl() {
            if (HasComponent(AIComponentFlags.Health)) {
                if (Health.IsDead) { return false; }
                if (Health.IsFlinching) { return false; }
            }

            return true;
        }

        /// <summary>
        /// Needs a targetable player and a Sense component; with neither the Range nor the LOS flag
        /// set it never activates. The range test runs before the sightline cast.
        /// </summary>
        private bool ShouldActivate() {
            if (IsActive) { return false; }

            PlayerEntity player = GameManager.Player;
            if (player == null || player.noTarget) { return false; }

            if (HasComponent(AIComponentFlags.Sense)) {
                Vector3 playerPos = player.TargetPoint;

                if ((activateFlags & AIActivateFlags.Range) != 0) {
                    if (Sense.WithinSenseRange(playerPos)) { return true; }
                }

                if ((activateFlags & AIActivateFlags.LOS) != 0) {
                    if (Sense.CastSightline(playerPos, true)) { return true; }
                }
            }

            return false;
        }

        /// <summary>
        /// Any active mode, Asleep included, is left as is; otherwise Awake is stored instantly.
        /// </summary>
        public void Activate() {
            if (IsActive) { return; }
            SetMode(AIModes.Awake);
        }

        /// <summary>
        /// Awake counts as success without change. Asleep wakes the sleep task with animation and
        /// fires OnWakeup; Inactive only stores Awake. Both need the argument to share a bit with
        /// activateFlags, and Dummy, Dead or any other mode returns false.
        /// </summary>
        public bool TryActivate(AIActivateFlags activateFlag) {
            bool r = false;

            switch (mode) {
            case AIModes.Awake: {
                    r = true;
                    break;
                }
            case AIModes.Asleep: {
                    if ((activateFlags & activateFlag) != 0) {
                        // An instant SetMode only stores the mode, so the sleep task is woken
                        // through ApplyMode.
                        ApplyMode(AIModes.Awake, false);
                        r = true;
                    }
                    break;
                }
            case AIModes.Inactive: {
                    if ((activateFlags & activateFlag) != 0) {
                        SetMode(AIModes.Awake);
                        r = true;
                    }
                    break;
                }
            }

            return r;
        }

        public bool InMode(AIModeFlags modeFlags) {
            // During a transition the pending mode is checked. Example: mode Asleep with a pending
            // Awake answers true for the Awake flag and false for Asleep.
            AIModes checkMode = transitionTimer > 0f ? nextMode : mode;

            // An empty mask matches any mode, Dead included.
            if (modeFlags != 0) {
                if ((modeFlags & AIModeFlags.Inactive) != 0 && checkMode == AIModes.Inactive) { return true; }
                if ((modeFlags & AIModeFlags.Asleep) != 0 && checkMode == AIModes.Asleep) { return true; }
                if ((modeFlags & AIModeFlags.Awake) != 0 && checkMode == AIModes.Awake) { return true; }
                if ((modeFlags & AIModeFlags.Dummy) != 0 && checkMode == AIModes.Dummy) { return true; }

                return false;
            } else {
                return true;
            }
        }

        public void SetMode(AIModes mode) {
            SetMode(mode, true);
        }

        /// <summary>
        /// Instant stores the mode and marks it set at once; the delayed form marks it set only
        /// when OnUpdate applies it. Neither form touches the sleep task, which ApplyMode handles.
        /// </summary>
        public void SetMode(AIModes mode, bool instant) {
            if (instant) {
                this.mode = mode;
                HasSetMode = true;
            } else {
                nextMode = mode;
                // A non-instant change stores the next mode, which OnUpdate applies once the
                // config's wake time has run out.
                transitionTimer = config.WakeTime;
                Wake();
            }
        }

        /// <summary>
        /// Drives the sleep task toward the requested mode before storing it. Asleep puts an awake
        /// sleep task down, immediately or through FallAsleep; Awake lifts a sleeping one,
        /// immediately or animated, and fires OnWakeup. Other modes, and AIs without Think or a
        /// sleep task, only store the mode.
        /// </summary>
        public void ApplyMode(AIModes mode, bool instant) {
            switch (mode) {
            case AIModes.Asleep: {
                    AISleepTask sleepTask;
                    if (HasComponent(AIComponentFlags.Think) && Think.TryGetSleepTask(out sleepTask) && !sleepTask.IsSleeping) {
                        if (instant) {
                            sleepTask.SetSleep(true, false);
                        } else {
                            sleepTask.FallAsleep();
                        }
                    }
                    break;
                }
            case AIModes.Awake: {
                    AISleepTask sleepTask;
                    if (HasComponent(AIComponentFlags.Think) && Think.TryGetSleepTask(out sleepTask) && sleepTask.IsSleeping) {
                        if (instant) {
                            sleepTask.SetSleep(false, false);
                        } else {
                            sleepTask.WakeUp(true);
                        }

                        OnWakeup?.Invoke();
                    }

                    break;
                }
            }

            this.mode = mode;
            HasSetMode = true;
        }

        public void SetNonHostile(bool nonHostile) {
            this.nonHostile = nonHostile;
        }

        /// <summary>
        /// The switch compares the whole value, so a combination of flags matches no case and
        /// yields null. Damage source and instigator come from the health component's last damage
        /// event, and the sort flags and contact time are used only by MostDetected.
        /// </summary>
        public bool TryGetTarget(AITargetInstigatorFlags targetFlags, AIDetectSortFlags detectSortFlags,
            float contactTimeMax, out GameObject target) {
            switch (targetFlags) {
            case AITargetInstigatorFlags.Self: {
                    target = gameObject;
                    return true;
                }
            case AITargetInstigatorFlags.DamageSource: {
                    if (HasComponent(AIComponentFlags.Health)) {
                        DamageEventInfo hit = health.LastDamageEvent;
                        if (hit != null && hit.source) { target = hit.source; return true; }
                    }
                    
                    target = null;
                    return false;
                }
            case AITargetInstigatorFlags.DamageInstigator: {
                    if (HasComponent(AIComponentFlags.Health)) {
                        DamageEventInfo hit = health.LastDamageEvent;
                        if (hit != null && hit.instigator) { target = hit.instigator; return true; }
                    }
                    
                    target = null;
                    return false;
                }
            case AITargetInstigatorFlags.MostDetected: {
                    if (HasComponent(AIComponentFlags.Sense)) {
                        AIDetectInfo detect = sense.GetMostDetected(detectSortFlags, contactTimeMax);
                        if (detect != null) { target = detect.target; return true; }
                    }
                    
                    target = null;
                    return false;
                }
            case AITargetInstigatorFlags.CombatTarget: {
                    if (HasComponent(AIComponentFlags.Targeting) && targeting.HasTarget) {
                        target = targeting.GetTarget();
                        return true;
                    }
                    
                    target = null;
                    return false;
                }
            }

            target = null;
            return false;
        }

        /// <summary>
        /// Self and the current combat target are checked first, so a hostile target reports
        /// Target. Allied maps to Allied, every hostile relation to Hostile, and Neutral, other
        /// relations or a null target to None.
        /// </summary>
        public override EntityTargetFlags GetTargetFlags(EntityBehaviour target) {
            if (target == this) { return EntityTargetFlags.Self; }
            if (target) {
                // check if we're targeting these, otherwise check overall
                if (HasComponent(AIComponentFlags.Targeting) && Targeting.HasTarget &&
                    Targeting.GetTarget() == target) {
                    return EntityTargetFlags.Target;
                }

                switch (GetRelationship(target)) {
                case AIRelationType.Allied: {
                        return EntityTargetFlags.Allied;
                    }
                case AIRelationType.Enemy: {
                        return EntityTargetFlags.Hostile;
                    }
                case AIRelationType.Prey: {
                        return EntityTargetFlags.Hostile;
                    }
                case AIRelationType.Predator: {
                        return EntityTargetFlags.Hostile;
                    }
                case AIRelationType.Opportunity: {
                        return EntityTargetFlags.Hostile;
                    }
                case AIRelationType.Vermin: {
                        return EntityTargetFlags.Hostile;
                    }
                }
            }

            return EntityTargetFlags.None;
        }

        /// <summary>
        /// Neutral unless this AI has a faction and AIManager holds an entry for the pair;
        /// nonHostile then turns Enemy into Neutral but leaves Prey, Predator and the other hostile
        /// relations.
        /// </summary>
        public AIRelationType GetRelationship(EntityBehaviour entityBehaviour) {
            AIRelationType relationship = AIRelationType.Neutral;

            AIRelationInfo relationInfo;
            if (faction && AIManager.TryGetRelationship(this, entityBehaviour, out relationInfo)) {
                relationship = relationInfo.relationType;
            }

            if (relationship == AIRelationType.Enemy) {
                if (nonHostile) { relationship = AIRelationType.Neutral; }
            }

            return relationship;
        }

        /// <summary>
        /// Uses the other AI's faction, and Neutral when it has none. When the faction relation
        /// checks friendly hits and the other AI's targeting marks it a betrayer, the result is
        /// Enemy. nonHostile is not applied here.
        /// </summary>
        public AIRelationType GetRelationship(AIEntity ai) {
            AIRelationType relationship = AIRelationType.Neutral;

            if (ai.Faction) {
                AIRelationInfo relation = GetRelationship(ai.Faction);

                if (relation.CheckFriendlyHitCount && ai.Targeting && ai.Targeting.IsBetrayer(ai)) {
                    relationship = AIRelationType.Enemy; // if we're a betrayer, show them no mercy
                } else {
                    relationship = relation.RelationType;
                }
            }

            return relationship;
        }

        /// <summary>
        /// Returns a new Neutral relation when this AI has no faction or the manager has no entry.
        /// </summary>
        public AIRelationInfo GetRelationship(AIFaction targetFaction) {
            AIRelationInfo relationInfo;
            if (faction && AIManager.TryGetRelationship(faction, targetFaction, out relationInfo)) {
                return relationInfo;
            }

            AIRelationInfo relation = new AIRelationInfo(AIRelationType.Neutral);
            return relation;
        }

        /// <summary>
        /// Players give the Player flag, AIs their faction's flags, and anything else, or an AI
        /// without a faction, 0.
        /// </summary>
        public AIFactionFlags GetFactionFlags(EntityBehaviour entityBehaviour) {
            AIFactionFlags factionFlags = 0;

            if (entityBehaviour is PlayerEntity) {
                factionFlags |= AIFactionFlags.Player;
            } else {
                AIEntity ai = entityBehaviour as AIEntity;
                if (ai != null) {
                    AIFaction aiFaction = ai.Faction;
                    if (aiFaction) { factionFlags = aiFaction.FactionFlags; }
                }
            }

            return factionFlags;
        }

        /// <summary>
        /// Assigns the sleep task's completion event, replacing any earlier one rather than adding
        /// to it.
        /// </summary>
        public void AddWakeUpEvent(UnityEvent OnWakeUpAction) {
            AISleepTask sleepTask;
            if (Think.TryGetSleepTask(out sleepTask)) {
                sleepTask.OnCompleteTask = OnWakeUpAction;
            }
        }
    }
}
