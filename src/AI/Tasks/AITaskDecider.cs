/*
 * Drives one AI entity's behaviour by building a behaviour tree over a fixed set of built-in
 * tasks, creating only those whose entry in the AITaskTreeSetup is set and recording each one in a
 * can/is flag. Initialize must run first: it builds the tree, creates the tasks and the queue, and
 * Update, ShouldSave and LoadData depend on that state. Each Update walks the tree by priority:
 * alive check, reaction, sleep and wake, doors, the combat-style tasks, alerted tasks, and then a
 * sorted queue of tasks handed in through AssignTask, followed by wander, leash return and sleep.
 * Alert, target, move-goal and damage events are passed to the reaction task and to the current
 * queued task. Saving packs every built-in task's state and the saveable queued tasks into one
 * StateData value. Loading restores that value and rebuilds the queue through
 * GameManager.AIManager.
 */
using System.Collections.Generic;
using Elnevel.Entity;
using System;
using Elnevel.Entity.AI;
using UnityEngine;
using Elnevel.Saving;

namespace Elnevel.AI.Tasks
{
    // Implements different types of action based on what's required
    [Serializable]
    public class AITaskDecider
    {
        /// <summary>
        /// Static scratch list shared by every decider, filled and emptied within a single SaveData
        /// call, so it is empty between calls.
        /// </summary>
        private static List<AITaskData> reusableTaskData = new List<AITaskData>();
        /// <summary>
        /// Version that SaveVersion reports with this component's saved data.
        /// </summary>
        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);
        /// <summary>
        /// Boxed state of each built-in task, plus the queued tasks. A field stays null when its
        /// task is absent or had nothing to save, and LoadData skips null fields.
        /// </summary>
        private struct StateData
        {
            // Needs to load in this order
            public object interact;
            public object leash;
            public object search;
            public object chase;
            public object flee;
            public object lure;
            public object stalk;
            public object converse;
            public object daze;
            public object react;
            public object sleep;
            public object sentry;
            public object wander;
            public object warn;
            public object sniper;
            /// <summary>
            /// AITaskData entries boxed as objects, in queue order, holding only the tasks whose
            /// ShouldSave was true.
            /// </summary>
            public object[] taskQueueData;
        }

        // Config
        [SerializeField] private AITaskTreeSetup config;
        [SerializeField] private bool debug;

        // Properties
        public bool InConversation => canConverse && converseTask.InConversation;
        /// <summary>
        /// Each of these properties tests the capability flag before it touches the task, because a
        /// task field is null when its config entry was not set.
        /// </summary>
        public bool IsSearching => canSearch && searchTask.IsSearching;
		public bool CanStalk => canStalk;
        public bool IsStalking => canStalk && stalkTask.IsStalking;
        public bool InSearchState => canSearch && searchTask.InSearchState;
        public bool IsLured => canLure && lureTask.HasTarget;
        public bool HasSentryTarget => isASentry && sentryTask.HasTarget;
        public bool IsSentryScanning => this.IsASentry && sentryTask.IsScanning;
        public bool IsASentry => isASentry;
        public bool HasSentryDetected => isASentry && sentryTask.HasSentryDetected;
        public bool InReaction => CanReact && reactTask.InAction;
        /// <summary>
        /// Unlike its neighbours, this calls ShouldFlee on every read instead of reading stored
        /// state.
        /// </summary>
        public bool IsFleeing => canFlee && fleeTask.ShouldFlee();
        public bool IsWarning => CanWarn && warnTask.IsWarning;
		public AISearchTask SearchTask => searchTask;
		public AIStalkTask StalkTask => stalkTask;
        public int TaskCount => taskList.Count;
        /// <summary>
        /// True while currentTask refers to a queued task that is running. It is cleared when the
        /// queue empties, on load and by ClearTasks.
        /// </summary>
        private bool HasCurrentTask { get; set; }
        /// <summary>
        /// These four flags are set only in Initialize, from the matching config entries.
        /// </summary>
        private bool CanSleep { get; set; }
        private bool CanWander { get; set; }
        private bool CanReact { get; set; }
        private bool CanWarn { get; set; }
        public bool IsReturningToLeash => returningToLeash;

