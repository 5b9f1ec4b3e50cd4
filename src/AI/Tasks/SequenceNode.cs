/*
 * Composite node that ticks its children in order and stops at the first status other than
 * Success, returning that status. It returns Success only when every child succeeds, which
 * includes having no children, and each Update starts again from the first child.
 */
using System.Collections.Generic;
namespace Elnevel.AI.Tasks {
    public class SequenceNode : IParentTaskTreeNode {
        
        private string name;
        private List<ITaskTreeNode> children = new List<ITaskTreeNode>();
        
        public SequenceNode(string name) {
            this.name = name;
        }
        
        public TaskTreeStatus Update(float time) {
            foreach (ITaskTreeNode child in children) {
                TaskTreeStatus status = child.Update(time);
                if (status != TaskTreeStatus.Success) {
                    return status;
                }
            }
            return TaskTreeStatus.Success;
        }

        public void AddChild(ITaskTreeNode child) {
            children.Add(child);
        }
    }
}
