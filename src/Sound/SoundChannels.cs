namespace Elnevel.Sound
{
    /// <summary>
    /// The volume channels of the audio settings.
    /// </summary>
    public enum SoundChannels
    {
        Master,
        SFX,
        Vocal,
        Ambience,
        Music
    }
}
