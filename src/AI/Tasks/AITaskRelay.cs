/*
 * Gathers AI entities from a link group, a direct array and link objects, optionally filters them,
 * and gives each one a task from the attached task creator, either at once or after a delay. Play
 * starts a run. With a positive delay it sets isRunning and wakes the component, and OnUpdate adds
 * to runTimer until it reaches delay, then assigns the tasks. ShouldSleep lets the component sleep
 * whenever no run is pending. targetList is created lazily and is shared by
 * AddTarget/RemoveTarget, the save path and task assignment. Saving stores the played and running
 * flags, the timer, target ids and the instigator id, and loading rebuilds them from the objects
 * it can still find.
 */
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Saving;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.AI.Tasks
{
    public class AITaskRelay : GameLoopComponent, ISaveComponent
    {
        [SerializeField] private AIEntityLinkGroup group;
        [SerializeField] private AIEntity[] targets;
        [SerializeField] private AIEntityLink[] links;
        [SerializeField] private AIFilterGroup filter;
        [SerializeField] private GameObject instigator;
        [SerializeField] private AITaskCreator taskBuilder;
        [SerializeField] private bool clearTasks;
        [SerializeField] private bool playOnce = true;
        [SerializeField] private bool playOnStart;
        [SerializeField] private bool playOnLoad;
        [SerializeField] private bool loop;
        [SerializeField] private float delay;
        private bool isRunning;
        private float runTimer;
        private List<AIEntity> targetList;

        /// <summary>
        /// Returns 0 until the component is initialized and the list exists, so callers never touch
        /// a null list.
        /// </summary>
        public int TargetCount
        {
            get
            {
                if (!HasInitialized || !HasCreatedTargetList)
                {
                    return 0;
                }
                return targetList.Count;
            }
        }

        private bool HasPlayed { get; set; }
        private bool HasCreatedTargetList { get; set; }

        #region ISaveComponent

        private const string loadId = "ai_relay";
        private static SaveVersion saveVersion = new(0, 0, 0);

        public string LoadID => loadId;
        /// <summary>
        /// Nothing is written until the relay has played or has a delayed run pending.
        /// </summary>
        public bool ShouldSave => isRunning || HasPlayed;
        public SaveVersion SaveVersion => saveVersion;
        public SaveComponentFlags SaveFlags => SaveComponentFlags.None;

        public struct StateData
        {
            public bool played;
            public bool running;
            public float timer;
            public SaveObjectId[] targets;
            public SaveObjectId instigatorId;
        }

        /// <summary>
        /// Slots whose entity is null or has no save id stay at the default id. Targets stay null
        /// when the component was never initialized, and LoadData reads that null as "leave the
        /// list alone".
        /// </summary>
        public object SaveData()
        {
            StateData result = new StateData();
            result.played = HasPlayed;
            result.running = isRunning;
            result.timer = runTimer;

            SaveObjectId objectId;
            if (HasInitialized)
            {
                // Creating the list here means an initialized relay always saves an array, even an
                // empty one.
                if (!HasCreatedTargetList)
                {
                    CreateTargetList();
                }

                int count = targetList.Count;
                result.targets = new SaveObjectId[count];
                if (count > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        if (targetList[i] != null)
                        {
                            if (SaveLoadManager.TryGetGameObjectSaveId(targetList[i].gameObject, out objectId))
                            {
                                result.targets[i] = objectId;
                            }
                        }
                    }
                }
            }
            else
            {
                result.targets = null;
            }

            if (instigator)
            {
                if (SaveLoadManager.TryGetGameObjectSaveId(instigator, out objectId))
                {
                    result.instigatorId = objectId;
                }
            }

            return result;
        }

        /// <summary>
        /// Restoring runTimer lets a pending delayed run continue from the saved elapsed time
        /// instead of starting over.
        /// </summary>
        public void LoadData(object dataIn)
        {
            StateData data = (StateData)dataIn;

            HasPlayed = data.played;
            isRunning = data.running;
            runTimer = data.timer;
            TryInitialize();

            GameObject gameObject;
            if (data.targets != null)
            {
                // Passing true empties any existing list first, so loaded ids replace the targets
                // instead of adding to them. Ids that no longer resolve to an AIEntity are
                // dropped.
                TryCreateTargetList(true);

                AIEntity entity;
                for (int i = 0; i < data.targets.Length; i++)
                {
                    if (SaveLoadManager.TryFindGameObject(data.targets[i], out gameObject))
                    {
                        if (gameObject.TryFindEntity<AIEntity>(out entity))
                        {
                            targetList.Add(entity);
                        }
                    }
                }
            }

            if (SaveLoadManager.TryFindGameObject(data.instigatorId, out gameObject))
            {
                instigator = gameObject;
            }
        }

        #endregion

        protected override void OnInitialize()
        {
            SaveLoadManager.AddSaveComponent(gameObject, SaveObjectType.Logic, this);

            // Overwrites the serialized reference with the creator on this same GameObject.
            this.taskBuilder = GetComponent<AITaskCreator>();
        }

        /// <summary>
        /// The clear flag only matters when the list already exists, because a new list starts
        /// empty.
        /// </summary>
        private void TryCreateTargetList(bool clear)
        {
            if (!HasCreatedTargetList)
            {
                CreateTargetList();
            }
            else
            {
                if (clear)
                {
                    targetList.Clear();
                }
            }
        }

        private void CreateTargetList()
        {
            targetList = new List<AIEntity>();
            HasCreatedTargetList = true;
        }

        private void Start()
        {
            if (playOnStart)
            {
                // Skips a relay whose played flag is already set, for example one restored from a
                // save.
                if (!HasPlayed)
                {
                    Play();
                }
            }
        }

        public override void OnLoadComplete()
        {
            if (playOnLoad)
            {
                // Play's own guards for isRunning and playOnce still apply here.
                Play();
            }
        }

        protected override void OnUpdate(float deltaTime)
        {
            if (isRunning)
            {
                runTimer += deltaTime;
                // With delay 2 and a deltaTime of 0.5 per update, runTimer reaches 2.0 on the
                // fourth update. Tasks are assigned once, and then the run ends.
                if (runTimer >= delay)
                {
                    AssignTargetTasks(instigator);
                    isRunning = false;
                }
            }
        }

        protected override bool ShouldSleep()
        {
            if (isRunning)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns early while a delayed run is pending, and also after a first play when playOnce
        /// is set.
        /// </summary>
        public void Play()
        {
            if (isRunning)
            {
                return;
            }

            if (HasPlayed && playOnce)
            {
                return;
            }

            // A delay of zero or less assigns the tasks right away, inside this call.
            if (delay > 0)
            {
                TryInitialize();
                runTimer = 0;
                isRunning = true;
                Wake();
            }
            else
            {
                AssignTargetTasks(instigator);
            }

            // Set as soon as the run is scheduled, not when the tasks are actually assigned.
            HasPlayed = true;
        }

        public void Play(GameObject instigator)
        {
            this.instigator = instigator;
            Play();
        }

        /// <summary>
        /// The count starts with the entries already in targetList (added by AddTarget or loading)
        /// and grows with each source. For example, 2 existing entries, 3 added by the group, 1
        /// non-null direct target and no links give 6.
        /// </summary>
        private void AssignTargetTasks(GameObject instigator)
        {
            TryInitialize();
            TryCreateTargetList(false);

            int totalTargetCount = targetList.Count;

            if (group)
            {
                // Uses the count the group reports adding, not a new count of the list.
                int count = group.TryAddEntityList(targetList);
                totalTargetCount += count;
            }

            int directTargetCount = targets.Length;
            if (directTargetCount > 0)
            {
                for (int i = 0; i < directTargetCount; i++)
                {
                    var entity = targets[i];
                    if (entity)
                    {
                        targetList.Add(entity);
                        totalTargetCount++;
                    }
                }
            }

            int linkTargetCount = links.Length;
            if (linkTargetCount > 0)
            {
                for (int i = 0; i < linkTargetCount; i++)
                {
                    var link = links[i];
                    if (link)
                    {
                        if (link.HasEntity)
                        {
                            targetList.Add(link.AIEntity);
                            totalTargetCount++;
                        }
                    }
                }
            }

            // Here the count is replaced by the return value of FilterList. The loop below then
            // reads that many entries from the start of targetList, so that value decides which
            // targets get tasks.
            if (filter)
            {
                // Distance checks are measured from the instigator's position, or from this
                // object's own transform when there is no instigator.
                Vector3 fromPos = instigator ? instigator.transform.position : tr.position;
                totalTargetCount = filter.FilterList(instigator, fromPos, targetList);
            }

            if (totalTargetCount > 0)
            {
                for (int i = 0; i < totalTargetCount; i++)
                {
                    AssignTask(targetList[i]);
                }
            }
        }

        /// <summary>
        /// Null and inactive entities are skipped. With clearTasks set, existing tasks are cleared
        /// even when no task builder is present.
        /// </summary>
        private void AssignTask(AIEntity ai)
        {
            if (ai == null)
            {
                return;
            }

            if (!ai.gameObject.activeSelf)
            {
                return;
            }

            if (clearTasks)
            {
                ai.Think.TaskTree.ClearTasks();
            }

            if (taskBuilder)
            {
                // Builds the task with the stored instigator field, which Play(GameObject) sets
                // before it runs.
                AITask aiTask = taskBuilder.CreateTask(ai, instigator);
                ai.Think.AssignTask(aiTask);
            }
        }

        /// <summary>
        /// Cancels a pending delayed run. The played flag stays set, so playOnce still blocks a
        /// later Play.
        /// </summary>
        public void Stop()
        {
            isRunning = false;
            SetSleeping(false);
        }

        /// <summary>
        /// Subscribes to the entity's destroy event so that a destroyed entity removes itself from
        /// the list.
        /// </summary>
        public void AddTarget(AIEntity ai)
        {
            TryInitialize();
            TryCreateTargetList(false);

            targetList.Add(ai);
            ai.OnEntityDestroy += OnEntityDestroyed;
        }

        public void RemoveTarget(AIEntity ai)
        {
            if (HasInitialized)
            {
                // The Contains check makes sure the handler is removed only for entities that are
                // actually in the list.
                if (targetList.Contains(ai))
                {
                    targetList.Remove(ai);
                    ai.OnEntityDestroy -= OnEntityDestroyed;
                }
            }
        }

        public void OnEntityDestroyed(EntityBehaviour entity)
        {
            if (entity is AIEntity aiEntity)
            {
                RemoveTarget(aiEntity);
            }
        }

        protected override void OnPreDestroy()
        {
            // Registration with the save manager happens in OnInitialize, so it is undone only if
            // initialization ran.
            if (HasInitialized)
            {
                SaveLoadManager.RemoveSaveObject(this.gameObject);
            }
        }
    }
}
