/*
 * Tuning asset read by AICritterFlyThink: how long Low and High alertness last after a detection,
 * whether the group flies at all, whether High alertness may loop critters on circling paths, and
 * the ambient sound overrides for each alert level.
 */
using UnityEngine;

namespace Elnevel.AI
{
    [CreateAssetMenu(fileName = "AICritterFlyThink", menuName = "AI/Critter/AICritterFlyThink")]
    public class AICritterFlyThinkConfig : ScriptableObject
    {
        [Header("Duration")]
        [SerializeField]
        private float lowAlertnessDuration = 10.0f;
        [SerializeField]
        private float highAlertnessDuration = 30.0f;
        [Header("Mobility")]
        // Can fly
        [SerializeField]
        private bool canFly = true;
        // Enable the circling feature when highly alerted, if there are circling paths
        [SerializeField]
        private bool enableCircling = true;

        [Header("Sound")]
        [SerializeField]
        private bool useLowAlertnessOverride;
        [SerializeField]
        private AIAmbientVariables lowAlertnessBarkOverride;
        [SerializeField]
        private AIAmbientVariables highAlertnessBarkOverride;

        public float LowAlertnessDuration => lowAlertnessDuration;
        public float HighAlertnessDuration => highAlertnessDuration;
        public bool CanFly => canFly;
        public bool EnableCircling => enableCircling;

        public bool UseLowAlertnessOverride => useLowAlertnessOverride;
        public AIAmbientVariables LowAlertnessBarkOverride => lowAlertnessBarkOverride;
        public AIAmbientVariables HighAlertnessBarkOverride => highAlertnessBarkOverride;
    }
}
