/*
 * Serializable per-object tracker that maps a visibility factor to a level using its own public
 * thresholds. It caches the result and recomputes only when the factor changes.
 */
using System;
using UnityEngine;

namespace Elnevel
{
    [Serializable]
    public class VisibilityState
    {
        public float lowThreshold = 0.15f;
        public float moderateThreshold = 0.4f;
        public float highThreshold = 0.65f;

        private float lastFactor;
        private VisibilityLevel currentLevel;

        public VisibilityLevel CurrentLevel => currentLevel;

        public VisibilityLevel Update(float factor)
        {
            // The level is recomputed only when the factor differs from the last one. Threshold
            // edits therefore show up only after the factor changes. Because lastFactor starts at
            // 0, a first call with 0 returns currentLevel's default value without computing.
            if (factor != lastFactor)
            {
                lastFactor = factor;
                currentLevel = GetVisibilityLevel(factor);
            }

            return currentLevel;
        }

        public VisibilityLevel GetVisibilityLevel(float visFactor)
        {
            VisibilityLevel visibilityLevel = VisibilityLevel.None;

            // Checked from high to low. For example, 0.5 is below 0.65 but at least 0.4, so it
            // gives Moderate, and anything under 0.15 stays None.
            if (visFactor >= highThreshold)
            {
                visibilityLevel = VisibilityLevel.High;
            }
            else if (visFactor >= moderateThreshold)
            {
                visibilityLevel = VisibilityLevel.Moderate;
            }
            else if (visFactor >= lowThreshold)
            {
                visibilityLevel = VisibilityLevel.Low;
            }

            return visibilityLevel;
        }
    }
}
