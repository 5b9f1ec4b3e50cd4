/*
 * Applies a brightness, contrast and gamma adjustment to a camera's rendered image by writing
 * three computed values to a material and blitting the source image through it on each render.
 * Each value combines an Inspector slider, an externally settable mod offset and a scale factor.
 * The material is requested from PostProcessHelper.CreateMaterial on every render, passing the
 * current one back in.
 */
namespace Elnevel.Shaders
{
    using UnityEngine;

    [ExecuteInEditMode]
    public class BrightnessContrastGamma : MonoBehaviour
    {
        public float brightnessScale = 1.0f;
        public float contrastScale = 1.0f;
        public float gammaScale = 1.0f;

        [HideInInspector]
        public Shader shader;

        public Texture2D lookupTexture;

        [Range(-1f, 1f)]
        public float brightness = 0.0f;

        public float brightnessMod = 0.0f;

        [Range(-1f, 1f)]
        public float contrast = 0.0f;

        public float contrastMod = 0.0f;
        
        [Range(-1f, 1f)]
        public float gamma = 0.0f;

        public float gammaMod = 0.0f;

        private static readonly int brightnessProp = Shader.PropertyToID("_Brightness");
        private static readonly int contrastProp = Shader.PropertyToID("_Contrast");
        private static readonly int gammaProp = Shader.PropertyToID("_Gamma");
        
        private Material mat;
        private Camera cam;
        private SettingsManager settingsManager;

        /// <summary>
        /// Creates a private material used to the effect
        /// </summary>
        private void CreateResources()
        {
            if (cam == null)
            {
                cam = GetComponent<Camera>();
            }

            mat = PostProcessHelper.CreateMaterial(shader, mat);
        }

        /// <summary>
        /// Postprocess the image
        /// </summary>
        void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            CreateResources();

            // Neutral slider and mod (both 0) give 1.0; for example brightness 0.5, mod 0 and
            // scale 1 give (0.5 + 0) * 1 + 1 = 1.5. Contrast below follows the same pattern.
            mat.SetFloat(brightnessProp, (brightness + brightnessMod) * brightnessScale + 1.0f);
            mat.SetFloat(contrastProp, (contrast + contrastMod) * contrastScale + 1.0f);
            // Here gammaScale multiplies only gammaMod, and the sum is subtracted from 1: gamma
            // 0.2, mod 0.1 and scale 2 give 1 - (0.2 + 0.2) = 0.6.
            mat.SetFloat(gammaProp, 1.0f - (gamma + gammaMod * gammaScale));
            Graphics.Blit(source, destination, mat);
        }
    }
}
