/*
 * Holds the tuning values DynamicProbeLighting reads: update triggers, alpha and harmonic output,
 * attenuation, blocking, normalization and reflection scale. Assets of this type are created from
 * the Rendering asset menu.
 */
using NewBlood.Rendering;
using UnityEngine;
using Elnevel.World.Lighting;

namespace Elnevel.Rendering
{
    [CreateAssetMenu(fileName = "DynamicProbeLighting", menuName = "Rendering/Dynamic Probe Lighting")]
    public class DynamicProbeLightingConfig : ScriptableObject
    {
        public bool alwaysUpdate = false;
        public bool ignoreCulling = false;
        public bool selfShadow = true;

        [SerializeField]
        private bool invertBrightness = false;
        public bool InvertBrightness => invertBrightness;

        [SerializeField]
        private bool noInterpolation = false;
        public bool NoInterpolation => noInterpolation;

        [SerializeField]
        private bool ambientOnly = false;
        public bool AmbientOnly => ambientOnly;

        [SerializeField]
        private bool priorityLightOnly = false;
        public bool PriorityLightOnly => priorityLightOnly;

        [SerializeField]
        private bool addAmbientFill = false;
        public bool AddAmbientFill => addAmbientFill;

        public float brightness = 1f;
        /// <summary>
        /// Caps a single light's raw brightness and is the divisor for fading alpha.
        /// </summary>
        public float brightnessMax = -1f;

        public bool fadeAttenuation = false;
        public bool addEnvAmbient = true;
        public Color ambientFill = Color.black;

        [EnumMask]
        public LightAttenuationFlags attenuationFlags = LightAttenuationFlags.Angle | LightAttenuationFlags.Distance | LightAttenuationFlags.Block;

        [Range(0, 1)]
        public float subLightFalloff = 0.25f;

        [Header("Attenuation")]
        [SerializeField]
        private float spotlightFalloff = 1f;
        public float SpotlightFalloff => spotlightFalloff;

        [SerializeField]
        private AnimationCurve spotlightFalloffCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
        public AnimationCurve SpotlightFalloffCurve => spotlightFalloffCurve;

        [Header("Normalize")]
        public bool normalizeBrightness = false;
        /// <summary>
        /// Divisor used when normalizeBrightness is on; totals at or above it map to 1.
        /// </summary>
        public float normalizeMax = 1f;

        [Header("Block")]
        [Range(0, 1)]
        public float blockFactor = 1f;
        [Range(0, 1)]
        public float blockFalloff = 0.25f;
        public LayerMask blockLayer = LayerHelper.World;

        [Header("Reflections")]
        [SerializeField]
        private float reflectionScale = 1f;
        public float ReflectionScale => reflectionScale;
    }
}
