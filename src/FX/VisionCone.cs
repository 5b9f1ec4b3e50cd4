/*
 * Declares vision cone component and state bits, display options and counted states.
 */
namespace Elnevel.FX
{
    public enum VisionConeComponentFlags
    {
        None = 0,
        Emitter = 1 << 0,
        Cone = 1 << 1,
    }

    public enum VisionConeFlags
    {
        None = 0,
        Dead = 1 << 0,
        Asleep = 1 << 1,
        Awake = 1 << 2,
        Alert = 1 << 3,
        Combat = 1 << 4,
        Blind = 1 << 5,
    }

    public enum VisionConeOptionFlags
    {
        None = 0,
        Off = 1 << 0,
        Color = 1 << 1,
        Monochrome = 1 << 2,
    }

    /// <summary>
    /// Option n matches VisionConeOptionFlags 1 &lt;&lt; n, so Monochrome 2 pairs with 4.
    /// </summary>
    public enum VisionConeOptions
    {
        Off = 0,
        Color = 1,
        Monochrome = 2
    }

    /// <summary>
    /// Each state n from Dead to Blind matches VisionConeFlags bit 1 &lt;&lt; (n - 1), so Blind 6
    /// pairs with 32; Frenzy 7 has no matching flag.
    /// </summary>
    public enum VisionConeStates
    {
        None = 0,
        Dead = 1,
        Asleep = 2,
        Awake = 3,
        Alert = 4,
        Combat = 5,
        Blind = 6,
        Frenzy = 7,
    }
}
