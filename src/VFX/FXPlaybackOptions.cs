namespace Elnevel.VFX
{
    /// <summary>
    /// What to do with an effect.
    /// </summary>
    public enum FXPlaybackOptions
    {
        Play,
        Pause,
        Stop
    }
}
