using System;
using Elnevel.Cameras;
using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.Entity.Sound;
using Elnevel.Entity.Weapons;
using Elnevel.Languages;
using Elnevel.Levels;
using Elnevel.Physics;
using Elnevel.Players;
using Elnevel.Rendering;
using Elnevel.Research;
using Elnevel.Saving;
using Elnevel.Shaders;
using Elnevel.Sound;
using Elnevel.UI;
using Elnevel.UI.Journal;
using Elnevel.Utility;
using Elnevel.World;
using Elnevel.World.Rooms;
using Elnevel.World.Weather;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Elnevel.Host.Build;

namespace Elnevel.Host
{
    /// <summary>The world's assets: research, and the entities the level's world rows use.</summary>
    internal sealed partial class Assets
    {
        /// <summary>The second level, reached through the tutorial's exit door.</summary>
        public const string CellarLevel = "Cellar";

        private ResearchManager Research(GameObject root) =>
            Add<ResearchManager>(root,
                ("researchAtlas", Asset<ResearchEntryAtlas>("Research Entries", ("researchEntries", new[]
                {
                    // the coin and the key share one identifier: researching either teaches both
                    Entry("curios", Researchable("bandage", "item_bandage"), Researchable("metal", "item_coin", "item_key_brass")),
                    Entry("munitions", Researchable("pistol_round", "item_ammo_pistol")),
                    RatEntry(out ResearchSerumConfig ratSerum),
                }))),
                ("researchSerumAtlas", Asset<ResearchSerumAtlas>("Research Serums", ("researchSerumList", new[] { ratSerum }))),
                ("researchSubstanceAtlas", Asset<ResearchSubstanceAtlas>("Research Substances", ("researchSubstanceList", ratSerum.SerumSubstances))),
                ("failedSerum", (InventoryItemConfig)LibraryEntity("item_serum_spoiled")),
                ("researchItemLogText", ItemText("Research Item", "RESEARCH_ITEM")),
                ("duplicateResearchLogText", ItemText("Research Duplicate", "RESEARCH_DUPLICATE")),
                ("researchFormulaLogText", ItemText("Research Formula", "RESEARCH_FORMULA")),
                ("researchCompleteLogText", ItemText("Research Complete", "RESEARCH_COMPLETE")),
                ("researchPassiveLogText", ItemText("Research Passive", "RESEARCH_PASSIVE")));

        private static ResearchEntryConfig Entry(string id, params ResearchItemProperty[] researchables) =>
            Asset<ResearchEntryConfig>(id, ("researchEntryID", id), ("researchables", researchables));

        /// <summary>What research learns from the library's items of the ids: one identifier.</summary>
        private ResearchItemProperty Researchable(string identifier, params string[] itemIds)
        {
            var property = new ResearchItemProperty();
            Defaults(property);
            Set(property, "identifier", Asset<ResearchItemIdentifier>(identifier, ("identifierId", identifier)));
            var items = new InventoryItemConfig[itemIds.Length];
            for (int i = 0; i < items.Length; i++) items[i] = (InventoryItemConfig)LibraryEntity(itemIds[i]);
            return Set(property, "itemConfigs", items);
        }

        /// <summary>The library's entity of the id, as an asset field of the level references it.</summary>
        internal EntityConfig LibraryEntity(string id)
        {
            GameSetup.EntityLibrary.TryGetPackages(out EntityPackage[] packages);
            foreach (EntityPackage package in packages)
            {
                package.RetrieveAssets(out EntityConfig[] assets);
                foreach (EntityConfig config in assets)
                    if (config.EntityId == id) return config;
            }
            throw new ArgumentException("no library entity " + id);
        }
    }
}
