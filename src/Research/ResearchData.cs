/*
 * Holds one research record: discovery counters plus four sets of entity ids, discovered
 * identifiers, diagram identifiers and diagram substances. Each set is reached only through a
 * Has/Add pair, and adding a value that is already present changes nothing. The copy constructor
 * copies the id and counters but shares the four set instances with its source, so an Add or Clear
 * on either object shows in both.
 */
using Elnevel.Entity;
using Elnevel.Entity.Items;
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.Research
{
    public class ResearchData
    {
        /// <summary>
        /// Kept by Clear, so a cleared record still names the same research.
        /// </summary>
        public string researchId;
        /// <summary>
        /// The counters are changed only by callers; this class only starts them at 0 and resets
        /// them in Clear.
        /// </summary>
        public int discoveryCount;
        public int uniqueDiscoveryCount;

        /// <summary>
        /// HashSets keep each Has lookup constant time on average and ignore duplicates on Add.
        /// </summary>
        private readonly HashSet<string> entityIds;
        private readonly HashSet<ResearchItemIdentifier> discoveredIdentifiers;
        private readonly HashSet<ResearchItemIdentifier> diagramIdentifiers;
        private readonly HashSet<InventoryItemConfig> diagramSubstances;

        public ResearchData(string researchId)
        {
            this.researchId = researchId;
            this.discoveryCount = 0;
            this.uniqueDiscoveryCount = 0;

            this.entityIds = new HashSet<string>();
            this.discoveredIdentifiers = new HashSet<ResearchItemIdentifier>();
            diagramIdentifiers = new HashSet<ResearchItemIdentifier>();
            diagramSubstances = new HashSet<InventoryItemConfig>();
        }

        public ResearchData(ResearchData data)
        {
            this.researchId = data.researchId;
            // Counters are value copies: raising discoveryCount on the copy leaves the source's
            // count unchanged, unlike the shared sets below.
            this.discoveryCount = data.discoveryCount;
            this.uniqueDiscoveryCount = data.uniqueDiscoveryCount;

            this.entityIds = data.entityIds;
            this.discoveredIdentifiers = data.discoveredIdentifiers;
            diagramIdentifiers = data.diagramIdentifiers;
            diagramSubstances = data.diagramSubstances;
        }

        public bool HasEntityId(string entityId)
        {
            return entityIds.Contains(entityId);
        }

        public void AddEntityId(string entityId)
        {
            entityIds.Add(entityId);
        }

        public bool HasDiscoveredIdentifier(ResearchItemIdentifier identifier)
        {
            return discoveredIdentifiers.Contains(identifier);
        }

        public void AddDiscoveredIdentifier(ResearchItemIdentifier identifier)
        {
            discoveredIdentifiers.Add(identifier);
        }

        public bool HasDiagramIdentifier(ResearchItemIdentifier identifier)
        {
            return diagramIdentifiers.Contains(identifier);
        }

        public void AddDiagramIdentifier(ResearchItemIdentifier identifier)
        {
            diagramIdentifiers.Add(identifier);
        }

        public bool HasDiagramSubstance(InventoryItemConfig itemType)
        {
            return diagramSubstances.Contains(itemType);
        }

        public void AddDiagramSubstance(InventoryItemConfig itemType)
        {
            diagramSubstances.Add(itemType);
        }

        /// <summary>
        /// Empties the sets in place rather than replacing them, so any record built from this one
        /// by the copy constructor is emptied too.
        /// </summary>
        public void Clear()
        {
            this.discoveryCount = 0;
            this.uniqueDiscoveryCount = 0;

            entityIds.Clear();
            discoveredIdentifiers.Clear();
            diagramIdentifiers.Clear();
            diagramSubstances.Clear();
        }
    }
}
