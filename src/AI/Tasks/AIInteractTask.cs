/*
 * Builds an interaction task tree in which the HasTarget condition guards the MoveToTarget step.
 * HasTarget can be read from outside but only set inside the class.
 */
using Elnevel.Entity;

namespace Elnevel.AI.Tasks
{
    public class AIInteractTask : AITask
    {
        private EntityBehaviour targetEntity;
        
        public AIInteractTask(AITaskConfig config, AIEntity ai) : base(config, ai)
        {
        }
        
        public bool HasTarget { get; private set; }
        
        public override ITaskTreeNode BuildTree()
        {
            TaskTreeBuilder builder = new TaskTreeBuilder();
            
            // In a sequence a failing child stops the rest, so with HasTarget false MoveToTarget
            // is not reached and the sequence fails.
            return builder
                .Sequence("UseInteract")
                    .Condition("HasTarget", t => HasTarget)
                    .Do("MoveToTarget", t => TryMoveToTarget())
                .End()
                .Build();
        }

        private TaskTreeStatus TryMoveToTarget()
        {
            return TaskTreeStatus.Failure;
        }
    }
}
