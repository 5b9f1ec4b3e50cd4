/*
 * Builds, on first lookup, a table of how each faction regards other factions, and answers lookups
 * from it. Building runs the serialized relationship entries in array order, then gives every
 * faction in the faction list an Allied entry toward itself. A later entry for the same pair
 * replaces an earlier one, and the self entry always wins because it is written last. The public
 * lookups reduce entities to factions, with the player always mapped to playerFaction.
 * ClearRelationshipData makes the next lookup rebuild the table.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Elnevel.Entity;
using Elnevel.Players;

namespace Elnevel.AI
{
    [CreateAssetMenu(fileName = "AIFactionTable", menuName = "AI/Faction/Faction Table")]
    public class AIFactionTable : ScriptableObject
    {
        [SerializeField] private AIFactionRelationship[] relationships = Array.Empty<AIFactionRelationship>();
        [SerializeField] private AIFaction[] aiFactions = Array.Empty<AIFaction>();

        [SerializeField] private AIFaction playerFaction;

        /// <summary>
        /// Null until the first build. Keyed by the faction that holds the view, and each value
        /// maps a target faction to how the holder regards it.
        /// </summary>
        private Dictionary<AIFaction, AIRelationData> relationshipData;

        public AIFaction     PlayerFaction      => playerFaction;
        public bool          HasBuiltRelationships { get; private set; }

        // relationships are one way
        private void BuildRelationships()
        {
            // A new dictionary each build, so a rebuild never keeps entries from the previous one.
            relationshipData = new Dictionary<AIFaction, AIRelationData>();

            for (int i = 0, c = relationships.Length; i < c; i++)
                AddRelationship(relationships[i]);

            // add all ally relationships to each faction
            // every faction is an ally of themselves
            AddDefaultAllyRelationships();

            HasBuiltRelationships = true;
        }

        // Add relationship given factions and relationship types
        private void AddRelationship(AIFactionRelationship relationship)
        {
            AIFactionGroup factionGroupA  = relationship.FactionGroupA;
            AIFactionGroup factionGroupB  = relationship.FactionGroupB;
            AIRelationDirection direction = relationship.RelationDirection;

            int countA = factionGroupA.FactionCount;
            int countB = factionGroupB.FactionCount;

            // One info value serves both directions, so with Both the two groups get the same
            // type, threat modifier and flags toward each other.
            AIRelationInfo relationDataA = default;

            // ensure we have data in the factions and actually have an a & b relationship
            if (countA > 0 && countB > 0)
            {
                relationDataA.relationType = relationship.RelationType;
                relationDataA.threatModifier = relationship.ThreatModifier;
                relationDataA.threatFlags = relationship.ThreatFlags;

                // does A relate towards B's group?
                if (direction == AIRelationDirection.ATowardsB || direction == AIRelationDirection.Both)
                {
                    for (int i = 0; i < countA; i++)
                    {
                        AIFaction a = factionGroupA[i];

                        // get relationship data
                        AIRelationData data = BuildRelationshipData(a, factionGroupB, relationDataA);

                        // add faction's relationship
                        AddRelationshipData(a, data);
                    }
                }

                // does B relate towards A's group?
                if (direction == AIRelationDirection.BTowardsA || direction == AIRelationDirection.Both)
                {
                    for (int i = 0; i < countB; i++)
                    {
                        AIFaction b = factionGroupB[i];

                        // get relationship data
                        AIRelationData data = BuildRelationshipData(b, factionGroupA, relationDataA);

                        // add faction's relationship
                        AddRelationshipData(b, data);
                    }
                }
            }
        }

        // Set all factions in faction list to be allies with themselves
        private void AddDefaultAllyRelationships()
        {
            for (int i = 0; i < aiFactions.Length; i++)
            {
                // Built with default, not with the one-argument constructor, so the self entry has
                // threatModifier 0 and no threat flags rather than 1.
                AIRelationInfo info = default;
                info.relationType = AIRelationType.Allied;

                AIRelationData data = BuildRelationshipData(aiFactions[i], aiFactions[i], info);

                AddRelationshipData(aiFactions[i], data);
            }
        }

        // Set relationships of a faction towards a given faction group
        private AIRelationData BuildRelationshipData(AIFaction faction, AIFactionGroup factionGroup, AIRelationInfo relation)
        {
            // Reuses the faction's existing AIRelationData, so entries from earlier relationships
            // add up. The returned instance is the one already stored, and AddRelationshipData
            // writes it back under the same key.
            if (!relationshipData.TryGetValue(faction, out AIRelationData data))
                data = new AIRelationData();

            int factionCount = factionGroup.FactionCount;

            if (factionCount > 0)
            {
                for (int i = 0; i < factionCount; i++)
                {
                    AIFaction otherFaction = factionGroup[i];

                    // set enemies and allies for faction
                    // we don't need to set one the same faction as an enemy
                    if (faction != otherFaction || relation.relationType != AIRelationType.Enemy)
                        data.AddRelationship(otherFaction, relation);
                }
            }

            return data;
        }

        /// <summary>
        /// Single-pair form, used only for the self-ally entries.
        /// </summary>
        private AIRelationData BuildRelationshipData(AIFaction factionA, AIFaction factionB, AIRelationInfo relation)
        {
            if (!relationshipData.TryGetValue(factionA, out AIRelationData data))
                data = new AIRelationData();

            data.AddRelationship(factionB, relation);

            return data;
        }

        // Add/update faction relations
        private void AddRelationshipData(AIFaction faction, AIRelationData relationData)
        {
            // Adds a new entry or replaces the existing one for the key.
            if (relationshipData.ContainsKey(faction))
            {
                relationshipData[faction] = relationData;
                return;
            }

            relationshipData.Add(faction, relationData);
        }

        // Try get relationship between two AIs
        // Get R THIS AI to TARGET
        // So R to ally if ally, R to enemies if enemy, etc
        public bool TryGetRelationship(AIEntity ai, AIEntity targetAI, out AIRelationInfo relationship)
        {
            AIFaction factionA    = ai.Faction;
            AIFaction factionB    = targetAI.Faction;

            return TryGetRelationship(factionA, factionB, out relationship);
        }

        /// <summary>
        /// The player argument is not read. Every player resolves to the one serialized
        /// playerFaction.
        /// </summary>
        public bool TryGetRelationship(AIEntity ai, PlayerEntity player, out AIRelationInfo relationship)
        {
            AIFaction factionA    = ai.Faction;
            AIFaction factionB    = playerFaction;

            return TryGetRelationship(factionA, factionB, out relationship);
        }

        public bool TryGetRelationship(AIFaction factionA, AIFaction factionB, out AIRelationInfo relationship)
        {
            // Lazy build. It runs again after ClearRelationshipData because that resets the flag.
            if (!HasBuiltRelationships || relationshipData == null)
                BuildRelationships();

            bool result = false;

            // A missing faction, a faction with no entries, or no entry toward factionB all return
            // false with a default relationship.
            if (factionA && factionB && relationshipData.TryGetValue(factionA, out AIRelationData data) &&
                data.TryGetRelationship(factionB, out relationship))
                result = true;
            else
                relationship = default;

            return result;
        }

        /// <summary>
        /// Only clears when built. The dictionary stays allocated and is replaced by the next
        /// build.
        /// </summary>
        public void ClearRelationshipData()
        {
            if (HasBuiltRelationships)
                relationshipData.Clear();

            HasBuiltRelationships = false;
        }
    }

    /// <summary>
    /// Holds one faction's view of others: target faction mapped to relation info.
    /// </summary>
    public class AIRelationData
    {
        public Dictionary<AIFaction, AIRelationInfo> relationships = new Dictionary<AIFaction, AIRelationInfo>();

        /// <summary>
        /// Applies the same info to every faction in the group's Factions array, overwriting any
        /// earlier entries for them.
        /// </summary>
        public void AddRelationship(AIFactionGroup factionGroup, AIRelationInfo relationInfo)
        {
            AIFaction[] factions = factionGroup.Factions;

            for (int i = 0, c = factions.Length; i < c; i++)
                AddRelationship(factions[i], relationInfo);
        }

        // Add/update a relationship for faction
        public void AddRelationship(AIFaction faction, AIRelationInfo relationInfo)
        {
            // Replacing rather than calling Add avoids the duplicate-key exception when two
            // relationships cover the same target.
            if (relationships.ContainsKey(faction))
            {
                relationships[faction] = relationInfo;
                return;
            }

            relationships.Add(faction, relationInfo);
        }


        // Try get a given relationship
        public bool TryGetRelationship(AIFaction faction, out AIRelationInfo relationInfo)
        {
            return relationships.TryGetValue(faction, out relationInfo);
        }


        // Clear all relationships
        public void ClearRelationships()
        {
            relationships.Clear();
        }
    }

    public struct AIRelationInfo
    {
        public AIRelationType relationType;
        public float          threatModifier;
        public AIThreatFlags  threatFlags;

        public AIRelationType RelationType        => relationType;
        public float          ThreatModifier      => threatModifier;
        public AIThreatFlags  ThreatFlags         => threatFlags;
        /// <summary>
        /// True for Allied and Neutral. False for Enemy or any other type.
        /// </summary>
        public bool           CheckFriendlyHitCount => relationType == AIRelationType.Allied || relationType == AIRelationType.Neutral;

        /// <summary>
        /// Sets a threat modifier of 1 and no flags. A default-constructed value has 0 instead.
        /// </summary>
        public AIRelationInfo(AIRelationType type)
        {
            relationType   = type;
            threatModifier = 1;
            threatFlags    = AIThreatFlags.None;
        }

        /// <summary>
        /// Copies the threat values from info and swaps only the relation type.
        /// </summary>
        public AIRelationInfo(AIRelationInfo info, AIRelationType type)
        {
            relationType   = type;
            threatModifier = info.threatModifier;
            threatFlags    = info.threatFlags;
        }
    }
}
