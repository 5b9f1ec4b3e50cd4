namespace Elnevel.World.Weather
{
    /// <summary>
    /// The snow presets, from none to heavy.
    /// </summary>
    public enum SnowTypes
    {
        None,
        Light,
        Moderate,
        Heavy
    }
}
