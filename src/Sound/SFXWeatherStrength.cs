namespace Elnevel.Sound
{
    /// <summary>
    /// The weather strength as the index of a weather track, from the lightest.
    /// </summary>
    public enum SFXWeatherStrength
    {
    }
}
