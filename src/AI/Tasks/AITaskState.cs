/*
 * Task tree contract: each node returns a status from Update, parent nodes accept children, and a
 * task builds its tree from an AITaskInfo that carries the owning AI.
 */
namespace Elnevel.AI.Tasks
{
    public enum TaskTreeStatus
    {
        Success,
        Failure,
        Running,
        Paused
    }

	public struct AITaskInfo
	{
		public Elnevel.Entity.AIEntity owner;
	}

    public interface ITaskTreeNode
    {
        TaskTreeStatus Update(float time);
    }

    public interface IParentTaskTreeNode : ITaskTreeNode
    {
        void AddChild(ITaskTreeNode child);
    }

    public interface IAITask
    {
        ITaskTreeNode BuildTree(AITaskInfo taskInfo);
    }
}