        // Tasks
        private AIMoveTask leashTask; // move to leash location
        /// <summary>
        /// Each task field stays null unless Initialize found its config entry. The leash task is
        /// the only one tracked by a null check rather than a flag.
        /// </summary>
        private AISearchTask searchTask;
        private AIChaseTask chaseTask;
        private AIFleeTask fleeTask;
        private AILureTask lureTask;
        private AIStalkTask stalkTask;
        private AIConverseTask converseTask;
        private AIReactTask reactTask;
        private AISleepTask sleepTask;
        private AIWanderTask wanderTask;
        private AISentryTask sentryTask;
        private AIWarnTask warnTask;
        private AISniperTask sniperTask;

        // Tracking
        private bool initialized;
        /// <summary>
        /// Flags only ever go from false to true, in Initialize. The tree conditions, properties
        /// and save/load checks test these flags.
        /// </summary>
        private bool canSearch;
        private bool canChase;
        private bool canFlee;
        private bool canLure;
        private bool canStalk;
        private bool canConverse;
        private bool isASentry;
        private bool isASniper;

        /// <summary>
        /// Set while TryReturnToLeash is moving back to the leash point, or waiting to turn to the
        /// leash facing. It is cleared once the entity stops there.
        /// </summary>
        private bool returningToLeash;

        /// <summary>
        /// Frame time cached by Update so the tree's lambdas, which receive only the node argument,
        /// can pass it to each task's Update.
        /// </summary>
        private float deltaTime;
        /// <summary>
        /// While this is positive, Update skips the whole tree. AddDelayTime adds to it.
        /// </summary>
        private float delayTimer;

		/// <summary>
		/// One move goal reused on every call. TryReturnToLeash mutates it and hands it to
		/// Mobility.
		/// </summary>
		private AIMoveGoal moveGoal;

		// Behaviour Tree
		private ITaskTreeNode tree;
        /// <summary>
        /// Running head of the queue. It is only meaningful while HasCurrentTask is true.
        /// </summary>
        private AITask currentTask;
        /// <summary>
        /// Tasks queued through AssignTask, re-sorted after every add. UpdateTaskQueue always works
        /// on index 0.
        /// </summary>
        private List<AITask> taskList;

        private AIEntity ai;

