/*
 * Defines AI mode and think-mode options, activation and priority enums, an AI event delegate, and
 * the interface for components that an AI entity owns and updates.
 */
namespace Elnevel.AI
{
    public enum AIModes
    {
        None,
        Inactive,
        Asleep,
        Awake,
        Dummy,
        Dead
    }

    /// <summary>
    /// Mirrors AIModes as bits so that several modes fit in one mask; there is no Dead bit.
    /// </summary>
    public enum AIModeFlags
    {
        None            = 0,
        Inactive        = 1 << 0,
        Asleep          = 1 << 1,
        Awake           = 1 << 2,
        Dummy           = 1 << 3
    }

    public enum AIThinkModeFlags
    {
        Default         = 0,
        Ambusher        = 1 << 0,
        Turret          = 1 << 1
    }

    public enum AIActivateFlags
    {
        Range           = 1 << 1,
        LOS             = 1 << 2,
        Sound           = 1 << 3,
        Damage          = 1 << 4
    }

    public enum AIPriority
    {
        Lowest,
        Low,
        Moderate,
        High,
        Highest
    }

    public delegate void AIEvent(Elnevel.Entity.AIEntity AI);

    /// <summary>
    /// Implementers are given their owning AI through SetOwner and the time since the last update
    /// through OnAIUpdate.
    /// </summary>
    public interface IAIComponent
    {
        void SetOwner(Elnevel.Entity.AIEntity ai);
        void OnAIUpdate(float timeSinceLastUpdate);
    }
}
