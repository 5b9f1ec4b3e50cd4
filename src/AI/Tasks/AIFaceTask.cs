/*
 * Keeps the owner's mobility component facing according to a stored face goal, using a small task
 * tree. The tree first compares the mobility's current face goal with the stored one and only
 * calls SetFaceGoal on the mobility when they differ. The goal comes from SetFaceGoal or the
 * public field, and Reset restores a MoveDirection goal.
 */
using Elnevel.Entity;

namespace Elnevel.AI.Tasks
{
    public class AIFaceTask : AITask
    {
        public AIFaceGoal goal;
        
        public AIFaceTask(AIMoveConfig config, AIEntity ai) : base(config, ai)
        {
        }

        public override ITaskTreeNode BuildTree()
        {
            TaskTreeBuilder builder = new TaskTreeBuilder();

            // In a selector the first succeeding child ends evaluation, so a passing HasGoalSet
            // check skips ApplyGoal and avoids resetting an unchanged goal.
            return builder
                .Selector("CheckGoal")
                .Condition("HasGoalSet", t => HasGoalSet(goal))
                .Do("ApplyGoal", t => ApplyGoal())
                .End()
                .Build();
        }

        private bool HasGoalSet(AIFaceGoal goal)
        {
            // Compared with ==, so what counts as the same goal depends on AIFaceGoal's equality.
            return owner.Mobility.FaceGoal == goal;
        }

        private bool IsFacingGoal(AIFaceGoal goal)
        {
            return true;
        }

        private TaskTreeStatus ApplyGoal()
        {
            owner.Mobility.SetFaceGoal(goal);
            return TaskTreeStatus.Success;
        }

        public void SetFaceGoal(AIFaceGoal goal)
        {
            this.goal = goal;
        }

        public override void Reset()
        {
            base.Reset();
            // A fresh MoveDirection goal replaces the old one, so the tree has a non-null goal
            // after a reset.
            goal = new AIFaceGoal(AIFaceType.MoveDirection);
        }
    }
}
