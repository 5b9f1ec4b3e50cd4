using System;

namespace Elnevel.VFX
{
    /// <summary>
    /// How a VFX component stops.
    /// </summary>
    [Flags]
    public enum VFXComponentStopFlags
    {
        Stop         = 1 << 0,
        StopAndClear = 1 << 1,
        TrueStop     = 1 << 2,
        KillChildren = 1 << 3
    }
}
