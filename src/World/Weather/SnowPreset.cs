using System;
using UnityEngine;

// <summary>
/// effectively a serializable data structure containing all of the data relevant 
/// to the snow weather type
/// </summary>
namespace Elnevel.World.Weather {
    /// <summary>
    /// Assigning a preset copies its fields. == compares only enabled, type, each layer's minColor
    /// and weatherElementColor.
    /// </summary>
    [Serializable]
    public struct SnowPreset {
        // master toggle
        public bool enabled;
        //Type of snow
        public SnowTypes type;

        //snow particle system individual settings
        //this particular element has two "layers":
        // - the smaller flakes falling close by (inner layer)
        // - the larger slower flakes falling further away (outer layer)
        public WeatherParticleSystemLayerSettings innerSnowSettings;
        public WeatherParticleSystemLayerSettings outerSnowSettings;

        //weather element whose colour is assigned by the lighting manager
        public Color weatherElementColor;

        #region IEquatable
        public override bool Equals(object obj) //overriding the original
        {
            return base.Equals(obj);
        }

        // compares both structs based on the following properties:
        // enabled, type of snow, inner and outer snow settings' tint, weather element color
        public bool Equals(SnowPreset p) {
            // Only minColor is checked on each layer, so changes to any other layer setting do not
            // make two presets unequal.
            return 
                enabled == p.enabled && 
                type == p.type && 
                innerSnowSettings.minColor == p.innerSnowSettings.minColor && 
                outerSnowSettings.minColor == p.outerSnowSettings.minColor && 
                weatherElementColor == p.weatherElementColor;
        }

        // compares both structs
        public static bool operator ==(SnowPreset r1, SnowPreset r2) {
            // Uses the typed Equals, so the rule above applies to == and != alike.
            return r1.Equals(r2);
        }

        // compares both structs (opposite)
        public static bool operator !=(SnowPreset r1, SnowPreset r2) {
            return !r1.Equals(r2);
        }

        public override int GetHashCode() {
            return base.GetHashCode();
        }
        #endregion
    }
}
