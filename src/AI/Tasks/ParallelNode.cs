/*
 * Composite node that ticks all of its children on every Update and decides its own status by
 * counting their successes and failures against two thresholds.
 */
using System.Collections.Generic;
namespace Elnevel.AI.Tasks {
    /// <summary>
    /// Will return the status based on how many children returned the status
    /// </summary>
    public class ParallelNode : IParentTaskTreeNode {
        
        private string name;
        
        private List<ITaskTreeNode> children = new List<ITaskTreeNode>();
        private int minFailCount;
        private int minSucceedCount;

        public ParallelNode(string name, int minFailCount, int minSucceedCount) {
            this.name = name;

            this.minFailCount = minFailCount;
            this.minSucceedCount = minSucceedCount;
        }

        /// <summary>
        /// No child is skipped: all of them are ticked even after a threshold is reached, and
        /// statuses other than Success and Failure add to neither count.
        /// </summary>
        public TaskTreeStatus Update(float time) {
            int succeededCount = 0;
            int failedCount = 0;

            foreach (ITaskTreeNode child in children) {
                TaskTreeStatus status = child.Update(time);

                switch (status) {
                    
                    case TaskTreeStatus.Success:
                        succeededCount++;
                        break;
                    case TaskTreeStatus.Failure:
                        failedCount++;
                        break;
                }
            }

            // Success is checked first, so it wins when both thresholds are met, and a threshold
            // of 0 or less switches that outcome off. Example: minSucceedCount 2 and minFailCount
            // 1, with children returning Success, Failure and Success, give 2 successes, so the
            // node returns Success despite the failure.
            if (minSucceedCount > 0 && succeededCount >= minSucceedCount) {
                return TaskTreeStatus.Success;
            }

            if (minFailCount > 0 && failedCount >= minFailCount) {
                return TaskTreeStatus.Failure;
            }
            
            return TaskTreeStatus.Running;
        }
        
        
        public void AddChild(ITaskTreeNode child) {
            children.Add(child);
        }
    }
}
