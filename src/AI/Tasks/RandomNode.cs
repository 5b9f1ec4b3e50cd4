/*
 * Composite node that ticks, on each Update, one child picked with MathHelper.RandomInt and
 * returns its status, so consecutive ticks may reach different children; with no children the list
 * index throws.
 */
using System.Collections.Generic;
namespace Elnevel.AI.Tasks {
    public class RandomNode : IParentTaskTreeNode {
        
        private string name;
        private List<ITaskTreeNode> children = new List<ITaskTreeNode>();

        public RandomNode(string name) {
            this.name = name;
        }

        public TaskTreeStatus Update(float time) {
            int i = MathHelper.RandomInt(0, children.Count); 
            return children[i].Update(time);
        }

        public void AddChild(ITaskTreeNode child) {
            children.Add(child);
        }
    }
}
