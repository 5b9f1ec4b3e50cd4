using System;

namespace Elnevel.World.Rooms
{
    /// <summary>
    /// The room layers a room belongs to, or a portal is seen from.
    /// </summary>
    [Flags]
    public enum RoomLayerFlags
    {
        None     = 0,
        Indoors  = 1 << 0,
        Outdoors = 1 << 1,
        NoSky    = 1 << 2,
        All      = Indoors | Outdoors | NoSky
    }
}
