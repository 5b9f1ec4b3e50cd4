/*
 * Holds inspector-set group criteria, exposed only through read-only properties; nothing in this
 * class checks them.
 */
using UnityEngine;

namespace Elnevel.AI
{
    /// <summary>
    /// Defines conditional parameters for an AI group.
    /// </summary>
    [System.Serializable]
    public class AIGroupCondition
    {
        [SerializeField, EnumMask] private AIFilterFlags filterFlags;
        [SerializeField] private AIModeFlags modeFlags;
        [SerializeField] private int groupCountMin;
        [SerializeField] private AIDetectLevel detectLevelMin;
        /// <summary>
        /// Upper bounds default to High while lower bounds take the enum's zero value, so an
        /// untouched condition spans from that value up to High for both detection and alert
        /// levels.
        /// </summary>
        [SerializeField] private AIDetectLevel detectLevelMax = AIDetectLevel.High;
        [SerializeField] private float distanceMin;
        /// <summary>
        /// Unlike the level maximums, distanceMax has no initializer and starts at 0.
        /// </summary>
        [SerializeField] private float distanceMax;
        [SerializeField] private AIAlertLevel alertLevelMin;
        [SerializeField] private AIAlertLevel alertLevelMax = AIAlertLevel.High;


        public AIFilterFlags FilterFlags => filterFlags;
        public AIModeFlags ModeFlags => modeFlags;
        public int GroupCountMin => groupCountMin;
        public AIDetectLevel DetectLevelMin => detectLevelMin;
        public AIDetectLevel DetectLevelMax => detectLevelMax;
        public float DistanceMin => distanceMin;
        public float DistanceMax => distanceMax;
        public AIAlertLevel AlertLevelMin => alertLevelMin;
        public AIAlertLevel AlertLevelMax => alertLevelMax;
    }
}
