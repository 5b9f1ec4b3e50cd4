/*
 * Fires OnActivate on a target each time runTimer reaches the current interval. The interval is
 * either fixed or drawn at random, and is then scaled by intervalTimeMod. Play resets the
 * counters, lets any difficulty modifiers on the same object set that scale, and picks the first
 * interval; OnUpdate picks a new one after every activation. Running ends after one activation
 * with playOnce, after activateCountMax activations when that limit is positive, or on Stop. Saved
 * state also restores whether the GameObject is active.
 */
using UnityEngine;
using Elnevel.Saving;
using Elnevel.Entity;

namespace Elnevel.Logic
{
    public class LogicTimer : GameLoopComponent, ISaveComponent
    {
        [SerializeField] private float interval = 5.0f;

        [SerializeField] private float randomTimeMin = 2.5f;
        [SerializeField] private float randomTimeMax = 5.0f;

        [SerializeField] private GameObject target;
        [SerializeField] private EntityLink targetLink;
        
        [SerializeField] private bool playOnStart;
        [SerializeField] private bool playOnce;
        [SerializeField] private bool shouldSave;
        /// <summary>
        /// runTimer starts here instead of at zero, so the first activation comes sooner: an
        /// interval of 5 with startTime 2 fires after 3 seconds.
        /// </summary>
        [SerializeField] private float startTime;
        [SerializeField] private bool randomTime;
        
        [SerializeField] private LogicEvent OnActivate;

        /// <summary>
        /// Zero or negative means no limit; activations are counted only when this is positive.
        /// </summary>
        [SerializeField] private int activateCountMax = -1;

       
        /// <summary>
        /// Difficulty field name whose float value becomes intervalTimeMod.
        /// </summary>
        private const string intervalTimeModFieldName = "intervalTimeMod";
       
        private bool hasPlayed;
        private bool isRunning;
        private float runTimer;
        /// <summary>
        /// The interval in effect, already multiplied by intervalTimeMod; saved and restored as it
        /// is.
        /// </summary>
        private float currentInterval;
        private int activateCount;

        /// <summary>
        /// Scale applied to each new interval; it is not part of the saved state.
        /// </summary>
        private float intervalTimeMod = 1.0f;
        private DifficultyObjectModifier difficultyModifier;

        public float RunTimer => runTimer;

        private const string loadId = "logic_timer";
        public string LoadID => loadId;
        public bool ShouldSave => shouldSave && (hasPlayed || isRunning);
        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);
        public SaveVersion SaveVersion => saveVersion;

        public SaveComponentFlags SaveFlags => SaveComponentFlags.None;

        [System.Serializable]
        public struct StateData
        {
            public bool active;
            public bool running;
            public bool played;
            public float timer;
            public float interval;
            public int activateCount;
            public SaveObjectId targetId;
        }

        public object SaveData()
        {
            StateData data = new StateData
            {
                active = gameObject.activeSelf,
                played = hasPlayed,
                running = isRunning,
                timer = runTimer,
                interval = currentInterval,
                activateCount = activateCount
            };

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
                gameObject.SetActive(data.active);

                hasPlayed = data.played;
                isRunning = data.running;
                runTimer = data.timer;
                currentInterval = data.interval;
                activateCount = data.activateCount;

                if (SaveLoadManager.TryFindGameObject(data.targetId, out GameObject targ))
                {
                    target = targ;
                }

