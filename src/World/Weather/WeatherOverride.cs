using System;

namespace Elnevel.World.Weather
{
    /// <summary>
    /// A weather config that replaces another while a WeatherModifier's counter selects it, and
    /// how long the change takes.
    /// </summary>
    [Serializable]
    public class WeatherOverride
    {
        public WeatherConfig config;
        public float transitionDuration;
    }
}
