using System;

namespace Elnevel.World
{
    /// <summary>
    /// When a door's area portal is closed for occlusion.
    /// </summary>
    [Flags]
    public enum DoorOccludeFlags
    {
        Closed        = 1 << 0,
        OpenDistance  = 1 << 1,
        CloseDistance = 1 << 2
    }
}
