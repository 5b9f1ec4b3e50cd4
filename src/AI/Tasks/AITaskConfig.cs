/*
 * Base asset for task configs. The default factory builds a plain AITask, and the generic form
 * yields null for any T derived from AITask.
 */
using Elnevel.Entity;
using UnityEngine;
namespace Elnevel.AI.Tasks {
    public abstract class AITaskConfig : ScriptableObject {
        public virtual AITask CreateTask(AIEntity ai) {
            return CreateTask<AITask>(ai);
        }

        public virtual T CreateTask<T>(AIEntity ai) where T : AITask {
            return new AITask(this, ai) as T;
        }
    }
}
