using System;

namespace Elnevel.World
{
    /// <summary>
    /// The motion phases a door event fires for.
    /// </summary>
    [Flags]
    public enum DoorEventFlags
    {
        OnMove = 1 << 0,
        OnStop = 1 << 1
    }
}
