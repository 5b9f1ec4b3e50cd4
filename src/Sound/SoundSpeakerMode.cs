namespace Elnevel.Sound
{
    /// <summary>
    /// The speaker setups offered in the audio settings; the settings store the value as an int.
    /// </summary>
    public enum SoundSpeakerMode
    {
        Stereo,
        Quad,
        Surround,
        Surround5point1,
        Surround7point1
    }
}
