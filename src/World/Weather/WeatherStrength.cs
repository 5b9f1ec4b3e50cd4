using System;

namespace Elnevel.World.Weather
{
    /// <summary>
    /// How strong the weather is. The values are ordered None &lt; Low &lt; Moderate &lt; Heavy.
    /// </summary>
    [Flags]
    public enum WeatherStrength
    {
        None     = 0,
        Low      = 1 << 0,
        Moderate = 1 << 1,
        Heavy    = 1 << 2
    }
}
