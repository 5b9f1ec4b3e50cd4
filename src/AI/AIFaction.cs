/*
 * Faction asset whose flag mask answers player, monster and vermin membership. A faction may carry
 * several of these flags at once.
 */
using System;
using UnityEngine;

namespace Elnevel.AI
{
    [CreateAssetMenu(fileName = "AIFaction", menuName = "AI/Faction/Faction")]
    public class AIFaction : ScriptableObject
    {
        [SerializeField, EnumMask] private AIFactionFlags factionFlags;

        public bool IsPlayer => (factionFlags & AIFactionFlags.Player) != 0;
        public bool IsMonster => (factionFlags & AIFactionFlags.Monster) != 0;
        public bool IsVermin => (factionFlags & AIFactionFlags.Vermin) != 0;

        public AIFactionFlags FactionFlags => factionFlags;

        /// <summary>
        /// Serializable record that pairs another faction with a relation type and a threat mask.
        /// </summary>
        [Serializable]
        public class FactionRelationship
        {
            public AIFaction faction;
            public AIRelationType relationship;
            [EnumMask] public AIThreatFlags threat;
        }
    }
}
