/*
 * Enums for door and conversation actions, and for attack and general action results.
 */
using UnityEngine;

namespace Elnevel.AI
{
    /// <summary>
    /// Door actions are bits that can be combined, so Open | Lock is 5, while None is 0.
    /// </summary>
    public enum AIDoorActions
    {
        None    = 0,
        Open    = 1 << 0,
        Close   = 1 << 1,
        Lock    = 1 << 2
    }

    public enum AIConverseActions
    {
        None,
        Speak,
        Listen,
        Wait
    }

    public enum AIAttackResult
    {
        None,
        Success,
        Blocked,
        Failure
    }

    public enum AIResult
    {
        None,
        Interrupted,
        Fail,
        Success
    }
}
