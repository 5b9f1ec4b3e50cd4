/*
 * Holds the Transform an AI entity should follow, set through SetFollowTarget, on top of its
 * AITask base.
 */
using Elnevel.Entity;
using UnityEngine;

namespace Elnevel.AI.Tasks
{
    public class AIFollowTask : AITask
    {
        private Transform followTarget;

        public AIFollowTask(AITaskConfig config, AIEntity ai) : base(config, ai)
        {
        }
        
        public void SetFollowTarget(Transform target)
        {
            followTarget = target;
        }
    }
}
