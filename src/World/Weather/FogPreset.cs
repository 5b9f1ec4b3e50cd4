using System;
using UnityEngine;

// <summary>
/// effectively a serializable data structure containing all of the data relevant 
/// to the fog weather type
/// </summary>
namespace Elnevel.World.Weather {
    /// <summary>
    /// A value type, so assigning a preset copies every field. Comparing two presets with == checks
    /// only the fields listed in Equals(FogPreset).
    /// </summary>
    [Serializable]
    public struct FogPreset {
        // master toggle
        public bool enabled;

        // builtin fog settings
        public FogMode mode;
        public Color color;
        public float density;
        public float skyboxDensity;

        #region IEquatable
        public override bool Equals(object obj) //overriding the original
        {
            return base.Equals(obj);
        }

        // compares both structs based on the following properties:
        // enabled, mode, color, density, skybox density
        public bool Equals(FogPreset p) {
            // Floats are compared exactly, so any density step counts as a change, while Unity's
            // Color == allows a tiny tolerance.
            return
                enabled == p.enabled &&
                mode == p.mode &&
                color == p.color &&
                density == p.density &&
                skyboxDensity == p.skyboxDensity;
        }

        // compares both structs
        public static bool operator ==(FogPreset f1, FogPreset f2) {
            // Routes through the typed overload, not Equals(object).
            return f1.Equals(f2);
        }

        // compares both structs (opposite)
        public static bool operator !=(FogPreset f1, FogPreset f2) {
            return !f1.Equals(f2);
        }

        public override int GetHashCode() {
            return base.GetHashCode();
        }
        #endregion

        public override string ToString() {
            return string.Format("(Enabled: {0}, Mode: {1}, Color: {2}, Density: {3})", 
                enabled, mode, color, density);
        }
    }
}
