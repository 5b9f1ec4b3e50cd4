/*
 * Shows the anatomy page for the selected research entry, keeping one JournalAnatomyDiagram per
 * research id that is created from a prefab and cached. ApplyMode closes every cached diagram,
 * then opens only the current entry's diagram after passing it the research data. In Diagram mode
 * it also refreshes the diagram and writes the parts counter. It plays the diagram sound when new
 * parts appeared.
 */
using System.Collections.Generic;
using Elnevel.Sound;
using Elnevel.Research;
using Elnevel.Languages;
using UnityEngine;

namespace Elnevel.UI.Journal
{
    /// <summary>
    ///     Journal panel that displays anatomy diagrams of a <see cref="ResearchEntryConfig" />.
    /// </summary>
    public class JournalAnatomyPanel : JournalResearchPanel
    {
        [SerializeField] private JournalAnatomyDiagram diagramPrefab;
        [SerializeField] private SoundAsset diagramSound;
        [SerializeField] private SoundSource soundSource;

        [SerializeField] private TextBehaviour partsCounter;

        private const string labelFormat = "{0}_ANATOMY";
        private const string partCounterId = "ANATOMY_PARTS";
        /// <summary>
        /// Counter layout is the discovered count, the total part count, then the localized word; 3
        /// and 8 with "Parts" give "3 | 8 Parts".
        /// </summary>
        private const string partCounterFormat = "{0} | {1} {2}";

        private List<JournalAnatomyDiagram> diagramList;
        /// <summary>
        /// Keyed by research id, so returning to an entry reuses its diagram together with its
        /// elements.
        /// </summary>
        private Dictionary<string, JournalAnatomyDiagram> diagramDict;

        private LanguageManager LanguageManager => GameManager.LanguageManager;

        protected override void OnInitialize()
        {
            diagramList = new List<JournalAnatomyDiagram>();
            diagramDict = new Dictionary<string, JournalAnatomyDiagram>();
        }
        
        public override void ApplyMode(JournalModes mode)
        {
            if (!IsOpen)
            {
                return;
            }

            // Close all diagrams so only the current entry's diagram ends up open after this call.
            int diagramCount = diagramList.Count;
            if (diagramCount > 0)
            {
                for (int i = 0; i < diagramCount; i++)
                {
                    diagramList[i].CloseWindow();
                }
            }
            
            if (researchData != null
                && TryGetOrCreateDiagram(researchData, out var diagram))
            {
                UpdateSpeciesLabel(researchData.researchId);
                
                diagram.SetResearchData(researchData);

                if (mode == JournalModes.Diagram)
                {
                    diagram.UpdateDiagram(out bool playSound);
                    
                    if (partsCounter && ResearchManager.TryGetResearchEntry(researchData.researchId, out var researchEntry))
                    {
                        // The discovered count comes from the research data's unique discovery
                        // count and the total from the entry's researchable list, not from the
                        // elements the diagram shows. Without a translation the text ends in a
                        // space, as in "3 | 8 ".
                        int researchedPartsCount = researchData.uniqueDiscoveryCount;
                        int totalPartsCount = researchEntry.Researchables.Length;
                        string partCounterString = string.Empty;
                        if (LanguageManager.TryGetLocalizedContent(LanguageDataTypes.Journal, partCounterId,
                                out string localizedString))
                        {
                            partCounterString = localizedString;
                        }

                        string text = string.Format(partCounterFormat, researchedPartsCount, totalPartsCount, partCounterString);
                        partsCounter.SetString(text);
                    }

                    // playSound is only true when UpdateDiagram faded in at least one new part, so
                    // reopening an unchanged diagram stays silent.
                    if (playSound
                        && diagramSound
                        && soundSource)
                    {
                        soundSource.Play(diagramSound);
                    }
                }

                // The diagram opens in every mode; only the update, counter and sound depend on
                // Diagram mode.
                diagram.OpenWindow();
            }
        }

        private bool TryGetOrCreateDiagram(ResearchData researchData, out JournalAnatomyDiagram diagram)
        {
            TryInitialize();
           
            bool success = false;

            string researchId = researchData.researchId;
            if (diagramDict.TryGetValue(researchId, out diagram))
            {
                success = true;
            }
            else
            {
                if (diagramPrefab)
                {
                    // With no prefab the diagram stays null and ApplyMode shows nothing.
                    diagram = Instantiate(diagramPrefab, tr);
                    diagramDict.Add(researchId, diagram);
                    diagramList.Add(diagram);

                    success = true;
                }
                else
                {
                    diagram = null;
                }
            }

            return success;
        }
    }
}
