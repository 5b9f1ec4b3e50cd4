using System;

namespace Elnevel.World
{
    /// <summary>
    /// The physics states in which a flammable prop passes fire on touch.
    /// </summary>
    [Flags]
    public enum FlammablePhysicsTouchFlags
    {
        Carry  = 1 << 0,
        Thrown = 1 << 1
    }
}
