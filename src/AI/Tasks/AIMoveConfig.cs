/*
 * Holds the settings for a move task (speed type, stop distance, facing and leash toggles) and
 * builds the AIMoveTask that uses them. The non-generic CreateTask forwards to the generic one,
 * which passes this asset and the entity to the task's constructor.
 */
using UnityEngine;

namespace Elnevel.AI.Tasks
{
    [CreateAssetMenu(fileName = "AIMove", menuName = "Configs/AI/Tasks/Move", order = 40)]
    public class AIMoveConfig : AITaskConfig
    {
        [SerializeField]
        private AIMoveSpeedType speed = AIMoveSpeedType.Normal;

        [SerializeField]
        private float stopDistance = 0.5f;

        [SerializeField]
        private bool applyFacing = true;

        [SerializeField]
        private bool applyLeash;

        public AIMoveSpeedType Speed => speed;

        public float StopDistance => stopDistance;

        /// <summary>
        /// With the default stopDistance of 0.5, this gives 0.25.
        /// </summary>
        public float StopDistanceSq => stopDistance * stopDistance;

        public bool ApplyFacing => applyFacing;

        public bool ApplyLeash => applyLeash;

        public override AITask CreateTask(Entity.AIEntity ai)
        {
            return CreateTask<AIMoveTask>(ai);
        }

        /// <summary>
        /// The result is cast with "as", so a T that AIMoveTask cannot be converted to gives null.
        /// </summary>
        public override T CreateTask<T>(Entity.AIEntity ai)
        {
            return new AIMoveTask(this, ai) as T;
        }
    }
}
