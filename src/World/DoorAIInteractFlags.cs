using System;

namespace Elnevel.World
{
    /// <summary>
    /// What AI may do with a door.
    /// </summary>
    [Flags]
    public enum DoorAIInteractFlags
    {
        Open  = 1 << 0,
        Close = 1 << 1
    }
}
