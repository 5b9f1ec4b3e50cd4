/*
 * Keeps the scene's AI bookkeeping in static collections and answers queries about it: registered
 * agents, reaction targets, scent sources, waypoints, task configs and creators, nav-mesh holes,
 * hidden objects, warning actors and conversations. Registration methods call TryInitialize before
 * writing, so objects can register before this component's Awake; most lookups return empty
 * results until HasInitialized is true. OnSceneSetup rebuilds the nav-mesh agent ids, safe spaces
 * and holes, in that order, and resets the global alert state. The filter methods test each active
 * AI against an AIFilter through a fixed chain of checks. Relationship and sound cue queries go
 * through the serialized faction table and cue library. OnUpdate runs the shared sound cue timer
 * and attack cooldowns, and switches the component off once neither is running.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.AI;
using Elnevel.AI.Tasks;
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Entity.Sound;
using Elnevel.Players;
using Elnevel.Sound;

namespace Elnevel.AI
{
    /// <summary>
    /// Every collection is static, so all instances share the same state; the static helpers reach
    /// instance state such as HasInitialized through the Instance property.
    /// </summary>
    public class AIManager : GameBaseManager
    {
        /// <summary>
        /// Relationship lookups that go through the table check that it is assigned; when it is
        /// not, they report no relationship and a default AIRelationInfo.
        /// </summary>
        [SerializeField] AIFactionTable factionTable;
        /// <summary>
        /// Holds per-cue cooldown settings and play history, read by CanPlaySoundCue and updated by
        /// SetSoundCuePlayTime.
        /// </summary>
        [SerializeField] AISoundCueGlobalLibrary globalSoundCueLibrary;
        /// <summary>
        /// Read once, in AddTaskConfigurations during OnInitialize, to fill taskDict.
        /// </summary>
        [SerializeField] AITaskDatabase taskDatabase;

        // ------------
        // Variables

        private static int aiConverseCount;
        /// <summary>
        /// Seconds left on the shared sound cue cooldown. OnUpdate counts it down and
        /// SetSoundCuePlayTime sets it; any value at or below zero counts as expired.
        /// </summary>
        private static float soundCueGlobalTimer;
        private static float globalLostContactTime;
        private static AIAlertLevel globalAlertLevel = AIAlertLevel.None;
        /// <summary>
        /// Receives the out value in both CanPlaySoundCue overloads; SetSoundCuePlayTime declares a
        /// local with the same name and does not touch this field.
        /// </summary>
        private static AISoundCueData soundCueData;
        /// <summary>
        /// Created in OnInitialize from None flags, the None-to-High detect and alert ranges and -1
        /// for both float arguments. GetGlobalFilter hands out this same field.
        /// </summary>
        private static AIFilter globalFilter;
        /// <summary>
        /// Timers keyed by attack sequence id. While TimerCount is above zero, ShouldSleep keeps
        /// the manager enabled.
        /// </summary>
        private static TimerGroupHandler globalCooldowns;

        /// <summary>
        /// Kept in step with reactionTargetDict: AddReactionTarget and RemoveReactionTarget update
        /// both together.
        /// </summary>
        private static HashSet<AIReactionTarget> reactionTargets;
        private static HashSet<AIScentSource> scentSources;
        private static Dictionary<string, AITaskConfig> taskDict;
        private static Dictionary<GameObject, AIReactionTarget> reactionTargetDict;
        /// <summary>
        /// For each target object, the set of AI that have claimed a warning slot. CanWarnTarget
        /// reads it to cap warners per target, and OnSceneSetup clears it.
        /// </summary>
        private static Dictionary<GameObject, HashSet<AIEntity>> warnTargetDict;
        /// <summary>
        /// Keyed by WaypointId; a later waypoint with the same id replaces the earlier one.
        /// </summary>
        private static Dictionary<string, AIWaypoint> waypointDict;
        /// <summary>
        /// Holds one path per PathID. waypointPaths holds the path instances themselves, so two
        /// paths can share an id there but not here.
        /// </summary>
        private static Dictionary<string, AIWaypointPath> waypointPathDict;
        private static Dictionary<string, AITaskCreator> taskCreatorDict;
        private static HashSet<AIWaypointPath> waypointPaths;

        /// <summary>
        /// One safe space per nav-mesh agent type id, rebuilt by SetupNavMeshSafeSpaces each scene.
        /// </summary>
        private static Dictionary<int, NavMeshLinkSafeSpace> holeSafeSpaces;
        /// <summary>
        /// Valid holes grouped by the agent type id of their link. A list is only created together
        /// with its first hole, so no stored list is empty.
        /// </summary>
        private static Dictionary<int, List<NavMeshLinkHole>> holeDict;

        /// <summary>
        /// The registry of live agents. aiObjLink maps each agent's GameObject back to it, and
        /// AddAI and RemoveAI keep the two in step.
        /// </summary>
        private static List<AIEntity> activeAI = new List<AIEntity>();
        private static List<AIEntity> sortList = new List<AIEntity>();
        /// <summary>
        /// A read-only wrapper over activeAI, created once. It shows later adds and removes without
        /// being rebuilt.
        /// </summary>
        private static ReadOnlyCollection<AIEntity> readonlyActiveAI = activeAI.AsReadOnly();

        /// <summary>
        /// aiConverseCount mirrors this set's size; AddConversingAI and RemoveConversingAI change
        /// both together.
        /// </summary>
        private static HashSet<AIEntity> conversingAgents = new HashSet<AIEntity>();
        private static Dictionary<GameObject, AIEntity> aiObjLink = new Dictionary<GameObject, AIEntity>();
        /// <summary>
        /// Maps a hidden object to its last known position. It is null until OnInitialize, so the
        /// Hidden methods check it first.
        /// </summary>
        private static Dictionary<GameObject, Vector3> hiddenAI;
        /// <summary>
        /// Allocated with the type rather than in OnInitialize, so AddGlobalSenseModifier can
        /// record configs before initialization.
        /// </summary>
        private static List<AISenseModifierConfig> globalModifiers = new List<AISenseModifierConfig>();

        /// <summary>
        /// Both ids are placed above every agent type id in the NavMesh settings; see
        /// BuildNavmeshAgentIDs.
        /// </summary>
        private static int playerNavmeshID;
        private static int nullNavmeshID;

        // --------------
        // Public Getters

        public int AICount { get { return (!HasInitialized) ? 0 : activeAI.Count; } }
        public bool AIConversationIsActive { get { return (aiConverseCount > 0); } }
        public AIAlertLevel GlobalAlertLevel { get { return globalAlertLevel; } }
        public float GlobalLostContactTime { get { return globalLostContactTime; } }
        /// <summary>
        /// These two read sets that OnInitialize creates. AICount, by contrast, returns 0 before
        /// initialization.
        /// </summary>
        public int SuspiciousTargetCount { get { return reactionTargets.Count; } }
        public int ScentSourceCount { get { return scentSources.Count; } }
        public HashSet<AIScentSource> ScentSources { get { return scentSources; } }
        public static List<AIEntity> SortList { get => sortList; set => sortList = value; }
        public static List<AISenseModifierConfig> GlobalModifiers { get => globalModifiers; }
        public static int PlayerNavID { get => playerNavmeshID; }
        public static int NullNavID { get => nullNavmeshID; }

        /// <summary>
        /// Static members use this to reach instance state, such as HasInitialized, on the manager
        /// that GameManager holds.
        /// </summary>
        private static AIManager Instance { get { return GameManager.AIManager; } }

        // --------------
        // Setup

        private void Awake()
        {
            // Registration methods also call TryInitialize, so a component whose Awake runs before
            // this one can still register.
            TryInitialize();
        }

        /// <summary>
        /// Allocates the per-manager collections, then loads task configs. activeAI, aiObjLink and
        /// globalModifiers are not reallocated here; they are created with the type's static
        /// fields.
        /// </summary>
        protected override void OnInitialize()
        {
            taskDict = new Dictionary<string, AITaskConfig>();
            reactionTargets = new HashSet<AIReactionTarget>();
            scentSources = new HashSet<AIScentSource>();
            reactionTargetDict = new Dictionary<GameObject, AIReactionTarget>();
            waypointDict = new Dictionary<string, AIWaypoint>();
            waypointPaths = new HashSet<AIWaypointPath>();
            waypointPathDict = new Dictionary<string, AIWaypointPath>();
            taskCreatorDict = new Dictionary<string, AITaskCreator>();
            holeSafeSpaces = new Dictionary<int, NavMeshLinkSafeSpace>();
            holeDict = new Dictionary<int, List<NavMeshLinkHole>>();
            hiddenAI = new Dictionary<GameObject, Vector3>();
            globalCooldowns = new TimerGroupHandler();
            globalFilter = new AIFilter(AIFilterFlags.None, AIModeFlags.None, AIDetectLevel.None, AIDetectLevel.High,
                -1f, -1f, AIAlertLevel.None, AIAlertLevel.High);
            warnTargetDict = new Dictionary<GameObject, HashSet<AIEntity>>();
            conversingAgents = new HashSet<AIEntity>();

            // Must come after taskDict is created, because it writes into it.
            AddTaskConfigurations();
        }

        /// <summary>
        /// Runs per scene. SetupNavMeshSafeSpaces must run before SetupNavMeshHoles, because each
        /// hole is set up against the safe space that holeSafeSpaces holds for its agent type.
        /// </summary>
        public override void OnSceneSetup()
        {
            BuildNavmeshAgentIDs();
            SetupNavMeshSafeSpaces();
            SetupNavMeshHoles();

            // Resets
            if (HasInitialized)
                globalCooldowns.ClearTimers();

            globalAlertLevel = AIAlertLevel.None;
            globalLostContactTime = 0f;
            warnTargetDict.Clear();
        }

        // --------------
        // Updates

        public override void OnUpdate(float deltaTime)
        {
            // May step below zero; every check treats a non-positive value as expired.
            if (soundCueGlobalTimer > 0f) soundCueGlobalTimer -= deltaTime;

            globalCooldowns.Update(deltaTime);

            // SetSoundCuePlayTime and StartAttackSequenceCooldown set enabled back to true when
            // they start a timer.
            if (ShouldSleep())
                enabled = false;
        }

        /// <summary>
        /// Returns true only when the sound cue timer has expired and no attack sequence cooldown
        /// is left.
        /// </summary>
        private bool ShouldSleep()
        {
            if (soundCueGlobalTimer > 0f)
                return false;

            if (globalCooldowns.TimerCount > 0)
                return false;

            return true;
        }

        // --------------
        // Object References

        // ----------
        // AI Objects

        public void AddAI(AIEntity AI)
        {
            TryInitialize();

            // The duplicate check keeps a second registration from adding the agent twice or
            // throwing on the aiObjLink key.
            if (!activeAI.Contains(AI))
            {
                activeAI.Add(AI);
                aiObjLink.Add(AI.gameObject, AI);
            }
        }

        /// <summary>
        /// A dictionary lookup on registered agents. It always returns false before initialization.
        /// </summary>
        public static bool IsObjAI(GameObject obj)
        {
            if (Instance.HasInitialized && aiObjLink.ContainsKey(obj))
                return true;

            return false;
        }

        public static bool IsObjAI(GameObject obj, out AIEntity ai)
        {
            ai = null;

            if (Instance.HasInitialized && aiObjLink.ContainsKey(obj))
            {
                ai = aiObjLink[obj];
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the component directly, so it also finds AI that were never registered or have
        /// been removed.
        /// </summary>
        public bool TryGetAI(GameObject obj, out AIEntity ai)
        {
            return obj.TryGetComponent<AIEntity>(out ai);
        }

        public AIEntity GetActiveAI(int index)
        {
            if (!HasInitialized) return null;

            // An out-of-range index returns null rather than throwing.
            if (index >= 0 && index < activeAI.Count)
                return activeAI[index];

            return null;
        }

        public ReadOnlyCollection<AIEntity> GetActiveAI()
        {
            if (!HasInitialized) return null;

            return readonlyActiveAI;
        }

        // ----------
        // Filtering

        public static AIFilter GetGlobalFilter()
        {
            return globalFilter;
        }

        /// <summary>
        /// Counts active AI that pass FilterAI, leaving out the filter's instigator. It has no
        /// initialization check; activeAI always exists and may simply be empty.
        /// </summary>
        public static int FindAIGroupCount(AIFilter filter)
        {
            int count = 0;
            int length = activeAI.Count;

            if (length > 0)
            {
                for (int i = 0; i < length; i++)
                {
                    AIEntity ai = activeAI[i];

                    if (ai != filter.instigator && FilterAI(ai, filter))
                        count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Appends matches to aiList without clearing it and returns only this call's additions.
        /// For example, if the list already holds 2 entries and 3 AI match, it returns 3 and the
        /// list holds 5.
        /// </summary>
        public static int FindAIGroup(List<AIEntity> aiList, AIFilter filter)
        {
            int count = 0;
            int length = activeAI.Count;

            if (length > 0)
            {
                for (int i = 0; i < length; i++)
                {
                    AIEntity ai = activeAI[i];

                    if (ai != filter.instigator && FilterAI(ai, filter))
                    {
                        aiList.Add(ai);
                        count++;
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Removes failing entries in place and returns how many remain. For example, 5 entries
        /// with 2 failing returns 3. An empty list returns 0.
        /// </summary>
        public static int FilterAIGroup(List<AIEntity> aiList, AIFilter filter)
        {
            int count = 0;
            int length = aiList.Count;

            if (length > 0)
            {
                // Walking backwards means each RemoveAt only shifts entries that have already been
                // checked.
                for (int i = length - 1; i >= 0; i--)
                {
                    if (!FilterAI(aiList[i], filter))
                    {
                        aiList.RemoveAt(i);
                        length--;
                    }
                }

                count = length;
            }

            return count;
        }

        /// <summary>
        /// Applies the checks in order and rejects at the first failure: mode, state and relation
        /// flags, faction, entity type, detection level (only with an instigator), the target's
        /// alertness, then distance.
        /// </summary>
        public static bool FilterAI(AIEntity target, AIFilter filter)
        {
            bool hasInstigator = (filter.instigator != null);

            if (!FilterAI(target, filter.modeFlags))
                return false;

            if (!FilterActor(target, hasInstigator, filter.instigator, filter.sortFlags))
                return false;

            // An unassigned faction is false under Unity's object test, so a filter without one
            // does not restrict by faction.
            if (filter.faction && target.Faction != filter.faction)
                return false;

            if (!FilterAIEntityType(target, filter.entityTypes))
                return false;

            if (hasInstigator && !FilterActorSense(filter.instigator, target, filter))
                return false;

            if (!FilterActorAlertness(target, filter))
                return false;

            if (!FilterActorDistance(target, filter))
                return false;

            return true;
        }

        /// <summary>
        /// AIModeFlags.None means no mode requirement; otherwise InMode decides.
        /// </summary>
        private static bool FilterAI(AIEntity target, AIModeFlags modeFlags)
        {
            if (modeFlags != AIModeFlags.None)
            {
                if (!target.InMode(modeFlags))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Flag checks that need a component pass when the component is missing: an AI without
        /// Health passes Alive and Dead, one without Think passes Searching, and one without
        /// Targeting passes Combat. Targets that are not AIEntity skip these state checks entirely.
        /// </summary>
        private static bool FilterActor(ActorEntity target, bool hasInstigator, AIEntity instigator, AIFilterFlags filterFlags)
        {
            if (filterFlags == AIFilterFlags.None)
                return true;

            if (target is AIEntity ai)
            {
                if ((filterFlags.HasFlag(AIFilterFlags.Alive) || filterFlags.HasFlag(AIFilterFlags.Dead)) && ai.HasComponent(AIComponentFlags.Health))
                {
                    if (filterFlags.HasFlag(AIFilterFlags.Alive) && ai.Health.IsDead)
                        return false;

                    if (filterFlags.HasFlag(AIFilterFlags.Dead) && ai.Health.IsAlive)
                        return false;
                }

                if (filterFlags.HasFlag(AIFilterFlags.Searching) && ai.HasComponent(AIComponentFlags.Think) && !ai.Think.IsSearching)
                    return false;

                if (filterFlags.HasFlag(AIFilterFlags.Combat) && ai.HasComponent(AIComponentFlags.Targeting) && !ai.Targeting.HasTarget)
                    return false;
            }

            // Relation and detection flags are only judged from the instigator's point of view, so
            // without an instigator they are ignored.
            if (hasInstigator)
            {
                if (filterFlags.HasFlag(AIFilterFlags.Allied) || filterFlags.HasFlag(AIFilterFlags.Enemy))
                {
                    AIRelationType relationType = instigator.GetRelationship(target);

                    if (filterFlags.HasFlag(AIFilterFlags.Allied) && relationType != AIRelationType.Allied)
                        return false;

                    if (filterFlags.HasFlag(AIFilterFlags.Enemy) && relationType != AIRelationType.Enemy)
                        return false;
                }

                if (filterFlags.HasFlag(AIFilterFlags.Detectable) || filterFlags.HasFlag(AIFilterFlags.LOS))
                {
                    // An instigator without a Sense component lets Detectable and LOS pass. One
                    // that has Sense but no detection record of the target rejects it.
                    if (instigator.HasComponent(AIComponentFlags.Sense))
                    {
                        if (instigator.Sense.TryGetDetection(target.gameObject, out AIDetectInfo detectInfo))
                        {
                            if (filterFlags.HasFlag(AIFilterFlags.Detectable) && detectInfo.level <= AIDetectLevel.None)
                                return false;

                            if (filterFlags.HasFlag(AIFilterFlags.LOS) && !detectInfo.LOS)
                                return false;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// A null or empty list puts no limit on type; otherwise the target passes if it matches
        /// any one entry.
        /// </summary>
        private static bool FilterAIEntityType(AIEntity target, AIEntityConfig[] entityTypes)
        {
            if (entityTypes != null)
            {
                int count = entityTypes.Length;

                if (count > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        if (target.IsEntityType(entityTypes[i]))
                            return true;
                    }

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Only runs when the bounds are narrower than None..High. A target with no detection
        /// record, or an instigator without Sense, passes.
        /// </summary>
        private static bool FilterActorSense(AIEntity instigator, ActorEntity target, AIFilter filter)
        {
            if (instigator.HasComponent(AIComponentFlags.Sense) && instigator.Sense.TryGetDetection(target.gameObject, out AIDetectInfo detectInfo))
            {
                if (filter.levelMin > AIDetectLevel.None || filter.levelMax < AIDetectLevel.High)
                {
                    if (filter.levelMin > AIDetectLevel.None && detectInfo.level < filter.levelMin)
                        return false;

                    if (filter.levelMax < AIDetectLevel.High && detectInfo.level > filter.levelMax)
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Compares the target's own alert level, not the instigator's. Targets that are not AI or
        /// have no Sense component pass.
        /// </summary>
        private static bool FilterActorAlertness(ActorEntity target, AIFilter filter)
        {
            if (target is AIEntity ai && ai.HasComponent(AIComponentFlags.Sense))
            {
                if (filter.alertLevelMin > AIAlertLevel.None || filter.alertLevelMax < AIAlertLevel.High)
                {
                    AIAlertLevel actorAlertLevel = ai.Sense.AlertLevel;

                    if (filter.alertLevelMin > AIAlertLevel.None && actorAlertLevel < filter.alertLevelMin)
                        return false;

                    if (filter.alertLevelMax < AIAlertLevel.High && actorAlertLevel > filter.alertLevelMax)
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A bound at zero or below is switched off; the global filter's -1 disables both. Squared
        /// distances avoid a square root, so a target 12 units away is compared as 144 against the
        /// filter's squared bounds.
        /// </summary>
        private static bool FilterActorDistance(ActorEntity target, AIFilter filter)
        {
            if (filter.distanceMin > 0f || filter.distanceMax > 0f)
            {
                float distanceSq = Vector3.SqrMagnitude(target.Position - filter.position);

                if (filter.distanceMin > 0f && distanceSq < filter.DistanceMinSq)
                    return false;

                if (filter.distanceMax > 0f && distanceSq > filter.DistanceMaxSq)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Reverses the view: each active AI becomes the instigator in turn, and the list collects
        /// those AI for which the target passes. Any target that is not a PlayerEntity is cast to
        /// AIEntity, and the cast throws for any other actor type.
        /// </summary>
        public static int FindAIGroupByTarget(List<AIEntity> aiList, ActorEntity target, AIFilter filter)
        {
            int count = 0;
            int length = activeAI.Count;
            PlayerEntity playerTarget = null;
            AIEntity aiTarget = null;

            bool isTargetPlayer = target is PlayerEntity;

            if (isTargetPlayer)
                playerTarget = (PlayerEntity)target;
            else
                aiTarget = (AIEntity)target;

            if (length > 0)
            {
                for (int i = 0; i < length; i++)
                {
                    AIEntity ai = activeAI[i];
                    // The instigator changes on every pass, so sense, relation and detection
                    // checks are judged from that AI's point of view.
                    filter.instigator = ai;

                    if (ai != target)
                    {
                        bool isValid = (isTargetPlayer) ? FilterPlayer(playerTarget, filter) : FilterAI(aiTarget, filter);

                        if (isValid)
                        {
                            aiList.Add(ai);
                            count++;
                        }
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Only the checks that make sense for a player are applied: mode, faction, entity type and
        /// alertness need an AIEntity target.
        /// </summary>
        public static bool FilterPlayer(PlayerEntity target, AIFilter filter)
        {
            bool hasInstigator = (filter.instigator != null);

            if (!FilterActor(target, hasInstigator, filter.instigator, filter.sortFlags))
                return false;

            if (hasInstigator && !FilterActorSense(filter.instigator, target, filter))
                return false;

            if (!FilterActorDistance(target, filter))
                return false;

            return true;
        }

        // ----------
        // Sorting

        public static List<AIEntity> SortByDistance(AIEntity ai, List<AIEntity> aiList)
        {
            if (!Instance.HasInitialized)
                return aiList;

            if (aiList.Count > 0)
                aiList.Sort((AIEntity x, AIEntity y) => SortByDistance(ai.Position, x, y));

            return aiList;
        }

        private static int SortByDistance(Vector3 origin, AIEntity a1, AIEntity a2)
        {
            float a1Distance = Vector3.SqrMagnitude(a1.Position - origin);
            float a2Distance = Vector3.SqrMagnitude(a2.Position - origin);

            return a1Distance.CompareTo(a2Distance);
        }

        // ----------
        // Spawns

        public AIEntity CreateAI(AIEntity prefab, Vector3 position, Quaternion rotation)
        {
            if (prefab == null) return null;

            return GameObjectGenerator.Create<AIEntity>(prefab, position, rotation);
        }

        /// <summary>
        /// Unregistering first means the registry never holds an object that has been marked for
        /// destruction.
        /// </summary>
        public void DestroyAI(AIEntity ai)
        {
            RemoveAI(ai);
            Destroy(ai.gameObject);
        }

        public void RemoveAI(AIEntity AI)
        {
            if (!HasInitialized) return;

            if (activeAI.Contains(AI))
            {
                activeAI.Remove(AI);
                aiObjLink.Remove(AI.gameObject);
            }

            // Runs even when the AI was not in activeAI, so a removed agent always drops out of
            // the conversation count.
            RemoveConversingAI(AI);
        }

        // ----------
        // Search

        public int GetSearchGroupCount(AIEntity source, GameObject target)
        {
            int count = 0;

            if (HasInitialized && activeAI.Count > 0)
            {
                foreach (AIEntity ai in activeAI)
                {
                    if (ai != source && source.GetRelationship(ai) == AIRelationType.Allied)
                    {
                        bool isEligible = true;

                        if (ai.HasComponent(AIComponentFlags.Health) && ai.Health.IsDead)
                            isEligible = false;

                        if (isEligible && ai.HasComponent(AIComponentFlags.Think) && ai.Think.IsSearching)
                        {
                            if (ai.Think.TryGetSearchTask(out AISearchTask aiSearchTask) && aiSearchTask.IsSearchTarget(target))
                                count++;
                        }
                    }
                }
            }

            return count;
        }

        // ----------
        // Task Config

        private void AddTaskConfigurations()
        {
            if (taskDatabase)
            {
                AITaskConfig[] taskConfigList = taskDatabase.GetTaskConfigurations();

                if (taskConfigList.Length > 0)
                {
                    foreach (AITaskConfig taskMeta in taskConfigList)
                    {
                        taskDict[taskMeta.name] = taskMeta;
                    }
                }
            }
        }

        public bool TryGetTaskConfiguration(string taskName, out AITaskConfig taskConfiguration)
        {
            if (HasInitialized)
                return taskDict.TryGetValue(taskName, out taskConfiguration);

            taskConfiguration = null;
            return false;
        }

        // ----------
        // Task Creator

        public void AddTaskCreator(AITaskCreator taskCreator)
        {
            TryInitialize();
            // Keyed by TaskID; registering another creator under the same id replaces the first.
            taskCreatorDict[taskCreator.TaskID] = taskCreator;
        }

        public bool TryGetTaskCreator(string id, out AITaskCreator taskCreator)
        {
            if (HasInitialized)
                return taskCreatorDict.TryGetValue(id, out taskCreator);

            taskCreator = null;
            return false;
        }

        public void RemoveTaskCreator(AITaskCreator taskCreator)
        {
            // Removes by TaskID, even when the entry now belongs to a different creator registered
            // under the same id.
            if (HasInitialized)
                taskCreatorDict.Remove(taskCreator.TaskID);
        }

        // ----------
        // Corpses

        public AICorpse CreateCorpse(AIEntity ai, Vector3 position, Quaternion rotation, GameObject instigator, bool spawnHeld)
        {
            AICorpse corpsePrefab = ai.Health.CorpseType;

            if (corpsePrefab == null)
                return null;

            AICorpse corpse = GameObjectGenerator.Create<AICorpse>(corpsePrefab, position, rotation);

            if (instigator)
                corpse.SetInstigator(instigator);

            return corpse;
        }

        // ----------
        // Scents

        public void AddScentSource(AIScentSource scentSource)
        {
            TryInitialize();
            // The set ignores a source that is already registered.
            scentSources.Add(scentSource);
        }

        public void RemoveScentSource(AIScentSource scentSource)
        {
            if (!HasInitialized) return;

            if (scentSources.Count > 0)
                scentSources.Remove(scentSource);
        }

        // ----------
        // Detection

        public void ClearDetection(GameObject target)
        {
            if (HasInitialized && activeAI.Count > 0)
            {
                foreach (AIEntity ai in activeAI)
                {
                    if (ai.Sense)
                        ai.Sense.ClearDetection(target);
                }
            }
        }

        /// <summary>
        /// Stored as given. OnSceneSetup resets it to None, and the lost contact time to 0.
        /// </summary>
        public void SetGlobalAlertLevel(AIAlertLevel alertLevel)
        {
            globalAlertLevel = alertLevel;
        }

        public void SetGlobalLostContactTime(float lostContactTime)
        {
            globalLostContactTime = lostContactTime;
        }

        // ----------
        // Modifiers

        public void AddGlobalSenseModifier(AISenseModifierConfig config)
        {
            globalModifiers.Add(config);

            if (HasInitialized && activeAI.Count > 0)
            {
                foreach (AIEntity ai in activeAI)
                {
                    if (ai.Sense)
                        ai.Sense.AddSenseModifier(config);
                }
            }
        }

        /// <summary>
        /// List.Remove drops only the first match, so a config added twice must be removed twice
        /// before it leaves the list, and the AI get a RemoveSenseModifier call each time.
        /// </summary>
        public void RemoveGlobalSenseModifier(AISenseModifierConfig config)
        {
            if (!globalModifiers.Contains(config)) return;

            globalModifiers.Remove(config);

            if (HasInitialized && activeAI.Count > 0)
            {
                foreach (AIEntity ai in activeAI)
                {
                    if (ai.Sense)
                        ai.Sense.RemoveSenseModifier(config);
                }
            }
        }

        // ----------
        // Hidden

        public void SetHidden(GameObject obj, Vector3 position)
        {
            if (hiddenAI == null) return;

            if (hiddenAI.ContainsKey(obj))
                hiddenAI[obj] = position;
            else
                hiddenAI.Add(obj, position);
        }

        public void RemoveHidden(GameObject obj)
        {
            if (hiddenAI == null) return;

            if (hiddenAI.ContainsKey(obj))
                hiddenAI.Remove(obj);
        }

        public bool IsHidden(GameObject obj)
        {
            if (hiddenAI == null) return false;

            return hiddenAI.ContainsKey(obj);
        }

        /// <summary>
        /// lastSeen stays Vector3.zero whenever the object is not hidden.
        /// </summary>
        public bool IsHidden(GameObject obj, out Vector3 lastSeen)
        {
            lastSeen = Vector3.zero;

            if (hiddenAI == null) return false;

            if (hiddenAI.ContainsKey(obj))
            {
                lastSeen = hiddenAI[obj];
                return true;
            }

            return false;
        }

        // ----------
        // Reactions

        public void AddReactionTarget(AIReactionTarget reactTarget)
        {
            TryInitialize();

            // Returning on duplicates keeps the set and the dictionary in step and avoids a
            // duplicate key exception.
            if (reactionTargets.Contains(reactTarget)) return;

            reactionTargets.Add(reactTarget);
            reactionTargetDict.Add(reactTarget.gameObject, reactTarget);
        }

        /// <summary>
        /// Returns the live set, not a copy; null before initialization.
        /// </summary>
        public HashSet<AIReactionTarget> GetReactionTargets()
        {
            if (!HasInitialized) return null;

            return reactionTargets;
        }

        public void RemoveReactionTarget(AIReactionTarget reactTarget)
        {
            if (HasInitialized && reactionTargets.Contains(reactTarget))
            {
                reactionTargets.Remove(reactTarget);
                reactionTargetDict.Remove(reactTarget.gameObject);
            }
        }

        // ----------
        // Relationship

        public bool TryGetRelationship(AIEntity ai, AIEntity targetAI, out AIRelationInfo relationship)
        {
            bool hasRelationship = false;
            relationship = new AIRelationInfo();

            if (factionTable)
                hasRelationship = factionTable.TryGetRelationship(ai, targetAI, out relationship);

            if (hasRelationship && relationship.CheckFriendlyHitCount && ai.Targeting && ai.Targeting.IsBetrayer(targetAI))
                relationship = new AIRelationInfo(relationship, AIRelationType.Enemy);

            return hasRelationship;
        }

        /// <summary>
        /// Sends players and AI to their own overloads. For any other entity type it reports no
        /// relationship. The cast to ActorEntity is only reached once one of those overloads has
        /// succeeded.
        /// </summary>
        public bool TryGetRelationship(AIEntity ai, EntityBehaviour entityBehaviour, out AIRelationInfo relationship)
        {
            bool hasRelationship = false;
            relationship = new AIRelationInfo();

            if (entityBehaviour is PlayerEntity)
            {
                hasRelationship = TryGetRelationship(ai, (PlayerEntity)entityBehaviour, out relationship);
            }
            else if (entityBehaviour is AIEntity)
            {
                hasRelationship = TryGetRelationship(ai, (AIEntity)entityBehaviour, out relationship);
            }

            if (hasRelationship && relationship.CheckFriendlyHitCount && ai.Targeting && ai.Targeting.IsBetrayer((ActorEntity)entityBehaviour))
                relationship = new AIRelationInfo(relationship, AIRelationType.Enemy);

            return hasRelationship;
        }

        public bool TryGetRelationship(AIEntity ai, PlayerEntity player, out AIRelationInfo relationship)
        {
            bool hasRelationship = false;
            relationship = new AIRelationInfo();

            // While the player is in a beast form mode with a faction, that faction is compared
            // with the AI's faction and the table's player entry is bypassed.
            if (player.BeastForm.InBeastForm && player.BeastForm.TryGetBeastFormMode(out EntityBeastFormMode beastMode) && beastMode.AIFaction)
                hasRelationship = TryGetRelationship(ai.Faction, beastMode.AIFaction, out relationship);
            else if (factionTable)
                hasRelationship = factionTable.TryGetRelationship(ai, player, out relationship);

            if (hasRelationship && relationship.CheckFriendlyHitCount && ai.Targeting && ai.Targeting.IsBetrayer(player))
                relationship = new AIRelationInfo(relationship, AIRelationType.Enemy);

            return hasRelationship;
        }

        /// <summary>
        /// The beast form faction takes priority over the table's player faction; false only when
        /// neither is set.
        /// </summary>
        public bool TryGetPlayerFaction(PlayerEntity player, out AIFaction faction)
        {
            if (player.BeastForm.InBeastForm && player.BeastForm.TryGetBeastFormMode(out EntityBeastFormMode beastMode) && beastMode.AIFaction)
            {
                faction = beastMode.AIFaction;
                return true;
            }

            if (factionTable.PlayerFaction)
            {
                faction = factionTable.PlayerFaction;
                return true;
            }

            faction = null;
            return false;
        }

        /// <summary>
        /// Without a faction table this reports no relationship and a default AIRelationInfo.
        /// </summary>
        public bool TryGetRelationship(AIFaction faction, AIFaction otherFaction, out AIRelationInfo relationship)
        {
            if (factionTable)
                return factionTable.TryGetRelationship(faction, otherFaction, out relationship);

            relationship = new AIRelationInfo();
            return false;
        }

        // ----------
        // Reactions

        public bool TryGetTargetReactCue(AIFaction faction, EntityBehaviour targetEntity, bool isSearching, out EntitySoundCue soundCue)
        {
            bool isReaction = false;
            soundCue = EntitySoundCue.None;

            // Check for beast form
            if (targetEntity.TryGetComponent(EntityComponentFlags.BeastForm, out EntityBeastForm beastForm) &&
                beastForm.TryGetBeastFormMode(out EntityBeastFormMode beastMode) &&
                beastMode.AIFaction &&
                TryGetTargetReactCue(faction, beastMode.AIFaction, out soundCue))
            {
                isReaction = true;
            }
            else if (targetEntity is PlayerEntity)
            {
                if (isSearching) soundCue = AISoundCues.Vocal_Search_FoundPlayer;
                else soundCue = AISoundCues.Vocal_React_Player;
                isReaction = true;
            }
            else if (targetEntity is AIEntity ai)
            {
                AIFaction targetFaction = ai.Faction;

                if (targetFaction && TryGetTargetReactCue(faction, targetFaction, out soundCue))
                    isReaction = true;
            }

            return isReaction;
        }

        /// <summary>
        /// Allies get the ally cue. Other relations pick a cue from the target faction's kind,
        /// checked in the order player, monster, vermin, then general enemy. With no target faction
        /// it returns None and false.
        /// </summary>
        public bool TryGetTargetReactCue(AIFaction faction, AIFaction targetFaction, out EntitySoundCue soundCue)
        {
            bool isReaction = false;
            AIRelationType relationType = AIRelationType.Neutral;

            if (targetFaction)
            {
                if (TryGetRelationship(faction, targetFaction, out AIRelationInfo relationInfo))
                    relationType = relationInfo.relationType;

                if (relationType == AIRelationType.Allied)
                {
                    soundCue = AISoundCues.Vocal_React_Ally;
                    isReaction = true;
                }
                else if (relationType != AIRelationType.Neutral || relationType != default(AIRelationType))
                {
                    if (targetFaction.IsPlayer)
                        soundCue = AISoundCues.Vocal_React_Player;
                    else if (targetFaction.IsMonster)
                        soundCue = AISoundCues.Vocal_React_Monster;
                    else if (targetFaction.IsVermin)
                        soundCue = AISoundCues.Vocal_React_Vermin;
                    else
                        soundCue = AISoundCues.Vocal_React_Enemy;

                    isReaction = true;
                }
                else
                {
                    soundCue = EntitySoundCue.None;
                }
            }
            else
            {
                soundCue = EntitySoundCue.None;
            }

            return isReaction;
        }

        /// <summary>
        /// Neutral relations, missing relationships and AI without a faction leave the cue as None.
        /// Players always get the player kill cue.
        /// </summary>
        public EntitySoundCue GetTargetKillCue(AIFaction faction, EntityBehaviour entityBehaviour)
        {
            EntitySoundCue soundCue = EntitySoundCue.None;

            if (entityBehaviour is PlayerEntity)
            {
                soundCue = AISoundCues.Vocal_Combat_KillPlayer;
            }
            else if (entityBehaviour is AIEntity ai)
            {
                AIFaction targetFaction = ai.Faction;

                if (targetFaction)
                {
                    AIRelationType relationType = AIRelationType.Neutral;

                    if (TryGetRelationship(faction, targetFaction, out AIRelationInfo relationInfo))
                        relationType = relationInfo.relationType;

                    if (relationType == AIRelationType.Allied)
                    {
                        soundCue = AISoundCues.Vocal_React_Ally;
                    }
                    else if (relationType == AIRelationType.Enemy)
                    {
                        if (targetFaction.IsPlayer)
                            soundCue = AISoundCues.Vocal_Combat_KillPlayer;
                        else
                            soundCue = AISoundCues.Vocal_Combat_KillEnemy;
                    }
                    else if (relationType == AIRelationType.Vermin)
                    {
                        soundCue = AISoundCues.Vocal_Combat_KillVermin;
                    }
                }
            }

            return soundCue;
        }

        // ----------
        // Waypoints

        public void AddWaypoint(AIWaypoint waypoint)
        {
            TryInitialize();

            // A later waypoint with the same id replaces the earlier one.
            string id = waypoint.WaypointId;

            if (waypointDict.ContainsKey(id))
                waypointDict[id] = waypoint;
            else
                waypointDict.Add(id, waypoint);
        }

        public bool TryGetWaypoint(string id, out AIWaypoint waypoint)
        {
            if (HasInitialized)
                return waypointDict.TryGetValue(id, out waypoint);

            waypoint = null;
            return false;
        }

        /// <summary>
        /// Removes by id, even when the stored waypoint under that id is a different one.
        /// </summary>
        public void RemoveWaypoint(AIWaypoint waypoint)
        {
            if (HasInitialized)
            {
                string id = waypoint.WaypointId;

                if (waypointDict.ContainsKey(id))
                    waypointDict.Remove(id);
            }
        }

        // ----------
        // Waypoint Paths

        public void AddWaypointPath(AIWaypointPath waypointPath)
        {
            TryInitialize();

            waypointPaths.Add(waypointPath);
            waypointPathDict[waypointPath.PathID] = waypointPath;
        }

        public bool TryGetWaypointPath(string pathId, out AIWaypointPath path)
        {
            if (HasInitialized)
                return waypointPathDict.TryGetValue(pathId, out path);

            path = null;
            return false;
        }

        public static HashSet<AIWaypointPath> GetWaypointPaths()
        {
            if (!Instance.HasInitialized)
                return null;

            return waypointPaths;
        }

        /// <summary>
        /// Acts only for a path instance that is still in the set, then clears its id from the
        /// dictionary.
        /// </summary>
        public void RemoveWaypointPath(AIWaypointPath waypointPath)
        {
            if (!HasInitialized) return;

            if (waypointPaths.Contains(waypointPath))
            {
                waypointPaths.Remove(waypointPath);
                waypointPathDict.Remove(waypointPath.PathID);
            }
        }

        // ----------
        // NavMeshLinkHoles

        public NavMeshLinkSafeSpace GetNavMeshSafeSpace(int agentID)
        {
            return (holeSafeSpaces.TryGetValue(agentID, out NavMeshLinkSafeSpace safeSpace)) ? safeSpace : null;
        }

        /// <summary>
        /// A linear scan by distance to each hole's start point; the strict comparison lets the
        /// earlier hole win ties. For example, holes at distances 4, 2 and 2 return the second one.
        /// Unknown agent ids return null.
        /// </summary>
        public NavMeshLinkHole GetNearestNavMeshHole(Vector3 origin, int agentID)
        {
            if (!holeDict.TryGetValue(agentID, out List<NavMeshLinkHole> holes) || holes == null) return null;

            if (holes.Count == 1)
                return holes[0];

            NavMeshLinkHole nearestHole = holes[0];
            float nearestDist = Vector3.Distance(origin, nearestHole.StartPoint);

            for (int i = 1; i < holes.Count; i++)
            {
                float dist = Vector3.Distance(origin, holes[i].StartPoint);
                if (dist < nearestDist)
                {
                    nearestDist = dist;
                    nearestHole = holes[i];
                }
            }

            return nearestHole;
        }

        /// <summary>
        /// Starts from a new dictionary each scene. Safe spaces whose agent type name matches no
        /// NavMesh setting are skipped, and the last one found wins when two share an id.
        /// </summary>
        private void SetupNavMeshSafeSpaces()
        {
            holeSafeSpaces = new Dictionary<int, NavMeshLinkSafeSpace>();

            NavMeshLinkSafeSpace[] links = FindObjectsOfType<NavMeshLinkSafeSpace>();

            for (int i = 0; i < links.Length; i++)
            {
                if (GetNavMeshAgentID(links[i].AgentType, out int id))
                {
                    if (holeSafeSpaces.ContainsKey(id))
                        holeSafeSpaces[id] = links[i];
                    else
                        holeSafeSpaces.Add(id, links[i]);
                }
            }
        }

        /// <summary>
        /// A hole is given its safe space's position when one exists for its link's agent type.
        /// Validity is checked afterwards, in AddHoleToHoleDict, which drops invalid holes.
        /// </summary>
        private void SetupNavMeshHoles()
        {
            holeDict = new Dictionary<int, List<NavMeshLinkHole>>();

            NavMeshLinkHole[] links = FindObjectsOfType<NavMeshLinkHole>();

            for (int i = 0; i < links.Length; i++)
            {
                if (holeSafeSpaces.TryGetValue(links[i].HoleLink.agentTypeID, out NavMeshLinkSafeSpace safeSpace))
                    links[i].SetupHole(safeSpace.Position);

                AddHoleToHoleDict(links[i]);
            }
        }

        private void AddHoleToHoleDict(NavMeshLinkHole hole)
        {
            if (hole == null || !hole.IsValid) return;

            int id = hole.HoleLink.agentTypeID;

            if (holeDict.TryGetValue(id, out List<NavMeshLinkHole> links))
            {
                links.Add(hole);
            }
            else
            {
                links = new List<NavMeshLinkHole>();
                links.Add(hole);
                holeDict.Add(id, links);
            }
        }

        /// <summary>
        /// Searches the NavMesh build settings for a matching agent type name. With no match it
        /// returns false and an id of -1.
        /// </summary>
        public static bool GetNavMeshAgentID(string name, out int id)
        {
            id = -1;

            for (int i = 0; i < NavMesh.GetSettingsCount(); i++)
            {
                NavMeshBuildSettings navSettings = NavMesh.GetSettingsByIndex(i);

                if (name == NavMesh.GetSettingsNameFromID(navSettings.agentTypeID))
                {
                    id = navSettings.agentTypeID;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Picks two ids just above the largest agent type id. For example, ids 0 and 5 give player
        /// 6 and null 7. With no settings, largestID stays 0, giving 1 and 2.
        /// </summary>
        public static void BuildNavmeshAgentIDs()
        {
            int length = NavMesh.GetSettingsCount();
            int largestID = 0;

            for (int i = 0; i < length; i++)
            {
                NavMeshBuildSettings navSettings = NavMesh.GetSettingsByIndex(i);
                int currentAgentID = navSettings.agentTypeID;

                if (i == 0)
                    largestID = currentAgentID;
                else if (currentAgentID > largestID)
                    largestID = currentAgentID;
            }

            playerNavmeshID = largestID + 1;
            nullNavmeshID = largestID + 2;
            
            // Keeps both ids off 0. A largest id of -1 would give 0 and 1, which become 1 and 2; a
            // largest id of -2 gives -1 and 0, and the null id becomes 1.
            if (playerNavmeshID == 0) { playerNavmeshID += 1; nullNavmeshID += 1; }
            if (nullNavmeshID == 0) nullNavmeshID += 1;
        }

        // ----------
        // AI Targeting

        public bool CanWarnTarget(GameObject target, AIEntity actor, int warnActorCountMax)
        {
            if (warnTargetDict.ContainsKey(target))            
            {
                HashSet<AIEntity> actors = warnTargetDict[target];

                if (actors.Contains(actor))
                    return true;
                else if (warnActorCountMax <= 0)
                    return true;
                else if (actors.Count < warnActorCountMax)
                    return true;

                return false;
            }

            return true;
        }        

        public void AddWarningActor(GameObject target, AIEntity actor)
        {
            if (warnTargetDict.TryGetValue(target, out HashSet<AIEntity> actors))
            {
                if (!actors.Contains(actor))
                    warnTargetDict[target].Add(actor);
            }
            else
            {
                warnTargetDict.Add(target, new HashSet<AIEntity>() { actor });
            }
        }

        /// <summary>
        /// Leaves the set in the dictionary even when it becomes empty; CanWarnTarget then treats
        /// the target as under any positive cap.
        /// </summary>
        public void RemoveWarningActor(GameObject target, AIEntity actor)
        {
            if (warnTargetDict.ContainsKey(target))               
                warnTargetDict[target].Remove(actor);
        }

        // ----------
        // Vision Cone

        public void ApplyVisionConeSettings()
        {
            if (HasInitialized && activeAI.Count > 0)
            {
                foreach (AIEntity ai in activeAI)
                {
                    if (ai.Model)
                        ai.Model.ApplyVisionConeSettings();
                }
            }
        }

        // ----------
        // Sound Cues

        public bool CanPlaySoundCue(EntitySoundCue soundCue)
        {
            if (globalSoundCueLibrary.TryGetGlobalCue(soundCue, out var aiSoundCueGlobal))
            {
                if (!aiSoundCueGlobal.IgnoreGlobalCooldown && soundCueGlobalTimer > 0f)
                    return false;

                if (aiSoundCueGlobal.CooldownTime > 0f && globalSoundCueLibrary.TryGetCueData(soundCue, out soundCueData) && soundCueData.hasPlayed)
                    return ((GameManager.CurrentTime - soundCueData.lastPlayTime) >= aiSoundCueGlobal.CooldownTime);
            }

            return true;
        }

        public bool CanPlaySoundCue(EntitySoundCue soundCue, bool isPlaying, int currentPriority)
        {
            if (globalSoundCueLibrary.TryGetGlobalCue(soundCue, out var aiSoundCueGlobal))
            {
                if (!aiSoundCueGlobal.IgnoreGlobalCooldown && soundCueGlobalTimer > 0f)
                    return false;

                // The priority check only matters while something is already playing.
                if (isPlaying && !SoundManager.ComparePriority(aiSoundCueGlobal.Priority, currentPriority))
                    return false;

                if (aiSoundCueGlobal.CooldownTime > 0f && globalSoundCueLibrary.TryGetCueData(soundCue, out soundCueData) && soundCueData.hasPlayed)
                    return ((GameManager.CurrentTime - soundCueData.lastPlayTime) >= aiSoundCueGlobal.CooldownTime);
            }

            return true;
        }

        /// <summary>
        /// Only acts for cues in the global library. Existing data gets a new lastPlayTime and
        /// keeps its other fields; new data is marked as played. Either way it is written back with
        /// SetCueData.
        /// </summary>
        public void SetSoundCuePlayTime(EntitySoundCue soundCue, float playTime)
        {
            if (globalSoundCueLibrary.TryGetGlobalCue(soundCue, out var aiSoundCueGlobal))
            {
                if (globalSoundCueLibrary.TryGetCueData(soundCue, out AISoundCueData soundCueData))
                {
                    soundCueData.lastPlayTime = playTime;
                }
                else
                {
                    soundCueData = new AISoundCueData()
                    {
                        hasPlayed = true,
                        lastPlayTime = playTime
                    };
                }

                globalSoundCueLibrary.SetCueData(soundCue, soundCueData);

                // A cue that does not trigger the global cooldown sets the timer to 0, which also
                // ends any shared cooldown still running.
                soundCueGlobalTimer = (aiSoundCueGlobal.TriggerGlobalCooldown) ? globalSoundCueLibrary.GlobalCooldown : 0f;

                if (soundCueGlobalTimer > 0f)
                    enabled = true;
            }
        }

        // ------------
        // Attack Sequence Cooldowns

        public bool IsAttackSequenceOnCooldown(int attackSequenceID)
        {
            // Always false before initialization.
            if (HasInitialized && globalCooldowns.HasTime(attackSequenceID))
                return true;

            return false;
        }

        public void StartAttackSequenceCooldown(int attackSequenceID, float duration)
        {
            TryInitialize();

            // Durations of zero or less start nothing and leave the manager's enabled state as it
            // is.
            if (duration <= 0f) return;

            globalCooldowns.SetTimer(attackSequenceID, duration);
            enabled = true;
        }

        // --------------
        // Conversations

        public void AddConversingAI(AIEntity ai)
        {
            // The set stops an AI from adding to the count twice.
            if (!conversingAgents.Contains(ai))
            {
                AIManager.aiConverseCount++;
                conversingAgents.Add(ai);
            }
        }

        public void RemoveConversingAI(AIEntity ai)
        {
            if (conversingAgents.Contains(ai))
            {
                AIManager.aiConverseCount--;
                conversingAgents.Remove(ai);
            }
        }

        /// <summary>
        /// Clears relationship data on the faction table, but only when the table is assigned and
        /// has built it.
        /// </summary>
        private void OnDestroy()
        {
            // Make sure relationship data is cleared
            if (factionTable && factionTable.HasBuiltRelationships)
                factionTable.ClearRelationshipData();
        }
    }
}
