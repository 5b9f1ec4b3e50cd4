using System;

namespace Elnevel.World.Lighting
{
    /// <summary>
    /// What changed in a light source this frame.
    /// </summary>
    [Flags]
    public enum LightSourceUpdateFlags
    {
        None       = 0,
        Brightness = 1 << 0,
        Animation  = 1 << 1
    }
}
