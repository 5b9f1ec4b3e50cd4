/*
 * Composite node that tries its children in order and returns the first status that is not
 * Failure, so later children are not ticked on that call. It returns Failure only when every child
 * fails or there are no children, and each Update starts again from the first child.
 */
using System.Collections.Generic;
namespace Elnevel.AI.Tasks {
    public class SelectorNode : IParentTaskTreeNode {
        
        private string name;
        
        private List<ITaskTreeNode> children = new List<ITaskTreeNode>();
        
        public SelectorNode(string name) {
            this.name = name;
        }
        
        public TaskTreeStatus Update(float time) {
            foreach (ITaskTreeNode child in children) {
                TaskTreeStatus status = child.Update(time);
                if (status != TaskTreeStatus.Failure) {
                    return status;
                }
            }
            return TaskTreeStatus.Failure;
        }
        
        public void AddChild(ITaskTreeNode child) {
            children.Add(child);
        }
    }
}
