/*
 * Runs a set of LogicTasks once when the scene starts, if the startup flags, a global state value
 * and an optional condition allow it. Play either fires every task at once or starts a countdown
 * of delay seconds and then delayFrames frames. After that, OnUpdate fires each remaining task
 * once runTimer passes its own delay. With waitForLoad, Start only marks the component as waiting,
 * and OnUpdate calls Play once the start behaviour reports a loaded state. Progress is saved only
 * while tasks are pending, and LoadData rebuilds the pending list from the saved runTimer.
 */
using System.Collections.Generic;
using UnityEngine;
using Elnevel.Saving;
using Elnevel.UI;

namespace Elnevel.Logic
{
    public class LogicStart : GameLoopComponent, ISaveComponent
    {
        /// <summary>
        /// Checked without a target each time Play is tried. A false result skips the play, and
        /// with waitForLoad Play is retried on the following updates.
        /// </summary>
        [SerializeField] private LogicCondition condition;
        [SerializeField] private string globalState;
        /// <summary>
        /// GameStartupFlags.None drops this check; otherwise the start behaviour must report the
        /// flag, which defaults to NewGame.
        /// </summary>
        [SerializeField, EnumMask] private GameStartupFlags startupRequirement = GameStartupFlags.NewGame;
        [SerializeField] private float delay;
        [SerializeField] private int delayFrames;
        [SerializeField] private bool waitForLoad;
        [SerializeField] private GameObject target;
        
        [SerializeField] private LogicTask[] tasks;

        private bool isWaiting;
        private bool hasRan;
        private bool isRunning;
        /// <summary>
        /// Time since the countdown ended, advanced only while tasks are pending; compared against
        /// each task's absolute delay.
        /// </summary>
        private float runTimer;
        /// <summary>
        /// Remaining countdown in seconds, counted down from delay; unlike runTimer, it decreases.
        /// </summary>
        private float delayTimer;
        private int delayFrameCounter;
        /// <summary>
        /// Tasks still to fire. Built in Play or LoadData and reused afterwards, as
        /// HasCachedRemainingTasks records.
        /// </summary>
        private List<LogicTask> remainingTasks;
        private bool HasCachedRemainingTasks { get; set; }
        
        
        private PersistentState PersistentState => GameManager.SaveLoadManager.PersistentState;
        private GameStartBehaviour StartBehaviour => GameManager.StartBehaviour;
        

        private const string loadID = "logic_start";
        public string LoadID => loadID;
        /// <summary>
        /// Only a run with pending timed tasks is saved; one that has finished or fired instantly
        /// is not.
        /// </summary>
        public bool ShouldSave => isRunning;
        public SaveComponentFlags SaveFlags => SaveComponentFlags.None;
        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);
        public SaveVersion SaveVersion => saveVersion;

        [System.Serializable]
        public struct StateData
        {
            public bool running;
            public float delay;
            public float timer;
            public SaveObjectId targetId;
        }

        public object SaveData()
        {
            // delay stores the remaining countdown, not the configured delay.
            StateData data = new StateData() {running = isRunning, delay = delayTimer, timer = runTimer,};

            if (target && SaveLoadManager.TryGetGameObjectSaveId(target, out SaveObjectId targetId))
            {
                data.targetId = targetId;
            }

            return data;
        }

        public void LoadData(object dataIn)
        {
            if (dataIn is StateData data) 
            {
                isRunning = data.running;
                delayTimer = data.delay;
                runTimer = data.timer;

                if (SaveLoadManager.TryFindGameObject(data.targetId, out GameObject targ))
                {
                    SetTarget(targ);
                }

                int taskCount = tasks.Length;
                if (taskCount > 0)
                {
                    if (HasCachedRemainingTasks)
                    {
                        remainingTasks.Clear();
                    }
                    else
                    {
                        remainingTasks = new List<LogicTask>();
                        HasCachedRemainingTasks = true;
                    }
                    
                    for (int i = 0; i < taskCount; i++)
                    {
                        LogicTask task = tasks[i];
                        // Tasks whose delay is at or above runTimer stay pending, matching
                        // OnUpdate, which fires only when runTimer is strictly greater. Example:
                        // runTimer 1.5 with delays 0, 1 and 2 leaves only the task at 2.
                        if (runTimer <= task.delay)
                        {
                            remainingTasks.Add(task);
                        }
                    }
                }

                // Wakes the component so OnUpdate can continue the countdown or the pending tasks;
                // ShouldSleep lets it sleep again when nothing is left.
                Wake();
            }
        }

        

        protected override void OnInitialize()
        {
            base.OnInitialize();
            SaveLoadManager.AddSaveComponent(gameObject, SaveObjectType.Logic, this);
        }

        private void Start()
        {
            if (startupRequirement != GameStartupFlags.None && !StartBehaviour.HasStartupFlag(startupRequirement))
            {
                return;
            }

            // A non-empty globalState must be set in PersistentState, or the start never happens;
            // no later check is made.
            if (globalState != string.Empty && !PersistentState.IsGlobalValueSet(globalState))
            {
                return;
            }

            // Deferred start: OnUpdate calls Play once the start behaviour has a loaded state.
            if (waitForLoad)
            {
                isWaiting = true;
            }
            else
            {
                Play(target);
            }
        }

