using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.Physics;
using Elnevel.Research;
using Elnevel.World;
using UnityEngine;
using static Elnevel.Host.Build;

namespace Elnevel.Host
{
    /// <summary>
    /// The research table's assets: the library's research package (a rat skull to study, the two
    /// substances its serum is distilled from, the serum and the spoiled serum a wrong mix gives),
    /// the rat's research entry with its serum, and the table's config.
    /// </summary>
    internal sealed partial class Assets
    {
        /// <summary>The research table's tuning: a three-second distillation, the skull dissolving after one.</summary>
        public ResearchTableConfig ResearchTableConfig =>
            researchTableConfig ??= Asset<ResearchTableConfig>("entity_research_table", ("entityId", "entity_research_table"),
                ("distillationDuration", 3f), ("distillationDisposalDelay", 1f));

        private ResearchTableConfig researchTableConfig;

        /// <summary>
        /// The library's research package: the pickups of its items are loose bodies, so that the
        /// player can take them out of the case and place them onto the table's receptacles.
        /// </summary>
        private EntityPackage ResearchPackage() => Asset<EntityPackage>("Research", ("assets", new EntityConfig[]
        {
            ResearchItem("item_specimen_rat", "ITEM_SPECIMEN_RAT", 2),
            ResearchItem("item_substance_salts", "ITEM_SUBSTANCE_SALTS", 5),
            ResearchItem("item_substance_bile", "ITEM_SUBSTANCE_BILE", 5),
            ResearchItem("item_serum_rat", "ITEM_SERUM_RAT", 3),
            ResearchItem("item_serum_spoiled", "ITEM_SERUM_SPOILED", 3),
        }));

        /// <summary>An item of the Research group whose pickup is a loose body that can be carried and placed.</summary>
        private InventoryItemConfig ResearchItem(string id, string loc, int stack)
        {
            InventoryItemConfig item = Item(id, loc, ItemGroups.Research, stack);
            Pickup(id.Replace("item_", "pickup_"), loc, item, 1, loose: true);
            return item;
        }

        /// <summary>
        /// The rat: its skull teaches the entry, which then reveals both substances of its serum
        /// (salts and bile, distilled with a skull at the table).
        /// </summary>
        private ResearchEntryConfig RatEntry(out ResearchSerumConfig serum)
        {
            var specimen = (InventoryItemConfig)LibraryEntity("item_specimen_rat");
            serum = Asset<ResearchSerumConfig>("serum_rat", ("serumId", "serum_rat"),
                ("serumResearchableItems", new[] { specimen }),
                ("serumSubstances", new[] { (InventoryItemConfig)LibraryEntity("item_substance_salts"), (InventoryItemConfig)LibraryEntity("item_substance_bile") }),
                ("serumOutputItem", (InventoryItemConfig)LibraryEntity("item_serum_rat")));
            var step = new ResearchProgressionStep();
            Defaults(step);
            Set(step, "unlockAtResearchCount", 1);
            Set(step, "revealedSubstanceCount", 2);
            ResearchEntryConfig entry = Entry("rat", Researchable("rat_skull", "item_specimen_rat"));
            Set(entry, "serum", serum);
            Set(entry, "progressionSteps", new System.Collections.Generic.List<ResearchProgressionStep> { step });
            return entry;
        }
    }
}
