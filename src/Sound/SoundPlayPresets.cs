namespace Elnevel.Sound
{
    /// <summary>
    /// When a sound source starts playing and whether it loops.
    /// </summary>
    public enum SoundPlayPresets
    {
        OnDemand,
        LoopOnDemand,
        LoopOnAwake,
        LoopIfPlayerNear
    }
}
