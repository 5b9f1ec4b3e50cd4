/*
 * Asset holding wander-task tuning. It is the one config in this set that overrides both factory
 * methods, so the task it builds is an AIWanderTask rather than a plain AITask.
 */
using Elnevel.Entity;
using UnityEngine;
namespace Elnevel.AI.Tasks {
    [CreateAssetMenu(fileName = "AIWander", menuName = "Entity/AI/Tasks/Wander")]
    public class AIWanderConfig : AITaskConfig {
        [SerializeField] private float wanderRadiusMin = 8.0f;
        [SerializeField] private float wanderRadiusMax = 10.0f;
        [SerializeField] private float idleTimeMin     = 5.0f;
        [SerializeField] private float idleTimeMax     = 10.0f;
        [SerializeField] private AIMoveSpeedType wanderSpeed = AIMoveSpeedType.Slow;

        public float WanderRadiusMin => wanderRadiusMin;
        public float WanderRadiusMax => wanderRadiusMax;
        /// <summary>
        /// Drawn with UnityEngine.Random.Range on every read, so each access can give a new idle
        /// time between the two fields.
        /// </summary>
        public float IdleTime => Random.Range(idleTimeMin, idleTimeMax);
        public AIMoveSpeedType WanderSpeed => wanderSpeed;

        public override AITask CreateTask(AIEntity ai) {
            return CreateTask<AIWanderTask>(ai);
        }
        
        public override T CreateTask<T>(AIEntity ai) {
            return new AIWanderTask(this, ai) as T;
        }
    }
}
