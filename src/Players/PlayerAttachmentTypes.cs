namespace Elnevel.Players
{
    /// <summary>
    /// Where a carried object is held: in the viewmodel, against the body or before the camera.
    /// </summary>
    public enum PlayerAttachmentTypes
    {
        Viewmodel,
        Body,
        Camera
    }
}
