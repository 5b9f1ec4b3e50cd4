namespace Elnevel.World.Lighting
{
    /// <summary>
    /// How often a light source animates, from its distance to the camera; ordered from none to high.
    /// </summary>
    public enum LightSourcePriorityFlags
    {
        None,
        Low,
        Moderate,
        High
    }
}
