namespace Elnevel.Rendering
{
    /// <summary>
    /// How a light animates.
    /// </summary>
    public enum LightAnimationModes
    {
    }
}
