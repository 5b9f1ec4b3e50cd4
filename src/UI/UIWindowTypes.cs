namespace Elnevel.UI
{
    /// <summary>
    /// The windows UIManager registers and hands out through GetWindow.
    /// </summary>
    public enum UIWindowTypes
    {
        ActionLog,
        Tutorial,
        Caption,
        Credit,
        EarlyAccessEndScreen
    }
}
