/*
 * Runs an AI agent's search for a detected or assigned target as a state machine of Enroute,
 * Scanning, Sweeping and Exiting. BuildTree puts it in a task-tree sequence with two main steps.
 * ShouldSearch picks or validates the target and decides when to leave. UpdateSearch ticks timers,
 * handles fresh detections through OnNewContact, applies a pending nextState via SetSearchState
 * and runs the logic of the current state. Each step writes into one shared AIMoveGoal that is
 * handed to owner.Mobility. InitializeSearch must run before any state is entered. Reset clears
 * the search, SaveData and LoadData persist it, and cancels either finish at once or pass through
 * Exiting until exitDelayTimer runs out.
 */
using Elnevel.Animation;
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Entity.Sound;
using Elnevel.Saving;
using System;
using UnityEngine;

namespace Elnevel.AI.Tasks
{
    /// <summary>
    /// All search progress lives in the instance fields below and carries over between ticks until
    /// Reset clears it. The configuration is fetched through the base class each time the config
    /// property is read.
    /// </summary>
    [System.Serializable]
    public class AISearchTask : AITask
    {
        #region Nested Types

        /// <summary>
        /// GetContactFlags combines these with |=, but the enum has no [Flags] attribute and takes
        /// the implicit values 0, 1 and 2. A contact that is both direct and combat therefore
        /// stores 3, which matches no named member, so test it with HasFlag or bit masks rather
        /// than with equality.
        /// </summary>
        public enum SearchContactFlags
        {
            None,
            Direct,
            Combat
        }

        /// <summary>
        /// None means InitializeSearch has not yet committed a state. Every other value is entered
        /// only through SetSearchState, which UpdateSearch calls once nextState differs from
        /// currentState and delayTimer has run out.
        /// </summary>
        public enum SearchStates
        {
            None,
            Enroute,
            Scanning,
            Sweeping,
            Exiting
        }

        /// <summary>
        /// EntityTarget is the default and is what Reset restores. Waypoint makes GetTargetPosition
        /// return the waypoint's position and makes TryFindSearchTarget accept the current target
        /// without consulting the senses. Position is set by SetSearchTarget(Vector3).
        /// </summary>
        public enum SearchTargetType
        {
            EntityTarget,
            ReactTarget,
            Position,
            Waypoint
        }

        #endregion

        #region Constants

        /// <summary>
        /// The squared partner of each distance constant lets comparisons against sqrMagnitude skip
        /// a square root; here 6 squared is 36.
        /// </summary>
        const float closeRangeDistance = 6f;
        const float closeRangeDistanceSq = closeRangeDistance * closeRangeDistance;

        /// <summary>
        /// Used three ways in GetPointNearCenter: as the raycast length from the sweep centre
        /// toward a candidate, as the minimum path length a candidate needs, and as the distance to
        /// back off from a wall hit beyond the path's end.
        /// </summary>
        const float minFrontClearance = 3f;

        /// <summary>
        /// Added to the centre's height in GetPointNearCenter before the clearance raycasts and the
        /// point projection, so the rays start above the ground at the centre.
        /// </summary>
        const float sweepPointHeight = 0.5f;

        /// <summary>
        /// A candidate sweep point is rejected when its path is this long or longer, which keeps
        /// each sweep leg local to the centre.
        /// </summary>
        const float sweepPathLengthMax = 30f;

        /// <summary>
        /// Enroute paths longer than this make GetMoveSpeed pick Fast when the agent is not
        /// alerted. Alerted agents use the shorter length below, so a 25-unit path gives Fast when
        /// alerted (25 &gt; 20) and Normal when not (25 &lt; 30), all other conditions being false.
        /// </summary>
        const float enroutePathFastLength = 30f;
        const float enroutePathFastLengthSq = enroutePathFastLength * enroutePathFastLength;

        const float enroutePathFastAlertLength = 20f;
        const float enroutePathFastAlertLengthSq = enroutePathFastAlertLength * enroutePathFastAlertLength;

        /// <summary>
        /// ShouldExitSearch ends the search once stateTimer reaches this many seconds while still
        /// Enroute.
        /// </summary>
        const float enrouteMaxTime = 60f;
        /// <summary>
        /// IsWithinEnroutePathMax compares the path length against 100. When no path can be built,
        /// it compares the straight-line squared distance against 10000.
        /// </summary>
        const float enroutePathLengthMax = 100f;
        const float enroutePathLengthMaxSq = enroutePathLengthMax * enroutePathLengthMax;

        /// <summary>
        /// In OnNewContact's Sweeping case, scales GetSweepRadiusMax to form the reroute length.
        /// </summary>
        const float sweepRerouteLengthMod = 1.5f;

        const float groupSearchDistanceMod = 0.25f;

        /// <summary>
        /// GetSearchTimeMinimum returns this when contact has not been lost. searchTimer grows only
        /// during Scanning and Sweeping, so this counts those seconds and not time spent Enroute.
        /// </summary>
        const float searchTimeMinimum = 8f;

        /// <summary>
        /// ShouldExitSearch leaves the search once outOfReachTimer is above this many seconds.
        /// SetSearchState and Reset set that timer back to zero.
        /// </summary>
        const float outOfReachTime = 10f;

        /// <summary>
        /// After OnNewContact turns the agent toward a contact, ShouldFaceNewContact refuses
        /// another turn until this many seconds have counted down.
        /// </summary>
        const float newContactFaceCooldown = 5f;
        /// <summary>
        /// A contact at or below the current threshold that lies under 6 units (36 squared) from
        /// the last contact is not treated as new by HasNewContactThreshold.
        /// </summary>
        const float newContactDistanceDelta = 6f;
        const float newContactDistanceDeltaSq = newContactDistanceDelta * newContactDistanceDelta;

        /// <summary>
        /// The number of rotated angles GetPointNearCenter tries before it falls back to the centre
        /// itself.
        /// </summary>
        const int sweepAngleAttemptsMax = 8;

        #endregion

        #region State Properties

        public bool IsSearching => isSearching;

        /// <summary>
        /// True once SetSearchState has committed any state. This differs from IsSearching, which
        /// InitializeSearch and LoadData set before a state is entered.
        /// </summary>
        public bool InSearchState => currentState != SearchStates.None;

        public bool InInitialScan => initialScan;

        public bool IsExitingSearch => currentState == SearchStates.Exiting;

        /// <summary>
        /// Reports whether the one-shot cancel at the end of the initial scan is still armed.
        /// </summary>
        public bool TryCancelSearch => tryCancelSearch;

        /// <summary>
        /// Accumulates only while Scanning or Sweeping and is compared in ShouldExitSearch against
        /// GetSearchTimeMinimum.
        /// </summary>
        public float SearchTime => searchTimer;

        public GameObject SearchTarget => searchTarget;

        /// <summary>
        /// Records whether config.ScanSenseModifier was added, so each removal path takes it off
        /// exactly once and then clears the flag.
        /// </summary>
        private bool HasScanSenseModifier { get; set; }

        #endregion

        #region Properties

        /// <summary>
        /// True for config.CancelCooldown seconds after lastSearchTime, and false before the first
        /// search. While true, the initial scan is skipped and InitializeSearch passes 1 to
        /// GetAlertCue.
        /// </summary>
        private bool OnCancelCooldown => hasSearched ? TimeSinceLastSearch < config.CancelCooldown : false;

        /// <summary>
        /// Seconds since lastSearchTime, or 0 before any search has been recorded.
        /// </summary>
        private float TimeSinceLastSearch => hasSearched ? Time.time - lastSearchTime : 0f;

        private AIManager AIManager => GameManager.AIManager;

        private AISearchTaskConfig config => GetConfiguration<AISearchTaskConfig>();

        /// <summary>
        /// The task is saved only while searching a target that is present and not dead, since
        /// LoadData cannot restore anything else.
        /// </summary>
        public override bool ShouldSave => isSearching && IsSearchTargetValid(searchTarget);

        #endregion

        #region Private Fields

        // state

        private bool hasTarget;
        /// <summary>
        /// Set when a caller pins the target with SetSearchTarget(GameObject). It lets ShouldSearch
        /// start without a detection, passes HasMinimumDetectLevel, skips the initial scan and
        /// blocks the lost-contact exit.
        /// </summary>
        private bool hasSetTarget;
        private bool wasAmbientBarking;
        private bool foundCorpse;
        private bool isTargetPlayer;
        private bool hasSearched;
        private bool isSearching;
        /// <summary>
        /// While no search is running, a true value makes ShouldSearch decline to start one.
        /// </summary>
        private bool ignoreSearch;
        /// <summary>
        /// True only during the standing scan that opens a search. That scan uses AlertTime, the
        /// enter animation and stricter new-contact rules.
        /// </summary>
        private bool initialScan;
        /// <summary>
        /// hasSweepPoint means the agent is walking to a chosen sweep point. hasSweeped becomes
        /// true the first time one is chosen and changes the exit distance and reroute rules
        /// afterward.
        /// </summary>
        private bool hasSweepPoint;
        private bool hasSweeped;
        /// <summary>
        /// nextCenterPoint is consumed as the new centre at the next Sweeping tick without a sweep
        /// point. lastPointWasCenter stops a random recentre from following another recentre.
        /// </summary>
        private bool hasNextCenterPoint;
        private bool lastPointWasCenter;
        /// <summary>
        /// Set by an accepted contact. It forces the next sweep point back to the centre and makes
        /// Enroute speed Fast.
        /// </summary>
        private bool hadNewContact;
        /// <summary>
        /// Set when the accepted contact is at High level or above. GetEnrouteExitDistance then
        /// uses config.EnrouteExitDistance.
        /// </summary>
        private bool closeTargetTracking;
        /// <summary>
        /// tryCancelSearch arms a single check when the scan ends. cancelSearch is the result of
        /// that check, and ShouldExitSearch exits as soon as it becomes true.
        /// </summary>
        private bool tryCancelSearch;
        private bool cancelSearch;

        /// <summary>
        /// While positive, UpdateSearch only runs timers and contact handling; InitializeSearch,
        /// state changes and per-state logic wait until it reaches zero.
        /// </summary>
        private float delayTimer;
        private float newContactTimer;
        private float newContactFaceTimer;
        /// <summary>
        /// Started by the Exiting state. When UpdateSearch counts it down to zero or below, it
        /// completes and resets the task.
        /// </summary>
        private float exitDelayTimer;

        /// <summary>
        /// Time.time of the latest contact with the target. It is saved as elapsed seconds and
        /// rebuilt against the current Time.time on load.
        /// </summary>
        private float lastContactTime;
        private float scanTimer;
        /// <summary>
        /// Blocks a new Scanning state at a sweep point until it reaches zero. Reset leaves it as
        /// it is, and InitializeSearch deducts the time spent between searches.
        /// </summary>
        private float scanCooldownTimer;
        private float scanCueCooldownTimer;

        private float cancelContactTimer;

        private float lastSearchTime;
        private float newContactCueTimer;
        private float searchTimer;

        private float stateTimer;
        /// <summary>
        /// Total seconds since UpdateSearch began ticking the search, compared with searchTimeMax
        /// as a hard limit.
        /// </summary>
        private float maxTimer;
        private float searchTimeMax;

