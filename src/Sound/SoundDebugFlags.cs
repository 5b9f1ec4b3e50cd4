using System;

namespace Elnevel.Sound
{
    /// <summary>
    /// Debug output a sound asks for while it plays and propagates.
    /// </summary>
    [Flags]
    public enum SoundDebugFlags
    {
        None     = 0,
        LogEvent = 1 << 0
    }
}
