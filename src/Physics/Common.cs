/*
 * Declares the physics vocabulary for climbables, collision events, moving platforms and crushers.
 * Most enums are bits to be combined, while PlatformMotionFlags picks one of two values. Several
 * direction sets share the same values, so a value keeps its bits if it is passed from one to
 * another.
 */
namespace Elnevel.Physics
{
    public enum ClimbableTypeFlags
    {
        None = 0,
        Ladder = 1 << 0,
        Rope = 1 << 1,
    }

    public enum CollisionEventFlags
    {
        None = 0,
        Collider = 1 << 0,
        Trigger = 1 << 1,
        Cast = 1 << 2,
    }

    public enum MovingPlatformCarveFlags
    {
        None = 0,
        Start = 1 << 0,
        End = 1 << 1,
    }

    public enum PhysicsComponentFlags
    {
        None = 0,
        Colliders = 1 << 0,
        Blockers = 1 << 1,
        Crushers = 1 << 2,
        Listeners = 1 << 3,
    }

    /// <summary>
    /// Same values as PlatformCrushFlags and PlatformDirectionFlags, Forward 1 and Backward 2, so
    /// both directions together are 3.
    /// </summary>
    public enum PhysicsCrushMotionFlags
    {
        None = 0,
        Forward = 1 << 0,
        Backward = 1 << 1,
    }

    public enum PlatformCrushFlags
    {
        None = 0,
        Forward = 1 << 0,
        Backward = 1 << 1,
    }

    public enum PlatformDirectionFlags
    {
        None = 0,
        Forward = 1 << 0,
        Backward = 1 << 1,
    }

    public enum PlatformEventFlags
    {
        None = 0,
        OnMove = 1 << 0,
        OnStop = 1 << 1,
    }

    /// <summary>
    /// These values are counted: Interpolate is 0 and so is the default, and they cannot be
    /// combined.
    /// </summary>
    public enum PlatformMotionFlags
    {
        Interpolate = 0,
        Force = 1,
    }

    /// <summary>
    /// Blocked and PlayerCorpse can both be set, giving 3.
    /// </summary>
    public enum PlatformObstructFlags
    {
        None = 0,
        Blocked = 1 << 0,
        PlayerCorpse = 1 << 1,
    }

    public enum PlatformPhysicsFlags
    {
        None = 0,
        Blockers = 1 << 0,
        Crushers = 1 << 1,
    }

    /// <summary>
    /// Target and Destination can both be set, giving 3.
    /// </summary>
    public enum PlatformTrackNodeFlags
    {
        None = 0,
        Target = 1 << 0,
        Destination = 1 << 1,
    }
}
