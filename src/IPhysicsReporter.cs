namespace Elnevel
{
    /// <summary>
    /// Something a FrobEntity is linked to that can stop it moving, such as a locked or blocked
    /// door. Direction is the sign of the motion: 1 forward, -1 backward.
    /// </summary>
    public interface IPhysicsReporter
    {
        bool IsObstructed { get; }

        bool HasObstructedDirection(int direction);
    }
}
