/*
 * Editor asset that turns a raw visibility value into a level. It adds a base value and then
 * compares the sum against three ascending thresholds.
 */
using UnityEngine;

namespace Elnevel
{
    [CreateAssetMenu(fileName = "Visibility", menuName = "Configs/World/Visibility", order = 40)]
    public class VisibilityConfig : ScriptableObject
    {
        [SerializeField]
        private float baseValue;

        [Header("Thresholds")]
        [SerializeField]
        private float lowThreshold = 0.05f;

        [SerializeField]
        private float moderateThreshold = 0.30f;

        [SerializeField]
        private float highThreshold = 0.50f;

        public float GetBaseValue()
        {
            return baseValue;
        }

        public VisibilityLevel GetVisibilityLevel(float value)
        {
            VisibilityLevel visibilityLevel = VisibilityLevel.None;

            // The base value is added before any comparison. For example, 0.2 plus a base of 0.1
            // gives 0.3, which reaches the moderate threshold of 0.30 and yields Moderate.
            // Thresholds are tested from high to low and the first one reached wins, and a sum
            // below the low threshold stays None.
            value += baseValue;

            if (value >= highThreshold)
            {
                visibilityLevel = VisibilityLevel.High;
            }
            else if (value >= moderateThreshold)
            {
                visibilityLevel = VisibilityLevel.Moderate;
            }
            else if (value >= lowThreshold)
            {
                visibilityLevel = VisibilityLevel.Low;
            }

            return visibilityLevel;
        }
    }
}
