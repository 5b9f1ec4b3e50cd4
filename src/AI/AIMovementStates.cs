/*
 * Movement-related AI enums: move state bits, breathing, direction bits, speed steps, what to
 * face, and which up vector to align to.
 */
namespace Elnevel.AI
{
    /// <summary>
    /// Sets overall movement state for the AI and their animations.
    /// </summary>
    public enum AIMoveStates
    {
        /// <summary>
        /// Stand is 0, so a bitwise AND cannot detect it; compare for equality instead.
        /// </summary>
        Stand   = 0,
        Walk    = 1 << 0,
        Search  = 1 << 1,
        Run     = 1 << 2
    }

    public enum AIBreathType
    {
        Stopped,
        Slow,
        Fast
    }

    /// <summary>
    /// Directions combine, so Forward | Right is 5 for a diagonal.
    /// </summary>
    public enum AIMoveDirection
    {
        None        = 0,
        Forward     = 1 << 0,
        Backward    = 1 << 1,
        Right       = 1 << 2,
        Left        = 1 << 3
    }

    public enum AIMoveSpeedType
    {
        Stopped,
        Slow,
        Normal,
        Fast,
        VeryFast
    }

    public enum AIFaceType
    {
        OriginDirection,
        MoveDirection,
        FaceDirection,
        MoveGoal,
        SetPosition,
        SetDirection,
        CombatTarget,
        Player,
        PlayerTarget,
        HeadOnly
    }

    public enum AIUprightOrientation
    {
        Global,
        Ground
    }
}
