using System;

namespace Elnevel.Sound
{
    /// <summary>
    /// What a damage state does to a sound blocker: Open lets the sound through.
    /// </summary>
    [Flags]
    public enum SoundBlockerFlags
    {
        None = 0,
        Open = 1 << 0
    }
}
