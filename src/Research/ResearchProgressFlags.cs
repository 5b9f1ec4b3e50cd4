/*
 * Each member is a separate bit, so one discovery can report several achievements at once by
 * combining them with bitwise OR.
 */
using System;

namespace Elnevel.Research
{
    /// <summary>
    /// What one research discovery achieved.
    /// </summary>
    [Flags]
    public enum ResearchProgressFlags
    {
        /// <summary>
        /// Bits start at 1, so a combined value of 0 means nothing was achieved.
        /// </summary>
        CompletedEntry               = 1 << 0,
        DiscoveredSubstance          = 1 << 1,
        DiscoveredResearchIdentifier = 1 << 2,
        DiscoveredResearchItem       = 1 << 3,
        UnlockedResearchPassive      = 1 << 4,
        UnlockedResearchNote         = 1 << 5,
        DiscoveredFormula            = 1 << 6
    }
}
