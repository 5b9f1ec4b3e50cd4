using System;

namespace Elnevel.World.Weather
{
    /// <summary>
    /// The parts of a weather particle system a setting applies to.
    /// </summary>
    [Flags]
    public enum WeatherParticleSystemComponent
    {
        Parent   = 1 << 0,
        Children = 1 << 1
    }
}