        // ISaveCustom
        private const string loadID = "tasks";
        /// <summary>
        /// True only for an active, initialized entity that is alive (or has no health component)
        /// and has at least one built-in task with state to save or a non-empty queue.
        /// </summary>
        public bool ShouldSave
        {
            get
            {
                if (ai.IsActive && initialized)
                {
                    if (!ai.HasComponent(AIComponentFlags.Health) || ai.Health.IsAlive)
                    {
						if (leashTask != null && leashTask.ShouldSave)
						{
							return true;
						}
                        if (canSearch && searchTask.ShouldSave)
                        {
                            return true;
                        }
                        if (config.Combat && chaseTask.ShouldSave)
                        {
                            return true;
                        }
                        if (config.Lure && lureTask.ShouldSave)
                        {
                            return true;
                        }
                        if (config.Stalk && stalkTask.ShouldSave)
                        {
                            return true;
                        }
                        if (config.React && reactTask.ShouldSave)
                        {
                            return true;
                        }
                        if (config.Sleep && sleepTask.ShouldSave)
                        {
                            return true;
                        }
                        if (config.Flee && fleeTask.ShouldSave)
                        {
                            return true;
                        }
                        if (config.Sentry && sentryTask.ShouldSave)
                        {
                            return true;
                        }
                        if (config.Sniper && sniperTask.ShouldSave)
                        {
                            return true;
                        }
                        if (config.Wander && wanderTask.ShouldSave)
                        {
                            return true;
                        }
                        if (config.Warn && warnTask.ShouldSave)
                        {
                            return true;
                        }
                        // The queue counts even if none of its tasks wants saving, so a save can
                        // carry an empty taskQueueData.
                        if (taskList.Count > 0)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        public string LoadID => loadID;
        public SaveVersion SaveVersion => saveVersion;
        /// <summary>
        /// Each built-in task is written only if it exists and reports ShouldSave. All other fields
        /// stay null.
        /// </summary>
        public object SaveData()
        {
            var saveData = new StateData();
			if (leashTask != null && leashTask.ShouldSave)
			{
				saveData.leash = leashTask.SaveData();
			}
			if (canSearch && searchTask.ShouldSave)
            {
                saveData.search = searchTask.SaveData();
            }
            if (config.Combat && chaseTask.ShouldSave)
            {
                saveData.chase = chaseTask.SaveData();
            }
            if (canLure && lureTask.ShouldSave)
            {
                saveData.lure = lureTask.SaveData();
            }
            if (canStalk && stalkTask.ShouldSave)
            {
                saveData.stalk = stalkTask.SaveData();
            }
            if (CanSleep && sleepTask.ShouldSave)
            {
                saveData.sleep = sleepTask.SaveData();
            }
            if (CanReact && reactTask.ShouldSave)
            {
                saveData.react = reactTask.SaveData();
            }
            // Needs loading before flee/wander
            if (config.Flee && fleeTask.ShouldSave)
            {
                saveData.flee = fleeTask.SaveData();
            }
            if (config.Sentry && sentryTask.ShouldSave)
            {
                saveData.sentry = sentryTask.SaveData();
            }
            if (config.Sniper && sniperTask.ShouldSave)
            {
                saveData.sniper = sniperTask.SaveData();
            }
            if (config.Wander && wanderTask.ShouldSave)
            {
                saveData.wander = wanderTask.SaveData();
            }
            if (config.Warn && warnTask.ShouldSave)
            {
                saveData.warn = warnTask.SaveData();
            }
            // A null queue counts as zero, so taskQueueData is still a zero-length array.
            int taskQueueCount = taskList?.Count ?? 0;
            // Always allocating the array lets LoadData read its Length without a null check.
            saveData.taskQueueData = new object[taskQueueCount];
            if (taskQueueCount > 0)
            {
                int counter = 0;
                // Saveable tasks are collected in the shared buffer and counted, then copied into
                // an array of exactly that size. For a queue of three where the second task does
                // not save, counter ends at 2 and the array holds the first and third tasks in
                // order.
                foreach (var task in taskList)
                {
                    // Only save specified tasks
                    if (task.ShouldSave)
                    {
                        var taskData = new AITaskData
                        {
                            id = task.LoadID,
                            data = task.SaveData(),
                            creatorId = (task.Creator) ? task.Creator.TaskID : string.Empty
						};
                        reusableTaskData.Add(taskData);
                        counter++;
                    }
                }
                saveData.taskQueueData = new object[counter];
                for (int i = 0; i < counter; i++)
                {
                    saveData.taskQueueData[i] = reusableTaskData[i];
                }
                // Clearing leaves the shared static buffer empty for the next decider that saves.
                reusableTaskData.Clear();
            }
            return saveData;
        }

        /// <summary>
        /// Must follow Initialize, because the flags, config and taskList it reads are set there.
        /// The cast fails if the data is not a StateData.
        /// </summary>
        public void LoadData(object dataIn)
        {
            var data = (StateData)dataIn;
            if (data.leash != null)
            {
                leashTask.LoadData(data.leash);
            }
            if (canSearch && data.search != null)
            {
                searchTask.LoadData(data.search);
            }
            if (config.Combat && data.chase != null)
            {
                chaseTask.LoadData(data.chase);
            }
            if (canLure && data.lure != null)
            {
                lureTask.LoadData(data.lure);
            }
            if (canStalk && data.stalk != null)
            {
                stalkTask.LoadData(data.stalk);
            }
            if (CanReact && data.react != null)
            {
                reactTask.LoadData(data.react);
            }
            if (CanSleep && data.sleep != null)
            {
                sleepTask.LoadData(data.sleep);
            }
            // Needs loading before wander
            if (config.Flee && data.flee != null)
            {
                fleeTask.LoadData(data.flee);
            }
            if (config.Sentry && data.sentry != null)
            {
                sentryTask.LoadData(data.sentry);
            }
            if (config.Sniper && data.sniper != null)
            {
                sniperTask.LoadData(data.sniper);
            }
            if (config.Wander && data.wander != null)
            {
                wanderTask.LoadData(data.wander);
            }
            if (config.Warn && data.warn != null)
            {
                warnTask.LoadData(data.warn);
            }
            // The existing queue is thrown away, so the loaded tasks replace it rather than add to
            // it.
            taskList.Clear();
            currentTask = null;
            HasCurrentTask = false;
            // SaveData always fills this array, so Length is safe to read here.
            if (data.taskQueueData.Length > 0)
            {
                for (int i = 0; i < data.taskQueueData.Length; i++)
                {
                    var taskData = (AITaskData)data.taskQueueData[i];
                    // Entries whose id has no configuration in AIManager are dropped. The out
                    // variable config hides the config field inside this loop.
                    if (GameManager.AIManager.TryGetTaskConfiguration(taskData.id, out var config))
                    {
                        var task = config.CreateTask(ai);
                        // A creator is restored only when an id was saved and AIManager still
                        // knows it. Its completion event is then reattached to the new task.
                        if (taskData.creatorId != string.Empty && GameManager.AIManager.TryGetTaskCreator(taskData.creatorId, out var creator))
                        {
                            task.SetCreator(creator);
                            if (creator.CompleteEvent != null)
                            {
                                task.OnCompleteTask = creator.CompleteEvent;
                            }
                        }
                        // State is loaded before queuing, so AssignTask sees the restored task.
                        // Each AssignTask re-sorts the list, and the first task added becomes
                        // current because the list starts empty.
                        task.LoadData(taskData.data);
                        AssignTask(task);
                    }
                }
            }
        }

        /// <summary>
        /// Only the current queued task hears alert changes. The built-in tasks do not.
        /// </summary>
        public void OnAlertLevel(AIAlertLevel alertLevel)
        {
            if (HasCurrentTask)
            {
                currentTask.OnAlertLevel(alertLevel);
            }
        }

        /// <summary>
        /// The built-in search task hears every move-goal change, even when the current queued task
        /// is something else.
        /// </summary>
        public void OnChangeMoveGoal(AIMoveGoal goal)
        {
            if (canSearch)
            {
                searchTask.OnChangeMoveGoal(goal);
            }
            if (HasCurrentTask)
            {
                currentTask.OnChangeMoveGoal(goal);
            }
        }

        public void OnChangeTarget(GameObject target)
        {
            if (HasCurrentTask)
            {
                currentTask.OnChangeTarget(target);
            }
        }

        /// <summary>
        /// The reaction task receives the flinch only while it is in an action. The current queued
        /// task receives it as well.
        /// </summary>
        public void OnFlinch(DamageEventInfo damageEvent)
        {
            if (CanReact && reactTask.InAction)
            {
                reactTask.OnFlinch(damageEvent);
            }
            if (HasCurrentTask)
            {
                currentTask.OnFlinch(damageEvent);
            }
        }

        /// <summary>
        /// Damage is routed like flinches: to an active reaction first, then to the current queued
        /// task.
        /// </summary>
        public void OnTakeDamage(DamageEventInfo damageEvent)
        {
            if (CanReact && reactTask.InAction)
            {
                reactTask.OnTakeDamage(damageEvent);
            }
            if (HasCurrentTask)
            {
                currentTask.OnTakeDamage(damageEvent);
            }
        }

        /// <summary>
        /// The tree is built before the tasks exist. This works because its lambdas read the task
        /// fields and flags only when the tree is evaluated.
        /// </summary>
        public void Initialize(AIEntity ai, AITaskTreeSetup taskTreeSetup)
        {
            this.ai = ai;
            config = taskTreeSetup;
			tree = CreateTree();
			taskList = new List<AITask>();
			initialized = true;
            // Create tasks
            if (config.Move)
            {
                leashTask = new AIMoveTask(config.Move, ai);
            }
			if (config.Search)
			{
				searchTask = new AISearchTask(config.Search, ai);
				canSearch = true;
			}
			if (config.Combat)
			{
				chaseTask = new AIChaseTask(config.Combat, ai);
				canChase = true;
			}
			if (config.Flee)
			{
				fleeTask = new AIFleeTask(config.Flee, ai);
				canFlee = true;
			}
			if (config.Converse)
			{
				converseTask = new AIConverseTask(config.Converse, ai);
				canConverse = true;
			}
            if (config.Lure)
            {
                lureTask = new AILureTask(config.Lure, ai);
                canLure = true;
            }
            if (config.Stalk)
            {
                stalkTask = new AIStalkTask(config.Stalk, ai);
                canStalk = true;
            }
            if (config.React)
            {
                reactTask = new AIReactTask(config.React, ai);
                CanReact = true;
            }
            if (config.Sleep)
            {
                sleepTask = new AISleepTask(config.Sleep, ai);
                CanSleep = true;
            }
            if (config.Wander)
            {
                wanderTask = new AIWanderTask(config.Wander, ai);
                CanWander = true;
            }
            if (config.Sentry)
            {
                sentryTask = new AISentryTask(config.Sentry, ai);
                isASentry = true;
            }
            if (config.Sniper)
            {
                sniperTask = new AISniperTask(config.Sniper, ai);
                isASniper = true;
            }
            if (config.Warn)
            {
                warnTask = new AIWarnTask(config.Warn, ai);
                CanWarn = true;
            }
            // Starts the reusable goal at the current position. TryReturnToLeash overwrites its
            // target before using it.
            moveGoal = new AIMoveGoal(ai.Position);
        }

        /// <summary>
        /// With the usual sequence and selector meaning, a sequence stops at the first child that
        /// fails and a selector stops at the first child that succeeds. Node order is therefore the
        /// priority order.
        /// </summary>
        private ITaskTreeNode CreateTree()
        {
            var builder = new TaskTreeBuilder();
            // The entity must be alive, and each of the first three selectors passes straight
            // through unless a reaction is active, the entity is asleep or a door action is
            // pending. Under Tasks, sentry, flee, sniper and chase are tried before the alerted
            // tasks. Converse, the queue, wander, leash return and sleep come last. Most
            // conditions test only whether a task exists, so each task's own Update status decides
            // whether lower branches run.
            return builder.Sequence("Main") // MAIN SEQUENCE
                            .Condition("IsAlive", t => !ai.HasComponent(AIComponentFlags.Health) || ai.Health.IsAlive)
                            .Selector("React") // REACT OR CONTINUE WITH LOGIC
                                .Condition("IgnoreReact", t => !CanReact || !reactTask.InAction)
                                .Sequence("React") // REACT (TAKEN PRIORITY OVER EVERYTHING ELSE)
                                    .Do("React", t => reactTask.Update(deltaTime))
                                    .Condition("InReaction", t => !reactTask.InAction)
                                .End()
                            .End()
                            .Selector("Asleep") // WAKE OR SLEEP
                                .Condition("IgnoreSleep", t => !CanSleep || sleepTask.IsAwake)
                                .Sequence("Wake") // WAKE
                                    .Condition("WakeUp", t => sleepTask.ShouldWake())
                                    .Do("Sleep", t => sleepTask.Update(deltaTime))
                                    .Condition("Awake", t => !sleepTask.InAction && sleepTask.IsAwake)
                                .End()
                            .End()
                            .Selector("Obstacles") // By nature it's not allowed to stay in Obstacle task if not in the Obstacle state
                                .Opposite("HasObstacles", t => HasObstacles())
                                .Sequence("UseDoor") // USE DOOR (FIXES THE ISSUES THAT ARE RELATING TO AI STUCK ON DOOR)
                                    .Condition("HasDoorAction", t => ai.Interact.GetDoorTask().HasDoorAction())
                                    .Do("UseDoor", t => ai.Interact.GetDoorTask().Update(deltaTime))
                                .End()
                            .End()
                            .Selector("Tasks") // HIGHEST PRIORITY (TASK)
                                    .Sequence("Sentry") // SENTRY MODE
                                        .Condition("IsASentry", t => isASentry)
                                        .Do("Sentry", t => sentryTask.Update(deltaTime))
                                    .End()
                                    .Sequence("Flee") // FLEE MODE
                                        .Condition("ShouldFlee", t => canFlee)
                                        .Do("Flee", t => fleeTask.Update(deltaTime))
                                    .End()
                                    .Sequence("Sniper") // SNIPER MODE
                                        .Condition("IsASniper", t => isASniper)
                                        .Do("Sentry", t => sniperTask.Update(deltaTime))
                                    .End()
                                    .Sequence("Chase") // CHASE
                                        .Condition("CanChase", t => canChase)
                                        .Do("Chase", t => chaseTask.Update(deltaTime))
                                    .End()
                                    .Selector("Alerted") // ALERTED TASKS IN PRIORITY
                                        .Sequence("Stalk") // STALK
                                            .Condition("CanStalk", t => canStalk)
                                            .Do("Stalk", t => stalkTask.Update(deltaTime))
                                        .End()
                                        .Sequence("Search") // SEARCH
                                            .Condition("CanSearch", t => canSearch && !ShouldIgnoreSearch())
                                            .Do("Search", t => searchTask.Update(deltaTime))
                                        .End()
                                        .Sequence("Warn") // WARN
                                            .Condition("CanWarn", t => CanWarn)
                                            .Do("Warn", t => warnTask.Update(deltaTime))
                                        .End()
                                        .Sequence("Lure") // FOLLOW LURE
                                            .Condition("CanBeLured", t => canLure)
                                            .Do("Lure", t => lureTask.Update(deltaTime))
                                        .End()
                                    .End()
                                    .Selector("TaskQueueSelector")
                                        .Sequence("Converse") // CONVERSE 
                                            .Condition("InConversation", t => canConverse && converseTask.InConversation)
                                            .Do("Converse", t => converseTask.Update(deltaTime))
                                        .End()
                                        .Sequence("TaskQueue") // EXECUTES TASKS THAT GET ADDED TO THE QUEUE
                                            .Do("TaskQueue", t => UpdateTaskQueue())
                                        .End()
                                        .Sequence("Wander") // WANDER
                                        .Condition("ShouldWander", t => CanWander)
                                        .Do("Wander", t => wanderTask.Update(deltaTime))
                                        .End()
                                        .Sequence("ReturnToLeash") // RETURN TO LEASH LOCATION
                                        .Do("ReturnToLeash", t => TryReturnToLeash())
                                        .End()
                                        .Sequence("Sleep") // GO TO SLEEP
                                        .Condition("ShouldSleep", t => CanSleep && sleepTask.ShouldSleep())
                                        .Do("Sleep", t => sleepTask.Update(deltaTime))
                                        .End()
                                    .End()
                            .End()
                       .End()
                       .Build();
        }

        /// <summary>
        /// Returns Failure before Initialize. While a delay remains, it counts down and returns
        /// Success without running the tree. With AddDelayTime(0.5) and frames of 0.2, the timer
        /// goes 0.3, 0.1, -0.1, and the tree runs on the fourth call.
        /// </summary>
        public TaskTreeStatus Update(float deltaTime)
        {
            if (!initialized)
            {
                return TaskTreeStatus.Failure;
            }
            // Cached before the delay check, so the tree lambdas always see this frame's time.
            this.deltaTime = deltaTime;
            if (delayTimer > 0.0f)
            {
                delayTimer -= deltaTime;
                return TaskTreeStatus.Success;
            }
            return tree.Update(deltaTime);
        }

        /// <summary>
        /// Adds to whatever is left, including a negative remainder from the countdown. For
        /// example, -0.1 plus 0.5 gives a 0.4 second delay.
        /// </summary>
        public void AddDelayTime(float time)
        {
            delayTimer += time;
        }

        /// <summary>
        /// True only when the entity has an Interact component and its door task has a pending
        /// action. The tree's Obstacles selector negates this to pass straight through when there
        /// is none.
        /// </summary>
        public bool HasObstacles()
        {
            // Certain obstacles require all tasks to be ignored.
            // Prioritizes getting through doors above, for example.
            if (ai.HasComponent(AIComponentFlags.Interact))
            {
                if (ai.Interact.GetDoorTask().HasDoorAction())
                {
                    return true;
                }
            }
            return false;
        }

		/// <summary>
		/// Each of these getters hands out the built-in task only when Initialize created it, and
		/// otherwise returns null and false.
		/// </summary>
		public bool TryGetSleepTask(out AISleepTask task)
		{
			if (CanSleep)
			{
				task = sleepTask;
				return true;
			}
			task = null;
			return false;
		}

		public bool TryGetConverseTask(out AIConverseTask task)
		{
			if (canConverse)
			{
				task = converseTask;
				return true;
			}
            task = null;
			return false;
		}

		/// <summary>
		/// Tests the field for null rather than canChase. Both are set together in Initialize.
		/// </summary>
		public bool TryGetChaseTask(out AIChaseTask task)
		{
			if (chaseTask != null)
			{
				task = chaseTask;
				return true;
			}
            task = null;
			return false;
		}
        
		/// <summary>
		/// Clears the conversation's actions only while one is running. Otherwise this does
		/// nothing.
		/// </summary>
		public void CancelConversations()
		{
			if (canConverse && converseTask.InConversation)
			{
				converseTask.ClearActions();
			}
		}

		/// <summary>
		/// True when the current queued task is itself an AISearchTask that is searching, so the
		/// tree skips its built-in Search branch. The pattern variable hides the searchTask field
		/// here.
		/// </summary>
		public bool ShouldIgnoreSearch()
        {
            if (HasCurrentTask)
            {
                if (currentTask is AISearchTask searchTask)
                {
                    if (searchTask.IsSearching)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

		public bool TryGetSearchTask(out AISearchTask task)
		{
			if (canSearch)
			{
				task = searchTask;
				return true;
			}
            task = null;
			return false;
		}

		public bool TryGetStalkTask(out AIStalkTask task)
		{
			if (canStalk)
			{
				task = stalkTask;
				return true;
			}
            task = null;
			return false;
		}

		public bool TryGetLureTask(out AILureTask task)
        {
            if (canLure)
            {
                task = lureTask;
                return true;
            }
            task = null;
            return false;
        }

        public bool TryGetFleeTask(out AIFleeTask task)
        {
            if (canFlee)
            {
                task = fleeTask;
                return true;
            }
            task = null;
            return false;
        }

        public bool TryGetSentryTask(out AISentryTask task)
        {
            if (isASentry)
            {
                task = sentryTask;
                return true;
            }
            task = null;
            return false;
        }

        // Give it the benefit of the doubt and let the add task call do it
        private TaskTreeStatus UpdateTaskQueue()
        {
            if (!HasCurrentTask && taskList.Count > 0)
            {
                // Picks up index 0 whenever no current task is set but the queue still holds
                // tasks.
                currentTask = taskList[0];
                HasCurrentTask = true;
            }
            if (HasCurrentTask)
            {
                currentTask.Update(deltaTime);
                // Remove task when it completes
                if (currentTask.HasCompleted)
                {
                    // The completed task is taken off the front of the list.
                    taskList.RemoveAt(0);
                    if (taskList.Count > 0)
                    {
                        currentTask = taskList[0];
                    }
                    else
                    {
                        HasCurrentTask = false;
                    }
                }
                if (!HasCurrentTask)
                {
                    return TaskTreeStatus.Failure;
                }
                return TaskTreeStatus.Success;
            }
            return TaskTreeStatus.Failure;
        }

        /// <summary>
        /// A task becomes current at once when the queue is empty or its priority is strictly
        /// higher than the current one. Otherwise it is only queued. With a current priority of 2,
        /// a new task of priority 5 takes over, while a new task of priority 2 waits. Sleep and
        /// sniper tasks that would become current are applied to the built-in tasks instead and are
        /// never queued.
        /// </summary>
        public void AssignTask(AITask task)
        {
            // Comparing priority of the current task so we know whether to add directly to
            // current task or add it to queue
            if ((HasCurrentTask && task.Priority > currentTask.Priority) || taskList.Count <= 0)
            {
                if (CanSleep)
                {
                    if (task is AISleepTask sleepTask)
                    {
                        // The pattern variable is typed AISleepTask, so this resolves to the
                        // private overload below rather than recursing into this method.
                        AssignTask(sleepTask);
                        return;
                    }
                }
                if (task is AISniperTask sniperTask)
                {
                    AssignTask(sniperTask);
                    return;
                }
                // An inactive entity is set to Awake, and a sleeping one has Awake applied, before
                // the new task takes over.
                if (ai.AIMode == AIModes.Inactive)
                {
                    ai.SetMode(AIModes.Awake, true);
                }
                else if (ai.IsAsleep)
                {
                    ai.ApplyMode(AIModes.Awake, false);
                }
                currentTask = task;
                HasCurrentTask = true;
            }
            // The task is queued even when it became current. The Sort order comes from AITask's
            // own comparison.
            taskList.Add(task);
            taskList.Sort();
        }

        /// <summary>
        /// Applies the queued sleep task's settings to the built-in sleepTask field. The parameter
        /// task only supplies those values.
        /// </summary>
        private void AssignTask(AISleepTask task)
        {
            sleepTask.TrySleep(task.TrySleeping);
            sleepTask.SetSenseFlags(task.AllowedSensoryFlags);
        }

        private void AssignTask(AISniperTask task)
        {
            // The queued sniper task supplies only its config to the built-in sniper task.
            sniperTask.SetConfig(task.Config);
        }

        /// <summary>
        /// Drops the current task and the whole queue without notifying any task.
        /// </summary>
        public void ClearTasks()
        {
            if (HasCurrentTask || taskList.Count > 0)
            {
                currentTask = null;
                HasCurrentTask = false;
                taskList.Clear();
            }
        }

        public bool TryGetReactTask(out AIReactTask reactTask)
        {
            if (CanReact)
            {
                reactTask = this.reactTask;
                return true;
            }
            reactTask = null;
            return false;
        }

        /// <summary>
        /// False when this entity has no reaction task. Otherwise the result comes from the
        /// reaction task.
        /// </summary>
        public bool TrySetReaction(AIReaction reaction)
        {
            return CanReact && reactTask.TrySetReaction(reaction);
        }

        // Returns whether return is successful
        private TaskTreeStatus TryReturnToLeash()
        {
            // Returns Failure, letting the later Sleep branch run, when there is no mobility or
            // leash goal, a move action is already running, or the entity is on a nav mesh link.
            if (!ai.HasComponent(AIComponentFlags.Mobility) || !ai.Mobility.HasLeashGoal || ai.Mobility.InMoveAction || ai.Mobility.IsOnNavMeshLink)
            {
                return TaskTreeStatus.Failure;
            }
            // During a combat action the branch reports Success and holds the tree here without
            // moving.
            if (ai.HasComponent(AIComponentFlags.Combat) && ai.Combat.InAction)
            {
                return TaskTreeStatus.Success;
            }
            if (ai.HasComponent(AIComponentFlags.Think))
            {
                if (ai.Think.TryGetConverseTask(out var converse))
                {
                    if (converse.InConversation)
                    {
                        return TaskTreeStatus.Failure;
                    }
                }
            }
            // Starts the idle ambient cue only if nothing is already playing on the ambient
            // channel.
            if (ai.HasComponent(AIComponentFlags.Sound))
            {
                if (!ai.Sounds.IsChannelPlaying(EntitySoundChannels.Ambient))
                {
                    ai.Sounds.PlaySoundCue(AISoundCues.Ambient_Idle, EntitySoundChannels.Ambient);
                }
            }
			var currentGoal = ai.Mobility.MoveGoal;
			var leashGoal = ai.Mobility.LeashGoal;
			Vector3 target = leashGoal.target;
            bool isCurrentGoal = ai.Mobility.IsCurrentGoal(target);
			bool success = ai.Mobility.TryCreatePath(target, out var path);
			// Squared straight-line distance is compared with the squared stopping distance. With
			// a stopping distance of 1.5 (squared 2.25), a target 1.2 units away gives 1.44, so
			// the entity counts as almost arrived.
			float goalDistance = Vector3.SqrMagnitude(target - ai.Position);
			float stopping = ai.Mobility.StoppingDistance;
			float stoppingDistSq = ai.Mobility.StoppingDistanceSq;
			bool hasAlmostArrived = goalDistance < stoppingDistSq;
			bool hasArrived = false;
			moveGoal.target = target;
            if (success)
            {
                // Path length is compared with the unsquared stopping distance. Reaching an
                // existing goal that already targets the leash point also counts as arrival.
                hasArrived = path.length < stopping || (isCurrentGoal && ai.Mobility.HasReachedGoal);
                moveGoal.path = path;
            }
            else
            {
				// A failed path leaves an empty path on the goal. The goal still reaches Mobility
				// only in the branches below.
				moveGoal.path.Clear();
			}
            // At the leash point there are three outcomes. If a return was in progress, the entity
            // stops, faces the leash direction, clears the flag and returns Failure. If the
            // current facing differs from the leash facing, the flag is set and the next call does
            // the stop and turn. If the facing already matches, it returns Failure without issuing
            // a move.
            if (hasAlmostArrived || hasArrived)
            {
                if (returningToLeash)
                {
                    moveGoal.speed = AIMoveSpeedType.Stopped;
                    moveGoal.face.faceType = AIFaceType.SetDirection;
                    moveGoal.face.target = ai.Mobility.LeashGoal.face.target;
					returningToLeash = false;
					ai.Mobility.SetMoveGoal(moveGoal);
					return TaskTreeStatus.Failure;
				}
                else
                {
                    // Want to stop facing a specific direction after reaching location
                    if (currentGoal.face != leashGoal.face)
                    {
                        returningToLeash = true;
                    }
                    // Just conclude the sequence
                    else
                    {
						return TaskTreeStatus.Failure;
					}
                }
            }
            else 
            {
				// Still away from the leash point, so it moves at normal speed facing its
				// direction of travel. Returning Success keeps later branches from running this
				// frame.
				moveGoal.speed = AIMoveSpeedType.Normal;
				moveGoal.face.faceType = AIFaceType.MoveDirection;
				returningToLeash = true;
				ai.Mobility.SetMoveGoal(moveGoal);
			}
            return TaskTreeStatus.Success;
        }

    }
}
