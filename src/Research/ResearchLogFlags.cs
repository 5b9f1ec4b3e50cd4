using System;

namespace Elnevel.Research
{
    /// <summary>
    /// Which research progress is written to the action log.
    /// </summary>
    [Flags]
    public enum ResearchLogFlags
    {
        None              = 0,
        DiscoverItem      = 1 << 0,
        DiscoverSubstance = 1 << 1,
        DiscoverPassive   = 1 << 2,
        CompleteEntry     = 1 << 3,
        All               = DiscoverItem | DiscoverSubstance | DiscoverPassive | CompleteEntry
    }
}
