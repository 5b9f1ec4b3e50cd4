/*
 * Keeps research progress: which items were researched, how often, and what each research entry
 * has revealed as a result. OnInitialize builds lookup tables from the three atlases, mapping item
 * entity ids to entry ids and entry ids to configs and ResearchData, and collects the valid serum
 * substances and serum items. A discovery passes CanResearchEntity, then DiscoverEntry updates the
 * data and per-item counts. It builds a progress event by comparing progression before and after,
 * logs, applies new passives to the player and hands the data to the journal. Saving stores only
 * per-item counts, and loading replays them silently.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.Entity.Effects;

using Elnevel.UI;
using Elnevel.Players;
using Elnevel.Languages;

namespace Elnevel.Research
{
    /// <summary>
    /// Serializable save record pairing an item's entity id with how many times it was discovered;
    /// GetResearchData writes these and LoadResearchData replays them.
    /// </summary>
    [Serializable]
    public class ResearchObjectData
    {
        public string   entityId;
        public int      researchCount;

        public ResearchObjectData(string Id, int researchCount)
        {
            entityId = Id;
            this.researchCount = researchCount;
        }
    }
}

namespace Elnevel.Research
{
    /// <summary>
    /// What a research entry reveals at a given unique discovery count, as returned by
    /// TryGetProgressData; a default instance holds null arrays.
    /// </summary>
    public struct ResearchProgressionData
    {
        public InventoryItemConfig[]    revealedSubstances;
        public string[]                 revealedResearchNotes;
        public ResearchPassiveConfig[]  unlockedPassiveEffects;

        public ResearchProgressionData(InventoryItemConfig[] substances, string[] notes, ResearchPassiveConfig[] passives)
        {
            revealedSubstances      = substances;
            revealedResearchNotes   = notes;
            unlockedPassiveEffects  = passives;
        }
    }

    /// <summary>
    /// Result of one discovery: the research id, bit flags for what changed and how many substances
    /// were newly revealed.
    /// </summary>
    public struct ResearchProgressEvent
    {
        public string               researchId;
        public ResearchProgressFlags              progressFlags;
        public int                  revealedSubstanceCount;

        /// <summary>
        /// True when any of the given bits is set, unlike HasLogFlags, which needs all of them.
        /// </summary>
        public bool     HasProgressFlags(ResearchProgressFlags flags) { return (progressFlags & flags) != 0; }
        public void     AddProgressFlags(ResearchProgressFlags flags) { progressFlags |= flags; }
    }
}

namespace Elnevel.Research
{
    public class ResearchManager : GameBaseManager
    {
        [SerializeField]
        ResearchEntryAtlas                      researchAtlas;
        [SerializeField]
        ResearchSerumAtlas                      researchSerumAtlas;
        [SerializeField]
        ResearchSubstanceAtlas                  researchSubstanceAtlas;
        [SerializeField]
        InventoryItemConfig                     failedSerum;
        public InventoryItemConfig              FailedSerum     { get { return failedSerum; } }


        /// <summary>
        /// Message texts used by the Log methods; when the formula, passive or completion text is
        /// unset, that message is skipped.
        /// </summary>
        [SerializeField, Header("Log")]
        TextEntryAsset   researchItemLogText;
        [SerializeField]
        TextEntryAsset   duplicateResearchLogText;
        [SerializeField]
        TextEntryAsset   researchFormulaLogText;
        [SerializeField]
        TextEntryAsset   researchCompleteLogText;
        [SerializeField]
        TextEntryAsset   researchPassiveLogText;


        /// <summary>
        /// Every substance listed by the substance atlas or by any serum; IsValidResearchSubstance
        /// tests against it.
        /// </summary>
        HashSet<InventoryItemConfig>    substanceUniverse;
        /// <summary>
        /// Every researchable item that any serum accepts; IsValidSerumResearchableItem tests
        /// against it.
        /// </summary>
        HashSet<InventoryItemConfig>    serumResearchableItemUniverse;
        /// <summary>
        /// Per-item discovery totals, the only state GetResearchData saves; an item's presence here
        /// also makes CanResearchEntity refuse it.
        /// </summary>
        Dictionary<InventoryItemConfig, int> discoveredResearchableEntitiesCount;
        /// <summary>
        /// Maps an item entity id to the research entry id it belongs to; when two entries list the
        /// same item, the entry registered last wins.
        /// </summary>
        Dictionary<string, string>      researchEntityIdMap;
        Dictionary<string, ResearchData>        researchableData;
        Dictionary<string, ResearchEntryConfig> researchEntryDict;
        List<ResearchPassiveConfig>     unlockedResearchPassives;

        /// <summary>
        /// Reused by DiscoverEntry and reset at the start of each call.
        /// </summary>
        ResearchProgressEvent           progressEvent;

        public override void        OnSceneSetup()
        {
            // Initializing first means ClearResearchData, which does nothing before
            // initialization, really resets progress for the new scene.
            TryInitialize();
            ClearResearchData();
        }

        protected override void     OnInitialize()
        {
            // Just setup all the tables for our caches.
                researchEntityIdMap             = new Dictionary<string, string>();
                researchableData                = new Dictionary<string, ResearchData>();
                researchEntryDict               = new Dictionary<string, ResearchEntryConfig>();
                discoveredResearchableEntitiesCount             = new Dictionary<InventoryItemConfig, int>();
                unlockedResearchPassives        = new List<ResearchPassiveConfig>();
                substanceUniverse               = new HashSet<InventoryItemConfig>();
                serumResearchableItemUniverse   = new HashSet<InventoryItemConfig>();
                progressEvent                   = new ResearchProgressEvent();

            // Go through each research entry and cache them to their respective lookup tables.
                int researchableCount = researchAtlas.ResearchEntries.Length;
                
                if (researchableCount > 0)
                {
                    for (int i = 0; i < researchableCount; ++i)
                    {
                        // Entries register in atlas order, and that order decides which entry owns
                        // an item listed by more than one.
                        RegisterResearchEntryConfig(researchAtlas.ResearchEntries[i]);
                    }
                }

            // Add the valid substance universe so we can quickly check which values that can be used when distilling serums.
                if (researchSubstanceAtlas)
                {
                    // The substance atlas is optional; without it the universe holds only the
                    // serums' substances.
                    InventoryItemConfig[] tempArray = researchSubstanceAtlas.ResearchSubstanceList;
                    InventoryItemConfig   tempEntry = null;

                    for (int i = 0; i < tempArray.Length; ++i)
                    {
                        tempEntry = tempArray[i];

                        if (!substanceUniverse.Contains(tempEntry))
                        {
                            substanceUniverse.Add(tempEntry);
                        }
                    }
                }

            // Next, go through serum atlas and add any new information.
                var serumList = researchSerumAtlas.ResearchSerumList;
                for (int i = 0; i < serumList.Length; ++i)
                {
                    // Add research item to the valid list.
                        var serumSubstances = serumList[i].SerumSubstances;

                        // The sets collapse duplicates, so an item shared by several serums is
                        // held once.
                        foreach (var item in serumList[i].SerumResearchableItems)
                        {
                            if (!serumResearchableItemUniverse.Contains(item))
                            {
                                serumResearchableItemUniverse.Add(item);
                            }
                        }

                    // Add all possible substances to the valid list.
                        foreach (var item in serumSubstances)
                        {
                            if (!substanceUniverse.Contains(item))
                            {
                                substanceUniverse.Add(item);
                            }
                        }
                }
        }

        /// <summary>
        /// Maps every item config of every researchable to this entry's id, stores the config by id
        /// and creates empty ResearchData for it.
        /// </summary>
        void    RegisterResearchEntryConfig(ResearchEntryConfig researchEntryConfig)
        {
            string researchId               = researchEntryConfig.ResearchEntryID;
            int    researchableCount        = researchEntryConfig.Researchables.Length;

            var    researchData             = new ResearchData(researchId);

            // Build to confirm all values required are properly sorted appropriately.
                if (researchableCount > 0)
                {
                    // Build only runs for entries that have researchables; entries without any are
                    // still stored with empty data.
                    researchEntryConfig.Build();

                    for (int j = 0; j < researchableCount; ++j)
                    {
                        var researchable = researchEntryConfig.Researchables[j];
                        var itemId = researchable.Identifier;

                        // Each item just points back to the research they are associated with.
                            int listCount = researchable.ItemConfigs.Length;
                            if (listCount > 0)
                            {
                                for (int k = 0; k < listCount; ++k)
                                {
                                    string itemConfigId = researchable.ItemConfigs[k].EntityId;
                                    if (researchEntityIdMap.ContainsKey(itemConfigId))
                                    {
                                        researchEntityIdMap[itemConfigId] = researchId;
                                    }
                                    else
                                    {
                                        researchEntityIdMap.Add(itemConfigId, researchId);
                                    }
                                }
                            }
                    }
                }

            // A repeated id overwrites the stored config, but the researchableData.Add that
            // follows throws ArgumentException for a repeated research id.
            if (researchEntryDict.ContainsKey(researchId))
            {
                researchEntryDict[researchId] = researchEntryConfig;
            }
            else
            {
                researchEntryDict.Add(researchId, researchEntryConfig);
            }

            // Finally, set up the default research data.
            researchableData.Add(researchId, researchData);
        }

        /// <summary>
        /// Resolves an item in two steps, entity id to research id and then research id to config.
        /// A null config, an unmapped id or an uninitialized manager gives false with a null entry.
        /// </summary>
        public bool TryGetResearchEntry(EntityConfig entityType, out ResearchEntryConfig researchEntry)
        {
            bool hasLookup = false;
            if (entityType)
            {
                string entityId = entityType.EntityId;
                if (researchEntityIdMap.TryGetValue(entityId, out string researchId))
                {
                    if (TryGetResearchEntry(researchId, out researchEntry))
                    {
                        hasLookup = true;
                        return hasLookup;
                    }
                }
            }
            
            researchEntry = null;
            return hasLookup;
        }

        public bool TryGetResearchEntry(string researchId, out ResearchEntryConfig researchEntry)
        {
            // The tables don't exist before initialization, so lookups answer false instead.
            if (HasInitialized)
            {
                return researchEntryDict.TryGetValue(researchId, out researchEntry);
            }

            researchEntry = null;
            return false;
        }

        /// <summary>
        /// The out value is null whenever this returns false, either from TryGetValue or from the
        /// uninitialized branch.
        /// </summary>
        public bool TryGetResearchData(string researchId, out ResearchData researchData)
        {
            bool hasData = false;
            if (HasInitialized)
            {
                if (researchableData.TryGetValue(researchId, out researchData))
                {
                    hasData = true;
                }
            }
            else
            {
                researchData = null;
            }

            return hasData;
        }

        /// <summary>
        /// Progression is keyed by the entry's unique discovery count, so this reports what is
        /// revealed now. All three lookups must succeed; otherwise the default struct with null
        /// arrays is returned.
        /// </summary>
        public bool TryGetProgressionData(string researchId, out ResearchProgressionData progressData)
        {
            if (TryGetResearchData(researchId, out ResearchData researchData) && 
                researchEntryDict.TryGetValue(researchId, out ResearchEntryConfig researchEntry) &&
                researchEntry.TryGetProgressData(researchData.uniqueDiscoveryCount, out progressData))
            {
                return true;
            }
            
            progressData = new ResearchProgressionData();
            return false;
        }

        public void SetResearchProgressComplete(string researchId)
        {
            if (TryGetResearchEntry(researchId, out var researchEntry))
            {
                // A lookup by id always logs with every flag set.
                SetResearchProgressComplete(researchEntry, ResearchLogFlags.All);
            }
        }

        /// <summary>
        /// Discovers each item config of each researchable one at a time through the logging path.
        /// Items already counted, and items whose identifier another item already supplied, are
        /// refused by CanResearchEntity and produce no message.
        /// </summary>
        public void SetResearchProgressComplete(ResearchEntryConfig researchEntry, ResearchLogFlags logFlags = ResearchLogFlags.All)
        {
            string researchId = researchEntry.ResearchEntryID;

            int researchableCount = researchEntry.Researchables.Length;
            if (researchableCount > 0)
            {
                ResearchProgressEvent dummyEvent;

                for (int j = 0; j < researchableCount; ++j)
                {
                    var researchable = researchEntry.Researchables[j];

                    // Discover every item belonging to this researchable.
                        int listCount = researchable.ItemConfigs.Length;
                        if (listCount > 0)
                        {
                            for (int k = 0; k < listCount; ++k)
                            {
                                var itemConfigId = researchable.ItemConfigs[k];
                                TryDiscoverEntry(itemConfigId, logFlags, out dummyEvent);
                            }
                        }
                }
            }
        }

        /// <summary>
        /// Reads the config table directly; an entry with no serum config gives false with a null
        /// serum.
        /// </summary>
        public bool TryGetSerum(string researchId, out ResearchSerumConfig serum)
        {
            bool foundValidSerum = false;
            if (researchEntryDict.TryGetValue(researchId, out ResearchEntryConfig researchEntry))
            {
                serum = researchEntry.SerumConfig;

                foundValidSerum = (serum != null);
            }
            else
            {
                serum = null;
            }

            return foundValidSerum;
        }
    
        public List<ResearchPassiveConfig>  GetUnlockedResearchPassives()
        {
            // Returns the manager's own list, so callers see later unlocks and clears.
            return unlockedResearchPassives;
        }
        /// <summary>
        /// Every passive listed at the entry's current unique discovery count is offered to
        /// AddPassive, which ignores ones already unlocked.
        /// </summary>
        void                            RefreshResearchPassivesForEntry(string researchId)
        {
            if (researchableData.TryGetValue(researchId, out ResearchData researchData) &&
                researchEntryDict.TryGetValue(researchId, out ResearchEntryConfig researchEntry) &&
                researchEntry.TryGetProgressData(researchData.uniqueDiscoveryCount, out ResearchProgressionData progressData) &&
                progressData.unlockedPassiveEffects.Length > 0)
            {
                var researchPassives = progressData.unlockedPassiveEffects;
                foreach (var passive in researchPassives)
                {
                    AddPassive(passive);
                }
            }
        }

        void                            AddPassive(ResearchPassiveConfig passive)
        {
            // The list check makes each passive unlock, and its effect apply, only once.
            if (!unlockedResearchPassives.Contains(passive))
            {
                unlockedResearchPassives.Add(passive);

                // Add the effects to the player directly.
                if (GameManager.HasPlayer)
                {
                    var player = GameManager.Player;
                    if (player.TryGetComponent(out EntityStatus playerStatus))
                    {
                        playerStatus.AddEffect(passive.PassiveEffect, player.gameObject);
                    }
                }
            }
        }
    
        /// <summary>
        /// Uses ResearchPropertyCount rather than current progress, so it tells whether the entry
        /// offers passives at that count, whatever has been discovered.
        /// </summary>
        public bool HasPassive(string researchId)
        {
            if (researchEntryDict.TryGetValue(researchId, out ResearchEntryConfig researchEntry) &&
                researchEntry.TryGetProgressData(researchEntry.ResearchPropertyCount, out ResearchProgressionData progressData) &&
                progressData.unlockedPassiveEffects.Length > 0)
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Uses the same count as HasPassive; matches are appended to the caller's existing list,
        /// which is not cleared first.
        /// </summary>
        public bool TryGetPassives(string researchId, ref List<ResearchPassiveConfig> passives)
        {
            if (researchEntryDict.TryGetValue(researchId, out ResearchEntryConfig researchEntry) &&
                researchEntry.TryGetProgressData(researchEntry.ResearchPropertyCount, out ResearchProgressionData progressData) &&
                progressData.unlockedPassiveEffects.Length > 0)
            {
                passives.AddRange(progressData.unlockedPassiveEffects);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Also false when the entry's data can't be found, as before initialization.
        /// </summary>
        public bool HasResearchItemIdentifierBeenResearched(string researchId, ResearchItemIdentifier researchItemIdentifier)
        {
            // Check if we have already discovered this value before.
            if (TryGetResearchData(researchId, out ResearchData researchData) && researchData.HasDiscoveredIdentifier(researchItemIdentifier))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Asks whether this exact item has been recorded, not just its identifier; items that
        /// belong to no entry give false.
        /// </summary>
        public bool HasResearchedItem(InventoryItemConfig itemType)
        {
            TryInitialize();
            
            bool hasResearch = false;

            string entityId = itemType.EntityId;
            // Confirm if this item needs to be researched or not.
            if (researchEntityIdMap.TryGetValue(entityId, out string researchId) && 
                TryGetResearchData(researchId, out ResearchData researchData))
            {
                // Check if we have already have a research note of this type.
                hasResearch = researchData.HasEntityId(entityId);
            }

            return hasResearch;
        }

        public bool IsValidResearchItem(InventoryItem item)
        {
            return IsValidResearchItemType(item.ItemType);
        }

        /// <summary>
        /// An item counts as researchable when any registered entry lists it.
        /// </summary>
        public bool IsValidResearchItemType(InventoryItemConfig itemType)
        {
            TryInitialize();
            string entityId = itemType.EntityId;
            return researchEntityIdMap.ContainsKey(entityId);
        }

        /// <summary>
        /// Serums are tried in atlas order, and the first whose CanDistillSerum accepts the inputs
        /// is returned, so an earlier serum wins when several match.
        /// </summary>
        public bool TryDistillSerum(InventoryItemConfig inputResearchableItem, InventoryItemConfig[] inputSubstances, out ResearchSerumConfig serum)
        {
            TryInitialize();

            var serumList = researchSerumAtlas.ResearchSerumList;
            for (int i = 0; i < serumList.Length; ++i)
            {
                if (serumList[i].CanDistillSerum(inputResearchableItem, inputSubstances))
                {
                    serum = serumList[i];
                    return true;
                }
            }

            serum = null;
            return false;
        }

        public bool IsValidResearchSubstance(InventoryItemConfig researchSubstance)
        {
            return substanceUniverse.Contains(researchSubstance);
        }

        public bool IsValidSerumResearchableItem(InventoryItemConfig researchableSerumItem)
        {
            return serumResearchableItemUniverse.Contains(researchableSerumItem);
        }

        /// <summary>
        /// Silent path used when loading: any positive count is added at once, no item event is
        /// flagged and nothing is logged, but new identifiers go onto the diagram.
        /// </summary>
        public bool TryDiscoverEntry(InventoryItemConfig researchableEntity, int count)
        {
            if (CanResearchEntity(researchableEntity) && count > 0)
            {
                DiscoverEntry(researchableEntity, count, false, ResearchLogFlags.None);
                return true;
            }

            return false;
        }
        /// <summary>
        /// Interactive path: adds one discovery, processes events and logs by logFlags; the
        /// returned event says what changed.
        /// </summary>
        public bool TryDiscoverEntry(InventoryItemConfig researchableEntity, ResearchLogFlags logFlags, out ResearchProgressEvent progressEvent)
        {
            if (CanResearchEntity(researchableEntity))
            {
                progressEvent = DiscoverEntry(researchableEntity, 1, true, logFlags);
                return true;
            }

            progressEvent = default;
            return false;
        }

        /// <summary>
        /// Refuses items that belong to no entry or already have a count, and items whose
        /// identifier is already discovered in their entry even though this item itself isn't.
        /// </summary>
        public bool CanResearchEntity(InventoryItemConfig researchableEntity)
        {
            if (IsValidResearchItemType(researchableEntity) && !discoveredResearchableEntitiesCount.ContainsKey(researchableEntity))
            {
                if (TryGetResearchEntry(researchableEntity, out ResearchEntryConfig researchEntry) && researchEntry.TryGetResearchItemIdentifier(researchableEntity.EntityId, out ResearchItemIdentifier researchItemIdentifier) &&
                    HasResearchItemIdentifierBeenResearched(researchEntry.ResearchEntryID, researchItemIdentifier))
                {
                    return false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Core update shared by both TryDiscoverEntry overloads, which have already checked
        /// CanResearchEntity.
        /// </summary>
        ResearchProgressEvent DiscoverEntry(InventoryItemConfig researchItem, int count, bool processEvents, ResearchLogFlags logFlags)
        {
            TryInitialize();
        
            string  entityId = researchItem.EntityId;
            bool    playerExists = GameManager.HasPlayer;

            // Clear out events in case we don't provide them by default. These events are for recognizing specific unlocks.
            progressEvent = new ResearchProgressEvent();

            // First, if this entity has a valid id, then we add it to the research property list.
            if (researchEntityIdMap.TryGetValue(entityId, out string researchId))
            {
                // Set before the data lookup, so the returned event names the entry even when that
                // lookup fails.
                progressEvent.researchId = researchId;

                // Cache the copy of this research data for comparison later.
                if (TryGetResearchData(researchId, out ResearchData preDiscoveryData))
                {
                    // Built from the data before this discovery and not changed afterwards. It
                    // goes to GetProgressEvent as the pre-discovery argument, and
                    // preDiscoveryData, updated in place below, goes as the post-discovery one.
                    ResearchData postDiscoveryData = new ResearchData(preDiscoveryData);

                    // Check if this is a new discovery and apply the necessary changes if so.
                    if (processEvents && 
                       !preDiscoveryData.HasEntityId(entityId))
                    {
                        // Only the interactive path flags a newly seen item; loading never sets
                        // this flag.
                        progressEvent.AddProgressFlags(ResearchProgressFlags.DiscoveredResearchItem);
                    }

                    // Grows by the whole count: a saved count of 3 adds 3 at once, while the
                    // interactive overload always adds 1.
                    preDiscoveryData.discoveryCount += count;

                    // If we have a valid research entry, then we will assign the flag to register this as a unique discovery and add it to the property based on the apparent identifier of that item.
                    if (researchEntryDict.TryGetValue(researchId, out ResearchEntryConfig researchEntry) &&
                        researchEntry.TryGetResearchItemIdentifier(entityId, out ResearchItemIdentifier researchItemIdentifier))
                    {
                        // Grows once per identifier, however many items share it; progression data
                        // and completion are keyed on it.
                        if (!preDiscoveryData.HasDiscoveredIdentifier(researchItemIdentifier))
                        {
                            preDiscoveryData.uniqueDiscoveryCount++;
                            progressEvent.AddProgressFlags(ResearchProgressFlags.DiscoveredResearchIdentifier);
                        }

                        preDiscoveryData.AddDiscoveredIdentifier(researchItemIdentifier);

                        // If we don't process the event, then we want to add the research identifier to the revealed diagram so when the player checks it out they can be aware of what needs more research.
                        if (!processEvents)
                        {
                            // On the silent path the identifier also goes onto the diagram.
                            preDiscoveryData.AddDiagramIdentifier(researchItemIdentifier);
                        }
                    }

                    preDiscoveryData.AddEntityId(entityId);
                    // Stores the updated data back under its id.
                    researchableData[researchId] = preDiscoveryData;

                    if (discoveredResearchableEntitiesCount.ContainsKey(researchItem))
                    {
                        discoveredResearchableEntitiesCount[researchItem] += count;
                    }
                    else
                    {
                        discoveredResearchableEntitiesCount.Add(researchItem, count);
                    }

                    // Handle progress event and comparison logic.
                        if (logFlags != ResearchLogFlags.None)
                        {
                            progressEvent = GetProgressEvent(progressEvent, postDiscoveryData, preDiscoveryData);

                            if (HasLogFlags(logFlags, ResearchLogFlags.DiscoverItem))
                            {
                                LogResearchItemAction(researchItem, 5.5f);
                            }
                            if (HasLogFlags(logFlags, ResearchLogFlags.DiscoverSubstance))
                            {
                                if (progressEvent.HasProgressFlags(ResearchProgressFlags.DiscoveredSubstance))
                                {
                                    if (TryGetProgressionData(researchId, out ResearchProgressionData progressData))
                                    {
                                        var substances  = progressData.revealedSubstances;
                                        int count1      = substances.Length;
                                        if (count1 > 0)
                                        {
                                            // Logs the newest substances from the end of the
                                            // revealed array. Example: revealed grows from 1 to 3,
                                            // revealedSubstanceCount is 2, and indices count1-1
                                            // and count1-2 are logged.
                                            for (int i = 1; i <= progressEvent.revealedSubstanceCount; ++i)
                                            {
                                                var substance = substances[count1-i];
                                                if (substance)
                                                {
                                                    LogDiscoverFormula(substance, 5.5f);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            if (HasLogFlags(logFlags, ResearchLogFlags.DiscoverPassive))
                            {
                                if (progressEvent.HasProgressFlags(ResearchProgressFlags.UnlockedResearchPassive))
                                {
                                    if (TryGetProgressionData(researchId, out ResearchProgressionData progressData))
                                    {
                                        var passives = progressData.unlockedPassiveEffects;
                                        int count1   = passives.Length;
                                        if (count1 > 0)
                                        {
                                            // Only the last passive in the array is logged, even
                                            // if more than one unlocked at once.
                                            var passive = passives[count1-1];
                                            if (passive)
                                            {
                                                LogUnlockedPassive(passive, 5.5f);
                                            }
                                        }
                                    }
                                }
                            }
                            if (HasLogFlags(logFlags, ResearchLogFlags.CompleteEntry))
                            {
                                if (progressEvent.HasProgressFlags(ResearchProgressFlags.CompletedEntry))
                                {
                                    if (TryGetResearchEntry(researchId, out ResearchEntryConfig entry))
                                    {
                                        LogResearchComplete(entry, 5.5f);
                                    }
                                }
                            }
                        }

                    // Get the current passives available for this research property and evaluate whether it needs to be updated or not.
                        RefreshResearchPassivesForEntry(researchId);

                    // If the player exists, then add the research data to the journal as well.
                        if (playerExists && GameManager.Player.Equipment.TryGetOrCreateJournal(out PlayerJournal playerJournal))
                        {
                            // The journal receives the updated data object on both the silent and
                            // the interactive path.
                            playerJournal.AddResearchData(preDiscoveryData);
                        }
                }
            }

            return progressEvent;
        }

        /// <summary>
        /// Compares progression at the before and after unique counts and adds flags for new notes,
        /// new substances, a full formula, new passives and completion.
        /// </summary>
        ResearchProgressEvent GetProgressEvent(ResearchProgressEvent progressEvent, ResearchData preDiscoveryData, ResearchData postDiscoveryData)
        {
            // Compile the event and return it.
            string researchId = preDiscoveryData.researchId;
            if (researchEntryDict.TryGetValue(researchId, out ResearchEntryConfig researchEntryConfig))
            {
                if (researchEntryConfig.TryGetProgressData(preDiscoveryData.uniqueDiscoveryCount, out ResearchProgressionData preProgTemp) && 
                    researchEntryConfig.TryGetProgressData(postDiscoveryData.uniqueDiscoveryCount, out ResearchProgressionData postProgTemp))
                {
                    // Notes, and passives below, are compared by array length only, and any change
                    // in length sets the flag.
                    if (preProgTemp.revealedResearchNotes.Length != postProgTemp.revealedResearchNotes.Length)
                    {
                        progressEvent.AddProgressFlags(ResearchProgressFlags.UnlockedResearchNote);
                    }

                    var maxSubstances      = researchEntryConfig.SerumFormulaLength;
                        var newSubstanceCount  = postProgTemp.revealedSubstances.Length - preProgTemp.revealedSubstances.Length;
                    if (newSubstanceCount > 0)
                    {
                        progressEvent.AddProgressFlags(ResearchProgressFlags.DiscoveredSubstance);
                        progressEvent.revealedSubstanceCount = newSubstanceCount;

                        // Example: with SerumFormulaLength 3, revealed going from 2 to 3 gives
                        // revealedSubstanceCount 1 and sets both DiscoveredSubstance and
                        // DiscoveredFormula.
                        if (postProgTemp.revealedSubstances.Length == maxSubstances)
                        {
                            progressEvent.AddProgressFlags(ResearchProgressFlags.DiscoveredFormula);
                        }
                    }

                    if (preProgTemp.unlockedPassiveEffects.Length != postProgTemp.unlockedPassiveEffects.Length)
                    {
                        progressEvent.AddProgressFlags(ResearchProgressFlags.UnlockedResearchPassive);
                    }
                }

                // Checked even when either progression lookup failed.
                var finalDiscoveryCount = researchEntryConfig.Researchables.Length;
                // The before count must differ from the total, so only the discovery that reaches
                // it is flagged; with four researchables, going from 3 to 4 sets CompletedEntry.
                if (preDiscoveryData.uniqueDiscoveryCount != finalDiscoveryCount && 
                     postDiscoveryData.uniqueDiscoveryCount == finalDiscoveryCount)
                {
                    progressEvent.AddProgressFlags(ResearchProgressFlags.CompletedEntry);
                }
            }

            return progressEvent;
        }
        

        /// <summary>
        /// An entry is complete once uniqueDiscoveryCount equals its Researchables.Length.
        /// </summary>
        public bool IsEntryComplete(string researchId)
        {
            TryInitialize();

            if (TryGetResearchData(researchId, out ResearchData researchData) && 
                researchEntryDict.TryGetValue(researchId, out var researchEntry))
            {
                int researchableCount= researchEntry.Researchables.Length;
                return (researchData.uniqueDiscoveryCount == researchableCount);
            }

            return false;
        }
    
        public ResearchStateData GetResearchData()
        {
            // One record per counted item, in dictionary enumeration order; loading rebuilds
            // identifiers, diagrams and passives by replaying these counts.
            var researchData = new ResearchObjectData[discoveredResearchableEntitiesCount.Count];

            int i = 0;
            foreach (var kvp in discoveredResearchableEntitiesCount)
            {
                researchData[i] = new ResearchObjectData(kvp.Key.EntityId, kvp.Value);
                ++i;
            }

            var stateData = new ResearchStateData()
            {
                researchObjects = researchData
            };

            return stateData;
        }
    
        public void LoadResearchData(ResearchStateData data)
        {
            // A null state returns before clearing, so current progress is kept.
            if (data == null || data.researchObjects == null) return;

            ClearResearchData();

            var researchObjects = data.researchObjects;
            for (int i = 0; i < researchObjects.Length; ++i)
            {
                // Ids that no longer resolve, or that resolve to something other than an inventory
                // item, are skipped.
                if (EntityManager.TryFindEntityType(researchObjects[i].entityId, out var entityType))
                {
                    if (entityType is InventoryItemConfig newItem)
                    {
                        // Replays each saved count through the silent path, so nothing is logged
                        // and passives and journal update as in normal discovery; a saved count of
                        // zero is refused.
                        TryDiscoverEntry(newItem, researchObjects[i].researchCount);
                    }
                }
            }
        }
    
        /// <summary>
        /// Resets progress but keeps the lookup tables and sets built at initialization; nothing
        /// here removes passive effects already given to the player.
        /// </summary>
        public void ClearResearchData()
        {
            if (HasInitialized)
            {
                foreach (var researchable in researchableData)
                {
                    researchable.Value.Clear();
                }

                discoveredResearchableEntitiesCount.Clear();
                unlockedResearchPassives.Clear();
            }
        }
    
        public bool HasLogFlags(ResearchLogFlags logFlags, ResearchLogFlags flags)
        {
            // Every requested bit must be present, and None never matches. Example: logFlags
            // DiscoverItem plus DiscoverPassive passes for DiscoverItem but not for DiscoverItem
            // plus CompleteEntry.
            return flags != ResearchLogFlags.None && (logFlags & flags) == flags;
        }

        public void             LogResearchItemAction(InventoryItemConfig itemType, float duration)
        {
            LogResearchAction(researchItemLogText, ActionLogOptions.Research, itemType.GetLocalizedName(), duration);
        }     

        public void             LogResearchAction(TextEntryAsset asset, ActionLogOptions option, string tag, float duration)
        {
            var log = GameManager.UIManager.GetWindow<ActionLogWindow>(UIWindowTypes.ActionLog);
            // The message is added and the window opened only when the log allows the Research
            // option.
            if (log.AllowMessage(option))
            {
                log.AddLogMessage(asset, duration, tag);
                log.OpenWindow();
            }
        }

        public void             LogDuplicateResearchAction(InventoryItemConfig itemType, float duration)
        {
            LogResearchAction(duplicateResearchLogText, ActionLogOptions.Research, itemType.GetLocalizedName(), duration);
        }

        public void             LogDiscoverFormula(InventoryItemConfig itemType, float duration)
        {
            if (researchFormulaLogText)
            {
                LogResearchAction(researchFormulaLogText, ActionLogOptions.Research, itemType.GetLocalizedName(), duration);
            }
        }

        public void             LogUnlockedPassive(ResearchPassiveConfig passiveConfig, float duration)
        {
            if (researchPassiveLogText)
            {
                LogResearchAction(researchPassiveLogText, ActionLogOptions.Research, passiveConfig.GetLocalizedName(), duration);
            }
        }

        public void             LogResearchComplete(ResearchEntryConfig researchEntry, float duration)
        {
            if (researchCompleteLogText)
            {
                // The entry's species name is the tag shown in the message.
                LogResearchAction(researchCompleteLogText, ActionLogOptions.Research, researchEntry.GetSpeciesLocalizedName(), duration);
            }
        }
    }
}
