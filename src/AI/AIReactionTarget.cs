/*
 * Marks a scene object as something AI can notice and react to, and tracks which AI have
 * investigated it, failed to reach it, or are acting on it. ShouldReact and TryGetReaction try the
 * primary config and then the additional configs in array order, and stop at the first match. When
 * this object has a door or frob component, its reaction flags are passed into the check. Reactive
 * targets register with the AI manager through SetReactive, OnRent or a load. They are removed on
 * death, Return, SetReactive(false) or destroy. The AI sets are built lazily, and the whole state
 * is saved and restored by save object id.
 */
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Entity.Sound;
using Elnevel.Players;
using Elnevel.Saving;
using Elnevel.World;
using NewBlood;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel.AI
{
    public class AIReactionTarget : MonoBehaviour, ISaveComponent, IPoolRentHandler
    {
        /// <summary>
        /// Primary config. It is checked before additionalConfigs and is the only one read by the
        /// range, sense, cue and betrayal properties and by the parameterless cap checks.
        /// </summary>
        [SerializeField]
        private AIReactionTargetConfig config;
        /// <summary>
        /// Fallback configs, tried in array order only when the primary config yields no reaction.
        /// The loops read Length directly, so the array must not be null.
        /// </summary>
        [SerializeField]
        private AIReactionTargetConfig[] additionalConfigs;

        [Header("Information")]
        [SerializeField]
        private GameObject instigator;
        [SerializeField]
        private bool startReactive = true;
        [SerializeField]
        private AimTarget aimTarget;

        [Header("Events")]
        public UnityEvent<GameObject> OnTriggerEnrageReact;

        /// <summary>
        /// Kept in step with manager registration by SetReactive. ShouldReact(AIEntity) returns
        /// false whenever it is off.
        /// </summary>
        private bool shouldReact;
        // Entity
        private EntityBehaviour entityBehaviour;
        // Origin
        List<AIReactCondition> reactConditions;
        /// <summary>
        /// These sets stay null until Initialize runs. That is why the count properties check
        /// HasInitialized before reading them.
        /// </summary>
        HashSet<AIEntity> investigators;
        HashSet<AIEntity> failedInvestigators;
        HashSet<AIEntity> actors;
        HashSet<AIReactionTarget> linkedTargets;
        GameObject source;
        // Corpse
        bool isCorpse;
        bool hasPlayedReactionCue;
        bool hasPlayedInvestigateCue;
        int searchCount;
        /// <summary>
        /// Seconds left before reactions resume. Update counts it down, and it may end slightly
        /// below zero, which OnCooldown still treats as finished.
        /// </summary>
        float cooldownTimer;
        private Vector3 startPosition;
        // Reaction Components 
        Transform tr;
        EntityCorpse corpse;
        EntityGiblet giblet;
        Door reactionDoor;
        /// <summary>
        /// Scratch outputs that every door or frob reaction query overwrites; they are not lasting
        /// state.
        /// </summary>
        DoorReactionFlags doorFlags;
        FrobEntity reactionFrob;
        FrobReactionFlags frobFlags;

        private const string loadId = "reactTarget";

        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

        /// <summary>
        /// Set by OnRent and cleared once Return hands the object back, so a second Return does not
        /// return it to the pool again.
        /// </summary>
        IPool<GameObject> ownerPool;


        #region Properties

        public bool IsReactive => shouldReact;
        public bool OnCooldown => cooldownTimer > 0;
        public bool HasPlayedReactionCue { get => hasPlayedReactionCue; set => hasPlayedReactionCue = value; }
        public bool HasPlayedInvestigateCue { get => hasPlayedInvestigateCue; set => hasPlayedInvestigateCue = value; }
        public bool IsCorpse => isCorpse;

        /// <summary>
        /// Area the ai can investigate.
        /// </summary>
        public float InvestigateRange => config.InvestigateRange;
        /// <summary>
        /// Whether this reaction can temporarily betray allies.
        /// I.e. the player corpse being found can betray a Searcher ai just until they
        /// decide where to investigate.
        /// </summary>
        public bool IsTemporaryBetrayal => config.IsTemporaryBetrayal;
        /// <summary>
        /// Amount of ai that have seen this reaction target.
        /// </summary>
        public int InvestigatorCount
        {
            get
            {
                // Before Initialize the set is null, so the count reads as zero. The Has, Remove
                // and Clear methods rely on this guard to do nothing on a target that was never
                // initialized.
                if (!HasInitialized)
                {
                    return 0;
                }
                return investigators.Count;
            }
        }
        /// <summary>
        /// Amount of ai that has detected, but failed to get to this reaction target.
        /// </summary>
        public int FailedInvestigatorCount
        {
            get
            {
                if (!HasInitialized)
                {
                    return 0;
                }
                return failedInvestigators.Count;
            }
        }
        /// <summary>
        /// Amount of ai currently acting from the reaction target.
        /// </summary>
        public int ActorCount
        {
            get
            {
                if (!HasInitialized)
                {
                    return 0;
                }
                return actors.Count;
            }
        }
        /// <summary>
        /// Detect distance max of the target.
        /// </summary>
        public float DetectRangeMax => config.DetectRangeMax;
        /// <summary>
        /// Sqr Detect distance max of the target.
        /// </summary>
        public float DetectRangeMaxSq => config.DetectRangeMax * config.DetectRangeMax;
        /// <summary>
        /// Object that triggered this reaction target.
        /// </summary>
        public GameObject Instigator => instigator;
        /// <summary>
        /// Detect sense to cause a reaction for the ai.
        /// </summary>
        public AIDetectSenseFlags SenseFlags => config.SenseFlags;
        public EntitySoundCueParams ReactionCue => config.ReactionCue;
        public EntitySoundCueParams InvestigateCue => config.InvestigateCue;

        /// <summary>
        /// Position in world to react to.
        /// </summary>
        public Vector3 Position
        {
            get
            {
                // The aim target's point takes priority over the transform. Only the transform
                // fallback needs Initialize to have cached tr.
                if (aimTarget)
                {
                    return aimTarget.TargetPoint;
                }

                EnsureInitialized();
                return tr.position;
            }
        }

        /// <summary>
        /// Initial position when this component was started.
        /// </summary>
        public Vector3 StartPosition => startPosition;

        /// <summary>
        /// Set once by Initialize. The Add methods, ShouldReact, TryGetReaction and Position call
        /// EnsureInitialized; the count-based guards cover the remaining methods.
        /// </summary>
        private bool HasInitialized { get; set; }
        private AIManager AIManager => GameManager.AIManager;

        #endregion

        #region ISaveComponent implementation

        public string LoadID => loadId;
        /// <summary>
        /// Saved only when the state differs from an idle target: reactive, cooling down, or
        /// holding investigators or actors. Failed investigators alone do not trigger a save.
        /// </summary>
        public bool ShouldSave => shouldReact || OnCooldown || InvestigatorCount > 0 || ActorCount > 0;
        public SaveVersion SaveVersion => saveVersion;
        public SaveComponentFlags SaveFlags => SaveComponentFlags.None;

        public object SaveData()
        {
            StateData state = new StateData()
            {
                react = shouldReact,
                cooldown = cooldownTimer
            };

            SaveObjectId id;
            // Without a resolvable instigator the id keeps its default value, and LoadData then
            // uses this object as the instigator.
            if (instigator && SaveLoadManager.TryGetGameObjectSaveId(instigator, out id))
            {
                state.instigatorID = id;
            }

            int investigatorsCount = InvestigatorCount;
            // Each array is sized to its set's count. Destroyed AI are skipped without advancing
            // j, which leaves default ids at the end. An AI without a save id is also stored as a
            // default id. Example: three investigators with one destroyed give filled slots 0 and
            // 1 and a default slot 2. LoadData drops any id that does not resolve to an AIEntity.
            state.investigatorIDs = new SaveObjectId[investigatorsCount];
            if (investigatorsCount > 0)
            {
                int j = 0;
                foreach (AIEntity ai in investigators)
                {
                    if (ai)
                    {
                        if (SaveLoadManager.TryGetGameObjectSaveId(ai.gameObject, out id))
                        {
                            state.investigatorIDs[j] = id;
                        }
                        else
                        {
                            state.investigatorIDs[j] = new SaveObjectId();
                        }

                        j++;
                    }
                }
            }

            int failedInvestigatorsCount = FailedInvestigatorCount;
            state.failedInvestigatorIDs = new SaveObjectId[failedInvestigatorsCount];
            if (failedInvestigatorsCount > 0)
            {
                int j = 0;
                foreach (AIEntity ai in failedInvestigators)
                {
                    if (ai)
                    {
                        if (SaveLoadManager.TryGetGameObjectSaveId(ai.gameObject, out id))
                        {
                            state.failedInvestigatorIDs[j] = id;
                        }
                        else
                        {
                            state.failedInvestigatorIDs[j] = new SaveObjectId();
                        }

                        j++;
                    }
                }
            }

            int actorsCount = ActorCount;
            state.actorIDs = new SaveObjectId[actorsCount];
            if (actorsCount > 0)
            {
                int j = 0;
                foreach (AIEntity ai in actors)
                {
                    if (ai)
                    {
                        if (SaveLoadManager.TryGetGameObjectSaveId(ai.gameObject, out id))
                        {
                            state.actorIDs[j] = id;
                        }
                        else
                        {
                            state.actorIDs[j] = new SaveObjectId();
                        }

                        j++;
                    }
                }
            }

            return state;
        }

        public void LoadData(object dataIn)
        {
            // The cast expects the boxed StateData that SaveData returns; any other object throws
            // InvalidCastException.
            StateData state = (StateData)dataIn;

            shouldReact = state.react;
            cooldownTimer = state.cooldown;

            // A loaded reactive state registers with the manager here, whether Start has run or not.
            if (shouldReact)
            {
                AIManager.AddReactionTarget(this);
            }

            if (SaveLoadManager.TryFindGameObject(state.instigatorID, out GameObject instigatorGameObject))
            {
                instigator = instigatorGameObject;
            }
            else
            {
                instigator = gameObject;
            }

            // The sets are refilled through the Add methods, which run Initialize if needed.
            // Loaded entries are added to whatever the sets already hold rather than replacing it.
            if (state.investigatorIDs != null &&
                state.investigatorIDs.Length > 0)
            {
                for (int i = 0; i < state.investigatorIDs.Length; i++)
                {
                    if (SaveLoadManager.TryFindGameObject(state.investigatorIDs[i], out GameObject ggo) && ggo.TryGetComponent<AIEntity>(out AIEntity entity))
                    {
                        AddInvestigator(entity);
                    }
                }
            }

            if (state.failedInvestigatorIDs != null &&
                state.failedInvestigatorIDs.Length > 0)
            {
                for (int i = 0; i < state.failedInvestigatorIDs.Length; i++)
                {
                    if (SaveLoadManager.TryFindGameObject(state.failedInvestigatorIDs[i], out GameObject ggo) && ggo.TryGetComponent<AIEntity>(out AIEntity entity))
                    {
                        AddFailedInvestigator(entity);
                    }
                }
            }

            if (state.actorIDs != null &&
                state.actorIDs.Length > 0)
            {
                for (int i = 0; i < state.actorIDs.Length; i++)
                {
                    if (SaveLoadManager.TryFindGameObject(state.actorIDs[i], out GameObject ggo) && ggo.TryGetComponent<AIEntity>(out AIEntity entity))
                    {
                        AddActor(entity);
                    }
                }
            }

            // Enabling lets Update keep counting down a loaded cooldown. With no cooldown left,
            // Update switches the component off again on its first frame.
            enabled = true;
        }

        /// <summary>
        /// Boxed save record. Its id arrays may contain default ids for entries that could not be
        /// resolved at save time.
        /// </summary>
        private struct StateData
        {
            public bool react;
            public float cooldown;

            public SaveObjectId instigatorID;
            public SaveObjectId[] investigatorIDs;
            public SaveObjectId[] actorIDs;
            public SaveObjectId[] failedInvestigatorIDs;
        }

        #endregion

        /// <summary>
        /// IPoolRentHandler Implementation
        /// </summary>
        /// <param name="pool"></param>
        public void OnRent(IPool<GameObject> pool)
        {
            // Renting registers with the manager regardless of startReactive or the current
            // reactive flag.
            ownerPool = pool;
            AIManager.AddReactionTarget(this);
        }

        /// <summary>
        /// Empties the actor, investigator and failed-investigator sets, and investigators of both
        /// kinds forget this object through their sense. It then unregisters from the manager and
        /// returns the object to its pool if it was rented.
        /// </summary>
        public void Return()
        {
            ClearActors();
            ClearInvestigated();
            ClearedFailedInvestigators();
            AIManager.RemoveReactionTarget(this);

            if (ownerPool != null)
            {
                ownerPool.TryReturn(gameObject);
                ownerPool = null;
            }
        }

        private void Awake()
        {
            // Subscribing here means a kill drops the target from the manager. OnDestroy removes
            // the handler again.
            if (gameObject.TryFindEntity(out entityBehaviour))
            {
                if (entityBehaviour.TryGetComponent(out EntityHealth health))
                {
                    health.OnKilled += OnKilled;
                }
            }
            SaveLoadManager.AddSaveComponent(gameObject, this);
        }

        private void Start()
        {
            // Skipped when shouldReact is already true, for example after LoadData restored a
            // reactive state, so the manager registration is not repeated here.
            if (!shouldReact && startReactive)
            {
                SetReactive(true);
            }
        }

        /// <summary>
        /// Caches the transform, the start position and the corpse, door and frob components, and
        /// creates the sets. Because it runs on first use, startPosition records where the object
        /// was at that moment, not necessarily at Awake.
        /// </summary>
        private void Initialize()
        {
            tr = GetComponent<Transform>();
            startPosition = tr.position;
            linkedTargets = new HashSet<AIReactionTarget>();
            isCorpse = TryGetComponent<EntityCorpse>(out corpse);
            investigators = new HashSet<AIEntity>();
            actors = new HashSet<AIEntity>();
            failedInvestigators = new HashSet<AIEntity>();
            reactionDoor = GetComponent<Door>();
            reactionFrob = GetComponent<FrobEntity>();
            HasInitialized = true;
        }

        private void EnsureInitialized()
        {
            if (!HasInitialized)
            {
                Initialize();
            }
        }

        private void Update()
        {
            // Example: AddCooldown(0.5) at 60 frames per second takes about 30 frames to reach
            // zero or just below. The next Update then disables the component until AddCooldown or
            // LoadData enables it again.
            if (cooldownTimer > 0)
            {
                cooldownTimer -= Time.deltaTime;
            }
            else
            {
                enabled = false;
            }
        }

        /// <summary>
        /// Lets AI know if they should be attempting to react to it.
        /// </summary>
        /// <param name="ai"></param>
        /// <returns></returns>
        public bool ShouldReact(AIEntity ai)
        {
            // Order of checks: reactive and not cooling down, then a matching config, then the
            // instigator rules, then whether this AI already investigated, then the matched
            // config's investigator cap.
            EnsureInitialized();

            if (!shouldReact || OnCooldown)
            {
                return false;
            }

            bool hasReaction = false;
            AIReactionTargetConfig reactionConfig = null;
            // The primary config wins. Additional configs are consulted only when it has no
            // reaction, and the first one that matches supplies the investigator cap used below.
            if (ConfigHasReaction(config, ai))
            {
                reactionConfig = config;
                hasReaction = true;
            }

            if (!hasReaction)
            {
                for (int i = 0; i < additionalConfigs.Length; i++)
                {
                    hasReaction = ConfigHasReaction(additionalConfigs[i], ai);
                    if (hasReaction)
                    {
                        reactionConfig = additionalConfigs[i];
                        break;
                    }
                }
            }

            if (hasReaction)
            {
                // A missing instigator rejects the AI. A player instigator with noTarget set
                // rejects it. For a non-player instigator, an AI with targeting that does not
                // treat it as an enemy is rejected. Player instigators, and AI without targeting,
                // skip the relationship test.
                if (instigator)
                {
                    bool isPlayer = instigator.TryFindPlayer(out PlayerEntity player);
                    if (isPlayer && player.noTarget)
                    {
                        return false;
                    }

                    if (ai.HasComponent(AIComponentFlags.Targeting) &&
                        ai.Targeting.GetRelationship(instigator) != AIRelationType.Enemy &&
                        !isPlayer)
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }


                if (HasInvestigated(ai))
                {
                    return false;
                }

                // A cap of -1 means no limit. Otherwise a config allowing 2 investigators refuses
                // a third AI once two are recorded.
                if (HasMaxInvestigatorCount(reactionConfig.InvestigatorCountMax))
                {
                    return false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Door flags take precedence over frob flags. If a component is present but yields no
        /// flags, the check falls through to the next source and finally to the flagless
        /// HasReaction.
        /// </summary>
        private bool ConfigHasReaction(AIReactionTargetConfig config, AIEntity ai)
        {
            if (config == null)
            {
                return false;
            }

            if (reactionDoor && reactionDoor.TryGetReactionFlags(out doorFlags))
            {
                return config.HasReaction(ai, doorFlags);
            }

            if (reactionFrob && reactionFrob.TryGetReactionFlags(out frobFlags))
            {
                return config.HasReaction(ai, frobFlags);
            }

            return config.HasReaction(ai);
        }

        public void SetSource(GameObject source)
        {
            this.source = source;
        }

        /// <summary>
        /// Turning off empties investigators and failed investigators and clears their detections
        /// of this object, but only when at least one investigator is recorded.
        /// </summary>
        public void SetReactive(bool reactive)
        {
            shouldReact = reactive;
            if (!shouldReact && InvestigatorCount > 0)
            {
                ClearInvestigated();
            }
            if (shouldReact)
            {
                AIManager.AddReactionTarget(this);
            }
            else
            {
                AIManager.RemoveReactionTarget(this);
            }
        }

        /// <summary>
        /// The set ignores duplicates, so adding the same target twice keeps one entry.
        /// </summary>
        public void AddLinkedTarget(AIReactionTarget reactTarget)
        {
            EnsureInitialized();

            linkedTargets.Add(reactTarget);
        }

        public void RemoveLinkedTarget(AIReactionTarget reactTarget)
        {
            EnsureInitialized();

            linkedTargets.Remove(reactTarget);
        }

        /// <summary>
        /// Stores a non-null object only when ShouldReact(GameObject) is false for it: any non-AI
        /// object, an AI with no reaction in any config, or anything while on cooldown. Otherwise
        /// the stored instigator stays as it was and false is returned.
        /// </summary>
        public bool TrySetInstigator(GameObject instigator)
        {
            if (instigator && !ShouldReact(instigator))
            {
                this.instigator = instigator;
                return true;
            }
            instigator = null;
            return false;
        }

        /// <summary>
        /// Lets AI know if they should be attempting to react to it.
        /// </summary>
        /// <param name="ai"></param>
        /// <returns></returns>
        public bool ShouldReact(GameObject obj)
        {
            // Unlike the AIEntity overload, this ignores the reactive flag, the instigator and the
            // caps, and asks each config directly without door or frob flags. Only the cooldown
            // and a matching reaction matter.
            EnsureInitialized();

            if (OnCooldown)
            {
                return false;
            }

            if (obj.TryGetComponent<AIEntity>(out AIEntity ai))
            {
                AIReactCondition reaction;
                if (config && config.TryGetReaction(ai, out reaction))
                {
                    return true;
                }

                for (int i = 0; i < additionalConfigs.Length; i++)
                {
                    if (additionalConfigs[i].TryGetReaction(ai, out reaction))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Only the primary config decides betrayal; additional configs are never asked.
        /// </summary>
        public bool ShouldCauseBetrayal(EntityTypes type)
        {
            if (!config)
            {
                return false;
            }

            return config.ShouldCauseBetrayal(type);
        }

        /// <summary>
        /// Uses the same config order as ShouldReact. Door and frob flags are applied through
        /// TryGetConfigReaction.
        /// </summary>
        public bool TryGetReaction(AIEntity ai, out AIReactCondition reaction)
        {
            EnsureInitialized();
            reaction = null;

            if (TryGetConfigReaction(config, ai, out reaction))
            {
                return true;
            }

            for (int i = 0; i < additionalConfigs.Length; i++)
            {
                if (TryGetConfigReaction(additionalConfigs[i], ai, out reaction))
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Also reports which config matched, so callers can pass its caps to the overloads of
        /// HasMaxInvestigatorCount and HasMaxActorCount.
        /// </summary>
        public bool TryGetReaction(AIEntity ai, out AIReactCondition reaction, out AIReactionTargetConfig reactionConfig)
        {
            EnsureInitialized();
            reaction = null;
            reactionConfig = null;

            if (TryGetConfigReaction(config, ai, out reaction))
            {
                reactionConfig = config;
                return true;
            }

            for (int i = 0; i < additionalConfigs.Length; i++)
            {
                if (TryGetConfigReaction(additionalConfigs[i], ai, out reaction))
                {
                    reactionConfig = additionalConfigs[i];
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// When a door is present, its flags must be available or the result is false, with no
        /// fallback to frob or flagless checks; a frob works the same way. This is stricter than
        /// ConfigHasReaction, which falls through.
        /// </summary>
        private bool TryGetConfigReaction(AIReactionTargetConfig config, AIEntity ai, out AIReactCondition reaction)
        {
            reaction = null;
            if (config == null)
            {
                return false;
            }

            if (reactionDoor)
            {
                return reactionDoor.TryGetReactionFlags(out doorFlags) && config.TryGetReaction(ai, doorFlags, out reaction);
            }

            if (reactionFrob)
            {
                return reactionFrob.TryGetReactionFlags(out frobFlags) && config.TryGetReaction(ai, frobFlags, out reaction);
            }

            return config.TryGetReaction(ai, out reaction);
        }

        /// <summary>
        /// Time is added to whatever remains rather than replacing it: 1.0 left plus AddCooldown(2)
        /// gives 3.0. Enabling restarts the countdown in Update.
        /// </summary>
        public void AddCooldown(float time)
        {
            cooldownTimer += time;
            enabled = true;
        }

        /// <summary>
        /// Uses the primary config's cap, where -1 means no limit. Example: a cap of 2 with two
        /// investigators returns true.
        /// </summary>
        public bool HasMaxInvestigatorCount()
        {
            if (!config)
            {
                return false;
            }
            return config.InvestigatorCountMax != -1 && (InvestigatorCount >= config.InvestigatorCountMax);
        }
        
        /// <summary>
        /// Same rule for a caller-supplied cap, such as one taken from a matched additional config.
        /// </summary>
        public bool HasMaxInvestigatorCount(int investigatorMaxCount)
        {
            return investigatorMaxCount != -1 && (InvestigatorCount >= investigatorMaxCount);
        }

        /// <summary>
        /// The count guard keeps this false on an uninitialized target instead of touching a null
        /// set.
        /// </summary>
        public bool HasInvestigated(AIEntity ai)
        {
            return InvestigatorCount > 0 && investigators.Contains(ai);
        }

        public void AddInvestigator(AIEntity ai)
        {
            EnsureInitialized();

            investigators.Add(ai);
        }

        public void RemoveInvestigator(AIEntity ai)
        {
            if (InvestigatorCount > 0)
            {
                investigators.Remove(ai);
            }
        }

        public bool HasFailedToInvestigate(AIEntity ai)
        {
            return FailedInvestigatorCount > 0 && failedInvestigators.Contains(ai);
        }

        public void AddFailedInvestigator(AIEntity ai)
        {
            EnsureInitialized();

            failedInvestigators.Add(ai);
        }

        public void RemoveFailedInvestigator(AIEntity ai)
        {
            if (FailedInvestigatorCount > 0)
            {
                failedInvestigators.Remove(ai);
            }
        }

        /// <summary>
        /// Each failed investigator forgets this object through its sense before the set is
        /// emptied.
        /// </summary>
        public void ClearedFailedInvestigators()
        {
            if (FailedInvestigatorCount > 0)
            {
                foreach (AIEntity ai in failedInvestigators)
                {
                    ai.Sense.ClearDetection(gameObject);
                }
                failedInvestigators.Clear();
            }
        }

        public void ClearInstigator()
        {
            instigator = null;
        }

        /// <summary>
        /// Every cleared AI loses its detection of this object, so it can sense the object anew.
        /// Both investigator sets are emptied.
        /// </summary>
        public void ClearInvestigated()
        {
            if (InvestigatorCount > 0)
            {
                foreach (AIEntity ai in investigators)
                {
                    ai.Sense.ClearDetection(gameObject);
                }
                investigators.Clear();
            }

            if (FailedInvestigatorCount > 0)
            {
                foreach (AIEntity ai in failedInvestigators)
                {
                    ai.Sense.ClearDetection(gameObject);
                }
                failedInvestigators.Clear();
            }
        }

        /// <summary>
        /// Same -1 convention as the investigator cap, applied to the primary config's actor limit.
        /// </summary>
        public bool HasMaxActorCount()
        {
            if (!config)
            {
                return false;
            }
            return config.ActorCountMax != -1 && (ActorCount >= config.ActorCountMax);
        }
        
        public bool HasMaxActorCount(int actorCountMax)
        {
            return actorCountMax != -1 && (ActorCount >= actorCountMax);
        }

        public bool HasActor(AIEntity ai)
        {
            return ActorCount > 0 && actors.Contains(ai);
        }

        public void AddActor(AIEntity ai)
        {
            EnsureInitialized();

            actors.Add(ai);
        }

        public void RemoveActor(AIEntity ai)
        {
            if (ActorCount > 0)
            {
                actors.Remove(ai);
            }
        }

        /// <summary>
        /// Unlike the investigator clears, actors keep their detections of this object.
        /// </summary>
        public void ClearActors()
        {
            if (ActorCount > 0)
            {
                actors.Clear();
            }
        }

        /// <summary>
        /// Only unregisters from the manager; shouldReact and the sets are left unchanged.
        /// </summary>
        private void OnKilled(DamageEventInfo damageEvent)
        {
            AIManager.RemoveReactionTarget(this);
        }

        /// <summary>
        /// A living AI that collides with this object senses it by touch. The death check runs only
        /// for AI with a health component, so AI without one always get the touch.
        /// </summary>
        private void OnCollisionEnter(Collision collision)
        {
            if (collision.collider.TryGetComponent<AIEntity>(out AIEntity ai))
            {
                if (ai.HasComponent(AIComponentFlags.Health) && ai.Health.IsDead)
                    return;

                ai.Sense.OnSenseTouch(gameObject);
            }
        }

        /// <summary>
        /// Mirrors Awake: unsubscribes from the kill event, unregisters from the manager and
        /// removes this object from the save system.
        /// </summary>
        private void OnDestroy()
        {
            if (entityBehaviour && entityBehaviour.TryGetComponent(out EntityHealth health))
            {
                health.OnKilled -= OnKilled;
            }
            AIManager.RemoveReactionTarget(this);
            SaveLoadManager.RemoveSaveObject(gameObject);
        }
    }
}