        /// <summary>
        /// Base lost-contact window, drawn at random between the config's minimum and maximum for
        /// each search and scaled in GetLostContactTimeMax.
        /// </summary>
        private float lostContactTime;

        private float rangeModifier;

        private float outOfReachTimer;
        private float lastPathLength;

        /// <summary>
        /// Set to config.ScanExitTime when the initial scan ends. WaitForAction fails the tree
        /// sequence until it counts down, which stalls UpdateSearch.
        /// </summary>
        private float waitTimer;

        /// <summary>
        /// The value AIManager.GetSearchGroupCount returns for this owner and target. A positive
        /// count widens the sweep radii and the lost-contact window and changes the exit distance.
        /// </summary>
        private int searchGroupCount;

        /// <summary>
        /// Detection level of the last accepted contact. A later contact must exceed it or move 6
        /// units to count as new.
        /// </summary>
        private AIDetectLevel senseLevelThreshold;

        private AILureTask lureTask;

        private AIMoveSpeedType enrouteSpeed;

        private AISensoryTypes sensoryType;

        private SearchTargetType targetType = SearchTargetType.EntityTarget;

        private GameObject searchTarget;
        private EntityBehaviour entityTarget;
        private AIReactionTarget reactTarget;
        private AIReactCondition reaction;
        private AIWaypoint waypoint;
        private SearchContactFlags contactFlags;

        /// <summary>
        /// nextState is a pending request. UpdateSearch applies it through SetSearchState on the
        /// first tick after delayTimer ends, and SetSearchState then clears it to None.
        /// </summary>
        private SearchStates currentState;
        private SearchStates nextState;

        private Vector3 lastContactPosition;
        private Vector3 centerPoint;
        private Vector3 nextCenterPoint;
        private Vector3 sweepPoint;
        private Vector3 searchPoint;

        /// <summary>
        /// goalPosition and moveGoal are shared scratch state: most methods mutate moveGoal in
        /// place and later pass it to Mobility.SetMoveGoal.
        /// </summary>
        private Vector3 goalPosition;
        private AIMoveGoal moveGoal;

        /// <summary>
        /// Paths returned through out parameters overwrite these fields, so movePath holds
        /// whichever path was built last, not one fixed route.
        /// </summary>
        private AIPathInfo directPath;
        private AIPathInfo centerPath;
        private AIPathInfo movePath;
        #endregion

        #region Constructor

        /// <summary>
        /// moveGoal starts at the agent's current position, and searchTimeMax starts from the
        /// config value that Reset also restores.
        /// </summary>
        public AISearchTask(AISearchTaskConfig config, AIEntity ai) : base(config, ai)
        {
            moveGoal = new AIMoveGoal(ai.Position);

            movePath = new AIPathInfo();
            directPath = new AIPathInfo();
            searchTimeMax = config.SearchTimeMax;
        }

        #endregion

        #region Save Functions

        /// <summary>
        /// Enums are stored as ints and the target as a SaveObjectId. lastContact holds the elapsed
        /// seconds, not an absolute time: a contact 3 seconds old saved and loaded at Time.time 50
        /// gives lastContactTime 47.
        /// </summary>
        private class StateData
        {
            public SaveObjectId targetId;
            public Vector3 center, nextCenter;
            public bool setTarget, hasNextCenter;
            public bool closeTarget;
            public bool tryCancel;
            public int targetType, thresholdLevel;
            public int currentState, nextState, enrouteSpeed;
            public float delay;
            public float timer, timerMax, timeMax, scanTime, lastContact;
            public bool sweep;
            public bool newContact;
            public bool ignore;
            public string waypointId;
            public Vector3 sweepPoint;
        }

        /// <summary>
        /// Snapshots the search fields. The target id is filled only when SaveLoadManager can give
        /// the target one, and the waypoint id only when the target type is Waypoint.
        /// </summary>
        public override object SaveData()
        {
            StateData data = new StateData
            {
                setTarget = hasSetTarget,
                center = centerPoint,
                nextCenter = nextCenterPoint,
                hasNextCenter = hasNextCenterPoint,
                closeTarget = closeTargetTracking,
                tryCancel = tryCancelSearch,
                targetType = (int)targetType,
                thresholdLevel = (int)senseLevelThreshold,
                currentState = (int)currentState,
                nextState = (int)nextState,
                enrouteSpeed = (int)enrouteSpeed,
                delay = delayTimer,
                timer = searchTimer,
                timerMax = maxTimer,
                timeMax = searchTimeMax,
                scanTime = scanTimer,
                lastContact = Time.time - lastContactTime,
                sweep = hasSweepPoint,
                sweepPoint = sweepPoint,
                newContact = hadNewContact,
                ignore = ignoreSearch
            };

            if (searchTarget && SaveLoadManager.TryGetGameObjectSaveId(searchTarget, out SaveObjectId id))
            {
                data.targetId = id;
            }

            if (targetType == SearchTargetType.Waypoint)
            {
                data.waypointId = waypoint.WaypointId;
            }

            return data;
        }

        /// <summary>
        /// Restores the fields as a running search and then resolves the target. If the target
        /// cannot be found or is dead, Reset throws away everything that was just loaded.
        /// </summary>
        public override void LoadData(object dataIn)
        {
            StateData data = (StateData)dataIn;

            searchTarget = null;
            isSearching = true;
            centerPoint = data.center;
            nextCenterPoint = data.nextCenter;
            hasNextCenterPoint = data.hasNextCenter;
            closeTargetTracking = data.closeTarget;
            tryCancelSearch = data.tryCancel;
            targetType = (SearchTargetType)data.targetType;
            senseLevelThreshold = (AIDetectLevel)data.thresholdLevel;
            currentState= (SearchStates)data.currentState;
            nextState = (SearchStates)data.nextState;
            enrouteSpeed = (AIMoveSpeedType)data.enrouteSpeed;
            delayTimer = data.delay;
            searchTimer = data.timer;
            scanTimer = data.scanTime;
            maxTimer = data.timerMax;
            // A saved limit of zero or less falls back to the config's SearchTimeMax.
            searchTimeMax = data.timeMax > 0f ? data.timeMax : config.SearchTimeMax;
            lastContactTime = Time.time - data.lastContact;
            hasSweepPoint = data.sweep;
            sweepPoint = data.sweepPoint;
            hadNewContact = data.newContact;
            ignoreSearch = data.ignore;

            if (SaveLoadManager.TryFindGameObject(data.targetId, out GameObject target) &&
                IsSearchTargetValid(target))
            {
                searchTarget = target;
                // hasSetTarget and the waypoint are restored only once the target has been
                // confirmed.
                hasSetTarget = data.setTarget;

                if (targetType == SearchTargetType.Waypoint)
                {
                    if (GameManager.AIManager.TryGetWaypoint(data.waypointId, out AIWaypoint waypoint))
                    {
                        this.waypoint = waypoint;
                    }
                }

                // Re-applies the alert motion and grip pose that InitializeSearch sets, since the
                // save data holds no animation state.
                if (owner.HasAIModel)
                {
                    owner.Model.SetMotionLayerPosition(AIAnimationIDs.Motion_Alert);
                    owner.Model.StartGripBlendTransition(AIAnimationIDs.Grip_Alert);
                }
            }
            else
            {
                Reset();
            }
        }

        #endregion

        /// <summary>
        /// When a search goal with positive speed replaces a stopped one, the Queue animation node
        /// is stopped so that a queued animation does not keep playing once the agent starts to
        /// move.
        /// </summary>
        public override void OnChangeMoveGoal(AIMoveGoal goal)
        {
            if (IsSearching)
            {
                if (owner.Mobility.LastMoveGoal.speed <= 0 && goal.speed > 0)
                {
                    if (owner.HasModel)
                    {
                        owner.Model.StopAnimation(AnimationNodeTypes.Queue, false);
                    }
                }
            }
        }

        /// <summary>
        /// Order matters: nothing runs while the agent is on a nav-mesh link, and a failing
        /// WaitForAction or ShouldSearch keeps UpdateSearch from running that tick.
        /// </summary>
        public override ITaskTreeNode BuildTree()
        {
            TaskTreeBuilder builder = new TaskTreeBuilder();

            return builder.Sequence("Search")
                .Condition("InOnNavLink", t =>  ! owner.HasComponent(AIComponentFlags.Mobility) || ! owner.Mobility.IsOnNavMeshLink)
                .Condition("ShouldSearch", t => ShouldSearch())
                .Do("WaitForAction", t => WaitForAction())
                .Do("UpdateSearch", t => UpdateSearch())
                .End().Build();
        }

        public bool ShouldSearch()
        {
            // While a search runs, ShouldSearch always returns true, even after it triggers an
            // exit, so UpdateSearch keeps ticking the exit delay.
            if (isSearching && searchTarget)
            {
                if (currentState == SearchStates.Exiting)
                {
                    return true;
                }

                // On exit, the target's detection is cleared and alertness recomputed so the agent
                // does not pick the target straight back up. With immediate passed as false, the
                // search enters Exiting instead of completing at once.
                if (ShouldExitSearch())
                {
                    AIDetectLevel peakLevel = AIDetectLevel.None;
                    bool hasDetection = false;
                    bool alerted = false;

                    if (owner.Sense.TryGetDetection(searchTarget, out AIDetectInfo detection))
                    {
                        peakLevel = detection.peak;
                        owner.Sense.ClearDetection(searchTarget);
                        owner.Sense.UpdateAlertness();

                        alerted = detection.level >= AIDetectLevel.Moderate;
                        hasDetection = true;
                    }

                    // Argument order: earlyCancel is cancelSearch, immediate false, playCue true,
                    // removeBetrayer true. peakLevel decides in CancelSearch whether the failure
                    // line plays.
                    CancelSearch(hasDetection, detection, alerted, cancelSearch, false, true, peakLevel, true);
                }

                return true;
            }
            else if (ignoreSearch)
            {
                return false;
            }
            else
            {
                // A pinned target starts the search without any detection.
                if (hasSetTarget)
                {
                    return true;
                }

                if(owner.Think.IsStalking)
                {
                    return false;
                }

                // The out parameter writes straight into the searchTarget field, so a failed
                // lookup leaves the field null.
                bool hasSearchTarget = TryFindSearchTarget(out searchTarget);

                return hasSearchTarget;
            }
        }

        /// <summary>
        /// Fails while waitTimer is positive, subtracting deltaTime each tick, so the sequence
        /// stops before UpdateSearch until it runs out.
        /// </summary>
        private TaskTreeStatus WaitForAction()
        {
            if (waitTimer > 0f)
            {
                waitTimer -= deltaTime;
                return TaskTreeStatus.Failure;
            }

            return TaskTreeStatus.Success;
        }

