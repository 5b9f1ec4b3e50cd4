using System;

namespace Elnevel.World
{
    /// <summary>
    /// Who may use a key lock.
    /// </summary>
    [Flags]
    public enum KeyLockInstigatorFlags
    {
        None    = 0,
        Players = 1 << 0,
        AI      = 1 << 1
    }
}
