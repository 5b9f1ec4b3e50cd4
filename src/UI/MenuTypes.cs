namespace Elnevel.UI
{
    /// <summary>
    /// The menus MenuManager opens, closes and hands out by type.
    /// </summary>
    public enum MenuTypes
    {
        Title,
        NewGame,
        LoadGame,
        SaveGame,
        Pause,
        Settings,
        Brightness,
        TitleConfirm,
        QuitConfirm
    }
}
