// Stand-in for AlpacaIT.DynamicLighting's DynamicLight, DynamicLightType, DynamicLightManager and DynamicLightingRuntimeQuality (Dynamic Lighting package).
using UnityEngine;

namespace AlpacaIT.DynamicLighting
{
    /// <summary>The shape of a dynamic light.</summary>
    public enum DynamicLightType
    {
        Omni,
        Spot,
    }

    /// <summary>How much work the lighting system may do each frame.</summary>
    public enum DynamicLightingRuntimeQuality
    {
        Normal,
        Higher,
        Ultra,
        Ultimate,
    }

    /// <summary>A light lit by the dynamic lighting system: it holds the values set on it (nothing is drawn here).</summary>
    public partial class DynamicLight : MonoBehaviour
    {
        public Color lightColor = Color.white;
        public float lightIntensity = 2.0f;
        public Texture lightCookieTexture;
        public float lightRadius = 4.0f;
        public DynamicLightType lightType = DynamicLightType.Omni;
        public float lightCutoff = 39.0f;
        public float lightOuterCutoff = 45.0f;
    }

    /// <summary>The lighting system's global settings.</summary>
    public partial class DynamicLightManager
    {
        static DynamicLightManager instance;

        /// <summary>The one manager, made the first time it is asked for.</summary>
        public static DynamicLightManager Instance => instance ??= new DynamicLightManager();

        public DynamicLightingRuntimeQuality runtimeQuality = DynamicLightingRuntimeQuality.Higher;
    }
}
