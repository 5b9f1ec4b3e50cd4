using System;

namespace Elnevel.Rendering
{
    /// <summary>
    /// What probe lighting writes to the renderers.
    /// </summary>
    [Flags]
    public enum ProbeRenderingFlags
    {
        SphericalHarmonics = 1 << 0,
        Alpha              = 1 << 1
    }
}
