namespace Elnevel.Players
{
    /// <summary>
    /// The player's control mode. Each value from FirstPerson on indexes the preset array built in
    /// PlayerControlState.Awake, so the order here must match it; None has no preset.
    /// </summary>
    public enum PlayerControlModes
    {
        None = -1,
        FirstPerson = 0,
        Inventory,
        InventoryExamine,
        Examine,
        Journal,
        Telescope,
        Menu,
        Wait,
        Cutscene,
        Dead,
        Frob
    }
}
