/*
 * Collects researchable items under one entry config and keeps at most one item per identifier.
 * Each accepted item is appended to a list, and its item configs are copied into a map keyed by
 * its identifier. The map answers identifier lookups, and the number of accepted items is reported
 * as the entry's progression.
 */
using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.UI.Journal;
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.Research
{
    public class ResearchEntry
    {
        private ResearchEntryConfig config;
        public ResearchEntryConfig Config => config;

        private List<ResearchItemProperty> researchedObjects;
        private Dictionary<ResearchItemIdentifier, List<InventoryItemConfig>> identifierToEntitiesMap;

        /// <summary>
        /// Counts distinct identifiers, since AddResearchable rejects repeats; e.g. three items
        /// carrying two distinct identifiers give 2.
        /// </summary>
        public int EntryProgression => researchedObjects.Count;

        private JournalAnatomyDiagram instantiatedAnatomyDrawing;

        public ResearchEntry(ResearchEntryConfig config, List<ResearchItemProperty> researchedObjects)
        {
            this.config = config;

            this.researchedObjects = new List<ResearchItemProperty>();
            this.identifierToEntitiesMap = new Dictionary<ResearchItemIdentifier, List<InventoryItemConfig>>();

            // A null list gives an empty entry with progression 0.
            if (researchedObjects != null)
            {
                foreach (ResearchItemProperty researchable in researchedObjects)
                {
                    AddResearchable(researchable);
                }
            }
        }

        public ResearchEntry(ResearchEntryConfig config, ResearchItemProperty researchable)
        {
            this.config = config;

            this.researchedObjects = new List<ResearchItemProperty>();
            this.identifierToEntitiesMap = new Dictionary<ResearchItemIdentifier, List<InventoryItemConfig>>();

            AddResearchable(researchable);
        }

        public void AddResearchable(ResearchItemProperty researchable)
        {
            // The first item with a given identifier wins; later items with the same identifier
            // are ignored even if their configs differ.
            if (!identifierToEntitiesMap.ContainsKey(researchable.Identifier))
            {
                researchedObjects.Add(researchable);
                // The configs are copied into a new list, so later changes to the item's own
                // collection do not alter this entry.
                identifierToEntitiesMap.Add(researchable.Identifier, new List<InventoryItemConfig>(researchable.ItemConfigs));
            }
        }

        public bool HasIdentifier(ResearchItemIdentifier researchableIdentifier)
        {
            if (identifierToEntitiesMap.ContainsKey(researchableIdentifier))
            {
                return true;
            }
            return false;
        }

        public bool IsSubstanceAtIndexUnlocked(int reagentIndex)
        {
            return false;
        }
    }
}
