/*
 * Holds patrol settings and builds the AIPatrolTask that uses them. It links a move config for
 * travel between points and gives the random wait time.
 */
using UnityEngine;

namespace Elnevel.AI.Tasks
{
    [CreateAssetMenu(fileName = "AIPatrol", menuName = "Configs/AI/Tasks/Patrol", order = 40)]
    public class AIPatrolConfig : AITaskConfig
    {
        [SerializeField]
        private AIMoveConfig moveConfig;

        [Header("Waiting")]
        [SerializeField]
        private bool useWaypointTime = true;

        [SerializeField]
        private float waitTimeMin = 7f;

        [SerializeField]
        private float waitTimeMax = 12f;

        public AIMoveConfig MoveConfig => moveConfig;

        /// <summary>
        /// The value is not stored. Each read calls MathHelper.RandomFloat with min and max again
        /// (7 and 12 by default), so read it once per wait.
        /// </summary>
        public float WaitTime => MathHelper.RandomFloat(waitTimeMin, waitTimeMax);

        public override AITask CreateTask(Entity.AIEntity ai)
        {
            return CreateTask<AIPatrolTask>(ai);
        }

        /// <summary>
        /// The result is cast with "as", so a T that AIPatrolTask cannot be converted to gives
        /// null.
        /// </summary>
        public override T CreateTask<T>(Entity.AIEntity ai)
        {
            return new AIPatrolTask(this, ai) as T;
        }
    }
}
