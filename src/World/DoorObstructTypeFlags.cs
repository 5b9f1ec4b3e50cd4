using System;

namespace Elnevel.World
{
    /// <summary>
    /// Which kinds of obstruction a door is set up with.
    /// </summary>
    [Flags]
    public enum DoorObstructTypeFlags
    {
        None      = 0,
        Electric  = 1 << 0,
        KeyLock   = 1 << 1,
        ComboLock = 1 << 2,
        Condition = 1 << 3,
        Barricade = 1 << 4
    }
}
