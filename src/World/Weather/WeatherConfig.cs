/*
 * Holds one weather setup as an editor asset: fog, rain and snow presets, default water, thunder,
 * sky, environment and rain overlays, AI sense modifiers and ambient light. Most settings are
 * private serialized fields exposed through read-only properties, so other code can read them but
 * not reassign them at runtime. The sky colours, skybox material, moon settings and 3D skybox flag
 * are not stored on this asset; they are read from the assigned sky preset whenever they are
 * accessed.
 */
using Elnevel.Physics;
using Elnevel.AI;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Serialization;

namespace Elnevel.World.Weather
{
    /// <summary>
    /// Adds a "Weather/Weather Config" entry to the editor's Create menu, and new assets default to
    /// the name "Weather".
    /// </summary>
    [CreateAssetMenu(fileName = "Weather", menuName = "Weather/Weather Config")]
    public class WeatherConfig : ScriptableObject
    {
        [Header("Fog")]
        public FogPreset fog;

        [Tooltip("This fog preset will replace the one above if there is rain present in the global config. Used for interior weather config so we don't have to make new ones specific to rain.")]
        public FogPreset indoorRainFog;

        [Header("Rain/Snow")]
        public RainPreset rain;

        public SnowPreset snow;

        public WaterConfig defaultWater;

        [Header("Thunder")]
        [SerializeField] private ThunderPreset thunder;

        /// <summary>
        /// The preset is serialized privately, so it can be set in the inspector but code can only
        /// read it.
        /// </summary>
        public ThunderPreset Thunder => thunder;

        [Header("Sky")]
        [SerializeField]
        [Tooltip("Should the Global Sky Preset be used on this weather config")]
        private bool allowSkyGlobalOverride = true;

        /// <summary>
        /// Defaults to true, so new configs accept the global sky preset unless this is switched
        /// off.
        /// </summary>
        public bool AllowSkyGlobalOverride => allowSkyGlobalOverride;

        [SerializeField]
        private SkyPreset skyPreset;

        /// <summary>
        /// Each of these reads the matching field of skyPreset on every access, so skyPreset must
        /// be assigned before any of them are used.
        /// </summary>
        public bool Render3DSkybox => skyPreset.render3DSkybox;
        public SkyPreset Sky => skyPreset;
        public Color SkyColor => skyPreset.skyColor;
        public Color SkyboxTintColor => skyPreset.skyboxTintColor;
        public Color FogPlaneColor => skyPreset.fogPlaneColor;
        public Color CloudPlaneColor => skyPreset.cloudPlaneColor;
        public Material SkyboxMaterial => skyPreset.skyboxMaterial;
        public MoonConfig MoonConfig => skyPreset.moonConfig;

        [Header("Environment Overlay")]
        [SerializeField] private bool enableEnvironmentOverlay;
        public bool EnableEnvironmentOverlay => enableEnvironmentOverlay;
        [SerializeField] private Texture2D environmentOverlayTexture;
        public Texture2D EnvironmentOverlayTexture => environmentOverlayTexture;
        [SerializeField] private Texture2D environmentOverlayNoiseTexture;
        public Texture2D EnvironmentOverlayNoiseTexture => environmentOverlayNoiseTexture;

        [Header("Rain Overlay")]
        [SerializeField] private bool enableRainOverlay;
        public bool EnableRainOverlay => enableRainOverlay;
        [SerializeField] private Texture2D rainOverlayTexture;
        public Texture2D RainOverlayTexture => rainOverlayTexture;
        /// <summary>
        /// Uses Unity's texture scale and offset layout, with x and y as tiling and z and w as
        /// offset. The default (1, 1, 0, 0) leaves the texture unscaled and unshifted.
        /// </summary>
        [SerializeField] private Vector4 rainOverlayTexture_ST = new Vector4(1, 1, 0, 0);
        public Vector4 RainOverlayTexture_ST => rainOverlayTexture_ST;
        [SerializeField] private Color rainOverlayColor = Color.black;
        public Color RainOverlayColor => rainOverlayColor;

        [Header("AI")]
        [SerializeField] private AISenseModifierConfig aiSenseModifier;
        public AISenseModifierConfig AISenseModifier => aiSenseModifier;

        /// <summary>
        /// The ambient colour defaults to black and the brightness multiplier defaults to 1.
        /// </summary>
        public Color ambientColor = Color.black;
        public float ambientBrightness = 1f;
    }
}
