namespace Elnevel.UI
{
    /// <summary>
    /// HUD elements that can be shown, blocked or forced on for developers.
    /// </summary>
    [System.Flags]
    public enum HUDFlags
    {
        None = 0,
        Crosshair = 1 << 0,
        Cursor = 1 << 1,
        InputStrength = 1 << 2,
        Visibility = 1 << 3
    }
}
