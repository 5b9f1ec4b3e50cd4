/*
 * Serializable settings for one LogicRelay step, with an entry condition, Duration, exit handling
 * and events.
 */
using System;
using UnityEngine;

namespace Elnevel.Logic
{
    [Serializable]
    public class LogicTaskSequenceStep
    {
        /// <summary>
        /// Wait pauses the relay after OnExit; Continue advances even without playSequentially.
        /// </summary>
        public enum ExitActions
        {
            None,
            Continue,
            Wait,
        }
        
        public string Name;
        public LogicCondition Condition;
        public float Duration;
        public bool WaitOnExit;
        public ExitActions ExitAction; 
        public LogicEvent OnEnter;
        public LogicEvent OnExit;
    }
}
