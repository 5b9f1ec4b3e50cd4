namespace Elnevel.UI
{
    /// <summary>
    /// Full-screen overlays on the HUD.
    /// </summary>
    [System.Flags]
    public enum HUDOverlayFlags
    {
        Underwater = 1 << 0,
        Telescope = 1 << 1,
        Bleeding = 1 << 2,
        Beastform = 1 << 3,
        Monocle = 1 << 4
    }
}
