/*
 * Runs an ordered sequence of steps against a target GameObject, optionally after a start delay,
 * and saves its progress. Play either fires every zero-duration step at once or switches to
 * Running. OnUpdate then drives UpdateSequencer, which counts the delay and then each step's
 * Duration, invoking OnExit at the end of a step and entering the next through
 * TryPlaySequenceStep. A step whose condition fails sets Interrupted, a Wait exit sets Paused
 * until Resume, and running past the last step sets Completed. Legacy LogicTask arrays are turned
 * into steps before the first play, and LoadData rebuilds the step index for saves that carry no
 * play state.
 */
using Elnevel.Entity;
using Elnevel.Saving;
using UnityEngine;

namespace Elnevel.Logic
{
    public class LogicRelay : GameLoopComponent, ISaveComponent
    {
        [SerializeField] private bool playOnStart;
        [SerializeField] private bool playOnce;
        [SerializeField] private bool shouldSave = true;
        /// <summary>
        /// When true, finishing a step moves on to the next one. When false, a step continues only
        /// if its ExitAction is Continue, and otherwise the run completes after it. It also makes
        /// the instant path in Play fire every step instead of only the one at the start index.
        /// </summary>
        [SerializeField] private bool playSequentially = true;
        /// <summary>
        /// Seconds counted by delayTimer before the first step is entered; zero or less enters the
        /// first step inside Play itself.
        /// </summary>
        [SerializeField] private float delay;
        [SerializeField] private GameObject target;
        
        [SerializeField] private LogicTaskSequenceStep[] sequenceSteps;
        
        [SerializeField] private bool debugMode;

        /// <summary>
        /// Absolute-time tasks, read only by ConvertLegacyTaskData and only when sequenceSteps is
        /// empty.
        /// </summary>
        [Header("Legacy")] 
        [SerializeField] private LogicTask[] tasks;
        
        public float Delay => delay;
        public LogicTaskSequenceStep[] SequenceSteps => sequenceSteps;

        private bool hasPlayed;
        /// <summary>
        /// Counts up from zero toward delay; while it is below delay, UpdateSequencer does nothing
        /// but advance it and runTimer.
        /// </summary>
        private float delayTimer;
        /// <summary>
        /// Time spent in the current step, reset to zero each time a step is entered.
        /// </summary>
        private float sequenceTimer;
        /// <summary>
        /// Total time since the timed Play, delay included; saved so that legacy loads can work out
        /// the step index.
        /// </summary>
        private float runTimer;
        /// <summary>
        /// True once a non-null target is known, either assigned in the inspector (set in Start) or
        /// passed to SetTarget; it makes the relay worth saving and gates writing targetId.
        /// </summary>
        private bool HasSetTarget { get; set; }
        private bool HasCachedRemainingTasks { get; set; }
        /// <summary>
        /// Set only after a conversion actually ran, so ConvertLegacyTaskData checks again on later
        /// calls when it found nothing to convert.
        /// </summary>
        private bool HasLegacyTaskData { get; set; }

        private int currentSequenceIndex;
        private LogicStates currentState;

        private const string loadID = "logic_relay";
        public string LoadID => loadID;
        /// <summary>
        /// Saved only when enabled and there is something to restore: a play that has happened, a
        /// running sequence, or a target to re-link.
        /// </summary>
        public bool ShouldSave => shouldSave && (hasPlayed || currentState == LogicStates.Running || HasSetTarget);
        public SaveComponentFlags SaveFlags => SaveComponentFlags.None;
        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);
        public SaveVersion SaveVersion => saveVersion;

        [System.Serializable]
        public struct StateData
        {
            public bool played;
            public bool running;
            /// <summary>
            /// LogicStates stored as an int. LoadData treats a value equal to LogicStates.None as a
            /// legacy save and relies on running instead.
            /// </summary>
            public int playState;
            public int sequenceIndex;
            public float delay;
            public float timer;
            public float sequenceTimer;
            public SaveObjectId targetId;
        }
        

        public object SaveData()
        {
            StateData data = new StateData()
            {
                played = hasPlayed,
                running = currentState == LogicStates.Running,
                delay = delayTimer,
                timer = runTimer,
                sequenceTimer = sequenceTimer,
                playState = (int)currentState,
                sequenceIndex = currentSequenceIndex
                
            };

