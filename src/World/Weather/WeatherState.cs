using System;

namespace Elnevel.World.Weather
{
    /// <summary>
    /// The kinds of weather falling.
    /// </summary>
    [Flags]
    public enum WeatherState
    {
        None = 0,
        Rain = 1 << 0,
        Snow = 1 << 1
    }
}
