namespace Elnevel.Sound
{
    /// <summary>
    /// The looping ambient tracks, cached by SoundManager from its library by name.
    /// </summary>
    public enum AmbientTracks
    {
        None,
        Wind
    }
}
