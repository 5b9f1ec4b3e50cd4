using System;

namespace Elnevel.World.Lighting
{
    /// <summary>
    /// What a light source needs to be lit.
    /// </summary>
    [Flags]
    public enum LightSourceRequirementFlags
    {
        Power = 1 << 0,
        Fire  = 1 << 1
    }
}
