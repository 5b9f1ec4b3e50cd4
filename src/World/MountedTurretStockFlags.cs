using System;

namespace Elnevel.World
{
    /// <summary>
    /// What a mounted turret is loaded with. Saved as an int.
    /// </summary>
    [Flags]
    public enum MountedTurretStockFlags
    {
        None       = 0,
        Propellant = 1 << 0,
        Ammunition = 1 << 1,
        Fuse       = 1 << 2
    }
}
