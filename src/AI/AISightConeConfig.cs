/*
 * Asset describing one sight cone: its alert level and cone type, its horizontal angle and
 * vertical angle limits, its ranges, its height modifiers and its visibility factors.
 */
using UnityEngine;

namespace Elnevel.AI
{
    [CreateAssetMenu(fileName = "AISightCone", menuName = "Configs/AI/Sense/Sight Cone", order = 40)]
    public class AISightConeConfig : ScriptableObject
    {
        public AIAlertLevel alertLevel;
        public AISightConeTypes coneType = AISightConeTypes.Direct;
        /// <summary>
        /// Only angleXZ and the visibility factors have inspector range limits; the vertical
        /// angles, the ranges and the height modifiers are free values.
        /// </summary>
        [Range(0.0f, 360.0f)] public float angleXZ = 100.0f;
        public float angleYMin = -100.0f;
        public float angleYMax = 100.0f;
        public float rangeXZ = 14.0f;
        public float rangeY = 14.0f;
        [Header("Modifiers")]
        [Tooltip("The value applied if the target is below the AI")]
        public float heightAdvantage = 1f;
        [Tooltip("The value applied if the target is above the AI")]
        public float heightPenalty = 1f;
        [Header("Visibility")]
        [Range(0.0f, 1.0f)] public float acuity = 0.7f;
        [Range(0.0f, 1.0f)] public float lighting = 1.0f;
        [Range(0.0f, 1.0f)] public float motion = 1.0f;
        [Range(0.0f, 1.0f)] public float exposure = 1.0f;
    }
}
