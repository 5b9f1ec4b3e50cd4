namespace Elnevel.Rendering
{
    /// <summary>
    /// The tile sizes of the projector shadow atlases, used as the atlas index.
    /// </summary>
    public enum ProjectorShadowResolution
    {
        x16,
        x32,
        x64,
        x128,
        x256
    }
}
