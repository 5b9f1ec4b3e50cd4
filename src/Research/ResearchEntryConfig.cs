/*
 * Defines a ScriptableObject asset for one research entry: its groups of researchable items, an
 * optional serum and a list of progression steps. Build must run before the lookups, because it
 * fills the identifier maps and the per-count progression table that TryGetResearchItemIdentifier
 * and TryGetProgressData read. The progression table turns the sorted steps into cumulative
 * snapshots, so each research count maps to everything unlocked up to that count. The other
 * lookups scan the serialized arrays directly and do not depend on Build.
 */
using Elnevel.Entity.Items;
using Elnevel.Languages;
using System;
using System.Collections.Generic;
using UnityEngine;
namespace Elnevel.Research
{
    [CreateAssetMenu(fileName = "ResearchEntryConfig", menuName = "Research/ResearchEntryConfig")]
    public class ResearchEntryConfig : ScriptableObject
    {
        [SerializeField] private string researchEntryID;
        /// <summary>
        /// The array positions are the values stored in identifierToEntityMap, and the array length
        /// is the highest research count the progression table covers.
        /// </summary>
        [SerializeField] private ResearchItemProperty[] researchables;

        // maps item identifiers to their index in researchables
        private Dictionary<ResearchItemIdentifier, int> identifierToEntityMap;
        // maps item entity id to research item identifier
        private Dictionary<string, ResearchItemIdentifier> entityToIdentifierMap;

        public string ResearchEntryID => researchEntryID;
        public int ResearchPropertyCount => researchables.Length;
        public ResearchItemProperty[] Researchables => researchables;
        
        [Header("Progression")]
        [SerializeField] private ResearchSerumConfig serum;
        public ResearchSerumConfig SerumConfig => serum;
        
        [SerializeField] private List<ResearchProgressionStep> progressionSteps;
        
        /// <summary>
        /// Filled by BuildEntryProgression, with keys 0 through researchables.Length when any step
        /// was used, and left empty when there is no serum or no steps.
        /// </summary>
        private Dictionary<int, ResearchProgressionData> progressionDict;
        /// <summary>
        /// Returns 0 when no serum is assigned, so callers can use it without a null check.
        /// </summary>
        public int SerumFormulaLength => serum != null ? serum.SerumSubstances.Length : 0;
        /// <summary>
        /// Both builders replace their dictionaries rather than add to them, so calling Build again
        /// rebuilds from the current serialized data.
        /// </summary>
        public void Build()
        {
            BuildEntryProgression();
            BuildItemIdentifierDict();
        }

        /// <summary>
        /// Scans the groups in array order and returns the first group whose item list contains the
        /// given config, leaving the result null on no match.
        /// </summary>
        public bool TryGetResearchable(InventoryItemConfig researchableEntity, out ResearchItemProperty researchable)
        {
            researchable = null;

            for (int i = 0; i < researchables.Length; i++)
            {
                foreach (var item in researchables[i].ItemConfigs)
                {
                    if (item == researchableEntity)
                    {
                        researchable = researchables[i];
                        return true;
                    }
                }
            }
            return false;
        }

        private const string speciesNameFormat = "{0}_SPECIES";
        /// <summary>
        /// The key is the entry ID with "_SPECIES" appended and then upper-cased, so an ID of
        /// "wolf" looks up "WOLF_SPECIES". A missing translation yields an empty string, not null.
        /// </summary>
        public string GetSpeciesLocalizedName()
        {
            string localizedString = string.Empty;

            string key = string.Format(speciesNameFormat, researchEntryID);

            bool getLocalizedContent = GameManager.LanguageManager.TryGetLocalizedContent(LanguageDataTypes.Journal, key.ToUpper(), out string content);
            
            if (getLocalizedContent)
            {
                localizedString = content;
            }
            
            return localizedString;
        }
        
