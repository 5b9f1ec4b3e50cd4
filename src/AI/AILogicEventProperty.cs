/*
 * Pairs each global AI value with a toggle; AILogicEvent applies a value only when its toggle is
 * true, and otherwise the value is ignored.
 */
using UnityEngine;

namespace Elnevel.AI
{
    [System.Serializable]
    public class AILogicEventProperty
    {
        [SerializeField] private bool setGlobalAlertLevel;
        [SerializeField] private AIAlertLevel globalAlertLevel;

        [SerializeField] private bool setGlobalLostContactTime;
        /// <summary>
        /// Passed unchanged to AIManager.SetGlobalLostContactTime.
        /// </summary>
        [SerializeField] private float globalLostContactTime;


        public bool SetGlobalAlertLevel => setGlobalAlertLevel;
        public AIAlertLevel GlobalAlertLevel => globalAlertLevel;

        public bool SetGlobalLostContactTime => setGlobalLostContactTime;
        public float GlobalLostContactTime => globalLostContactTime;
    }
}
