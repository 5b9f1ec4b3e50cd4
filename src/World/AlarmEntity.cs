/*
 * Models an alarm that moves between Disarmed, Armed and Triggered, plays a looping sound while
 * triggered, and persists its state through SaveLoadManager. Triggering goes through TryTrigger,
 * which refuses disarmed alarms and unpowered electrical setups, and then Trigger, which records
 * the instigator, starts the loop, raises OnTriggered and, when triggerDuration is positive,
 * starts a countdown and wakes the entity. OnUpdate runs that countdown and calls Stop, which
 * returns the alarm to Armed. Start applies startState only when LoadData has not already restored
 * a saved state, because both set HasSetup.
 */
using Elnevel.Entity;
using Elnevel.Players;
using Elnevel.Saving;
using Elnevel.Sound;
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel.World
{
    public class AlarmEntity : EntityBehaviour, ISaveComponent
    {
        /// <summary>
        /// Saved as an int in StateData, so these numeric values must stay fixed for existing saves
        /// to load into the right state.
        /// </summary>
        public enum AlarmState
        {
            None = 0,
            Disarmed = 1,
            Armed = 2,
            Triggered = 3
        }

        /// <summary>
        /// Applied in Start unless a save was loaded first; it is also the baseline ShouldSave
        /// compares against.
        /// </summary>
        [SerializeField] private AlarmState startState = AlarmState.Armed;
        /// <summary>
        /// Seconds a trigger lasts before the alarm re-arms itself. Zero or a negative value such
        /// as the default leaves it triggered until Stop or Disarm runs, because Trigger only
        /// starts the timer when this is positive.
        /// </summary>
        [SerializeField] private float triggerDuration = -1.0f;

        /// <summary>
        /// Optional; when assigned, TryTrigger refuses to trigger unless its power requirements are
        /// met.
        /// </summary>
        [SerializeField] private ElectricalBehaviour electricBehaviour = null;
        [SerializeField] private SoundSource loopSource = null;

        /// <summary>
        /// Raised with the instigator on each transition into Triggered made by Trigger; LoadData
        /// restores the state without raising it.
        /// </summary>
        [SerializeField] private UnityEvent<GameObject> OnTriggered = null;

        /// <summary>
        /// Set by both LoadData and Start so that a state restored before Start is not overwritten
        /// by startState.
        /// </summary>
        private bool HasSetup { get; set; } = false;
        private float triggerTimer = 0.0f;
        private AlarmState currentState = AlarmState.None;

        /// <summary>
        /// Last object that changed the alarm; it is passed to loopSource.Play and saved by its
        /// save id.
        /// </summary>
        private GameObject instigator = null;

        /// <summary>
        /// Written by SaveData and cast back in LoadData; the instigator is kept as a save id
        /// rather than a reference so it can be found again after a reload.
        /// </summary>
        private struct StateData
        {
            public int alarmState;
            public float triggerTimer;
            public SaveObjectId instigatorId;
        }

        private const string loadId = "alarm";
        private static PropertyName entityTypeId = new PropertyName("entity_alarm");

        public string LoadID => loadId;
        /// <summary>
        /// Nothing is written while the alarm sits in its start state, e.g. a default Armed alarm
        /// that was never triggered.
        /// </summary>
        public bool ShouldSave => currentState != startState;

        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);
        public SaveVersion SaveVersion => saveVersion;
        public SaveComponentFlags SaveFlags => SaveComponentFlags.None;

        public object SaveData()
        {
            var data = new StateData
            {
                alarmState = (int)currentState,
                triggerTimer = triggerTimer
            };

            // The instigator id is saved only when the object still exists and has a save id;
            // otherwise the default id is stored and LoadData finds nothing.
            if (instigator && SaveLoadManager.TryGetGameObjectSaveId(instigator, out var saveId))
            {
                data.instigatorId = saveId;
            }

            return data;
        }

        public void LoadData(object dataIn)
        {
            var data = (StateData)dataIn;

            // The state is set first and the instigator resolved next, so ApplyAlarmState below
            // can start the loop sound with the restored instigator.
            SetAlarmState((AlarmState)data.alarmState);
            triggerTimer = data.triggerTimer;

            if (SaveLoadManager.TryFindGameObject(data.instigatorId, out var instigator))
            {
                this.instigator = instigator;
            }

            // SetAlarmState alone has no side effects, so this call brings the loop sound in line
            // with the loaded state.
            ApplyAlarmState(currentState);

            HasSetup = true;
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();

            // Registers this behaviour as both the save object and its component.
            SaveLoadManager.AddSaveComponent(this, this);
        }

        protected override void OnPreDestroy()
        {
            SaveLoadManager.RemoveSaveObject(gameObject);
        }

        public override PropertyName GetEntityTypeId()
        {
            return entityTypeId;
        }

        private void Start()
        {
            if (!HasSetup)
            {
                SetAlarmState(startState);
                HasSetup = true;
            }
        }

        protected override void OnUpdate(float deltaTime)
        {
            // ShouldSleep keeps the entity awake only while Triggered with time left, so e.g. a
            // triggerDuration of 5 gives five seconds of countdown before the alarm re-arms.
            triggerTimer -= deltaTime;
            if (triggerTimer <= 0.0f)
            {
                // The alarm passes itself as instigator; Stop returns early unless the state is
                // Triggered.
                Stop(gameObject);
            }
        }

        protected override bool ShouldSleep()
        {
            if (currentState != AlarmState.Triggered)
            {
                return true;
            }

            if (triggerTimer > 0.0f)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Records the state only, with no sound or event; Trigger, Stop, Disarm and
        /// ApplyAlarmState add those effects.
        /// </summary>
        public void SetAlarmState(AlarmState state)
        {
            currentState = state;
        }

        /// <summary>
        /// Syncs the loop sound to a state without changing currentState or raising OnTriggered:
        /// non-triggered states stop it, and Triggered starts it with the stored instigator.
        /// </summary>
        public void ApplyAlarmState(AlarmState state)
        {
            switch (state)
            {
                case AlarmState.None:
                case AlarmState.Armed:
                case AlarmState.Disarmed:
                    if (loopSource && loopSource.IsPlaying)
                    {
                        loopSource.Stop();
                    }

                    return;

                case AlarmState.Triggered:
                    if (loopSource && !loopSource.IsPlaying)
                    {
                        loopSource.Play(instigator);
                    }

                    return;
            }
        }

        /// <summary>
        /// Armed goes through TryTrigger, so the power and state checks still apply, and Triggered
        /// goes to Stop, which re-arms. Disarmed and None change nothing but still record the
        /// instigator.
        /// </summary>
        public void ToggleAlarm(GameObject instigator)
        {
            var newState = AlarmState.None;

            this.instigator = instigator;

            switch (currentState)
            {
                case AlarmState.Armed:
                    TryTrigger(instigator);
                    break;

                case AlarmState.Triggered:
                    Stop(instigator);
                    break;
            }

            if (newState != AlarmState.None)
            {
                SetAlarmState(newState);
            }
        }

        public void TryTrigger(GameObject instigator)
        {
            // None is not rejected here, so an alarm in None can still be triggered.
            if (currentState == AlarmState.Disarmed || currentState == AlarmState.Triggered)
            {
                return;
            }

            // Without an electrical behaviour there is no power check.
            if (electricBehaviour && !electricBehaviour.HasPowerRequirements())
            {
                return;
            }

            Trigger(instigator);
        }

        /// <summary>
        /// Skips the Disarmed and power checks of TryTrigger; it refuses only an alarm that is
        /// already triggered, so OnTriggered fires once per trigger.
        /// </summary>
        public void Trigger(GameObject instigator)
        {
            if (currentState == AlarmState.Triggered)
            {
                return;
            }

            this.instigator = instigator;

            SetAlarmState(AlarmState.Triggered);

            // The IsPlaying check keeps a loop that is already running from restarting.
            if (loopSource && !loopSource.IsPlaying)
            {
                loopSource.Play(instigator);
            }

            OnTriggered?.Invoke(instigator);

            if (triggerDuration > 0.0f)
            {
                triggerTimer = triggerDuration;
                Wake();
            }
        }

        /// <summary>
        /// Always returns to Armed rather than to startState.
        /// </summary>
        public void Stop(GameObject instigator)
        {
            if (currentState != AlarmState.Triggered)
            {
                return;
            }

            this.instigator = instigator;

            SetAlarmState(AlarmState.Armed);

            if (loopSource && loopSource.IsPlaying)
            {
                loopSource.Stop();
            }
        }

        /// <summary>
        /// Works from any other state, including Triggered, and stops the loop; TryTrigger then
        /// ignores the alarm until another call changes its state.
        /// </summary>
        public void Disarm(GameObject instigator)
        {
            if (currentState == AlarmState.Disarmed)
            {
                return;
            }

            this.instigator = instigator;

            SetAlarmState(AlarmState.Disarmed);

            if (loopSource && loopSource.IsPlaying)
            {
                loopSource.Stop();
            }
        }
    }
}
