using Elnevel.Entity;
using UnityEngine;
using UnityEngine.Events;
using Elnevel.Saving;

namespace Elnevel.AI.Tasks
{
    /// <summary>
    /// Tasks sort by priority, lowest first, through CompareTo.
    /// </summary>
    public class AITask : ISaveComponent, System.IComparable<AITask>
    {
        //events
        public UnityEvent                    OnStartTask; 
        public UnityEvent                    OnCompleteTask;
        public UnityEvent<AIEntity>          OnCompleteTaskOwner;
            
        //config
        protected AITaskConfig               taskConfig;
        //owner
        protected AIEntity                   owner;
        //creator
        protected AITaskCreator              creator;     //creator that created this task
        //priority
        protected AIPriority                 priority;
        //has started execution
        protected bool                       hasStarted;
        //has completed execution
        protected bool                       hasCompleted;
        //debug
        protected bool                       debugMode;
        //running timer
        protected float                      runTimer;
        //execution delta time
        protected float                      deltaTime;
        //current task tree node (leaf node)
        protected ITaskTreeNode              tree;

        //constructor
        public AITask(AITaskConfig config, AIEntity owner)
        {
            taskConfig = config;
            SetOwner(owner);
            OnCreated();
            tree = BuildTree();
        }
        
        //constructor - with override priority
        public AITask(AITaskConfig config, AIEntity owner, AIPriority priority)
        {
            taskConfig = config;
            this.owner = owner;
            this.priority = priority;
            
            SetOwner(owner);
            tree = BuildTree();
        }
        
        //Fields
        public AITaskCreator Creator => creator;
        
        //get/set
        public AIPriority Priority
        {
            set => priority = value;
            get => priority;
        }

        public bool HasStarted => hasStarted;
        public bool HasCompleted => hasCompleted;

        public bool DebugMode
        {
            set => debugMode = value;
            get => debugMode;
        }

        //config
        public AITaskConfig Config => taskConfig;

        //save
        public string LoadID => taskConfig.name;
        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);
        public SaveVersion SaveVersion => saveVersion;
        
        public virtual bool ShouldSave => true;
        public SaveComponentFlags SaveFlags => SaveComponentFlags.None;
        
        /// <summary>
        /// The base task saves nothing; subclasses override this with their own state.
        /// </summary>
        public virtual object SaveData()
        {
            return null;
        }

        public virtual void LoadData(object dataIn)
        {            
            return;
        }
        
        //Add complete listener
        public void AddCompleteListener(UnityAction Action)
        {
            if (OnCompleteTask == null)
            {
                OnCompleteTask = new UnityEvent();
            }
            OnCompleteTask.AddListener(Action);
        }
        
        //Clear complete event listeners
        public void ClearCompleteListeners()
        {
            if (OnCompleteTask != null)
            {
                OnCompleteTask.RemoveAllListeners();
            }
        }

        //Recieve AlertLevel Messages
        public virtual void OnAlertLevel(AIAlertLevel alertLevel) { }
        
        //Recieve MoveGoal messages
        public virtual void OnChangeMoveGoal(AIMoveGoal goal) { }
        
        //recieve flinch damage events
        public virtual void OnFlinch(DamageEventInfo damageEvent) { }
        //Recieve take damage messages
        public virtual void OnTakeDamage(DamageEventInfo damageEvent) { }
        //Recieve target enter messages
        public virtual void OnChangeTarget(GameObject target) { }
        
        //Start Event
        protected virtual void OnStartEvent()
        {
            OnStartTask?.Invoke();
        }
        
        //Pause Event
        protected virtual void OnPauseEvent() { }
        //Resume Event
        protected virtual void OnResumeEvent() { }
        
        //Complete Event
        protected virtual void OnCompleteEvent()
        {
            OnCompleteTask?.Invoke();
            OnCompleteTaskOwner?.Invoke(owner);
        }

        //Get task type - for debug only
        public virtual int GetTaskType() { return -1; }
        
        //comparison is for the purpose of sorting tasks by priority
        public int CompareTo(AITask otherTask)
        {
            if (priority > otherTask.Priority)
            {
                return 1;
            }
            
            if (priority < otherTask.Priority)
            {
                return -1;
            }

            //equal priority
            return (0);
        }

        //set owner
        public virtual void SetOwner(AIEntity ai)
        {
            owner = ai;
        }

        //set creator
        public void SetCreator(AITaskCreator creator)
        {
            this.creator = creator;
        }

        //set task config
        public void SetConfig(AITaskConfig config)
        {
            taskConfig = config;
            OnCreated();
        }

        //Get Config
        public T GetConfiguration<T>() where T : AITaskConfig
        {
            return taskConfig as T;
        }
        
        //Build task tree
        public virtual ITaskTreeNode BuildTree()
        {
            var builder = new TaskTreeBuilder();
            return tree;
        }

        //Get Priority
        public virtual AIPriority GetPriority()
        {
            return priority;
        }
        
        //start task
        public virtual void Start()
        {
            //invoke start event
            OnStartTask?.Invoke();
            
            hasStarted = true;
        }

        //update task
        public TaskTreeStatus Update(float deltaTime)
        {
            //set delta time
            this.deltaTime = deltaTime;
            return tree.Update(deltaTime);
        }

        //On Task created
        protected virtual void OnCreated()
        {
        }

        //End task
        public virtual void Complete()
        {
            hasCompleted = true;
            
            //invoke complete event
            OnCompleteTask?.Invoke();
            OnCompleteTaskOwner?.Invoke(owner);
        }

        //reset task
        public virtual void Reset()
        {
            runTimer = 0;
        }
    }
}
