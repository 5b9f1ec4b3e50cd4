using System;
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel
{
    /// <summary>
    /// Event raised by an interaction, passing the object of the instigator that caused it.
    /// </summary>
    [Serializable]
    public class InteractionEvent : UnityEvent<GameObject>
    {
    }
}