        /// <summary>
        /// When identifiers or entity ids repeat across groups, the first occurrence wins in both
        /// maps and later ones are ignored.
        /// </summary>
        private void BuildItemIdentifierDict()
        {
            identifierToEntityMap = new Dictionary<ResearchItemIdentifier, int>();
            entityToIdentifierMap = new Dictionary<string, ResearchItemIdentifier>();

            for (int i = 0; i < researchables.Length; i++)
            {
                ResearchItemIdentifier identifier = researchables[i].Identifier;
                if (!identifierToEntityMap.ContainsKey(identifier))
                {
                    identifierToEntityMap.Add(identifier, i);
                }

                string entityId;
                foreach (var itemConfig in researchables[i].ItemConfigs)
                {
                    entityId = itemConfig.EntityId;
                    if (!entityToIdentifierMap.ContainsKey(entityId))
                    {
                        entityToIdentifierMap.Add(entityId, identifier);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the map built by Build. Before Build runs, the map is still null and this method
        /// throws instead of returning false.
        /// </summary>
        public bool TryGetResearchItemIdentifier(string entityId, out ResearchItemIdentifier identifier)
        {
            identifier = null;
            
            if(entityToIdentifierMap.TryGetValue(entityId, out identifier))
            {
                return true;
            }

            return false;
        }

        private void BuildEntryProgression()
        {
            progressionDict = new Dictionary<int, ResearchProgressionData>();

            // With no serum or no steps the table stays empty, and TryGetProgressData then returns
            // false for every count.
            if (serum == null || progressionSteps.Count == 0)
            {
                return; 
            }

            //sort progression data
            progressionSteps.Sort(
                delegate (ResearchProgressionStep a, ResearchProgressionStep b)
                {
                    // Sorting ascending by unlock count lets the loop below add to the running
                    // lists in unlock order. The serialized list itself is reordered.
                    return a.UnlockAtResearchCount.CompareTo(b.UnlockAtResearchCount);
                }
            );
            //convert the progression steps to cumulative progress data
            InventoryItemConfig[] allSerumElements = serum.SerumSubstances;
            var revealedSerumElements = new List<InventoryItemConfig>();
            var revealedResearchNotes = new List<string>();
            var unlockedPassiveEffects = new List<ResearchPassiveConfig>();

            foreach (var progressionStep in progressionSteps)
            {
                int researchCount = progressionStep.UnlockAtResearchCount;
                // Steps that fail IsValid or whose count lies outside 0 to researchables.Length
                // are skipped and contribute nothing.
                if (progressionStep.IsValid() && researchCount >= 0 && researchCount <= researchables.Length)
                {
                    // Only the first step seen for a given count is used; any other step with the
                    // same count adds nothing.
                    if (!progressionDict.ContainsKey(researchCount))
                    {
                        var entryProgress = new ResearchProgressionData();

                        //reveal substances
                        if (progressionStep.RevealedSubstanceCount > 0)
                        {
                            // Substances are revealed in serum order, continuing from those
                            // already revealed. Requests past the end of the serum are dropped.
                            // For a three-substance serum, a step revealing 2 followed by a step
                            // revealing 2 yields [s0,s1], then [s0,s1,s2].
                            int currentIndex = revealedSerumElements.Count;
                            for (int i = 0; i < progressionStep.RevealedSubstanceCount; i++)
                            {
                                if (currentIndex < allSerumElements.Length)
                                {
                                    revealedSerumElements.Add(allSerumElements[currentIndex]);
                                }
                                currentIndex++;
                            }
                        }

                        //unlock research notes
                        if (progressionStep.UnlockedResearchNoteID != null)
                        {
                            revealedResearchNotes.AddRange(progressionStep.UnlockedResearchNoteID);
                        }

                        //unlock passive abilities
                        if (progressionStep.UnlockedResearchPassiveEffect != null)
                        {
                            unlockedPassiveEffects.Add(progressionStep.UnlockedResearchPassiveEffect);
                        }

                        // ToArray takes a copy of each list at this point, so later steps do not
                        // change the arrays stored for earlier counts.
                        entryProgress.revealedSubstances = revealedSerumElements.ToArray();
                        entryProgress.revealedResearchNotes = revealedResearchNotes.ToArray();
                        entryProgress.unlockedPassiveEffects = unlockedPassiveEffects.ToArray();

                        progressionDict.Add(researchCount, entryProgress);
                    }
                }
            }

            //fill the rest
            var highestProgress = new ResearchProgressionData(new InventoryItemConfig[0], new string[0], new ResearchPassiveConfig[0]);
            // Every count with no step inherits the most recent one below it. Counts before the
            // first step get the empty data. With steps at 1 and 3 and four researchables, count 0
            // is empty, count 2 copies count 1, and count 4 copies count 3.
            for (int i = 0; i <= researchables.Length; i++)
            {
                if (progressionDict.ContainsKey(i))
                {
                    highestProgress = progressionDict[i];
                    continue;
                }
                else
                {
                    progressionDict[i] = highestProgress;
                }
            }
        }

        /// <summary>
        /// On a miss, the out value is a newly constructed default ResearchProgressionData.
        /// </summary>
        public bool TryGetProgressData(int researchEntryCount, out ResearchProgressionData progressData)
        {
            progressData = new ResearchProgressionData();
            if (progressionDict != null && progressionDict.ContainsKey(researchEntryCount))
            {
                progressData = progressionDict[researchEntryCount];
                return true;
            }
            return false;
        }
    }
}