            // The target is written only if it was set, still exists and the save system can give
            // it an id; otherwise targetId keeps its default.
            if (HasSetTarget && target && SaveLoadManager.TryGetGameObjectSaveId(target, out SaveObjectId targetId))
            {
                data.targetId = targetId;
            }

            return data;
        }

        public void LoadData(object dataIn)
        {
            if (dataIn is StateData data)
            {
                bool isLegacySave = data.playState == (int) LogicStates.None;

                hasPlayed = data.played;

                if (isLegacySave)
                {
                    // Legacy saves only record whether the relay was running, so anything not
                    // running resumes as Paused.
                    currentState = data.running ? LogicStates.Running : LogicStates.Paused;
                }
                else
                {
                    currentState = (LogicStates)data.playState;
                }
                
                delayTimer = data.delay;
                runTimer = data.timer;
                sequenceTimer = data.sequenceTimer;
                
                // A target is re-linked only when the stored id resolves to an object; otherwise
                // the current target is kept.
                if (SaveLoadManager.TryFindGameObject(data.targetId, out GameObject targ))
                {
                    SetTarget(targ);
                }

                // Legacy saves hold no step index, so it is recovered from runTimer by walking
                // step start times from delay; the last step whose start runTimer has reached
                // wins. Example: delay 1 and durations 2, 3, 4 give starts at 1, 3 and 6, so
                // runTimer 4 gives index 1. If runTimer is below delay, the index is left
                // unchanged.
                if (isLegacySave)
                {
                    int stepCount = sequenceSteps.Length;
                    float timer = delay;
                    for (int i = 0; i < stepCount; i++)
                    {
                        LogicTaskSequenceStep step = sequenceSteps[i];
                        if (runTimer < timer)
                        {
                            break;
                        }

                        currentSequenceIndex = i;
                        timer += step.Duration;
                    }
                }
                else
                {
                    currentSequenceIndex = data.sequenceIndex;
                }
               
                
                // Wakes the component so OnUpdate runs; ShouldSleep returns false only for
                // Running, so other restored states go back to sleep.
                Wake();
            }
        }
        
        
        protected override void OnInitialize()
        {
            base.OnInitialize();
            // Registers this component with the save system under SaveObjectType.Logic;
            // OnPreDestroy removes the registration.
            SaveLoadManager.AddSaveComponent(gameObject, SaveObjectType.Logic, this);
        }
        

        /// <summary>
        /// Turns legacy tasks with absolute delays into steps with relative durations. Each step
        /// lasts the gap since the previous task, and the task fires at the end of that gap through
        /// OnExit, or through OnEnter when the gap is zero or negative. Example: delays 0, 2 and 5
        /// give durations 0, 2 and 3, with the first task on OnEnter and the others on OnExit.
        /// </summary>
        private void ConvertLegacyTaskData()
        {
            if (HasLegacyTaskData)
            {
                return;
            }
            
            int taskCount = tasks.Length;
            if (taskCount > 0 && sequenceSteps.Length == 0)
            {
                float prevTime = 0.0f;
                float dt = 0.0f;
                sequenceSteps = new LogicTaskSequenceStep[taskCount];

                for (int i = 0; i < taskCount; i++)
                {
                    LogicTask task = tasks[i];
                    LogicTaskSequenceStep seqStep = new LogicTaskSequenceStep();
                    dt = task.delay - prevTime;
                    seqStep.Duration = dt;

                    if (dt > 0.0f)
                    {
                        seqStep.OnExit = task.OnActivate;
                    }
                    else
                    {
                        seqStep.OnEnter = task.OnActivate;
                    }
                    
                    sequenceSteps[i] = seqStep;
                    prevTime += dt;
                }

                HasLegacyTaskData = true;
            }
        }
        
        private void Start()
        {
            // Records an inspector-assigned target before any play can replace it.
            HasSetTarget = target != null;
            
            if (!HasLegacyTaskData)
            {
                ConvertLegacyTaskData();
            }

            if (playOnStart)
            {
                Play(target);
            }
        }

        protected override void OnUpdate(float deltaTime)
        {
            // Only a Running relay advances; every other state leaves the timers untouched.
            if (currentState == LogicStates.Running)
            {
                UpdateSequencer(deltaTime);
            }
        }

