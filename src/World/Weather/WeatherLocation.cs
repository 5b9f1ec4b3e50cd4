using System;

namespace Elnevel.World.Weather
{
    /// <summary>
    /// Where weather is, seen from the player: in the player's room or outside it.
    /// </summary>
    [Flags]
    public enum WeatherLocation
    {
        None      = 0,
        InRoom    = 1 << 0,
        OutOfRoom = 1 << 1
    }
}
