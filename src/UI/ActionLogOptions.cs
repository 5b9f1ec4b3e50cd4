namespace Elnevel.UI
{
    /// <summary>
    /// Kind of action-log message; Game messages always show, the others follow the ActionLog
    /// setting.
    /// </summary>
    public enum ActionLogOptions
    {
        Game,
        Pickups,
        Research
    }
}
