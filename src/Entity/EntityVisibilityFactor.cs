/*
 * VisibilityFactor pairs a flag mask with a VisibilityModifier, which keeps an additive and a
 * multiplier for light, exposure and motion. Apply folds another modifier in by summing the
 * additives and multiplying the multipliers. Clear restores the identity (additive 0, multiplier
 * 1) so accumulation can start over.
 */
using System;
using UnityEngine;

namespace Elnevel.Entity
{
    [Serializable]
    public class VisibilityFactor
    {
        [SerializeField, EnumMask] private VisibilityFactorFlags factorType;
        /// <summary>
        /// Additive 0 with multiplier 1 is the identity, so a factor left at its defaults changes
        /// nothing.
        /// </summary>
        [SerializeField] private VisibilityModifier modifier = new VisibilityModifier(0.0f, 1.0f);

        public VisibilityFactorFlags FactorType => factorType;
        public VisibilityModifier Modifier => modifier;
    }

    [Serializable]
    public struct VisibilityModifier
    {
        [Header("Lighting")]
        public float lightAdditive;
        public float lightMultiplier;

        [Header("Exposure")]
        public float exposureAdditive;
        public float exposureMultiplier;

        [Header("Motion")]
        public float motionAdditive;
        public float motionMultiplier;

        /// <summary>
        /// Sets all three channels to the same additive and multiplier.
        /// </summary>
        public VisibilityModifier(float additive, float multiplier)
        {
            lightAdditive = additive;
            lightMultiplier = multiplier;
            exposureAdditive = additive;
            exposureMultiplier = multiplier;
            motionAdditive = additive;
            motionMultiplier = multiplier;
        }

        public void Apply(VisibilityModifier modifier)
        {
            // Applying (0.1, 0.5) and then (0.2, 0.5) to the identity gives additive 0.3 and
            // multiplier 0.25. The order of applications does not change the result.
            lightAdditive += modifier.lightAdditive;
		    lightMultiplier *= modifier.lightMultiplier;

		    exposureAdditive += modifier.exposureAdditive;
		    exposureMultiplier *= modifier.exposureMultiplier;

		    motionAdditive += modifier.motionAdditive;
		    motionMultiplier *= modifier.motionMultiplier;
        }

        public void Clear()
        {
            lightAdditive = 0.0f;
            lightMultiplier = 1.0f;

            exposureAdditive = 0.0f;
            exposureMultiplier = 1.0f;

            motionAdditive = 0.0f;
            motionMultiplier = 1.0f;
        }
    }
}
