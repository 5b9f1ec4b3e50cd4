/*
 * Asset that turns a visibility value into a detection level using three ascending thresholds. It
 * also holds height-factor settings and multipliers for light, motion and exposure.
 */
using UnityEngine;
namespace Elnevel.AI
{
    [CreateAssetMenu(fileName = "AISight", menuName = "Entity/AI/Sense/Sight")]
    public class AISightConfig : ScriptableObject
    {
        // Fields
        [Header("Ranges")] [SerializeField] float lowVisibilityRange = 0.15f;
        [SerializeField] float midVisibilityRange = 0.3f;
        [SerializeField] float highVisibilityRange = 0.5f;
        [Header("Height")] [SerializeField] bool allowHeightFactor = true;
        [SerializeField] float heightFactorRangeStart = 1.5f;
        [SerializeField] float heightFactorRangeEnd = 5.0f;
        [Header("Factors")] [SerializeField] float light = 1.0f;
        [SerializeField] float motion = 1.0f;
        [SerializeField] float exposure = 1.0f;

        // Properties
        public float LightModifier => light;
        public float MotionModifier => motion;
        public float ExposureModifier => exposure;
        public bool AllowHeightFactor => allowHeightFactor;
        public float HeightFactorRangeStart => heightFactorRangeStart;
        public float HeightFactorRangeEnd => heightFactorRangeEnd;

        // Methods

        public AIDetectLevel GetSightLevel(float visibility)
        {
            // Checked from highest to lowest, so the first threshold met wins, and each threshold
            // is inclusive. With the defaults, 0.4 gives Moderate, exactly 0.15 gives Low, and 0.1
            // gives None.
            if (visibility >= highVisibilityRange)
            {
                return AIDetectLevel.High;
            }
            else if (visibility >= midVisibilityRange)
            {
                return AIDetectLevel.Moderate;
            }
            else if (visibility >= lowVisibilityRange)
            {
                return AIDetectLevel.Low;
            }
            return AIDetectLevel.None;
        }
    }
}
