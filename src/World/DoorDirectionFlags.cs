using System;

namespace Elnevel.World
{
    /// <summary>
    /// The motion directions a door event fires for.
    /// </summary>
    [Flags]
    public enum DoorDirectionFlags
    {
        Forward  = 1 << 0,
        Backward = 1 << 1
    }
}
