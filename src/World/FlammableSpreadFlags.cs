using System;

namespace Elnevel.World
{
    /// <summary>
    /// How fire spreads between flammables on contact, and between whom.
    /// </summary>
    [Flags]
    public enum FlammableSpreadFlags
    {
        Receive = 1 << 0,
        Send    = 1 << 1,
        Friends = 1 << 2,
        Enemies = 1 << 3
    }
}