        private void UpdateSequencer(float deltaTime)
        {
            // runTimer advances during the delay as well, so it measures time since the timed
            // Play.
            runTimer += deltaTime;

            // Delay phase. In the frame the delay is reached, the step at currentSequenceIndex is
            // entered and the method returns, so step timing starts on the next frame and time
            // past the delay is not carried into sequenceTimer.
            if (delayTimer < delay)
            {
                delayTimer += deltaTime;
                if (delayTimer >= delay && !TryPlaySequenceStep(currentSequenceIndex))
                {
                    currentState = LogicStates.Interrupted;
                }

                return;
            }

            // An index at or past the end completes the run instead of reading a step.
            if (currentSequenceIndex >= sequenceSteps.Length)
            {
                currentState = LogicStates.Completed;
                return;
            }

            sequenceTimer += deltaTime;
            LogicTaskSequenceStep seqStep = sequenceSteps[currentSequenceIndex];

            // OnExit fires before the exit decision, so it still fires when the relay then pauses,
            // completes or is interrupted.
            if (sequenceTimer >= seqStep.Duration)
            {
                seqStep.OnExit?.Invoke(target);
                
                // Paused keeps currentSequenceIndex and sequenceTimer, and Resume uses them to
                // tell that this step already finished and to move on.
                if (seqStep.WaitOnExit || seqStep.ExitAction == LogicTaskSequenceStep.ExitActions.Wait)
                {
                    currentState = LogicStates.Paused;
                    return;
                }

                // ExitAction Continue advances even when playSequentially is false; with
                // playSequentially true, every ExitAction except Wait advances.
                if (playSequentially || seqStep.ExitAction == LogicTaskSequenceStep.ExitActions.Continue)
                {
                    int nextStepIndex = currentSequenceIndex + 1;
                    if(nextStepIndex >= sequenceSteps.Length)
                    {
                        currentState = LogicStates.Completed;
                        return;
                    }

                    
                    // A failed condition leaves currentSequenceIndex on the finished step and
                    // stops the run as Interrupted.
                    if (!TryPlaySequenceStep(nextStepIndex))
                    {
                        currentState = LogicStates.Interrupted;
                        return;
                    }
                }
                else
                {
                    // Without sequential play, the relay runs only the step it was started at.
                    currentState = LogicStates.Completed;
                }

               

                
            }
        }

        /// <summary>
        /// Enters a step unless its Condition exists and evaluates false for the target. On success
        /// the step becomes current, its timer restarts and OnEnter fires. On failure nothing
        /// changes and the caller chooses the new state.
        /// </summary>
        private bool TryPlaySequenceStep(int sequenceStepIndex)
        {
            LogicTaskSequenceStep seqStep = sequenceSteps[sequenceStepIndex];
            if (seqStep.Condition && !seqStep.Condition.GetResult(target))
            {
                return false;
            }
            
            currentSequenceIndex = sequenceStepIndex;
            sequenceTimer = 0.0f;
            seqStep.OnEnter?.Invoke(target);
            return true;
        }

        protected override bool ShouldSleep()
        {
            if (currentState == LogicStates.Running)
            {
                return false;
            }


            return true;
        }
        
        
        /// <summary>
        /// Also called from LoadData, and from Play when no target exists; passing null clears
        /// HasSetTarget.
        /// </summary>
        public void SetTarget(GameObject target)
        {
            this.target = target;
            HasSetTarget = target != null;
        }
        
        public void Play()
        {
            Play(target);
        }
        
        /// <summary>
        /// A null or destroyed entity is ignored, so no play happens without an instigator.
        /// </summary>
        public void Play(EntityBehaviour entity)
        {
            if (entity)
            {
                Play(0, entity.gameObject);
            }
        }
        
        /// <summary>
        /// The instigator overloads always start at step 0.
        /// </summary>
        public void Play(GameObject instigator)
        {
            Play(0, instigator);
        }

        public void Play(int sequenceIndex)
        {
            Play(sequenceIndex, target);
        }
        