        /// <summary>
        /// Checks run in priority order. Hard limits (cancel, out of reach, total time, enroute
        /// time) apply in any state, while the lost-contact exit waits until the agent is Sweeping
        /// and not speaking. Example: a window of 10 seconds with contact kept exits 10 seconds
        /// after the last contact, once searchTimer is at least 8.
        /// </summary>
        private bool ShouldExitSearch()
        {
            if(currentState == SearchStates.Exiting)
            {
                return false;
            }

            if (cancelSearch)
            {
                return true;
            }

            if (outOfReachTimer > outOfReachTime)
            {
                return true;
            }

            if (maxTimer > searchTimeMax)
            {
                return true;
            }

            if(currentState == SearchStates.Enroute && stateTimer >= enrouteMaxTime)
            {
                return true;
            }

            if(currentState == SearchStates.Enroute || currentState == SearchStates.Scanning)
            {
                return false;
            }

            if(owner.Sounds.IsChannelPlaying(EntitySoundChannels.Vocal))
            {
                return false;
            }

            if (!hasSetTarget && 
                Time.time - lastContactTime >= GetLostContactTimeMax() && 
                searchTimer >= GetSearchTimeMinimum(owner.Sense.HasLostContact))
            {
                return true;
            }

            return false;
        }

        public bool IsSearchTarget(GameObject target)
        {
            return searchTarget == target;
        }

        /// <summary>
        /// Pins the target, which makes ShouldSearch start and keep the search without needing a
        /// detection.
        /// </summary>
        public void SetSearchTarget(GameObject target)
        {
            searchTarget = target;
            hasSetTarget = true;
        }

        /// <summary>
        /// Only changes the target type. GetTargetPosition still returns the detection's position
        /// for this type.
        /// </summary>
        public void SetSearchTarget(Vector3 point)
        {
            searchPoint = point;
            targetType = SearchTargetType.Position;
        }

        /// <summary>
        /// From here on, GetTargetPosition returns the waypoint's position and TryFindSearchTarget
        /// accepts the current target as it stands.
        /// </summary>
        public void SetSearchWaypoint(AIWaypoint waypoint)
        {
            this.waypoint = waypoint;
            searchPoint = waypoint.Position;
            targetType = SearchTargetType.Waypoint;
        }

        /// <summary>
        /// Overrides the hard time limit until Reset restores the config value.
        /// </summary>
        public void SetSearchTimeMax(float time)
        {
            searchTimeMax = time;
        }

        public void SetSearchIgnore(bool ignore)
        {
            ignoreSearch = ignore;
        }

        /// <summary>
        /// Starts the cancel cooldown window that OnCancelCooldown reads, which also suppresses the
        /// initial scan of the next search.
        /// </summary>
        public void ApplySearchCancelCooldown()
        {
            lastSearchTime = Time.time;
            hasSearched = true;
        }

        /// <summary>
        /// Returns None without a target. Otherwise it gives the generic found cue, replaced by the
        /// faction's reaction cue for an entity target only when the owner actually has that cue.
        /// </summary>
        public EntitySoundCue GetTargetFoundCue()
        {
            EntitySoundCue cue = EntitySoundCue.None;

            if (hasTarget)
            {
                cue = AISoundCues.Vocal_Search_Found;

                if (targetType == SearchTargetType.EntityTarget)
                {
                    if (entityTarget && owner.Faction)
                    {
                        if(AIManager.TryGetTargetReactCue(owner.Faction, entityTarget, true, out EntitySoundCue targetCue))
                        {
                            if(owner.Sounds.HasSoundCue(targetCue))
                            {
                                cue = targetCue;
                            }
                        }
                    }
                }
            }

            return cue;
        }

        /// <summary>
        /// Waypoint searches report success with whatever target is already set. Otherwise the
        /// most-detected enemy inside the lost-contact window is taken, without the config's
        /// excluded factions, if it passes HasMinimumDetectLevel.
        /// </summary>
        private bool TryFindSearchTarget(out GameObject target)
        {
            if(targetType == SearchTargetType.Waypoint)
            {
                target = searchTarget;
                return true;
            }
            else if (owner.HasComponent(AIComponentFlags.Sense))
            {
                AIDetectInfo detection = owner.Sense.GetMostDetected(AIDetectSortFlags.Enemy, GetLostContactTimeMax(), config.ExcludeFactions);

                if (detection != null && HasMinimumDetectLevel(detection))
                {
                    target = detection.target;
                    // Lost-contact timing starts from the contact that chose the target.
                    lastContactTime = detection.contactTime;
                    targetType = SearchTargetType.EntityTarget;

                    if(target.TryFindEntity(out EntityBehaviour entity))
                    {
                        entityTarget = entity;
                    }

                    return true;
                }
            }

            target = null;
            return false;
        }

        /// <summary>
        /// Null targets fail and dead entities fail. Objects that are not entities, or that have no
        /// health component, count as valid.
        /// </summary>
        private bool IsSearchTargetValid(GameObject target)
        {
            if(target == null)
            {
                return false;
            }

            if(target.TryFindEntity(out EntityBehaviour entity) && 
                entity.TryGetComponent<EntityHealth>(EntityComponentFlags.Health, out EntityHealth health) && 
                health.IsDead)
            {
                return false;
            }

            return true;
        }

        private bool HasMinimumDetectLevel(AIDetectInfo detection)
        {
            // A pinned target needs no particular detection level.
            if(hasSetTarget)
            {
                return true;
            }

            // In conversation any level above None is enough. Outside of that, a lure or the
            // default rule applies.
            if (owner.Think.TaskTree.InConversation)
            {
                return detection.level > AIDetectLevel.None;
            }
            else if (owner.Think.IsLured)
            {
                if (detection.source)
                {
                    // The out parameter stores the lure task in the field, so the field keeps the
                    // last lure found here.
                    if (owner.Think.TryGetLureTask(out lureTask))
                    {
                        if(detection.source == lureTask.Target)
                        {
                            return false; // dont search the distraction object
                        }
                    }

                    // While lured, only strong evidence pulls the agent off the lure: direct sight
                    // above None, hearing above Moderate, or sensed combat.
                    if ((detection.InDirectContact && detection.sightLevel > AIDetectLevel.None) ||
                        detection.hearLevel > AIDetectLevel.Moderate || detection.HasSensedCombat)
                    {
                        return true;
                    }
                }

                return false;
            }

            return detection.level > AIDetectLevel.None;
        }

        /// <summary>
        /// Uses the path length when a path exists and the straight-line distance otherwise; the
        /// out parameter replaces directPath.
        /// </summary>
        private bool IsWithinEnroutePathMax(Vector3 targetPosition)
        {
            if (owner.Mobility.TryCreatePath(targetPosition, out directPath))
            {
                return directPath.length < enroutePathLengthMax;
            }

            return Vector3.SqrMagnitude(targetPosition - owner.Position) < enroutePathLengthMaxSq;
        }

        /// <summary>
        /// Gives the seconds of scan and sweep time needed before the lost-contact exit:
        /// config.LostTargetTime when contact is lost, else 8.
        /// </summary>
        private float GetSearchTimeMinimum(bool hasLostContact)
        {
            if(hasLostContact)
            {
                return config.LostTargetTime;
            }

            return searchTimeMinimum;
        }

