/*
 * Declares bit flags for action conditions and the goal point carried by a move action.
 */
using System;
using UnityEngine;

namespace Elnevel.AI
{
    public enum AIActionConditionFlags
    {
        Duration    = 1 << 0,
        Range       = 1 << 1,
        NoLOS       = 1 << 2,
        Obstacle    = 1 << 3
    }

    public struct AIMoveActionParams
    {
        public Vector3 goalPoint;
    }
}
