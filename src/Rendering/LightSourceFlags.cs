using System;

namespace Elnevel.Rendering
{
    /// <summary>
    /// The states of a light source. Saved as an int.
    /// </summary>
    [Flags]
    public enum LightSourceFlags
    {
        None    = 0,
        Lit     = 1 << 0,
        Powered = 1 << 1,
        Burning = 1 << 2,
        Broken  = 1 << 3
    }
}
