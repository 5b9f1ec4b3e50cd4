using System;
using UnityEngine;

// <summary>
/// effectively a serializable data structure containing all of the data relevant 
/// to the sky
/// </summary>
namespace Elnevel.World.Weather {
    /// <summary>
    /// Copying a preset copies the colors by value but shares the skyboxMaterial reference with the
    /// original.
    /// </summary>
    [Serializable]
    public struct SkyPreset {
        // for 3D skyboxes
        public bool render3DSkybox;
        public Material skyboxMaterial;

        // gradient skybox setting
        public Color skyColor;

        //base sky colour (will tint the 3D skybox as well as the gradient skybox)
        public Color skyboxTintColor;

        // cloud and fog plane settings
        public Color cloudPlaneColor;
        public Color fogPlaneColor;

        // moon settings
        public MoonConfig moonConfig;

        // postprocessing exposure
        public float exposure;

        #region IEquatable
        public override bool Equals(object obj) //overriding the original
        {
            return base.Equals(obj);
        }

        // compares both structs based on the following properties:
        // 3D skybox toggle, skybox material, sky, tint, cloud plane and fog plane colors, moon config, exposure
        public bool Equals(SkyPreset p) {
            // skyboxMaterial uses Unity's object ==, so two presets match only when they point at
            // the same material, and a destroyed material counts as equal to null. Exposure is
            // compared exactly.
            return
                render3DSkybox == p.render3DSkybox &&
                skyboxMaterial == p.skyboxMaterial &&
                skyColor == p.skyColor &&
                skyboxTintColor == p.skyboxTintColor &&
                cloudPlaneColor == p.cloudPlaneColor &&
                fogPlaneColor == p.fogPlaneColor &&
                moonConfig == p.moonConfig &&
                exposure == p.exposure;
        }

        // compares both structs
        public static bool operator ==(SkyPreset r1, SkyPreset r2) {
            // Goes through the typed Equals above, as does !=.
            return r1.Equals(r2);
        }

        // compares both structs (opposite)
        public static bool operator !=(SkyPreset r1, SkyPreset r2) {
            return !r1.Equals(r2);
        }

        public override int GetHashCode() {
            return base.GetHashCode();
        }
        #endregion
    }
}
