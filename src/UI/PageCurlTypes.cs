namespace Elnevel.UI
{
    /// <summary>
    /// Which corners of a book page are drawn curled, showing the way pages can turn.
    /// </summary>
    public enum PageCurlTypes
    {
        None,
        Left,
        Right,
        Both
    }
}
