namespace Elnevel.UI
{
    /// <summary>
    /// When a window runs its update: while open, while closed, or both.
    /// </summary>
    [System.Flags]
    public enum UIWindowUpdateMode
    {
        Open = 1 << 0,
        Closed = 1 << 1
    }
}
