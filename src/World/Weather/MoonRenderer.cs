/*
 * Applies a MoonConfig to four renderer groups and one light source. SetConfiguration first shows
 * or hides the groups, depending on whether a config was given. It then writes each layer's base
 * and emission colours and sets the light colour. Slots left unassigned are skipped. A null config
 * hides the groups and leaves their colours and the light as they were.
 */
using UnityEngine;
using Elnevel.Rendering;
using Elnevel.World.Lighting;

namespace Elnevel.World.Weather
{
    public class MoonRenderer : MonoBehaviour
    {
        [SerializeField]
        private RendererGroup surfaceRenderer;
        [SerializeField]
        private RendererGroup innerGlowRenderer;
        [SerializeField]
        private RendererGroup outerGlowRenderer;
        [SerializeField]
        private RendererGroup cloudsRenderer;

        [SerializeField]
        private LightSource lightSource;

        private MoonConfig currentConfig;

        /// <summary>
        /// The shader property IDs are looked up once for the class and reused for every call.
        /// </summary>
        static int colorId = Shader.PropertyToID("_Color");
        static int emissionColorId = Shader.PropertyToID("_EmissionColor");

        public void SetConfiguration(MoonConfig moonConfig)
        {
            // Visibility is set before the colours, so when the config is null the groups are
            // hidden and nothing after this changes.
            SetRendered(moonConfig != null);

            currentConfig = moonConfig;

            if (moonConfig)
            {
                if (surfaceRenderer)
                {
                    surfaceRenderer.SetMaterialColor(colorId, moonConfig.SurfaceColor);
                    surfaceRenderer.SetMaterialColor(emissionColorId, moonConfig.SurfaceEmissionColor);
                }

                if (innerGlowRenderer)
                {
                    innerGlowRenderer.SetMaterialColor(colorId, moonConfig.InnerGlowColor);
                    innerGlowRenderer.SetMaterialColor(emissionColorId, moonConfig.InnerGlowEmissionColor);
                }

                if (outerGlowRenderer)
                {
                    outerGlowRenderer.SetMaterialColor(colorId, moonConfig.OuterGlowColor);
                    outerGlowRenderer.SetMaterialColor(emissionColorId, moonConfig.OuterGlowEmissionColor);
                }

                if (cloudsRenderer)
                {
                    cloudsRenderer.SetMaterialColor(colorId, moonConfig.CloudColor);
                    cloudsRenderer.SetMaterialColor(emissionColorId, moonConfig.CloudEmissionColor);
                }

                if (lightSource)
                {
                    lightSource.SetLightColor(moonConfig.LightSourceColor);
                }
            }
        }

        /// <summary>
        /// Changes only the four renderer groups; the light source is not switched here.
        /// </summary>
        public void SetRendered(bool rendered)
        {
            if (surfaceRenderer)
            {
                surfaceRenderer.SetRendered(rendered);
            }

            if (innerGlowRenderer)
            {
                innerGlowRenderer.SetRendered(rendered);
            }

            if (outerGlowRenderer)
            {
                outerGlowRenderer.SetRendered(rendered);
            }

            if (cloudsRenderer)
            {
                cloudsRenderer.SetRendered(rendered);
            }
        }
    }
}
