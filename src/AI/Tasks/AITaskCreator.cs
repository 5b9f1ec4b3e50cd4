/*
 * Turns a scene object's inspector settings into a runtime AI task and hands it to an AI. The
 * creator registers itself with the game's AI manager on Awake and unregisters on OnDestroy.
 * AssignTask resolves an AI from a game object or takes one directly, calls CreateTask, and passes
 * a non-null result to the AI's Think component. CreateTask switches on the configured task type
 * and builds the matching task with that type's config and only the settings relevant to it. It
 * then stamps the shared priority, creator reference, events and debug flag onto the result.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel.AI.Tasks
{
    using Elnevel.Entity.AI;
    using Elnevel.Entity;

    //Object that can hold a behaviour for an AI
    public class AITaskCreator : MonoBehaviour
    {
        /// <summary>
        /// Panic has no case in CreateTask, so selecting it falls to the default branch and
        /// produces no task.
        /// </summary>
        public enum TaskTypes
        {
            //motion
            Move,
            Face,
            
            //looking
            Watch,
            Patrol,
            
            //unaware states
            Search,
            Panic,

            //combat states
            Attack,
            Sleep,
            Wander,
            Sniper,
        }

        [System.Serializable]
        public class TaskSetup
        {
            public AIWaypointPath path;
            public AIWaypointPathParams pathParams;
        }
        
        //const
        private const string idFormat = "{0}_{1}";

        //ID
        public string TaskID
        {
            // The id combines the object name with its current world position, so two creators
            // with the same name differ only if they sit at different positions, and moving the
            // object changes its id.
            get
            {
                var go = this.gameObject;
                var pos = go.transform.position;
                return string.Format(idFormat, name, pos.ToString());
            }
        }
        
        [SerializeField] private TaskTypes            taskType;
        [SerializeField] private AIPriority           priority;
        //Config
        [SerializeField] private bool                 debugMode;

        [SerializeField] private AITaskConfig taskConfig;
        [SerializeField]  private AIMoveConfig        moveConfig;
        [SerializeField] private AIWatchConfig        watchConfig;
        [SerializeField]  private AIPatrolConfig      patrolConfig;
        [SerializeField] private AISearchTaskConfig   searchConfig;
        [SerializeField] private AIAttackTaskConfig   attackConfig;
        [SerializeField] private AISleepConfig        sleepConfig;
        [SerializeField] private AIWanderConfig       wanderConfig;
        [SerializeField] private AISniperConfig       sniperConfig;

        [SerializeField] private bool                 instant;
        [SerializeField] private float                radiusModifier = 1;
        [SerializeField] private Vector3              positionOffset;

        /// <summary>
        /// Watch passes this value on unconditionally, while Search only applies it when it is
        /// greater than 0.
        /// </summary>
        [SerializeField] private float                duration;          //time to watch something or search for, typically 0 and requires ai > task to modify values seamlessly

        [SerializeField] private AIMoveSpeedType      speedType          = AIMoveSpeedType.Normal;

        [SerializeField] private AIWaypointPathParams waypointPathParams = AIWaypointPathParams.Default;
        
        [SerializeField] private bool                 forceNoTarget;
        [SerializeField] private GameObject           target;
        /// <summary>
        /// Passed to the attack task as its give-up time; this creator reads it nowhere else.
        /// </summary>
        [SerializeField] private float                taskDuration       = -1.0f;        //when less than 0 this is unused
        [SerializeField, EnumMask] private AISensoryTypeFlags  senseFlags;
        //waypoint - search, move, watch
        [SerializeField] private AIWaypoint           waypoint;
        //patrol - patrol waypoint path
        [SerializeField] private AIWaypointPath       waypointPath;
        //should this task ignore search or apply leash
        [SerializeField] private AITaskConfigOptionBoolFlags applyLeash;
        [SerializeField] private bool                 ignoreSearch;
        [SerializeField] private bool                 turretMode;

        [SerializeField] private float freeKnowledgeTime;
        [SerializeField] private string combatSequenceId;
        
        [SerializeField] private UnityEvent                  OnStartTask;
        [SerializeField] private UnityEvent                  OnCompleteTask;
        [SerializeField] private UnityEvent<AIEntity>        OnCompleteTaskOwner;
        
        //get/set
        public GameObject Target => target;
        public UnityEvent CompleteEvent => OnCompleteTask;

        #region MonoBehaviour

        /// <summary>
        /// Registration with the AI manager here is matched by removal in OnDestroy.
        /// </summary>
        void Awake()
        {
            GameManager.AIManager.AddTaskCreator(this);
        }

        #endregion

        public void AssignTask(GameObject target)
        {
            // A null target, or an object with no AI entity, is ignored without assigning
            // anything.
            if (target)
            {
                if (target.TryFindEntity(out AIEntity ai))
                {
                    AssignTask(ai);
                }
            }
        }
        
        /// <summary>
        /// Passes the creator's own target field as the instigator, so on this path the task target
        /// is that field even when it is null; a null task, as from the Panic type, is not
        /// assigned.
        /// </summary>
        public void AssignTask(AIEntity ai)
        {
            //get task from creator
            var task = CreateTask(ai, target);
            if (task != null)
            {
                //assign task to AI
                ai.Think.AssignTask(task);
            }
        }

        public void SetTaskTurretMode(bool turretMode)
        {
            this.turretMode = turretMode;
        }

        /// <summary>
        /// When the creator has no target, the instigator is used as the target of the task
        /// being created.
        /// </summary>
        public AITask CreateTask(AIEntity ai, GameObject instigator)
        {
            //initially use the target from the creator..
            var target = this.target != null ? this.target : instigator;

            AITask newTask;
            switch (taskType)
            {
                case TaskTypes.Move:

                    var move = new AIMoveTask(moveConfig, ai);
                    move.SetWaypoint(waypoint, positionOffset);

                    //set apply leash
                    if (applyLeash != AITaskConfigOptionBoolFlags.Default)
                    {
                        // Default leaves the move task's own leash setting; True or False
                        // overrides it.
                        move.SetApplyLeash(applyLeash == AITaskConfigOptionBoolFlags.True);
                    }

                    newTask = move;
                    
                    break;

                case TaskTypes.Face:

                    var face = new AIFaceTask(moveConfig, ai);
                    // Face reads the waypoint's position without a check, so this type expects a
                    // waypoint to be assigned.
                    face.SetFaceGoal(new AIFaceGoal(AIFaceType.SetPosition, waypoint.Position));

                    newTask = face;
                    
                    break;
                
                case TaskTypes.Watch:

                    var watch = new AIWatchTask(watchConfig, ai);
                    watch.SetPath(waypointPath, waypointPathParams);
                    watch.SetIgnoreSearch(ignoreSearch);
                    watch.SetWatchDuration(duration);

                    newTask = watch;
                    
                    break;

                case TaskTypes.Patrol:

                    var patrol = new AIPatrolTask(patrolConfig, ai);
                    patrol.SetPath(waypointPath, waypointPathParams, speedType, positionOffset);

                    newTask = patrol;
                    break;

                case TaskTypes.Search:

                    // If Think returns a search task, its config is written into this creator's
                    // searchConfig field, so the new search uses it and later calls from this
                    // creator start from that config too.
                    if (ai.Think.TryGetSearchTask(out var task))
                    {
                        searchConfig = task.Config as AISearchTaskConfig;
                    }
                    
                    var search = new AISearchTask(searchConfig, ai);

                    //set search parameters
                    if (duration > 0)
                    {
                        search.SetSearchTimeMax(duration);
                    }

                    // The target here may be the instigator when the creator has no target of its
                    // own.
                    if (target)
                    {
                        search.SetSearchTarget(target);
                    }

                    search.SetSearchWaypoint(waypoint);
                        
                    newTask = search;
                    
                    break;
                
                case TaskTypes.Attack:

                    var attack = new AIAttackTask(attackConfig, ai);
                    
                    // Turret mode is only pushed to the AI when enabled; false leaves the AI's
                    // current setting as it is.
                    if (turretMode)
                    {
                        ai.Think.SetTurretMode(turretMode);
                    }

                    //assign fixed target/waypoint.
                    if (!forceNoTarget)
                    {
                        //Set Waypoint
                        if (waypoint)
                        {
                            // With a waypoint assigned it is passed alongside the target; the
                            // target may still be null when neither the creator nor the instigator
                            // supplied one.
                            attack.SetTarget(target, waypoint);
                        }
                        else
                        {
                            attack.SetTarget(target);
                        }
                    }

                    //Set custom sequence - combat sequences are defined in the ai controller - but all these task types share the same config, so this is the best way of separating sequences between them!
                    if(combatSequenceId != string.Empty && ai.Combat.TryGetSequence(combatSequenceId, out AICombatSequence sequence))
                    {
                        // Only a sequence id found in the AI's combat component sets a sequence on
                        // the task; an unknown id sets nothing.
                        attack.SetSequence(sequence);
                    }

                    // Offset, give-up time and free knowledge time are applied to every attack
                    // task regardless of forceNoTarget.
                    attack.SetOffset(positionOffset);
                    attack.SetTimeUntilGiveUpAttack(taskDuration);
                    attack.SetFreeKnowledgeTime(freeKnowledgeTime);
                    
                    newTask = attack;
                    
                    break;

                case TaskTypes.Sleep:

                    var sleep = new AISleepTask(sleepConfig, ai);
                    
                    //only assign if it has any value
                    if (senseFlags != AISensoryTypeFlags.None)
                    {
                        sleep.SetSenseFlags(senseFlags);
                    }

                    // TrySleep(true) is always requested; instant additionally calls
                    // SetSleep(true, false) afterwards.
                    sleep.TrySleep(true);

                    if (instant)
                    {
                        sleep.SetSleep(true, false);
                    }

                    newTask = sleep;
                    
                    break;

                case TaskTypes.Wander:

                    var wander = new AIWanderTask(wanderConfig, ai);

                    if (waypoint)
                    {
                        wander.SetWaypoint(waypoint);
                    }

                    // The radius modifier is always applied and defaults to 1 from the inspector
                    // field.
                    wander.SetRadiusModifier(radiusModifier);
                    
                    newTask = wander;
                    
                    break;
                
                case TaskTypes.Sniper:
                    
                    var sniper = new AISniperTask(sniperConfig, ai);

                    newTask = sniper;
                    
                    break;
                
                default:
                    // Only reached for a type without a case, such as Panic, and skips the common
                    // setup below.
                    return null;
            }

            // The inspector priority overwrites whatever the task's constructor set.
            if (newTask != null)
            {
                //Set priority
                newTask.Priority = priority;
                
                //Set creator for referencing at a later date
                newTask.SetCreator(this);

                //Assign optional Start Event
                if (OnStartTask != null)
                {
                    // The task receives the creator's UnityEvent instances themselves, so every
                    // task made by this creator shares them, and listeners added through one
                    // task's AddCompleteListener also land on the creator's event.
                    newTask.OnStartTask = OnStartTask;
                }
                
                //Assign optional Complete Event
                if (OnCompleteTask != null)
                {
                    newTask.OnCompleteTask = OnCompleteTask;
                }

                //Assign optional Entity Complete Event
                if (OnCompleteTaskOwner != null)
                {
                    newTask.OnCompleteTaskOwner = OnCompleteTaskOwner;
                }

                //assign debug mode
                if (debugMode)
                {
                    // Debug mode is only ever switched on here; a false inspector value leaves the
                    // task's default.
                    newTask.DebugMode = debugMode;
                }
            }
            
            return newTask;
        }

        #region MonoBehaviour

        void OnDestroy()
        {
            GameManager.AIManager.RemoveTaskCreator(this);
        }

        #endregion
    }
}
