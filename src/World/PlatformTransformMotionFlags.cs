using System;

namespace Elnevel.World
{
    /// <summary>
    /// Which parts of the transform a platform's motion drives. Saved as an int.
    /// </summary>
    [Flags]
    public enum PlatformTransformMotionFlags
    {
        None     = 0,
        Position = 1 << 0,
        Rotation = 1 << 1
    }
}
