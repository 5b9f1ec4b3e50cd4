using UnityEngine;

namespace Elnevel.AI
{
    //betrayal configuration - defines a percentage increase per second per entity threshold increase
    [CreateAssetMenu(fileName = "AITerritoryBetrayalConfig", menuName = "AI/AITerritoryBetrayalConfig")]
    public class AITerritoryBetrayalConfig : ScriptableObject
    {
        //valid entity flags
        [SerializeField, EnumMask]
        private AIBetrayalEntityFlag entityTypes;
        public AIBetrayalEntityFlag EntityTypes => entityTypes;
        
        //speed of betrayal increment
        [SerializeField, Tooltip(
             "The betrayal value increment per second that is triggered when in this territory, 0.1 will take 10 seconds to cause a betrayal as the confirmed betrayal value is 1.0")]
        private float betrayalSpeed = 0.1f;
        /// <summary>
        /// At the default 0.1 per second, the 1.0 threshold is reached in 10 seconds.
        /// </summary>
        public float BetrayalSpeed => betrayalSpeed;
    }
}