        /// <summary>
        /// Starts the sequence at sequenceIndex. A playOnce relay that has already played ignores
        /// the call, and so does a relay with no steps, which leaves hasPlayed false. The
        /// instigator becomes the target only when no target is set, so an assigned target wins.
        /// </summary>
        public void Play(int sequenceIndex, GameObject instigator)
        {
            if (playOnce && hasPlayed)
            {
                return;
            }
            
            if (!HasLegacyTaskData)
            {
                ConvertLegacyTaskData();
            }
            
            int sequenceStepCount = sequenceSteps.Length;
            if(sequenceStepCount <= 0)
            {
                return;
            }

            if (target == null)
            {
                SetTarget(instigator);
            }

            currentSequenceIndex = sequenceIndex;
            
            
            // With no delay and no positive Duration, steps fire within this call and currentState
            // is not changed, so no update loop starts. Only OnEnter fires on this path; OnExit
            // never does.
            if (CanPlayInstantly())
            {
                if (playSequentially)
                {
                    // Each step is tried on its own, so a step whose condition fails is skipped
                    // and later steps still run.
                    for (int i = 0; i < sequenceStepCount; i++)
                    {
                        TryPlaySequenceStep(i);
                    }
                }
                else
                {
                    TryPlaySequenceStep(currentSequenceIndex);
                }
            }
            else
            {
                // Timers restart for each timed run, including after an earlier run or a load.
                delayTimer = 0.0f;
                sequenceTimer = 0.0f;
                runTimer = 0.0f;
             

                // With no delay, the first step is entered now and UpdateSequencer times it from
                // the next update; with a delay, the step is entered once delayTimer reaches
                // delay.
                if (delay <= 0.0f)
                {
                    currentState = TryPlaySequenceStep(currentSequenceIndex) ? LogicStates.Running : LogicStates.Interrupted;
                }
                else
                {
                    currentState = LogicStates.Running;
                }

                if (currentState == LogicStates.Running)
                {
                    Wake();
                }

               
            }

            // Set even when the run was interrupted or nothing fired, so playOnce blocks any later
            // Play.
            hasPlayed = true;
        }

        /// <summary>
        /// Only a Running relay pauses; the timers keep their values for Resume.
        /// </summary>
        public void Pause()
        {
            if (currentState == LogicStates.Running)
            {
                currentState = LogicStates.Paused;
            }
        }

        /// <summary>
        /// Resumes a Paused relay. If the pause came from a finished step (delay done and
        /// sequenceTimer at or past Duration), it moves to the next step as UpdateSequencer does,
        /// whatever playSequentially is. Otherwise, as after a Pause mid-step or mid-delay, it runs
        /// again from where the timers stopped.
        /// </summary>
        public void Resume()
        {
            if (currentState == LogicStates.Paused)
            {
                LogicTaskSequenceStep seqStep = sequenceSteps[currentSequenceIndex];
                if (delayTimer >= delay && sequenceTimer >= seqStep.Duration)
                {
                    int nextIndex = currentSequenceIndex + 1;
                    if (nextIndex >= sequenceSteps.Length)
                    {
                        currentState = LogicStates.Completed;
                        
                    }
                    else if(TryPlaySequenceStep(nextIndex))
                    {
                        currentState = LogicStates.Running;
                    }
                    else
                    {
                        currentState = LogicStates.Interrupted;
 
                    }
                }
                else
                {
                    currentState = LogicStates.Running;
                }

                if (currentState == LogicStates.Running)
                {
                    Wake();
                }
            }
        }

        /// <summary>
        /// True only when delay is zero or less and every step's Duration is zero or less; Play
        /// checks for an empty array before calling this.
        /// </summary>
        private bool CanPlayInstantly()
        {
            if (delay > 0.0f)
            {
                return false;
            }

            int taskCount = sequenceSteps.Length;
            if (taskCount > 0)
            {
                for (int i = 0; i < taskCount; i++)
                {
                    if (sequenceSteps[i].Duration > 0.0f)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Sets None rather than Paused, so Resume does nothing and only a new Play restarts the
        /// relay; the component is also put to sleep directly.
        /// </summary>
        public void Stop()
        {
            currentState = LogicStates.None;
            SetSleeping(true);
        }

        protected override void OnPreDestroy()
        {
            SaveLoadManager.RemoveSaveObject(gameObject);
        }
        
    }
}
