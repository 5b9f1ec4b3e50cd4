/*
 * Holds obstacle-avoidance settings as a ScriptableObject asset. The layers and timings are set in
 * the inspector and read back through read-only properties. It does not override task creation.
 */
using UnityEngine;

namespace Elnevel.AI.Tasks
{
    [CreateAssetMenu(fileName = "AIAvoidance", menuName = "Configs/AI/Tasks/Avoidance", order = 40)]
    public class AIAvoidanceConfig : AITaskConfig
    {
        [SerializeField]
        private float avoidanceCheckDistance = 1f;

        [SerializeField]
        private LayerMask avoidanceLayer;

        [SerializeField]
        private LayerMask blockLayer;

        /// <summary>
        /// Defaults: 1.5 for avoidance time and 3 for stuck time, in whatever unit the reading code
        /// uses.
        /// </summary>
        [SerializeField]
        private float avoidanceTime = 1.5f;

        [SerializeField]
        private float stuckTime = 3f;

        public LayerMask AvoidanceLayer => avoidanceLayer;

        public LayerMask BlockLayer => blockLayer;

        public float AvoidanceTime => avoidanceTime;

        public float StuckTime => stuckTime;
    }
}
