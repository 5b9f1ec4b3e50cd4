using System;

namespace Elnevel.VFX
{
    /// <summary>
    /// How a VFX component plays.
    /// </summary>
    [Flags]
    public enum VFXComponentPlayFlags
    {
        None            = 0,
        IgnorePlay      = 1 << 0,
        IncludeChildren = 1 << 1
    }
}
