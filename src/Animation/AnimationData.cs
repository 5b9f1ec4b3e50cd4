/*
 * Aim IK condition bits and blend-in and blend-out flags; only AnimationBlendFlags carries the
 * Flags attribute.
 */
using System;

namespace Elnevel.Animation
{
    public enum AimIKConditionFlags
    {
        None            = 0,
        NoUserCrouch    = 1 << 0
    }

    [Flags]
    public enum AnimationBlendFlags
    {
        None            = 0,
        BlendIn         = 1 << 0,
        BlendOut        = 1 << 1
    }
}
