namespace Elnevel.Sound
{
    /// <summary>
    /// Whether a sound path was found.
    /// </summary>
    public enum SoundPathStatus
    {
        Invalid
    }
}
