using UnityEngine;

using EntityGroupFlags = Elnevel.Entity.EntityGroupFlags;

namespace Elnevel.AI
{
    /// <summary>
    /// Attitudes determine their general state: passive indifference may allow them to remain peaceful, 
    /// while neutral may activate if threatened, and aggressive may seek out the player and attack.
    /// </summary>
    public enum AIAttitudeType
    {
        /// <summary>
        /// Values rise with hostility: Passive 0, Neutral 1, Aggressive 2.
        /// </summary>
        Passive,        // Not hostile
        Neutral,        // Hostile if provoked
        Aggressive,     // Hostile to all
    }
}