        public void SetTarget(GameObject target)
        {
            this.target = target;
        }

        /// <summary>
        /// The phases run in order: the seconds countdown, then the frame countdown, then the
        /// wait-for-load check and the pending tasks. A frame that spends time on a countdown does
        /// nothing else.
        /// </summary>
        protected override void OnUpdate(float deltaTime)
        {
            if (delayTimer > 0.0f)
            {
                delayTimer -= deltaTime;
            }
            else if (delayFrameCounter > 0)
            {
                delayFrameCounter--;
            }
            else
            {
                if (waitForLoad)
                {
                    if (!hasRan)
                    {
                        if (isWaiting)
                        {
                            if (StartBehaviour && StartBehaviour.HasLoadedState)
                            {
                                Play(target);
                                // Play leaves hasRan false when its condition fails or there are
                                // no tasks, so waiting continues and Play is tried again on the
                                // next update.
                                isWaiting = !hasRan;
                            }
                        }
                    }
                }

                if (isRunning)
                {

                    int remainCount = remainingTasks.Count;
                    if (remainCount > 0)
                    {
                        // runTimer starts counting only after the countdown, so a task with delay
                        // 2 under a start delay of 1 fires about 3 seconds after Play.
                        runTimer += deltaTime;

                        // Walking backwards keeps RemoveAt from shifting entries not yet checked,
                        // so tasks due in the same frame fire in reverse array order.
                        for (int i = remainCount - 1; i >= 0; i--)
                        {
                            LogicTask rTask = remainingTasks[i];
                            if (runTimer > rTask.delay)
                            {
                                rTask.OnActivate?.Invoke(target);
                                remainingTasks.RemoveAt(i);
                                remainCount--;

                                if (remainCount <= 0)
                                {
                                    isRunning = false;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // An empty pending list ends the run.
                        isRunning = false;
                    }
                }
            }
        }

        /// <summary>
        /// Stays awake during either countdown, while waiting for load, and while tasks are
        /// pending.
        /// </summary>
        protected override bool ShouldSleep()
        {
            if (delayTimer > 0.0f || delayFrameCounter > 0)
            {
                return false;
            }
            
            if (isWaiting)
            {
                return false;
            }
            
            if (isRunning)
            {
                return false;
            }

            return true;
        }
        
       
        /// <summary>
        /// Fires or schedules every task with the instigator. It returns early, without marking the
        /// start as done, when the condition fails or there are no tasks.
        /// </summary>
        private void Play(GameObject instigator)
        {
            if (condition && !condition.GetResult())
            {
                return;
            }
            
            int taskCount = tasks.Length;
            if (taskCount == 0)
            {
                return;
            }
            
            // With no seconds delay, no frame delay and no task with a positive delay, every task
            // fires now in array order and nothing is left running.
            if (CanPlayInstantly())
            {
                for (int i = 0; i < taskCount; i++)
                {
                    tasks[i].OnActivate?.Invoke(instigator);
                }
            }
            else
            {
                if (HasCachedRemainingTasks)
                {
                    remainingTasks.Clear();
                }
                else
                {
                    remainingTasks = new List<LogicTask>();
                    HasCachedRemainingTasks = true;
                }
                
                // Every task is queued. With no countdown, tasks due at zero or less fire
                // immediately; with a countdown, they fire on the first update after it, because
                // runTimer then exceeds their delay.
                delayTimer = delay;
                delayFrameCounter = delayFrames;
                for (int i = 0; i < taskCount; i++)
                {
                    remainingTasks.Add(tasks[i]);
                }

                if (delayTimer <= 0.0f && delayFrameCounter <= 0)
                {
                    for (int i = taskCount - 1; i >= 0; i--)
                    {
                        LogicTask task = remainingTasks[i];
                        if (task.delay <= 0.0f)
                        {
                            task.OnActivate?.Invoke(instigator);
                            remainingTasks.RemoveAt(i);
                            // taskCount now counts the tasks still pending.
                            taskCount--;
                        }
                    }
                }

                if (taskCount > 0)
                {
                    // The instigator is stored as target only when tasks remain, since OnUpdate
                    // passes target to the delayed tasks.
                    target = instigator;
                    runTimer = 0.0f;
                    isRunning = true;
                }
            }

            hasRan = true;
            Wake();
        }

        /// <summary>
        /// True only when there is neither a seconds delay nor a frame delay and no task has a
        /// positive delay.
        /// </summary>
        private bool CanPlayInstantly()
        {
            if (delay > 0.0f || delayFrames > 0)
            {
                return false;
            }

            int taskCount = tasks.Length;
            if (taskCount > 0)
            {
                for (int i = 0; i < taskCount; i++)
                {
                    if (tasks[i].delay > 0.0f)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        protected override void OnPreDestroy()
        {
            SaveLoadManager.RemoveSaveObject(gameObject);
        }
    }
}
