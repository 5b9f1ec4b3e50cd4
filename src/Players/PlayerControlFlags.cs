using System;

namespace Elnevel.Players
{
    /// <summary>
    /// What a control preset lets the player use, and how the hands show while it is active.
    /// </summary>
    [Flags]
    public enum PlayerControlFlags
    {
        None        = 0,
        Weapons     = 1 << 0,
        Inventory   = 1 << 1,
        Journal     = 1 << 2,
        Camera      = 1 << 3,
        hideWeapon  = 1 << 4,
        handsEmpty  = 1 << 5
    }
}
