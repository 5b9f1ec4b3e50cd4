/*
 * Wraps one child task node and turns its Success into Failure and its Failure into Success on
 * each update. The child must be set once through AddChild before Update runs, or Update throws.
 */
using System;
namespace Elnevel.AI.Tasks {
    public class InverterNode : IParentTaskTreeNode {
        
        private string name;
        
        private ITaskTreeNode childNode;
        
        public InverterNode(string name) {
            this.name = name;
        }
        
        /// <summary>
        /// Swaps the child's Success and Failure; any other status is passed straight up.
        /// </summary>
        public TaskTreeStatus Update(float time) {
            if (childNode == null) {
                throw new ApplicationException("InverterNode must have a child node!");
            }
            
            TaskTreeStatus status = childNode.Update(time);
            if (status == TaskTreeStatus.Failure) {
                return TaskTreeStatus.Success;
            }
            else if (status == TaskTreeStatus.Success) {
                return TaskTreeStatus.Failure;
            }
            return status;
        }
        
        /// <summary>
        /// An inverter holds a single child.
        /// </summary>
        public void AddChild(ITaskTreeNode child) {
            if (childNode != null) {
                throw new ApplicationException("Can't add more than a single child to InverterNode!");
            }
            // Passing null here leaves the node childless, so a later AddChild is still accepted
            // and Update throws until then.
            childNode = child;
        }
    }
}
