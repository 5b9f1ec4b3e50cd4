using System;
using UnityEngine;

// <summary>
/// effectively a serializable data structure containing all of the data relevant 
/// to the rain weather type
/// </summary>
namespace Elnevel.World.Weather {
    /// <summary>
    /// Assigning a preset copies it. == compares only enabled, type, each layer's minColor and
    /// weatherElementColor.
    /// </summary>
    [Serializable]
    public struct RainPreset {
        // master toggle
        public bool enabled;
        //Type of rain
        public RainTypes type;

        // raining individual settings
        public WeatherParticleSystemLayerSettings innerRainSettings;
        public WeatherParticleSystemLayerSettings outerRainSettings;

        // raining element that is affected by lighting color
        public Color weatherElementColor;

        #region IEquatable
        public override bool Equals(object obj) //overriding the original
        {
            return base.Equals(obj);
        }

        // compares both structs based on the following properties:
        // enabled, type of rain (light, heavy, none), inner and outer rain settings' tint, weather element color
        public bool Equals(RainPreset p) {
            // Only minColor is checked on each layer, so edits to other layer settings leave two
            // presets equal and are not seen as a change.
            return 
                enabled == p.enabled && 
                type == p.type && 
                innerRainSettings.minColor == p.innerRainSettings.minColor && 
                outerRainSettings.minColor == p.outerRainSettings.minColor && 
                weatherElementColor == p.weatherElementColor;
        }

        // compares both structs
        public static bool operator ==(RainPreset r1, RainPreset r2) {
            // Uses the typed Equals, so the narrower field set above decides the result.
            return r1.Equals(r2);
        }

        // compares both structs (opposite)
        public static bool operator !=(RainPreset r1, RainPreset r2) {
            return !r1.Equals(r2);
        }

        public override int GetHashCode() {
            return base.GetHashCode();
        }
        #endregion
    }
}
