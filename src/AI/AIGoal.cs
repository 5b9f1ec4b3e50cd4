/*
 * Bit flags choosing whom a goal targets and which events make it update.
 */
namespace Elnevel.AI
{
    public enum AIGoalTargetFlags
    {
        None    = 0,
        Self    = 1 << 0,
        Target  = 1 << 1
    }

    public enum AIGoalUpdateFlags
    {
        None            = 0,
        OnTimer         = 1 << 0,
        OnReachGoal     = 1 << 1,
        NoLOS           = 1 << 2,
        OutOfRange      = 1 << 3,
        Blocked         = 1 << 4,
        TargetDead      = 1 << 5,
        /// <summary>
        /// Always is its own bit, 64, and is not the union of the other flags.
        /// </summary>
        Always          = 1 << 6
    }
}