                Wake();
            }
        }

        protected override void OnInitialize()
        {
            // The modifier is cached once. Without one, intervalTimeMod keeps its current value on
            // Play.
            if (TryGetComponent(out DifficultyObjectModifier modifier))
            {
                difficultyModifier = modifier;
            }

            SaveLoadManager.AddSaveComponent(gameObject, SaveObjectType.Logic, this);
        }
        
        private void Start()
        {
            if (playOnStart)
            {
                // With playOnStart and no assigned target, the timer acts on its own GameObject.
                if (target == null)
                {
                    target = gameObject;
                }

                Play(target);
            }
        }

        protected override void OnUpdate(float deltaTime)
        {
            if (isRunning)
            {
                runTimer += deltaTime;
                if (runTimer >= currentInterval)
                {
                    OnActivate.Invoke(target);
                    // Counting restarts from zero, so time past the interval is dropped: with an
                    // interval of 5, a frame landing at 5.1 loses 0.1.
                    runTimer = 0.0f;
                    if (playOnce)
                    {
                        isRunning = false;
                    }

                    // activateCount advances only under a positive limit, so with the default of
                    // -1 it stays at zero.
                    if (activateCountMax > 0)
                    {
                        activateCount++;
                        if (activateCount >= activateCountMax)
                        {
                            isRunning = false;
                        }
                    }

                    // A new interval is picked for each activation, so random timers vary every
                    // cycle and a changed intervalTimeMod takes effect here.
                    UpdateIntervalTime();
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
        /// Uses the entity behind targetLink when it has one; otherwise plays on the current
        /// target.
        /// </summary>
        public void Play()
        {
            TryInitialize();

            if (targetLink && targetLink.HasEntity)
            {
                target = targetLink.EntityBehaviour.gameObject;
            }
            
            Play(target);
        }
        
        /// <summary>
        /// Restarts the timer on the instigator. It is ignored for a playOnce timer that has
        /// already played, or when no OnActivate event is assigned. The difficulty scale is applied
        /// before the first interval is picked, so that interval already uses it.
        /// </summary>
        public void Play(GameObject instigator)
        {
            if (playOnce && hasPlayed)
            {
                return;
            }

            if (OnActivate == null)
            {
                return;
            }
            
            TryInitialize();

            target = instigator;

            ApplyDifficultyObjectModifier();
  
            UpdateIntervalTime();
            hasPlayed = true;
            isRunning = true;
            runTimer = startTime;
            activateCount = 0;
            Wake();
        }

        private void UpdateIntervalTime()
        {
            if (randomTime)
            {
                currentInterval = Random.Range(randomTimeMin, randomTimeMax);
            }
            else
            {
                currentInterval = interval;
            }
            
            currentInterval *= intervalTimeMod;
        }

        private void ApplyDifficultyObjectModifier()
        {
            if (difficultyModifier)
            {
                // GetValidModifiers fills the shared ReusableArrayHolder buffer and returns how
                // many entries are valid, so the entries are read straight away.
                var modifierCount = difficultyModifier.GetValidModifiers(ReusableArrayHolder.DifficultyModifiers);
                if (modifierCount > 0)
                {
                    for (int i = 0; i < modifierCount; i++)
                    {
                        ApplyDifficultyModifier(ReusableArrayHolder.DifficultyModifiers[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Only a field whose name equals intervalTimeModFieldName is used; when several match, the
        /// last one checked sets the scale.
        /// </summary>
        private void ApplyDifficultyModifier(DifficultyModifier modifier)
        {
            int modifierFieldCount = modifier.FieldCount;
            if (modifierFieldCount > 0)
            {
                for (int j = 0; j < modifierFieldCount; j++)
                {
                    if (modifier.TryGetFieldValue(j, out DifficultyFieldTypeValue fieldVal))
                    {
                        if (string.Equals(fieldVal.fieldName, intervalTimeModFieldName))
                        {
                            SetIntervalTimeModifier(fieldVal.floatValue);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Affects the next interval picked, not the one already counting.
        /// </summary>
        public void SetIntervalTimeModifier(float value)
        {
            intervalTimeMod = value;
        }

        /// <summary>
        /// hasPlayed stays set, so a playOnce timer remains blocked after Stop.
        /// </summary>
        public void Stop()
        {
            isRunning = false;
            SetSleeping(true);
        }

        /// <summary>
        /// Restarts counting toward the current interval without changing whether the timer runs.
        /// </summary>
        public void Clear()
        {
            runTimer = 0.0f;
        }

        protected override void OnPreDestroy()
        {
            SaveLoadManager.RemoveSaveObject(gameObject);
        }
    }
}
