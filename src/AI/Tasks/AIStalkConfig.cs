/*
 * Asset holding stalk-task tuning: the move speed type used toward the goal, Fast by default, and
 * a distance threshold, both exposed read-only.
 */
using UnityEngine;
namespace Elnevel.AI.Tasks {
    [CreateAssetMenu(fileName = "AIStalk", menuName = "Entity/AI/Tasks/Stalk")]
    public class AIStalkConfig : AITaskConfig {
        [SerializeField] private AIMoveSpeedType goalSpeedType = AIMoveSpeedType.Fast;
        [Tooltip("If the distance to the target is below this value, chase will be prioritized.")]
        [SerializeField] private float minimumDistance = 10.0f; 
    
        public AIMoveSpeedType GoalSpeedType => goalSpeedType;
        public float MinimumDistance => minimumDistance;
    }
}
