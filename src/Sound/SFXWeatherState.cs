namespace Elnevel.Sound
{
    /// <summary>
    /// The weather sound tracks: rain or snow, heard inside or outside.
    /// </summary>
    public enum SFXWeatherState
    {
        None,
        RainInt,
        RainExt,
        SnowInt,
        SnowExt
    }
}
