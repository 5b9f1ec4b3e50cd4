/*
 * UnityEvent carrying a GameObject, serializable so it can be assigned in the inspector.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel.Logic
{
    [System.Serializable]
    public class LogicEvent : UnityEvent<GameObject> 
    {
    }
}
