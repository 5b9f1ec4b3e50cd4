/*
 * Integer counter clamped to a configurable range that raises events when it changes and when it
 * reaches either bound, and stores its value through the save system. Awake registers it as a save
 * component when its save flag is Active, and OnDestroy unregisters it under the same condition.
 * Start resets the value to the clamped start value and makes the object itself the instigator.
 * Each mutating method records its caller as the last instigator, and the overloads without one
 * reuse the previous instigator. That instigator is passed to the bound events and saved by id.
 */
using UnityEngine;
using UnityEngine.Events;
using Elnevel.Entity;
using Elnevel.Saving;

namespace Elnevel.Logic
{
    public class LogicCounter : MonoBehaviour, ISaveComponent
    {
        [SerializeField] private int startValue = 0;
        [SerializeField] private int minValue = 0;
        [SerializeField] private int maxValue = 0;

        [Header("Events")]
        [SerializeField] private LogicEvent OnMinValue = null;
        [SerializeField] private LogicEvent OnMaxValue = null;
        [SerializeField] private UnityEvent<int> OnChangeValue = null;
        [SerializeField] private UnityEvent OnLoad = null;
        [SerializeField] private UnityEvent OnStart = null;

        private int currentValue = 0;
        private GameObject lastInstigator = null;

        public int Value => currentValue;

        private bool HasInitialized 
        { 
            get; 
            set; 
        }

        #region Save/Load

        [SerializeField] private SaveObjectRegisterFlags saveFlags = SaveObjectRegisterFlags.Active;
        private const string loadID = "logic_counter";
        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

        public string LoadID => loadID;
        /// <summary>
        /// Only a value that differs from the start value is written out.
        /// </summary>
        public bool ShouldSave => currentValue != startValue;
        public SaveVersion SaveVersion => saveVersion;
        public SaveComponentFlags SaveFlags => SaveComponentFlags.None;

        [System.Serializable]
        public struct StateData
        {
            public int value;
            public SaveObjectId instigatorId;
        }

        public object SaveData()
        {
            StateData data = new StateData();

            data.value = currentValue;

            // An instigator id is stored only for a live object other than this one that has a
            // save id; otherwise the default id is saved.
            if (lastInstigator != gameObject && lastInstigator)
            {
                SaveObjectId instigatorId;
                if (SaveLoadManager.TryGetGameObjectSaveId(lastInstigator, out instigatorId))
                {
                    data.instigatorId = instigatorId;
                }
            }

            return data;
        }

        public void LoadData(object dataIn)
        {
            if (dataIn is StateData)
            {
                StateData data = (StateData)dataIn;

                currentValue = data.value;

                GameObject result;
                // When the saved id does not resolve to an object, this object becomes the
                // instigator.
                if (SaveLoadManager.TryFindGameObject(data.instigatorId, out result))
                {
                    lastInstigator = result;
                }
                else
                {
                    lastInstigator = gameObject;
                }

                OnLoad.Invoke();
            }
        }
        #endregion

        private void Awake()
        {
            if (HasInitialized == false)
            {
                Initialize();
            }
        }

        private void Initialize()
        {
            if (saveFlags == SaveObjectRegisterFlags.Active)
            {
                SaveLoadManager.AddSaveComponent(gameObject, SaveObjectType.Logic, this);
            }
            HasInitialized = true;
        }

        private void Start()
        {
            // Clamping covers a start value outside the range, e.g. start 12 with range 0..10
            // begins at 10.
            currentValue = Mathf.Clamp(startValue, minValue, maxValue);
            lastInstigator = gameObject;

            // Event
            OnStart?.Invoke();
        }

        public void Add(int value)
        {
            Add(value, lastInstigator);
        }

        public void Add(int value, GameObject instigator)
        {
            int oldValue = currentValue;
            lastInstigator = instigator;

            // Example: range 0..10, value 8, Add(5) clamps 13 to 10, raises OnChangeValue(10) and
            // then OnMaxValue.
            currentValue = Mathf.Clamp(currentValue + value, minValue, maxValue);
            if (currentValue != oldValue)
            {
                // Event
                OnChangeValue?.Invoke(currentValue);
            }

            // Fires on every Add that ends at the maximum, even when the value was already there
            // and did not change; Add never raises OnMinValue.
            if (currentValue >= maxValue)
            {
                // Event
                OnMaxValue?.Invoke(lastInstigator);
            }
        }

        public void Set(int value)
        {
            Set(value, lastInstigator);
        }

        public void Set(int value, GameObject instigator)
        {
            int oldValue = currentValue;
            lastInstigator = instigator;

            currentValue = Mathf.Clamp(value, minValue, maxValue);
            if (currentValue != oldValue)
            {
                // Event
                OnChangeValue?.Invoke(currentValue);
            }

            // The minimum is checked first, so when min equals max only OnMinValue fires.
            if (currentValue <= minValue)
            {
                // Event
                OnMinValue?.Invoke(lastInstigator);
            }
            else if (currentValue >= maxValue)
            {
                // Event
                OnMaxValue?.Invoke(lastInstigator);
            }
        }

        public void TrySetLesserThan(int value)
        {
            TrySetLesserThan(value, lastInstigator);
        }

        public void TrySetLesserThan(int value, GameObject instigator)
        {
            TrySet(value, LogicEqualOperation.LesserThan, instigator);
        }

        public void TrySetGreaterThan(int value)
        {
            TrySetGreaterThan(value, lastInstigator);
        }

        public void TrySetGreaterThan(int value, GameObject instigator)
        {
            TrySet(value, LogicEqualOperation.GreaterThan, instigator);
        }

        public void TrySet(int value, LogicEqualOperation comparison, GameObject instigator)
        {
            // The new value is compared against the current one, so TrySetLesserThan(3) applies
            // only when 3 is below the current value.
            if (LogicMath.HasIntValue(value, currentValue, comparison))
            {
                Set(value, instigator);
            }
        }

        public void Remove(int value)
        {
            Remove(value, lastInstigator);
        }

        public void Remove(int value, GameObject instigator)
        {
            int oldValue = currentValue;
            lastInstigator = instigator;

            currentValue = Mathf.Clamp(currentValue- value, minValue, maxValue);
            if (currentValue != oldValue)
            {
                // Event
                OnChangeValue?.Invoke(currentValue);
            }

            // Like Add at the maximum, this fires at the minimum even without a change, and Remove
            // never raises OnMaxValue.
            if (currentValue <= minValue)
            {
                // Event
                OnMinValue?.Invoke(lastInstigator);
            }
        }

        /// <summary>
        /// Changes the bounds and clamps the current value silently: no change or bound events
        /// fire.
        /// </summary>
        public void SetInterval(int min, int max)
        {
            maxValue = max;
            minValue = min;
            currentValue = Mathf.Clamp(currentValue, min, max);
        }

        private void OnDestroy()
        {
            // Unregisters only when Awake actually registered this object, matching the condition
            // in Initialize.
            if (HasInitialized == true && saveFlags == SaveObjectRegisterFlags.Active)
            {
                SaveLoadManager.RemoveSaveObject(gameObject);
            }
        }

        /// <summary>
        /// Re-broadcasts the current value to OnChangeValue without modifying it.
        /// </summary>
        public void ManualOnChangeValue()
        {
            OnChangeValue?.Invoke(currentValue);
        }
    }
}