        /// <summary>
        /// Starts the search: stops any combat action, stalking or lure, then picks the centre
        /// point, faces it, plays an opening cue and queues the first state. It returns before any
        /// state runs, so SetSearchState fires on a later tick once delayTimer ends.
        /// </summary>
        private TaskTreeStatus InitializeSearch(bool hasDetection, AIDetectInfo detection)
        {
            // cancel any combat action attempt
            if (owner.HasComponent(AIComponentFlags.Combat))
            {
                if (owner.Combat.InAction)
                {
                    owner.Combat.Interrupt(true);
                }
            }

            // cancel stalking

            if (owner.Think.IsStalking)
            {
                if (owner.Think.TryGetStalkTask(out AIStalkTask stalkTask))
                {
                    stalkTask.CancelStalk();
                }
            }

            // cancel luring if we currently are

            if (owner.Think.TaskTree.TryGetLureTask(out AILureTask lureTask))
            {
                if (lureTask.HasTarget)
                {
                    lureTask.ClearTarget(false);
                }
            }

            bool surprised = owner.Sense.IsSurprised;
            bool hasSensedCombat = owner.Sense.HasSensedCombat;
            bool hasFoundBody = owner.Sense.HasFoundBody;
            bool lostContact = owner.Sense.HasLostContact;
            bool attacked = owner.Sense.WasAttacked;
            bool alerted = owner.Sense.HasLostContact;
            // This local hides the field of the same name and reaches the field only in the
            // initial-scan branch below.
            bool tryCancelSearch = !hasSetTarget && config.AllowCancel;
            bool hasReactCondition = false;
            bool hasReactedCue = false;

            bool visualContact = false;
            Vector3 position;

            if (hasDetection)
            {
                // For non-waypoint, non-turret agents this is the detection's last known position.
                position = GetTargetPosition(detection.lastPosition);
                isTargetPlayer = detection.target.IsPlayer();
                lastContactTime = detection.contactTime;
                sensoryType = owner.Sense.GetSensoryType(detection);
                senseLevelThreshold = detection.level;
                visualContact = detection.LOS;

                contactFlags = GetContactFlags(detection);
            }
            else
            {
                position = GetTargetPosition(owner.Position);
            }

            lostContactTime = MathHelper.RandomFloat(config.LostContactTimeMin, config.LostContactTimeMax);

            // Read before the centre is chosen, because it feeds GetEnrouteExitDistance in the
            // choice of the first state.
            searchGroupCount = AIManager.GetSearchGroupCount(owner, searchTarget);

            // The new-contact distance test uses this raw contact position, not the point snapped
            // to the nav mesh.
            lastContactPosition = position;

            // get closest point on navmesh

            if (owner.Mobility.TryFindClosestPathablePoint(position, out Vector3 point, 8f))
            {
                position = point;
            }

            // create center path if possible with checks

            if (owner.Mobility.TryCreatePath(position, out movePath))
            {
                centerPoint = movePath.EndPoint;
                goalPosition = centerPoint;

                centerPath = movePath;
                moveGoal.path = movePath;
            }
            else
            {
                centerPoint = position;
                goalPosition = position;
                centerPath.Clear();
            }

            // Without lost contact, the agent stops where it is and turns toward the centre. A
            // heard contact or sensed combat makes it face the exact point rather than the
            // direction.
            if (!lostContact)
            {
                // face last contact direction

                goalPosition = centerPoint;

                moveGoal.target = goalPosition;
                moveGoal.speed = AIMoveSpeedType.Stopped;
                moveGoal.face.faceType = AIFaceType.FaceDirection;

                if ((hasDetection && detection.processLevel > AIDetectLevel.None && detection.WasHeard) ||
                    owner.Sense.HasSensedCombat)
                {
                    moveGoal.face.faceType = AIFaceType.SetPosition;
                    moveGoal.face.target = goalPosition;
                }

                owner.Mobility.SetMoveGoal(moveGoal);
            }

            // play a init search cue

            EntitySoundCueParams vocalSearchCue = EntitySoundCueParams.Vocal;

            // The reaction target is recorded only for first-hand detections, and only if the
            // owner's own detection of that source has the sense flags the reaction target asks
            // for.
            if (hasDetection && detection.WasFirstHand && detection.source)
            {
                hasReactCondition = detection.source.TryGetComponent(out reactTarget);

                if(hasReactCondition &&
                    owner.HasComponent(AIComponentFlags.Sense) && owner.Sense.TryGetDetection(detection.source, out AIDetectInfo d))
                {
                    hasReactCondition = d.HasSenseFlags(reactTarget.SenseFlags);
                }

                if(hasReactCondition)
                {
                    if(reactTarget.TryGetReaction(owner, out reaction))
                    {
                        // A reaction that requires a search disarms the early cancel.
                        if(reaction.RequireSearch)
                        {
                            tryCancelSearch = false;
                        }

                        hasReactedCue = true;
                    }
                }
            }

            // check lose contact form taunt

            if(lostContact || attacked)
            {
                vocalSearchCue.SetSoundCueId(AISoundCues.Vocal_Search_Taunt);

                if(hasReactCondition)
                {
                    reactTarget.HasPlayedInvestigateCue = true;
                }
            }
            else if(owner.Sounds.HasSoundCue(AISoundCues.Vocal_Search_Enter))
            {
                vocalSearchCue.SetSoundCueId(AISoundCues.Vocal_Search_Enter);
            }
            else if(hasDetection && detection.WasFirstHand)
            {
                if(hasReactCondition && hasReactedCue)
                {
                    if(!reactTarget.HasPlayedReactionCue)
                    {
                        EntitySoundCueParams reactionCue = reactTarget.ReactionCue;

                        if(reaction != null)
                        {
                            if(reaction.OverrideReactionCue.HasCueId)
                            {
                                reactionCue = reaction.OverrideReactionCue;
                            }
                        }

                        if (reactionCue.HasCueId)
                        {
                            vocalSearchCue.SetParameters(reactionCue);
                        }

                        reactTarget.HasPlayedReactionCue = true;
                    }
                }
                else
                {
                    // Passes 1 to GetAlertCue instead of 0 when still on cancel cooldown and the
                    // detection is at most None; what the level changes is decided inside
                    // GetAlertCue.
                    int alertLevel = OnCancelCooldown && detection.level <= AIDetectLevel.None ? 1 : 0;

                    vocalSearchCue.SetSoundCueId(owner.Sense.GetAlertCue(detection, alertLevel));
                }
            }

            // Both contact cooldowns start now, so the first new contacts after entry neither
            // re-cue nor count as new too soon.
            newContactCueTimer = config.NewContactCueCooldown;
            newContactTimer = config.NewContactCooldown;

            if (owner.HasComponent(AIComponentFlags.Sound))
            {
                owner.Sounds.PlaySoundCue(vocalSearchCue, searchTarget);
                owner.Sounds.PlaySoundCue(AISoundCues.Ambient_Alerted, EntitySoundChannels.Ambient);
            }

            if (owner.HasAIModel)
            {
                owner.Model.SetMotionLayerPosition(AIAnimationIDs.Motion_Alert);
                owner.Model.StartGripBlendTransition(AIAnimationIDs.Grip_Alert);
            }

            // Scan cooldown left from an earlier search is reduced by the time since it ended.
            // Example: 10 seconds left and 4 seconds elapsed gives 6, never below 0.
            if (hasSearched)
            {
                scanCooldownTimer = Mathf.Max(scanCooldownTimer - (Time.time - lastSearchTime), 0f);
            }

            // A partial path that is already shorter than the exit distance, with no line of
            // sight, skips the delay and the scan and goes straight to Sweeping.
            if (movePath.IsValid && movePath.IsPartial &&
                movePath.length < GetEnrouteExitDistance(hasDetection && detection.HasSensedCombat, alerted, searchGroupCount) &&
                !visualContact)
            {
                initialScan = false;
                nextState = SearchStates.Sweeping;
            }
            else if (ShouldDoInitialScan(lostContact, hasSensedCombat, hasFoundBody, surprised))
            {
                initialScan = true;
                delayTimer = config.ScanDelay;
                // The initial scan may only end in cancelling when the detection was at most
                // None. detection is dereferenced here even without a detection, so this branch
                // relies on one being present.
                this.tryCancelSearch = tryCancelSearch && detection.level <= AIDetectLevel.None;
                nextState = SearchStates.Scanning;
            }
            else
            {
                initialScan = false;
                delayTimer = config.EnrouteDelay;
                nextState = SearchStates.Enroute;
            }

            // Surprise replaces whichever delay was chosen above.
            if (surprised)
            {
                delayTimer = owner.Sense.SurpriseTime;
            }

            if(this.tryCancelSearch)
            {
                cancelContactTimer = config.CancelContactDelay;
            }

            this.isSearching = true;
            this.hasSearched = true;

            return TaskTreeStatus.Success;
        }

