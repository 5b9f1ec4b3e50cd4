using System;

namespace Elnevel.World
{
    /// <summary>
    /// The door states in which the AI path through the door is carved out.
    /// </summary>
    [Flags]
    public enum DoorCarveFlags
    {
        Opened  = 1 << 0,
        Closed  = 1 << 1,
        Locked  = 1 << 2,
        Blocked = 1 << 3,
        Barred  = 1 << 4
    }
}
