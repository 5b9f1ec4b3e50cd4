/*
 * Serializable data for a named, timed event: a duration, a target, and UnityEvents for entering
 * and exiting.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel.Logic
{
    [Serializable]
    public class LogicSequenceEvent
    {
        public string name;
        public float duration;
        public GameObject target;
        public UnityEvent OnEnter;
        public UnityEvent OnExit;
    }
}
