/*
 * Data asset that holds one critter alarm's settings: which senses are enabled, the hearing
 * thresholds, and the layers and aim point used for sighting.
 */
using UnityEngine;

namespace Elnevel.AI
{
    [CreateAssetMenu(fileName = "AICritterSenseAlarm", menuName = "AI/Critter/AICritterSenseAlarmConfig")]
    public class AICritterSenseAlarmConfig : ScriptableObject
    {
        [Header("General")]
        [SerializeField, EnumMask] private AICritterSenseAlarmDetectFlags senseFlags = AICritterSenseAlarmDetectFlags.Everything;
        
        [Header("Hearing")]
        [SerializeField] private AIHearingConfig hearConfig;
        
        [Header("Sight")]
        [SerializeField] private bool ignoreCrouched;
        [SerializeField] private LayerMask senseLayers;
        [SerializeField] private AimTargetConfig losAimTarget;
        [SerializeField] private LayerMask losLayers;

        public AIHearingConfig HearingConfig => hearConfig;
        public bool IgnoreCrouched => ignoreCrouched;
        public LayerMask SenseLayers => senseLayers;
        public AimTargetConfig LOSAimTarget => losAimTarget;
        public LayerMask LOSLayers => losLayers;
        
        /// <summary>
        /// True when any bit of the queried flag is enabled, so a combined query passes if even one
        /// of its senses is on.
        /// </summary>
        public bool IsAllowedSense(AICritterSenseAlarmDetectFlags senseFlag)
        {
            return (senseFlag & senseFlags) != 0;
        }
    }
}
