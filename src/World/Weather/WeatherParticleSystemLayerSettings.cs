using System;
using UnityEngine;

namespace Elnevel.World.Weather
{
    /// <summary>
    /// Per-preset values for one weather particle layer. A positive emission rate or size
    /// overrides the layer's start value, -1 turns it off, anything else keeps the start value.
    /// </summary>
    [Serializable]
    public struct WeatherParticleSystemLayerSettings
    {
        public Color minColor;
        public Color maxColor;
        public float emissionRate;
        public float size;
    }
}
