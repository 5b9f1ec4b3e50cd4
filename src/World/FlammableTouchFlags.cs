using System;

namespace Elnevel.World
{
    /// <summary>
    /// What touching a fire does: light the toucher, or only pass contact while burning.
    /// </summary>
    [Flags]
    public enum FlammableTouchFlags
    {
        Ignite  = 1 << 0,
        Contact = 1 << 1
    }
}
