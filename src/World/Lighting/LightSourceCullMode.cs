namespace Elnevel.World.Lighting
{
    /// <summary>
    /// When a light source is culled; zero means never.
    /// </summary>
    public enum LightSourceCullMode
    {
        Distance = 1
    }
}
