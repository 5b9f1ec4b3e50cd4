/*
 * Named set of faction assets that relationship assets refer to as one side.
 */
using UnityEngine;

namespace Elnevel.AI
{
    [CreateAssetMenu(fileName = "AIFactionGroup", menuName = "AI/Faction/Faction Group")]
    public class AIFactionGroup : ScriptableObject
    {
        [SerializeField] private string groupId;
        [SerializeField] private AIFaction[] factions;

        public string GroupId => groupId;
        public int FactionCount => factions.Length;
        /// <summary>
        /// Indexes the array directly, so an out-of-range index throws.
        /// </summary>
        public AIFaction this[int index] => factions[index];
        public AIFaction[] Factions => factions;
    }
}
