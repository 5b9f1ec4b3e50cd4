using System;

namespace Elnevel.Rendering
{
    /// <summary>
    /// What reduces a light's effect at a point.
    /// </summary>
    [Flags]
    public enum LightAttenuationFlags
    {
        Distance = 1 << 0,
        Angle    = 1 << 1,
        Block    = 1 << 2
    }
}
