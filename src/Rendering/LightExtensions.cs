/*
 * Computes point light attenuation from the ratio of squared distance to squared range.
 */
using UnityEngine;

namespace Elnevel.Rendering
{
    public static class LightExtensions
    {
        public static float GetPointLightDistanceFalloff(float distanceSq, float rangeSq)
        {
            float falloff = Mathf.Clamp01(distanceSq / rangeSq);
            // For f = d² / r², f = 0 gives 1 and f = 0.5 gives 1 / 13.5 = 0.074. From f = 0.75 the
            // first factor falls linearly, reaching 0 at the range.
            return Mathf.Clamp01(4f * (1f - falloff)) * (1f / (falloff * 25f + 1f));
        }

        public static float CalculateAttenuation(this Light light, float sqrDistance)
        {
            return GetPointLightDistanceFalloff(sqrDistance, light.range * light.range);
        }
    }
}
