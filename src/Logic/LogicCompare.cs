/*
 * Holds a value and a compare value, both reset to inspector defaults on Start, and Compare fires
 * events for the outcome: less-than or greater-than, each followed by not-equal, or else equal
 * alone. Both values go through the save system once either differs from its start value.
 */
using Elnevel.Saving;
using UnityEngine;

namespace Elnevel.Logic
{
    public class LogicCompare : MonoBehaviour, ISaveComponent
    {
        [SerializeField] private float startValue;
        [SerializeField] private float startCompareValue;

        [Header("Events")]
        [SerializeField] private LogicEvent OnLessThan;
        [SerializeField] private LogicEvent OnEqualTo;
        [SerializeField] private LogicEvent OnNotEqualTo;
        [SerializeField] private LogicEvent OnGreaterThan;
        private static Saving.SaveVersion saveVersion = new Saving.SaveVersion(0, 0, 0);
        [System.Serializable]
        public struct StateData
        {
            public float value;
            public float compareValue;
        }
        private float value;
        private float compareValue;
        private const string loadId = "logic_compare";
        public string LoadID { get => loadId; }
        /// <summary>
        /// Floats are compared exactly. For example, a start value of 1 with the value set back to
        /// 1 saves nothing.
        /// </summary>
        public bool ShouldSave { get => value != startValue || compareValue != startCompareValue; }
        public Saving.SaveVersion SaveVersion => saveVersion;
        public Saving.SaveComponentFlags SaveFlags => Saving.SaveComponentFlags.None;

        public object SaveData()
        {
            return new StateData() { value = value, compareValue = compareValue };
        }
        public void LoadData(object dataIn)
        {
            if (dataIn is StateData)
            {
                var data = (StateData)dataIn;
                value = data.value;
                compareValue = data.compareValue;
            }
        }

        private void Awake()
        {
            Saving.SaveLoadManager.AddSaveComponent(gameObject, Saving.SaveObjectType.Logic, this);
        }

        private void Start()
        {
            value = startValue;
            compareValue = startCompareValue;
        }

        public void SetValue(float value)
        {
            this.value = value;
        }

        public void SetCompareValue(float value)
        {
            compareValue = value;
        }

        /// <summary>
        /// Uses exact float equality. For example, value 2 and compare value 5 fire OnLessThan and
        /// then OnNotEqualTo, while equal values fire only OnEqualTo. The instigator is passed
        /// through to every event.
        /// </summary>
        public void Compare(GameObject instigator)
        {
            if (value != compareValue)
            {
                if (value < compareValue)
                {
                    OnLessThan?.Invoke(instigator);
                }
                else
                {
                    OnGreaterThan?.Invoke(instigator);
                }
                OnNotEqualTo?.Invoke(instigator);
            }
            else
            {
                OnEqualTo?.Invoke(instigator);
            }
        }

        /// <summary>
        /// Removes the registration made in Awake.
        /// </summary>
        private void OnDestroy()
        {
            SaveLoadManager.RemoveSaveObject(gameObject);
        }
    }
}
