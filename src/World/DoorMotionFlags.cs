using System;

namespace Elnevel.World
{
    /// <summary>
    /// Which parts of the transform a door's motion drives.
    /// </summary>
    [Flags]
    public enum DoorMotionFlags
    {
        Position = 1 << 0,
        Rotation = 1 << 1
    }
}