        private bool ShouldDoInitialScan(bool lostContact, bool hasSensedCombat, bool hasFoundBody, bool isSurprised)
        {
            // The initial standing scan only happens for a fresh, unpinned, low-alert search when
            // the global alert is None; any stronger signal sends the agent straight enroute.
            if(hasSetTarget)
            {
                return false;
            }

            if(OnCancelCooldown)
            {
                return false;
            }

            if (lostContact || hasSensedCombat || hasFoundBody || isSurprised)
            {
                return false;
            }

            if (AIManager.GlobalAlertLevel != AIAlertLevel.None)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each state starts from the same defaults: goal at the centre, stopped, the current face
        /// goal, and the out-of-reach timer cleared. The case then overrides them, and SetMoveGoal
        /// is called once at the end.
        /// </summary>
        private TaskTreeStatus SetSearchState(SearchStates state, bool alerted)
        {
            goalPosition = centerPoint;

            moveGoal.target = goalPosition;
            moveGoal.speed = AIMoveSpeedType.Stopped;
            moveGoal.face = owner.Mobility.FaceGoal;

            outOfReachTimer = 0;

            bool static_avoidance = false;

            // Refreshed on every state change so radii and exit distances follow the current group
            // size.
            searchGroupCount = AIManager.GetSearchGroupCount(owner, searchTarget);

            switch (state)
            {
                // Paths to the centre and fixes enrouteSpeed from the alert state and path length.
                // A path failure leaves a length of 0, which only rules out the long-path trigger
                // for Fast.
                case SearchStates.Enroute:
                    {
                        // set search is off walk

                        if (owner.HasComponent(AIComponentFlags.Mobility))
                        {
                            owner.Mobility.SetNavAvoidance(true);

                            if (owner.Mobility.TryCreatePath(centerPoint, out movePath))
                            {
                                goalPosition = movePath.EndPoint;
                                moveGoal.path = movePath;

                                lastPathLength = movePath.length;
                            }
                            else
                            {
                                goalPosition = centerPoint;
                                lastPathLength = 0f;
                                moveGoal.path.Clear();
                            }

                            enrouteSpeed = GetMoveSpeed(state, alerted, lastPathLength);

                            moveGoal.speed = enrouteSpeed;
                            moveGoal.speedMod = 1f;
                            moveGoal.accelerationMod = 1f;
                            moveGoal.face.faceType = AIFaceType.MoveDirection;
                            moveGoal.face.faceSpeedMod = 1f;
                        }

                        if (owner.HasModel)
                        {
                            // The search walk animation is used only below Fast speed.
                            owner.Model.SetAnimationSearch(moveGoal.speed < AIMoveSpeedType.Fast);
                        }

                        if (HasScanSenseModifier)
                        {
                            owner.Sense.RemoveSenseModifier(config.ScanSenseModifier);
                            HasScanSenseModifier = false;
                        }

                        // Restarts the ambient channel if it went quiet, without replaying a cue.
                        if (owner.HasComponent(AIComponentFlags.Sound) && owner.Sounds.TryGetChannelSource(EntitySoundChannels.Ambient, out Sound.SoundSource ambientSource))
                        {
                            if (!ambientSource.IsPlaying)
                            {
                                ambientSource.Play();
                            }
                        }
                        break;
                    }
                // Scanning stands still. The initial scan uses AlertTime and the enter animation,
                // while later scans use ScanTime, add the scan sense modifier and may taunt if the
                // cue cooldown allows.
                case SearchStates.Scanning:
                    {
                        scanCooldownTimer = config.ScanCooldown;

                        int animationId = AIAnimationIDs.Search_Scan;

                        if (initialScan)
                        {
                            scanTimer = config.AlertTime;
                            newContactTimer = config.NewContactDelay;

                            if (owner.HasComponent(AIComponentFlags.Sound) && !owner.Sounds.IsChannelPlaying(EntitySoundChannels.Vocal))
                            {
                                owner.Sounds.PlaySoundCue(AISoundCues.Vocal_Search_ScanInitial, EntitySoundChannels.Vocal);
                            }

                            animationId = AIAnimationIDs.Search_Enter;
                        }
                        else
                        {
                            scanTimer = config.ScanTime;
                        }

                        // are we hold weapon?
                        // issa play full body transition anim, would look weird otherwise

                        if (owner.HasModel)
                        {
                            int layerId = owner.Model.GetGripLayerId();

                            AnimationPlayParameters searchAnim = owner.Model.GetAnimationParams();

                            searchAnim.animationId = animationId;
                            searchAnim.layerIdFlags = 1;
                            // With grip layer 0 the scan overrides the layer; otherwise it is
                            // blended additively over the held-weapon pose.
                            searchAnim.layerBlendMode = layerId == 0 ? AnimationBlendLayerMode.Override : AnimationBlendLayerMode.Additive;
                            searchAnim.blendFlags = AnimationBlendFlags.BlendIn | AnimationBlendFlags.BlendOut;

                            owner.Model.PlayAnimation(searchAnim);
                        }

                        if (!initialScan && config.ScanSenseModifier)
                        {
                            owner.Sense.AddSenseModifier(config.ScanSenseModifier);
                            HasScanSenseModifier = true;
                        }

                        // play cue

                        if (!initialScan)
                        {
                            if (scanCueCooldownTimer <= 0f)
                            {
                                EntitySoundCue taunt = isTargetPlayer ?
                                    AISoundCues.Vocal_Search_TauntPlayer :
                                   AISoundCues.Vocal_Search_Taunt;

                                owner.Sounds.PlaySoundCue(taunt, EntitySoundChannels.Vocal);

                                scanCueCooldownTimer = config.ScanCueCooldown;
                            }
                        }

                        break;
                    }
                // delayTimer is set so the first sweep point is chosen only after SweepDelay. The
                // investigate cue plays once for each reaction target, and a corpse reaction
                // target reports a found body.
                case SearchStates.Sweeping:
                    {
                        // set search is off walk

                        if (owner.HasComponent(AIComponentFlags.Mobility))
                        {
                            owner.Mobility.SetNavAvoidance(true);
                        }

                        delayTimer = config.SweepDelay;

                        if(owner.HasModel)
                        {
                            AnimationPlayParameters searchAnim = owner.Model.GetAnimationParams();

                            searchAnim.animationId = AIAnimationIDs.Search_Sweep;
                            searchAnim.layerIdFlags = 1;
                            searchAnim.orderFlags = AnimationOrderFlags.Interrupt;
                            searchAnim.blendFlags = AnimationBlendFlags.BlendIn | AnimationBlendFlags.BlendOut;

                            owner.Model.PlayAnimation(searchAnim);
                            searchAnim.Clear();
                        }

                        if (HasScanSenseModifier)
                        {
                            owner.Sense.RemoveSenseModifier(config.ScanSenseModifier);
                            HasScanSenseModifier = false;
                        }

                        if (reactTarget)
                        {
                            EntitySoundCueParams searchCue = ReusableArrayHolder.SoundCueParams[0];
                            searchCue = EntitySoundCueParams.Vocal;

                            // play investigate cue

                            if (!reactTarget.HasPlayedInvestigateCue)
                            {
                                EntitySoundCueParams investigateCue = reactTarget.InvestigateCue;

                                if(reaction != null)
                                {
                                    if(reaction.OverrideInvestigateCue.HasCueId)
                                    {
                                        investigateCue = reaction.OverrideInvestigateCue;
                                    }
                                }

                                if (investigateCue.HasCueId)
                                {
                                    searchCue.SetParameters(investigateCue);
                                }

                                reactTarget.HasPlayedInvestigateCue = true;
                            }

                            if(reactTarget.IsCorpse)
                            {
                                owner.Sense.OnFoundBody(searchTarget);
                            }

                            owner.Sounds.PlaySoundCue(searchCue, searchTarget);
                            owner.Sounds.PlayChannel(EntitySoundChannels.Ambient);
                        }

                        // set on spot for search anim

                        moveGoal.target = owner.Position;

                        break;
                    }
                // Exiting stands still and starts exitDelayTimer, which UpdateSearch counts down
                // before completing and resetting.
                case SearchStates.Exiting:
                    {
                        // set exit delay

                        exitDelayTimer = config.ExitTime;

                        moveGoal.target = owner.Position;
                        moveGoal.speed = AIMoveSpeedType.Stopped;
                        moveGoal.speedMod = 1f;
                        moveGoal.face.faceType = AIFaceType.MoveDirection;
                        moveGoal.face.faceSpeedMod = 1f;

                        moveGoal.path.Clear();
                        break;
                    }
            }

            // Avoidance is passed as false on every state change.
            owner.Mobility.SetMoveGoal(moveGoal, static_avoidance, true);

            // The state is committed only after the goal is sent. Clearing nextState stops
            // UpdateSearch from applying the same change again.
            currentState = state;
            nextState = SearchStates.None;
            stateTimer = 0;

            return TaskTreeStatus.Success;
        }

        /// <summary>
        /// Ticks every timer first, then handles detections, then either starts the search, applies
        /// a pending state, or runs the current state's logic. Movement changes are gathered in
        /// moveGoal and sent once at the end.
        /// </summary>
        private TaskTreeStatus UpdateSearch()
        {
            maxTimer += deltaTime;

            if (scanCooldownTimer > 0f)
            {
                scanCooldownTimer -= deltaTime;
            }

            if (scanCueCooldownTimer > 0)
            {
                scanCueCooldownTimer -= deltaTime;
            }

            if (this.tryCancelSearch && cancelContactTimer > 0f)
            {
                cancelContactTimer -= deltaTime;
            }

            if (newContactTimer > 0f)
            {
                newContactTimer -= deltaTime;
            }

            if(newContactCueTimer > 0f)
            {
                newContactCueTimer -= deltaTime;
            }

            if(newContactFaceTimer > 0f)
            {
                newContactFaceTimer -= deltaTime;
            }

            // The exit completes here, before any detection is processed, so a contact on this
            // last tick cannot reopen the search.
            if(exitDelayTimer > 0f)
            {
                exitDelayTimer -= deltaTime;
                if(exitDelayTimer <= 0f)
                {
                    Complete();
                    Reset();
                    return TaskTreeStatus.Success;
                }
            }

            bool hasDetection = false;
            AIDetectInfo detection = null;

            // Without a detection, the centre stands in for the target's position.
            Vector3 detectedTargetPosition = this.centerPoint;

            bool updateMoveGoal = false;
            bool hasSensedCombat = false;
            bool lostContact = false;
            bool alertLevelHigh = false;

            if (owner.HasComponent(AIComponentFlags.Sense))
            {
                bool foundBody = !foundCorpse && owner.Sense.HasFoundBody;
                hasSensedCombat = owner.Sense.HasSensedCombat;
                lostContact = owner.Sense.HasLostContact;
                AIAlertLevel alertLevel = owner.Sense.AlertLevel;
                bool surprised = owner.Sense.IsSurprised;

                if (owner.Sense.TryGetDetection(searchTarget, out detection))
                {
                    hasDetection = true;

                    detectedTargetPosition = detection.lastPosition;

                    alertLevelHigh = detection.level >= AIDetectLevel.Moderate;

                    // Only a detection newer than the last recorded contact reaches OnNewContact.
                    if (detection.contactTime > lastContactTime)
                    {
                        lastContactTime = detection.contactTime;

                        updateMoveGoal = OnNewContact(detection, alertLevelHigh, hasSensedCombat, foundBody, lostContact, updateMoveGoal);
                    }
                }
                else if (!hasSetTarget)
                {
                    if (currentState == SearchStates.Exiting)
                    {
                        return TaskTreeStatus.Success;
                    }
                    else
                    {
                        return TaskTreeStatus.Failure;
                    }
                }

                // Surprise freezes the agent facing the detected position, overriding any goal
                // that OnNewContact set this tick.
                if (surprised)
                {
                    goalPosition = detectedTargetPosition;

                    moveGoal.speed = AIMoveSpeedType.Stopped;
                    moveGoal.target = goalPosition;
                    moveGoal.face.faceType = AIFaceType.SetPosition;
                    moveGoal.face.target = goalPosition;

                    updateMoveGoal = true;
                }
            }

            // The current avoidance is kept unless Sweeping turns it off for walking between
            // points; it is changed only when it differs.
            bool avoidance = owner.Mobility.HasNavAvoidance;

            if (delayTimer > 0)
            {
                delayTimer -= deltaTime;
            }

            if (delayTimer <= 0f)
            {
                if (!isSearching)
                {
                    InitializeSearch(hasDetection, detection);
                    return TaskTreeStatus.Success;
                }
                else
                {
                    // A pending transition uses up the whole tick, so the new state's logic starts
                    // on the next tick.
                    if (nextState != SearchStates.None && currentState != nextState)
                    {
                        SetSearchState(nextState, alertLevelHigh);
                        return TaskTreeStatus.Success;
                    }
                    else if (currentState != SearchStates.None)
                    {
                        stateTimer += deltaTime;

                        switch (currentState)
                        {
                            // Each tick re-paths to the centre snapped to the nav mesh and hands
                            // over to Sweeping once within the exit distance. Example: with an
                            // exit distance of 4, a goal 3 units away gives 9 ≤ 16 and switches.
                            case SearchStates.Enroute:
                                {
                                    moveGoal.target = goalPosition;
                                    moveGoal.speed = movePath.length < owner.Mobility.StoppingDistance ? AIMoveSpeedType.Stopped : AIMoveSpeedType.Slow;

                                    moveGoal.speedMod = 1f;
                                    moveGoal.accelerationMod = 1f;
                                    moveGoal.face.faceType = AIFaceType.MoveDirection;
                                    moveGoal.face.faceSpeedMod = 1f;

                                    // update center point -----

                                    if (owner.Mobility.TryFindClosestPathablePoint(centerPoint, out Vector3 nearPoint, 8f))
                                    {
                                        goalPosition = nearPoint;
                                    }
                                    else
                                    {
                                        goalPosition = centerPoint;
                                    }

                                    if (owner.Mobility.TryCreatePath(goalPosition, out movePath))
                                    {
                                        goalPosition = movePath.EndPoint;
                                        moveGoal.target = goalPosition;

                                        lastPathLength = movePath.length;

                                        // enrouteSpeed is chosen once and kept until Reset sets it
                                        // back to Stopped.
                                        if (enrouteSpeed == AIMoveSpeedType.Stopped)
                                        {
                                            enrouteSpeed = GetMoveSpeed(currentState, alertLevelHigh, lastPathLength);
                                        }

                                        moveGoal.speed = enrouteSpeed;

                                        // update center point to newly checked path position and move goal path

                                        moveGoal.path = movePath;

                                        float moveExitDistance = GetEnrouteExitDistance(hasSensedCombat, lostContact, searchGroupCount);

                                        // update sweep by checking distance

                                        if ((goalPosition - owner.Position).sqrMagnitude <= moveExitDistance * moveExitDistance)
                                        {
                                            moveGoal.speed = AIMoveSpeedType.Stopped;
                                            nextState = SearchStates.Sweeping;
                                        }
                                    }
                                    else if (owner.Mobility.HasReachedGoal || owner.Mobility.RemainingPathDistance < owner.Mobility.StoppingDistance)
                                    {
                                        // no longer able to reach target, just stop, we're close enough anyway

                                        centerPoint = owner.Position;
                                        moveGoal.speed = AIMoveSpeedType.Stopped;
                                        nextState = SearchStates.Sweeping;
                                    }
                                    else
                                    {
                                        moveGoal.speed = GetMoveSpeed(currentState, alertLevelHigh, lastPathLength);
                                    }

                                    updateMoveGoal = true;

                                    break;
                                }
                            case SearchStates.Scanning:
                                {
                                    searchTimer += deltaTime;

                                    scanTimer -= deltaTime;

                                    // scanTimer is counted down here and set again only by a new
                                    // Scanning state.
                                    if (scanTimer <= 0)
                                    {
                                        if (initialScan)
                                        {
                                            initialScan = false;

                                            // A reaction that asks for it ends the search at once,
                                            // without a cue, and clears the target's detection.
                                            if (reactTarget && reactTarget.TryGetReaction(owner, out AIReactCondition condition))
                                            {
                                                if (condition.CancelSearch)
                                                {
                                                    CancelSearch(hasDetection,
                                                        detection,
                                                        alertLevelHigh,
                                                        false,
                                                        true,
                                                        false,
                                                        AIDetectLevel.None,
                                                        true);

                                                    owner.Sense.ClearDetection(detection.target);
                                                    return TaskTreeStatus.Success;
                                                }
                                            }

                                            // Stalls the tree for ScanExitTime through
                                            // WaitForAction before the next state is applied.
                                            waitTimer = config.ScanExitTime;
                                        }

                                        if (this.tryCancelSearch)
                                        {
                                            // The early cancel only fires if nothing stronger than
                                            // None was processed and no combat, corpse or lost
                                            // contact came up; the try flag is used once.
                                            if (detection.processLevel < AIDetectLevel.None &&
                                                !hasSensedCombat &&
                                                !foundCorpse &&
                                                !lostContact)
                                            {
                                                cancelSearch = true;
                                            }

                                            this.tryCancelSearch = false;
                                        }

                                        // scan is done, now go into sweep state if able

                                        if (!cancelSearch)
                                        {
                                            // check if we can path back to center point and that it isnt jarringly close or far

                                            if (owner.Mobility.TryCreatePath(centerPoint, out movePath))
                                            {
                                                if (ShouldReroute(lostContact, searchGroupCount))
                                                {
                                                    nextState = SearchStates.Enroute;
                                                }
                                                else
                                                {
                                                    nextState = SearchStates.Sweeping;
                                                }
                                            }
                                            else
                                            {
                                                // sweep if we have sweeped once
                                                // this tells that weve reached center once, but it should still have a valid nav path to it

                                                if (hasSweeped)
                                                {
                                                    if (owner.Mobility.HasReachedGoal || owner.Mobility.RemainingPathDistance < owner.Mobility.StoppingDistance)
                                                    {
                                                        nextState = SearchStates.Sweeping;
                                                    }
                                                    else
                                                    {
                                                        nextState = SearchStates.Enroute;
                                                    }
                                                }
                                                else
                                                {
                                                    nextState = SearchStates.Enroute;
                                                }
                                            }
                                        }
                                    }

                                    break;
                                }
                            // With a sweep point, the agent walks to it and, on arrival, scans if
                            // the scan cooldown is over or otherwise waits SweepTime with the
                            // sweep animation. Without one, it picks the next point around the
                            // centre.
                            case SearchStates.Sweeping:
                                {
                                    searchTimer += deltaTime;

                                    if (hasSweepPoint) // move amongst sweep positions
                                    {
                                        if (owner.Mobility.TryCreatePath(sweepPoint, out movePath))
                                        {
                                            // Arrival counts when the remaining path is shorter
                                            // than the stopping distance; the point is then
                                            // cleared so that a new one is chosen.
                                            if (movePath.length < owner.Mobility.StoppingDistance)
                                            {
                                                hasSweepPoint = false;

                                                moveGoal.speed = AIMoveSpeedType.Stopped;

                                                if (scanCooldownTimer <= 0)
                                                {
                                                    nextState = SearchStates.Scanning;
                                                }
                                                else
                                                {
                                                    delayTimer = config.SweepTime;

                                                    // start sweep anim

                                                    AnimationPlayParameters sweepAnim = owner.Model.GetAnimationParams();

                                                    sweepAnim.animationId = AIAnimationIDs.Search_Sweep;
                                                    sweepAnim.layerIdFlags = 1;
                                                    sweepAnim.orderFlags = AnimationOrderFlags.Interrupt;
                                                    sweepAnim.blendFlags = AnimationBlendFlags.BlendIn | AnimationBlendFlags.BlendOut;

                                                    owner.Model.PlayAnimation(sweepAnim);
                                                    sweepAnim.Clear();
                                                }
                                            }
                                            else
                                            {
                                                moveGoal.speed = GetMoveSpeed(currentState, alertLevelHigh, movePath.length);
                                                moveGoal.speedMod = 1f;
                                                moveGoal.accelerationMod = 1f;

                                                // Avoidance is off while walking between sweep
                                                // points and is restored by the next state change.
                                                avoidance = false;
                                            }

                                            moveGoal.target = movePath.EndPoint;
                                            moveGoal.face.faceType = AIFaceType.MoveDirection;
                                            moveGoal.face.faceSpeedMod = 1f;

                                            moveGoal.path = movePath;

                                            updateMoveGoal = true;
                                        }
                                        else
                                        {
                                            // An unreachable sweep point is dropped, and a new one
                                            // is chosen next tick.
                                            hasSweepPoint = false;
                                        }
                                    }
                                    else // move towards center area
                                    {
                                        bool updatedSweep = false;

                                        // update and random center point

                                        if (hasNextCenterPoint)
                                        {
                                            centerPoint = nextCenterPoint;
                                            hasNextCenterPoint = false;
                                        }

                                        if (owner.Mobility.TryCreatePath(centerPoint, out centerPath))
                                        {
                                            float distanceSq = GetDistanceToCenterSq();
                                            float sweepMod = GetSweepRadiusModifier(lostContact);

                                            // we are too far away from center point

                                            if (distanceSq > config.RerouteDistanceSq * sweepMod)
                                            {
                                                nextState = SearchStates.Enroute;
                                            }
                                            else
                                            {
                                                sweepPoint = UpdateSweepPoint(centerPoint, hasDetection, detection, alertLevelHigh, lostContact); // changes move goal and bool if valid
                                                updatedSweep = true;
                                            }
                                        }
                                        else
                                        {
                                            // An unreachable centre makes the agent sweep around
                                            // its own position.
                                            sweepPoint = UpdateSweepPoint(owner.Position, hasDetection, detection, alertLevelHigh, lostContact); // changes move goal and bool if valid
                                            updatedSweep = true;
                                        }

                                        // UpdateSweepPoint always returns a point, so reaching
                                        // this block means the agent now has a point to walk to
                                        // and counts as having swept.
                                        if (updatedSweep)
                                        {
                                            // update stop timer when we found our sweep
                                            hasSweepPoint = true;
                                            updateMoveGoal = true;
                                            hasSweeped = true;

                                            // allow combat exit by stopping looking around right at the start

                                            owner.Model.SetAnimationSearch(true);
                                        }
                                    }
                                    break;
                                }
                        }
                    }
                }
            }

            // Send the goal only once per tick, after every branch has finished editing it.
            if (updateMoveGoal)
            {
                if (owner.Mobility.HasNavAvoidance != avoidance)
                {
                    owner.Mobility.SetNavAvoidance(avoidance);
                }

                owner.Mobility.SetMoveGoal(moveGoal);
            }

            return TaskTreeStatus.Success;
        }

        /// <summary>
        /// Filters the contact; if it is accepted, moves the centre to it, may cue and turn, picks
        /// the next state and disarms the cancel. lastContactTime is set to Time.time either way,
        /// replacing the contact time the caller stored.
        /// </summary>
        private bool OnNewContact(AIDetectInfo detection, bool alerted, bool sensedCombat, bool foundCorpse, bool lostTarget, bool updateGoal)
        {
            Vector3 newContactPosition = GetTargetPosition(detection.lastPosition);

            if (HasNewContactThreshold(detection, newContactPosition))
            {
                // A stronger contact than the last accepted one bypasses the cue cooldown.
                bool overThreshold = detection.level > senseLevelThreshold;

                closeTargetTracking = detection.level >= AIDetectLevel.High;

                // The sampled path writes the reachable goal position directly; without it, the
                // raw contact position becomes the centre.
                if (owner.Mobility.TryCreateSampledPath(newContactPosition, out this.goalPosition, out movePath))
                {
                    this.centerPoint = goalPosition;
                }
                else
                {
                    this.centerPoint = newContactPosition;
                }

                if(detection.HasSenseFlags(AIDetectSenseFlags.FirstHand))
                {
                    // A cue plays when the cooldown is over or when the sense used to notice the
                    // contact changed since the last cue.
                    if (newContactCueTimer <= 0f || overThreshold)
                    {
                        if(owner.HasComponent(AIComponentFlags.Sound))
                        {
                            AISensoryTypes sensoryTypeOld = sensoryType;
                            sensoryType = owner.Sense.GetSensoryType(detection);

                            if (newContactCueTimer <= 0f ||  sensoryTypeOld != sensoryType)
                            {
                                PlayNewContactCue(detection, overThreshold, sensoryTypeOld != sensoryType);
                                newContactCueTimer = config.NewContactCueCooldown;
                            }
                        }
                    }
                }

                if (ShouldFaceNewContact(detection))
                {
                    moveGoal.speed = AIMoveSpeedType.Stopped;
                    moveGoal.face.faceType = AIFaceType.SetPosition;
                    moveGoal.face.target = newContactPosition;

                    // Outside combat, movement pauses for NewContactDelay and thinking for 0.5
                    // seconds while the agent turns.
                    if (!sensedCombat)
                    {
                        delayTimer = config.NewContactDelay;

                        owner.Mobility.StopMoveTime = delayTimer;
                        owner.Think.DelayTime = 0.5f;
                    }

                    newContactFaceTimer = newContactFaceCooldown;
                    updateGoal = true;
                }
                else
                {
                    moveGoal.speed = GetMoveSpeed(currentState, alerted, movePath.length);
                    moveGoal.speedMod = 1f;
                    moveGoal.accelerationMod = 1f;
                }

                // Close contacts go straight to Sweeping from Enroute or a later scan. The initial
                // scan and Sweeping both head Enroute, and Exiting is undone.
                switch (currentState)
                {
                    case SearchStates.Enroute:
                        {
                            if (movePath.length < GetEnrouteExitDistance(sensedCombat, lostTarget, searchGroupCount))
                            {
                                nextState = SearchStates.Sweeping;
                            }

                            break;
                        }
                    case SearchStates.Scanning:
                        {
                            if (!initialScan && movePath.length < GetEnrouteExitDistance(sensedCombat, lostTarget, searchGroupCount))
                            {
                                nextState = SearchStates.Sweeping;
                            }
                            else
                            {
                                nextState = SearchStates.Enroute;
                            }

                            break;
                        }
                    case SearchStates.Sweeping:
                        {
                            nextState = SearchStates.Enroute;

                            if (movePath.length < GetSweepRadiusMax(lostTarget) * sweepRerouteLengthMod)
                            {
                                nextState = SearchStates.Enroute;
                            }
                            break;
                        }
                    case SearchStates.Exiting:
                        {
                            // A new contact during the exit state restores alert sounds and pose;
                            // the exit timer is stopped and the search heads enroute again.
                            CancelSearchExit();
                            break;
                        }
                }

                // An accepted contact disarms both cancel flags, restarts the contact cooldown and
                // becomes the new reference point and level for the next threshold test.
                hadNewContact = true;
                tryCancelSearch = false;
                cancelSearch = false;
                newContactTimer = config.NewContactCooldown;

                lastContactPosition = newContactPosition;
                senseLevelThreshold = detection.level;

                contactFlags = GetContactFlags(detection);
            }
            else
            {
                hadNewContact = false;
            }

            lastContactTime = Time.time;

            return updateGoal;
        }

        /// <summary>
        /// Rejects weaker or equal contacts that are close to the last one. Example: threshold
        /// Moderate, a Moderate contact 4 units away gives 16 &lt; 36 and is rejected, while one 7
        /// units away gives 49 and moves on to the remaining checks.
        /// </summary>
        private bool HasNewContactThreshold(AIDetectInfo detection, Vector3 newContactPosition)
        {
            if (detection.level <= senseLevelThreshold &&
                Vector3.SqrMagnitude(newContactPosition - lastContactPosition) < newContactDistanceDeltaSq)
            {
                return false;
            }

            // During the initial scan only attacks or first-hand contacts with hearing at Moderate or
            // above count.
            if (initialScan)
            {
                if (detection.HasMemoryFlags(AIDetectSenseFlags.Attacked))
                {
                    return true;
                }

                if (!detection.IsFirstHand)
                {
                    return false;
                }
                else
                {
                    // demote requirement to be heard (normal run footsteps) if we're searching a target with sense..
                    // eg when just turned to corpse and first scan is done and target is infront of us

                    return detection.hearLevel >= AIDetectLevel.Moderate;
                }
            }
            else
            {
                if (IsValidNewContactDetection(detection))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Indirect contacts without combat are held back by the contact cooldown. Reaction-target
        /// sources are ignored, and second-hand noise about the target counts only from an allied
        /// agent that is itself targeting the same target.
        /// </summary>
        private bool IsValidNewContactDetection(AIDetectInfo detection)
        {
            if (!detection.InDirectContact && !detection.SenseCombat && newContactTimer > 0f)
            {
                return false;
            }

            // A contact needs sight or hearing at Moderate or above.
            if (detection.sightLevel < AIDetectLevel.Moderate && detection.hearLevel < AIDetectLevel.Moderate)
            {
                return false;
            }

            if (!detection.IsSourceTarget)
            {
                GameObject source = detection.source;

                // dont search reaction sources

                if (source && source.TryGetComponent<AIReactionTarget>(out AIReactionTarget reactionTarget))
                {
                    return false;
                }

                // dont search alliy targets based on their noise, 
                // which triggers search

                if (!detection.IsFirstHand && detection.target == searchTarget)
                {
                    if (source && source.TryFindEntity(out EntityBehaviour entity))
                    {
                        AIRelationType relation = owner.GetRelationship(entity);

                        if(relation == AIRelationType.Allied)
                        {
                            if(entity is AIEntity e)
                            {
                                if(e.HasComponent(AIComponentFlags.Targeting) && e.Targeting.HasTarget)
                                {
                                    if(e.Targeting.GetTarget() != searchTarget)
                                    {
                                        return false;
                                    }
                                }
                                else
                                {
                                    return false;
                                }
                            }
                        }
                        else if(relation == AIRelationType.Neutral)
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Turns toward a contact only when the face cooldown is over, it was heard at Moderate or
        /// above, and it lies outside config.NewContactFaceAngle.
        /// </summary>
        private bool ShouldFaceNewContact(AIDetectInfo detection)
        {
            if (newContactFaceTimer <= 0f)
            {
                // why >= here? because we passed the required threshold to reemit search
                if (detection.hearLevel >= AIDetectLevel.Moderate &&
                    owner.Mobility.GetFaceAngle(detection.lastPosition) > config.NewContactFaceAngle)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reaction-target sources play their reaction cue once; after that the cue has no id.
        /// Other sources get an alert cue. The out parameter replaces the reactTarget field.
        /// </summary>
        private void PlayNewContactCue(AIDetectInfo detection, bool overThreshold, bool overrideCueTimer)
        {
            EntitySoundCueParams vocalSearchCue = EntitySoundCueParams.Vocal;

            if (detection.source && detection.source.TryGetComponent(out reactTarget))
            {
                if(!reactTarget.HasPlayedReactionCue)
                {
                    if(reactTarget.ReactionCue.HasCueId)
                    {
                        vocalSearchCue.SetParameters(reactTarget.ReactionCue);
                    }

                    reactTarget.HasPlayedReactionCue = true;
                }
            }
            else 
            {
                if (newContactCueTimer <= 0f || overThreshold || overrideCueTimer)
                {
                    int hearLevel = 0;

                    if (!overThreshold)
                    {
                        // Below threshold, a High contact asks for hear level -1
                        // instead of 0.
                        hearLevel = detection.level >= AIDetectLevel.High ? -1 : 0;
                    }

                    vocalSearchCue.SetSoundCueId(owner.Sense.GetAlertCue(detection, hearLevel));
                }
            }

            owner.Sounds.PlaySoundCue(vocalSearchCue, searchTarget);
        }

        /// <summary>
        /// Turns the detection's direct-contact and combat sense flags into the task's own flags,
        /// combining them when both are present.
        /// </summary>
        private SearchContactFlags GetContactFlags(AIDetectInfo detection)
        {
            SearchContactFlags flags = SearchContactFlags.None;

            if(detection.HasSenseFlags(AIDetectSenseFlags.DirectContact))
            {
                flags |= SearchContactFlags.Direct;
            }

            if (detection.HasSenseFlags(AIDetectSenseFlags.SenseCombat))
            {
                flags |= SearchContactFlags.Combat;
            }

            return flags;
        }

        /// <summary>
        /// Priority: combat means the agent must get to stopping distance, then close tracking,
        /// then lost contact, then the full sweep radius for a group that has already swept, then
        /// the config's group-dependent default.
        /// </summary>
        private float GetEnrouteExitDistance(bool sensedCombat, bool lostTarget, int searchGroupCount)
        {
            float distance;

            if (sensedCombat)
            {
                distance = owner.Mobility.StoppingDistance;
            }
            else if (closeTargetTracking)
            {
                // recently lost sight of a close to us detect level enemy
                distance = config.EnrouteExitDistance;
            }
            else if (lostTarget)
            {
                distance = config.LostContactDistance;
            }
            else if (hasSweeped && searchGroupCount > 0)
            {
                distance = GetSweepRadiusMax(lostTarget);
            }
            else
            {
                distance = config.GetEnrouteExitDistance(searchGroupCount);
            }

            return distance;
        }

        /// <summary>
        /// After a first sweep, the limit is the reroute radius scaled for lost contact. Before
        /// that, it is the enroute exit distance without combat, compared squared.
        /// </summary>
        private bool ShouldReroute(bool lostTarget, int searchGroupCount)
        {
            float distanceSq = GetDistanceToCenterSq();

            if (hasSweeped)
            {
                float distanceSqMax = config.RerouteDistanceSq * GetSweepRadiusModifier(lostTarget);

                return distanceSq > distanceSqMax;
            }

            float distanceMax = GetEnrouteExitDistance(false, lostTarget, searchGroupCount);

            return distanceSq > distanceMax * distanceMax;
        }

        /// <summary>
        /// Combat without lost contact keeps the minimum at stopping distance. Otherwise the
        /// minimum is the config value or the reaction target's investigate range, plus the group
        /// add, times the lost-contact factor. Example: (3 + 1) × 1.5 = 6.
        /// </summary>
        private float GetSweepRadiusMin(bool sensedCombat, bool lostContact)
        {
            float min = config.SweepRadiusMin;
            float mod = config.GetSweepRadiusAddAmount(searchGroupCount);
            float sweepMod = GetSweepRadiusModifier(lostContact);

            if (sensedCombat && !lostContact)
            {
                min = owner.Mobility.StoppingDistance;
                return min;
            }
            else
            {
                if(reactTarget)
                {
                    min = reactTarget.InvestigateRange;
                }
            }

            return (min + mod) * sweepMod;
        }

        /// <summary>
        /// Example: SweepRadiusMax 8 with a group add of 2 and lost contact at 1.5 gives (8 + 2) ×
        /// 1.5 = 15.
        /// </summary>
        private float GetSweepRadiusMax(bool lostContact)
        {
            float max = config.SweepRadiusMax;
            float mod = config.GetSweepRadiusAddAmount(searchGroupCount);
            float sweepMod = GetSweepRadiusModifier(lostContact);

            return (max + mod) * sweepMod;
        }

        /// <summary>
        /// 1 normally, or config.LostTargetSweepRadiusMod when the target was lost; used on both
        /// sweep radii and the reroute distance.
        /// </summary>
        public float GetSweepRadiusModifier(bool lostTarget)
        {
            float sweepMod = 1f;

            if (lostTarget)
            {
                sweepMod = config.LostTargetSweepRadiusMod;
            }

            return sweepMod;
        }

        /// <summary>
        /// Example: GroupRadiusModifier 0.25 with 2 searchers gives 1 + 0.5 = 1.5.
        /// </summary>
        private float GetGroupRadiusModifier()
        {
            float searchMod = 1f;

            if (searchGroupCount > 0)
            {
                searchMod+= config.GroupRadiusModifier * searchGroupCount;
            }

            return searchMod;
        }

        private float GetDistanceToCenterSq()
        {
            return Vector3.SqrMagnitude(centerPoint - owner.Position);
        }

        /// <summary>
        /// A positive global lost-contact time overrides everything. Otherwise combat and corpse
        /// factors multiply, and the group term is added afterward. Example: a window of 10, combat
        /// factor 2 and group factor 0.5 with 2 searchers gives 10 × (2 + 1) = 30 seconds.
        /// </summary>
        private float GetLostContactTimeMax()
        {
            if (isSearching)
            {
                float mod = 1f;

                if (AIManager.GlobalLostContactTime > 0f)
                {
                    return AIManager.GlobalLostContactTime;
                }

                if (owner.HasComponent(AIComponentFlags.Sense))
                {
                    if (owner.Sense.HasSensedCombat)
                    {
                        mod *= config.LostContactCombatModifier;
                    }

                    if (owner.Sense.HasFoundBody)
                    {
                        mod *= config.LostContactCorpseModifier;
                    }
                }

                if (searchGroupCount > 0)
                {
                    mod += config.LostContactTimeGroupModifier * searchGroupCount;
                }

                return lostContactTime * mod;
            }
            else
            {
                // Before a search starts, the config maximum is the window TryFindSearchTarget
                // uses to pick a target.
                return config.LostContactTimeMax;
            }
        }

        /// <summary>
        /// Enroute runs Fast on moderate alert, a new contact, sensed combat, a found body or a
        /// long path, and walks Normal otherwise. Sweeping is Slow, and the remaining states stop.
        /// </summary>
        private AIMoveSpeedType GetMoveSpeed(SearchStates state, bool alerted, float pathLength)
        {
            AIAlertLevel alert = owner.Sense.AlertLevel;
            bool hasSensedCombat = owner.Sense.HasSensedCombat;
            bool hasFoundBody = owner.Sense.HasFoundBody;

            switch (state)
            {
                case SearchStates.Enroute:
                    return ((alert >= AIAlertLevel.Moderate || hadNewContact) ||
                        hasSensedCombat || hasFoundBody || pathLength > GetEnrouteFastPathLength(alerted)) ?
                           AIMoveSpeedType.Fast : AIMoveSpeedType.Normal;

                case SearchStates.Scanning:
                    return AIMoveSpeedType.Stopped;

                case SearchStates.Sweeping:
                    return AIMoveSpeedType.Slow;
            }

            return AIMoveSpeedType.Stopped;
        }

        private float GetEnrouteFastPathLength(bool alerted)
        {
            if (!alerted)
            {
                return enroutePathFastLength;
            }

            return enroutePathFastAlertLength;
        }

        /// <summary>
        /// Turret agents search from where they stand instead of moving toward the contact.
        /// </summary>
        private Vector3 GetTargetPosition(Vector3 lastPosition)
        {
            if(targetType == SearchTargetType.Waypoint)
            {
                return waypoint.Position;
            }
            else if (owner.HasComponent(AIComponentFlags.Think) && owner.Think.TurretMode)
            {
                return owner.Position;
            }

            return lastPosition;
        }

        /// <summary>
        /// A seen target keeps the point itself; otherwise a point near it is picked. The result is
        /// then snapped by a sampled path, and the agent turns in place instead of walking when the
        /// goal is within stopping distance.
        /// </summary>
        private Vector3 UpdateSweepPoint(Vector3 targetPoint, bool hasDetection, AIDetectInfo detection, bool alerted, bool lostTarget)
        {
            goalPosition = targetPoint;

            // stand near target if we have first hand detection on the player

            if (hasDetection && detection.sightLevel > AIDetectLevel.None && detection.HasSenseFlags(AIDetectSenseFlags.Seen))
            {
                goalPosition = targetPoint;
            }
            else
            {
                goalPosition = GetPointNearCenter(targetPoint, lostTarget, out movePath);
            }

            // A goal inside the config's stop distance is not pathed at all, and the agent only
            // turns to face it.
            bool neverMove = (Vector3.SqrMagnitude(goalPosition - owner.Position) < config.MoveConfig.StopDistanceSq);

            if (!neverMove)
            {
                if(owner.Mobility.TryCreateSampledPath(goalPosition, out goalPosition, out movePath))
                {
                    goalPosition = movePath.EndPoint;

                    // set face to move position once we reached sweeping point

                    neverMove = (goalPosition - owner.Position).sqrMagnitude < owner.Mobility.StoppingDistanceSq;

                    // sweep goal is where we should move to

                    moveGoal.path = movePath;
                }
                else
                {
                    // When the chosen point cannot be reached, a point around the agent itself is
                    // tried.
                    goalPosition = GetPointNearCenter(owner.Position, lostTarget, out movePath);
                    neverMove = (goalPosition - owner.Position).sqrMagnitude < owner.Mobility.StoppingDistanceSq;
                }
            }

            moveGoal.target = goalPosition;
            moveGoal.speed = neverMove ? AIMoveSpeedType.Stopped : GetMoveSpeed(currentState, alerted, movePath.length);
            moveGoal.speedMod = 1f;
            moveGoal.accelerationMod = 1f;
            moveGoal.face.faceType = neverMove ? AIFaceType.SetPosition : AIFaceType.MoveDirection;
            moveGoal.face.target = goalPosition;
            moveGoal.face.faceSpeedMod = 1f;

            return goalPosition;
        }

        /// <summary>
        /// Either recentres, after a new contact or by random chance when the last point was not
        /// the centre, or rotates the angle by config.SweepAngle on each attempt with a random
        /// radius. Example: a start angle of 10 and SweepAngle 45 try 55, then 100, and so on.
        /// </summary>
        private Vector3 GetPointNearCenter(Vector3 center, bool lostTarget, out AIPathInfo path)
        {
            Vector3 point = center;
            // Only the local copy is raised; point was taken before this, so the recentre branch
            // returns the centre at its original height.
            center.y += sweepPointHeight;

            bool hasConnectPath = false;

            if (hadNewContact || (!lastPointWasCenter && hasSweeped && MathHelper.RandomChance(config.SweepRecenterChance)))
            {
                lastPointWasCenter = true;
                hadNewContact = false;
                hasConnectPath = true;
            }
            else
            {
                // get starting angle between search point and ai and get random angle around the search point
                // should be sorta circle

                float faceType = MathHelper.AngleXZ(center, owner.Position);
                float angleCalc = 0f;
                float radiusCalc = 0f;

                for (int i = 0; i < sweepAngleAttemptsMax; i++)
                {
                    angleCalc = faceType + config.SweepAngle;

                    angleCalc = MathHelper.ClampAngle(angleCalc);

                    faceType = angleCalc;

                    radiusCalc = MathHelper.RandomFloat(
                        GetSweepRadiusMin(owner.Sense.HasSensedCombat, lostTarget),
                        GetSweepRadiusMax(lostTarget));

                    angleCalc *= Mathf.Deg2Rad;

                    point = MathHelper.ProjectYPlane(center, radiusCalc, angleCalc);

                    // A candidate needs a clear ray from the raised centre, a complete path, and a
                    // path length between minFrontClearance and sweepPathLengthMax.
                    if (!UnityEngine.Physics.Raycast(center, (point - center).normalized, minFrontClearance, config.SweepBlockLayer) &&
                         owner.Mobility.TryCreatePath(point, out path) &&
                         path.IsComplete && path.length < sweepPathLengthMax && path.length > minFrontClearance)
                    {
                        // check if we can move forward slightly

                        Vector3 moveForward = path.EndPoint;
                        Vector3 endDirection = path.EndDirection;
                        endDirection.y = 0;

                        // A wall straight ahead of the path's end pulls the point back
                        // minFrontClearance from the hit; otherwise the end point is used.
                        if (UnityEngine.Physics.Raycast(moveForward, endDirection, out ReusableArrayHolder.RaycastHits[0], 
                            minFrontClearance, config.SweepBlockLayer))
                        {
                            point = ReusableArrayHolder.RaycastHits[0].point + -endDirection * minFrontClearance;
                        }
                        else
                        {
                            point = moveForward;
                        }

                        lastPointWasCenter = false;
                        return point;
                    }
                }

                // have connect path to center point as fallback

                if (!hasConnectPath)
                {
                    point = center;
                    lastPointWasCenter = true;
                }

                if(lastPointWasCenter)
                {
                    if(owner.Mobility.TryCreatePath(point, out path))
                    {
                        return point;
                    }
                }
            }

            // An empty path is returned with the point when nothing could be pathed.
            path = new AIPathInfo();
            return point;
        }

        /// <summary>
        /// Quick cancel: only while searching, it tidies avoidance, grip, sense modifier and
        /// ambient sound, then completes and resets. lastSearchTime starts the cancel cooldown.
        /// </summary>
        public TaskTreeStatus CancelSearch()
        {
            if(isSearching)
            {
                owner.Mobility.SetNavAvoidance(true);
                owner.Model.ResetGripLayerPosition();

                if (HasScanSenseModifier)
                {
                    owner.Sense.RemoveSenseModifier(config.ScanSenseModifier);
                    HasScanSenseModifier = false;
                }

                if (owner.HasComponent(AIComponentFlags.Sound))
                {
                    owner.Sounds.SetSoundCue(AISoundCues.Ambient_Idle, EntitySoundChannels.Ambient);
                }

                owner.Combat.DelayTime = 0.1f;
                Complete();
                Reset();

                searchTimer = 0f;
                lastSearchTime = Time.time;
            }

            return TaskTreeStatus.Success;
        }

        /// <summary>
        /// Full cancel: drops a temporary betrayer, restores avoidance and the sense modifier, then
        /// either keeps combat posture when a target is held or drops the alert pose and plays a
        /// closing cue.
        /// </summary>
        public TaskTreeStatus CancelSearch(bool hasDetection, AIDetectInfo detection, bool alerted, bool earlyCancel, bool immediate, bool playCue, 
            AIDetectLevel peakLevel, bool removeBetrayer)
        {
            bool hasTargeting = owner.HasComponent(AIComponentFlags.Targeting);

            if (removeBetrayer && hasTargeting && searchTarget && searchTarget.TryFindEntity(out ActorEntity actor))
            {
                owner.Targeting.RemoveTemporaryBetrayer(actor);
            }

            if(owner.HasComponent(AIComponentFlags.Mobility))
            {
                owner.Mobility.SetNavAvoidance(true);
            }

            if (HasScanSenseModifier && owner.HasComponent(AIComponentFlags.Sense))
            {
                owner.Sense.RemoveSenseModifier(config.ScanSenseModifier);
                HasScanSenseModifier = false;
            }

            // set target as having a target
            // this way it subconsiously makes sure the agent doesnt exit combat when reloading
            // or anything else of value

            if (hasTargeting && owner.Targeting.HasTarget && owner.HasComponent(AIComponentFlags.Combat))
            {
                owner.Combat.DelayTime = 0.1f;
            }
            else
            {
                if(owner.HasModel)
                {
                    owner.Model.ResetMotionLayerPosition();
                    owner.Model.ResetGripBlendPosition();
                }

                if(owner.HasComponent(AIComponentFlags.Sound))
                {
                    if (playCue)
                    {
                        EntitySoundCue emote = EntitySoundCue.None;

                        // Early or low-peak cancels play a mild alert cue; a search that reached
                        // Moderate plays the failure line.
                        if (earlyCancel || peakLevel < AIDetectLevel.Moderate)
                        {
                            emote = owner.Sense.GetAlertCue(sensoryType, 0);
                        }
                        else
                        {
                            emote = AISoundCues.Vocal_Search_Fail;
                        }

                        owner.Sounds.PlaySoundCue(emote, EntitySoundChannels.Vocal);
                    }

                    owner.Sounds.SetSoundCue(AISoundCues.Ambient_Idle, EntitySoundChannels.Ambient);
                }
            }

            // immediate finishes now; otherwise the agent stands in Exiting until exitDelayTimer
            // ends.
            if (immediate)
            {
                Complete();
                Reset();
            }
            else
            {
                SetSearchState(SearchStates.Exiting, alerted);
            }

            return TaskTreeStatus.Success;
        }

        /// <summary>
        /// Undoes an exit that is in progress: stops the exit timer, queues Enroute, turns
        /// avoidance off and restores the alert ambient sound and pose.
        /// </summary>
        public void CancelSearchExit()
        {
            exitDelayTimer = 0f;
            nextState = SearchStates.Enroute;
            if (owner.HasComponent(AIComponentFlags.Mobility))
            {
                owner.Mobility.SetNavAvoidance(false);
            }

            if (owner.HasComponent(AIComponentFlags.Sound))
            {
                owner.Sounds.PlaySoundCue(AISoundCues.Ambient_Alerted, EntitySoundChannels.Ambient);
            }

            if (owner.Model)
            {
                owner.Model.SetMotionLayerPosition(AIAnimationIDs.Motion_Alert);
                owner.Model.SetGripBlendPosition(AIAnimationIDs.Grip_Alert);
            }
        }

        /// <summary>
        /// Clears the search state but leaves the scan cooldown, the contact times and the delay
        /// timers in place. Setting lastSearchTime while hasSearched stays true starts the cancel
        /// cooldown window.
        /// </summary>
        public override void Reset()
        {
            targetType = SearchTargetType.EntityTarget;
            initialScan = false;

            isSearching = false;
            hasSweepPoint = false;
            hasSweeped = false;
            tryCancelSearch = false;
            cancelSearch = false;
            foundCorpse = false;
            hasSetTarget = false;
            isTargetPlayer = false;

            closeTargetTracking = false;


            HasScanSenseModifier = false;

            hadNewContact = false;
            newContactTimer = 0f;
            senseLevelThreshold = AIDetectLevel.None;

            currentState = SearchStates.None;
            nextState = SearchStates.None;
            exitDelayTimer = 0f;

            searchTimer = 0f;
            scanCueCooldownTimer = 0f;

            outOfReachTimer = 0f;
            maxTimer = 0f;
            searchTimeMax = config.SearchTimeMax;

            enrouteSpeed = AIMoveSpeedType.Stopped;
            searchTarget = null;
            reactTarget = null;

            lastSearchTime = Time.time;
        }

        public override void Complete()
        {
            base.Complete();

            // The idle pose is restored only when the agent's alert level has dropped back to
            // None.
            if (owner.Sense && owner.Sense.AlertLevel == AIAlertLevel.None &&
                owner.HasAIModel)
            {
                owner.Model.SetMotionLayerPosition(AIAnimationIDs.Motion_Default);
                owner.Model.SetGripLayerPosition(AIAnimationIDs.Grip_Idle);
            }
        }
    }
}
