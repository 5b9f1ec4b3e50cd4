/*
 * Shared base for the research journal panels, holding the selected ResearchData, a species label
 * and a pool of JournalDiagramElement rows that subclasses fill by index. Its ApplyMode refreshes
 * the species label and relabels each active category button with its localized entry name.
 * Finished entries get a completion suffix. Subclasses must create elementList in OnInitialize
 * before TryGetOrCreateElement is used.
 */
using Elnevel.Entity.Items;
using Elnevel.Research;
using UnityEngine;
using UnityEngine.UI;

namespace Elnevel.UI.Journal
{
    public class JournalResearchPanel : JournalPanel
    {
        [Header("Research")]
        [SerializeField] private TextBehaviour speciesLabel;
        [SerializeField] private TextBehaviour descriptionLabel;
        [SerializeField] private JournalDiagramElement elementPrefab;
        [SerializeField] private VerticalLayoutGroup verticalLayoutGroup;

        protected ResearchData researchData;
        /// <summary>
        /// Row pool indexed by row number; it only grows, and the panels hide unused rows rather
        /// than removing them.
        /// </summary>
        protected System.Collections.Generic.List<JournalDiagramElement> elementList;
        
        protected ResearchManager ResearchManager => GameManager.ResearchManager;

        private const string speciesLabelFormat = "{0}_SPECIES";
        private const string entryCompleteFormat = "{0} {1}";
        private const string entryCompleteId = "ENTRY_COMPLETE";

        public void SetResearchData(ResearchData researchData)
        {
            this.researchData = researchData;
        }

        /// <summary>
        /// The analysis, anatomy and pathology panels override this without calling it, so this
        /// category relabelling runs only for panels that keep this version.
        /// </summary>
        public override void ApplyMode(JournalModes mode)
        {
            if (IsOpen)
            {
                if (researchData != null)
                {
                    UpdateSpeciesLabel(researchData.researchId);
                }

                if (CategoryButtonList)
                {
                    int buttonCount = CategoryButtonList.ActiveButtonCount;
                    if (buttonCount > 0)
                    {
                        for (int i = 0; i < buttonCount; i++)
                        {
                            if (CategoryButtonList.TryGetActiveButton(i, out var button))
                            {
                                if (button.Label)
                                {
                                    // The button id is the entry id for the completion check and,
                                    // uppercased, the localization key of its label; the raw id is
                                    // shown when no translation exists.
                                    string entryId = button.ButtonId;
                                    string serumName = entryId;
                                    string output = serumName;
                                    if (GameManager.LanguageManager.TryGetLocalizedContent(Languages.LanguageDataTypes.Journal, serumName.ToUpper(), out string label))
                                    {
                                        output = label;
                                    }
                                    if (ResearchManager.IsEntryComplete(entryId))
                                    {
                                        if (GameManager.LanguageManager.TryGetLocalizedContent(Languages.LanguageDataTypes.Journal, entryCompleteId, out string completeLabel))
                                        {
                                            // A completed entry gets the localized completion word
                                            // after a space, so "Name" and "Complete" give "Name
                                            // Complete"; without that translation the plain name
                                            // stays.
                                            output = string.Format(entryCompleteFormat, output, completeLabel);
                                        }
                                    }
                                    
                                    button.Label.SetString(output);
                                }
                            }
                        }
                    }
                }
            }
        }

        protected void UpdateSpeciesLabel(string contentId)
        {
            if (speciesLabel)
            {
                bool isValid = false;
                
                // The key is the uppercased content id plus _SPECIES, so "wolf" becomes
                // "WOLF_SPECIES"; the label is hidden when no translation exists, so no stale
                // species name remains.
                if (GameManager.LanguageManager.TryGetLocalizedContent(Languages.LanguageDataTypes.Journal, string.Format(speciesLabelFormat, contentId.ToUpper()), out string localizedString))
                {
                    speciesLabel.SetString(localizedString);
                    isValid = true;
                }

                speciesLabel.gameObject.SetActive(isValid);
            }
        }

        /// <summary>
        /// Reuses the pooled element at index, or instantiates one and appends it at position
        /// Count, so callers must ask for indices in order from 0, as the panels' loops do. The
        /// parent is the vertical layout group when assigned, else tr. With no prefab it returns
        /// false with a null element.
        /// </summary>
        protected bool TryGetOrCreateElement(int index, out JournalDiagramElement element)
        {
            bool success = false;

            var count = elementList.Count;
            if (index < count)
            {
                element = elementList[index];
                success = true;
            }
            else
            {
                if (elementPrefab)
                {
                    var transform = tr;
                    if (verticalLayoutGroup)
                    {
                        transform = verticalLayoutGroup.transform;
                    }

                    element = Instantiate(elementPrefab, transform);
                    elementList.Add(element);
                    success = true;
                }
                else
                {
                    element = null;
                }
            }

            return success;
        }
    }
}
