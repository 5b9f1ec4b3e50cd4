/*
 * Leaf tree node that passes the tick time to its delegate and returns whatever status the
 * delegate gives; a null delegate makes Update throw.
 */
using System;
namespace Elnevel.AI.Tasks {
    public class ActionNode : ITaskTreeNode {
        
        private string name;
        private Func<float, TaskTreeStatus> fn;

        public ActionNode(string name, Func<float, TaskTreeStatus> fn) {
            this.name = name;
            this.fn = fn;
        }
        
        public TaskTreeStatus Update(float time) {
            return fn.Invoke(time);
        }
    }
}
