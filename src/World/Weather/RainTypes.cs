namespace Elnevel.World.Weather
{
    /// <summary>
    /// The rain presets, from none to heavy.
    /// </summary>
    public enum RainTypes
    {
        None,
        Light,
        Moderate,
        Heavy
    }
}
