namespace Elnevel.World.Weather
{
    /// <summary>
    /// The weather particle quality setting; the settings store it as an int, lowest first.
    /// </summary>
    public enum WeatherQuality
    {
        VeryLow,
        Low,
        Normal
    }
}
