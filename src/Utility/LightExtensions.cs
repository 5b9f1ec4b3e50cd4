using AlpacaIT.DynamicLighting;
using Elnevel.World.Lighting;
using UnityEngine;

namespace Elnevel.Utility
{
    /// <summary>
    /// Copies Unity Light settings onto AlpacaIT DynamicLight components.
    /// </summary>
    public static class LightExtensions
    {
        /// <summary>
        /// When a LightSource is present, its primary light supplies every value. A config color
        /// takes precedence over the light's own color.
        /// </summary>
        public static void CopyTo(this Light light, DynamicLight dynamicLight)
        {
            Color color;

            if (light.TryGetComponent(out LightSource lightSource))
            {
                if (lightSource.TryGetPrimaryLight(out Light primaryLight))
                {
                    light = primaryLight;
                }

                // use color config if one is set
                if (lightSource.Config)
                {
                    color = lightSource.Config.LightColor;
                }
                else
                {
                    color = light.color;
                }
            }
            else
            {
                color = light.color;
            }

            dynamicLight.enabled = light.enabled;
            dynamicLight.lightColor = color;
            dynamicLight.lightIntensity = light.intensity;
            dynamicLight.lightCookieTexture = light.cookie;
            dynamicLight.lightRadius = light.range;

            // Every type other than spot becomes omni, including directional and area lights.
            switch (light.type)
            {
                // any non-spot light (just copy to dynamic light)
                default:
                    {
                        dynamicLight.lightType = DynamicLightType.Omni;
                        break;
                    }
                // spot light
                case LightType.Spot:
                    {
                        dynamicLight.lightType = DynamicLightType.Spot;

                        // spot angle = spot diameter, so get a circle radius by dividing it by 2
                        // from limited testing, having the cutoff angle be about 87.5% of the outer cone seems to work well
                        // I've arrived at this given a 90 outer cutoff angle (default), given these values we would get a cutoff of 78.75 (78)

                        dynamicLight.lightOuterCutoff = light.spotAngle * 0.5f;
                        // With the default 90° spot angle, the outer cutoff is 45 and the cutoff
                        // is round(39.375) = 39.
                        dynamicLight.lightCutoff = Mathf.Round((light.spotAngle * 0.5f) * 0.875f);
                        break;
                    }
            }
        }

        /// <summary>
        /// Copies the baked light output to a dynamic light for use in play mode
        /// </summary>
        /// <param name="light">The source light.</param>
        /// <param name="dynamicLight">The dynamic light receiving the values.</param>
        public static void ApplyValues(this Light light, DynamicLight dynamicLight)
        {
            dynamicLight.lightColor = light.color;
            dynamicLight.lightIntensity = light.intensity;
            dynamicLight.lightCookieTexture = light.cookie;
            dynamicLight.lightRadius = light.range;

            switch (light.type)
            {
                // any non-spot light (just copy to dynamic light)
                default:
                    {
                        dynamicLight.lightType = DynamicLightType.Omni;
                        break;
                    }
                // spot light
                case LightType.Spot:
                    {
                        dynamicLight.lightType = DynamicLightType.Spot;

                        // spot angle = spot diameter, so get a circle radius by dividing it by 2
                        // from limited testing, having the cutoff angle be about 87.5% of the outer cone seems to work well
                        // I've arrived at this given a 90 outer cutoff angle (default), given these values we would get a cutoff of 78.75 (78)
                        dynamicLight.lightOuterCutoff = light.spotAngle * 0.5f;
                        // With the default 90° spot angle this gives an outer cutoff of 45 and a
                        // cutoff of round(39.375) = 39.
                        dynamicLight.lightCutoff = Mathf.Round((light.spotAngle * 0.5f) * 0.875f);
                        break;
                    }
            }
        }
    }
}
