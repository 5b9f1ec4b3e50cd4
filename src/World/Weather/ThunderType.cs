namespace Elnevel.World.Weather
{
    /// <summary>
    /// How close thunder is.
    /// </summary>
    public enum ThunderType
    {
        None,
        Near,
        Far
    }
}
