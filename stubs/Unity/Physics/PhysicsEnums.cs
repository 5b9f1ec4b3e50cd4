// Stand-in for the UnityEngine physics enums (ForceMode, QueryTriggerInteraction, CollisionFlags, Rigidbody settings) (Unity engine).
using System;

namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0,
        Acceleration = 5,
        Impulse = 1,
        VelocityChange = 2
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    [Flags]
    public enum CollisionFlags
    {
        None = 0,
        Sides = 1,
        Above = 2,
        Below = 4
    }

    /// <summary>
    /// Unity's enums also have FreezePositionX/Y/Z, FreezeAll, Extrapolate, Continuous and
    /// ContinuousSpeculative, none defined here.
    /// </summary>
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezeRotation = 112
    }

    public enum RigidbodyInterpolation
    {
        None = 0,
        Interpolate = 1
    }

    public enum CollisionDetectionMode
    {
        Discrete = 0,
        ContinuousDynamic = 2
    }
}
