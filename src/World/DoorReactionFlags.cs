using System;

namespace Elnevel.World
{
    /// <summary>
    /// Door changes that AI notice and react to.
    /// </summary>
    [Flags]
    public enum DoorReactionFlags
    {
        None    = 0,
        Broken  = 1 << 0,
        Damaged = 1 << 1,
        Opened  = 1 << 2,
        Closed  = 1 << 3,
        Locked  = 1 << 4,
        Burning = 1 << 5
    }
}
