using System;

namespace Elnevel.World
{
    /// <summary>
    /// The sound sources a door has: one-shot effects and motion loops.
    /// </summary>
    [Flags]
    public enum DoorSoundChannelFlags
    {
        None   = 0,
        SFX    = 1 << 0,
        Motion = 1 << 1
    }
}
