using System;

namespace Elnevel.Physics
{
    /// <summary>
    /// The door motion a door blocker stops: opening or closing.
    /// </summary>
    [Flags]
    public enum DoorBlockFlags
    {
        Open  = 1 << 0,
        Close = 1 << 1
    }
}
