using System;

namespace Elnevel.World
{
    /// <summary>
    /// What currently stops a door from moving. Saved as an int.
    /// </summary>
    [Flags]
    public enum DoorObstructFlags
    {
        None       = 0,
        Blocked    = 1 << 0,
        Barred     = 1 << 1,
        Locked     = 1 << 2,
        Electric   = 1 << 3,
        Barricaded = 1 << 4
    }
}
