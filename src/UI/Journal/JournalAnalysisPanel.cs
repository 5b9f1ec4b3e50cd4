/*
 * Fills the analysis page for the selected research entry with a list of revealed research notes,
 * then a serum name and effect, then a passive name and effect. ApplyMode does all the work,
 * reading progression, entry, serum and passive data from the research manager. The note rows come
 * from the element pool and species label of the research panel base class. Each name shows a
 * localized placeholder, faded to unknownValueOpacity, until enough progress exists, and each
 * effect text stays hidden until then. Nothing is shown unless the panel is open and research data
 * is set.
 */
using Elnevel.Research;
using UnityEngine;

// ReSharper disable InconsistentNaming

namespace Elnevel.UI.Journal
{
    /// <summary>
    ///     Journal panel that displays analysis descriptions about a selected <see cref="ResearchEntryConfig" />.
    /// </summary>
    public class JournalAnalysisPanel : JournalResearchPanel
    {
        [SerializeField] private TextBehaviour serumLabelPrefix;
        [SerializeField] private TextBehaviour serumLabelValue;
        [SerializeField] private TextBehaviour serumTextArea;
        
        [SerializeField] private TextBehaviour passiveLabelPrefix;
        [SerializeField] private TextBehaviour passiveLabelValue;
        [SerializeField] private TextBehaviour passiveTextArea;

        /// <summary>
        /// Alpha given to the serum and passive name labels while they are still unknown; revealed
        /// names always use 1.
        /// </summary>
        [SerializeField] private float unknownValueOpacity = 1f;
        
        private const string serumNamePrefixId = "SERUM_PREFIX";
        private const string serumNameFormat = "{0}_SERUM_NAME";
        private const string serumDescFormat = "{0}_SERUM_DESC";
        
        private const string passiveNamePrefixId = "PASSIVE_PREFIX";
        private const string passiveNameFormat = "{0}_PASSIVE_NAME";
        private const string passiveDescFormat = "{0}_PASSIVE_DESC";

        /// <summary>
        /// Localization key of the placeholder shown in place of an undiscovered serum or passive
        /// name.
        /// </summary>
        private const string entryUnknownId = "ENTRY_UNKNOWN";

        /// <summary>
        /// Buffer that the research manager fills with the entry's passives; it is cleared before
        /// each lookup.
        /// </summary>
        private System.Collections.Generic.List<ResearchPassiveConfig> passivesList;
                
        /// <summary>
        /// Creates the note element pool declared by the base class and the passive buffer;
        /// ApplyMode calls TryInitialize first so both exist before they are read.
        /// </summary>
        protected override void OnInitialize()
        {
            elementList = new System.Collections.Generic.List<JournalDiagramElement>();
            passivesList = new System.Collections.Generic.List<ResearchPassiveConfig>();
        }

        public override void ApplyMode(JournalModes mode)
        {
            if (!IsOpen)
            {
                return;
            }

            TryInitialize();
            
            // Hide every pooled note row first so rows left from an entry with more notes do not
            // stay visible; rows for the current notes are re-enabled below.
            int count = elementList.Count;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    elementList[i].gameObject.SetActive(false);
                }
            }

            if (researchData == null)
            {
                return;
            }
            
            string researchId = researchData.researchId;
            string text = string.Empty;
            string output = string.Empty;
            
            UpdateSpeciesLabel(researchId);
            
            if (ResearchManager.TryGetProgressionData(researchId, out var progress))
            {
                int revealedNotesCount = progress.revealedResearchNotes.Length;
                if (revealedNotesCount > 0)
                {
                    // Row i is taken from the pool by index and created on demand. Each note
                    // string is uppercased to form its localization key, so "bite_marks" is looked
                    // up as "BITE_MARKS", and the raw note text is shown when no translation
                    // exists.
                    for (int i = 0; i < revealedNotesCount; i++)
                    {
                        text = progress.revealedResearchNotes[i];
                        output = text;
                        if (TryGetOrCreateElement(i, out var element))
                        {
                            if (GameManager.LanguageManager.TryGetLocalizedContent(Languages.LanguageDataTypes.Journal, text.ToUpper(), out string localizedString))
                            {
                                output = localizedString;
                            }
                            element.SetLabelText(output);
                            element.gameObject.SetActive(true);
                        }
                    }
                }

                if (ResearchManager.TryGetResearchEntry(researchId, out var entry))
                {
                    if (ResearchManager.TryGetSerum(researchId, out var serum))
                    {
                        int serumFormulaLength = entry.SerumFormulaLength;
                        // The serum counts as discovered once at least as many substances are
                        // revealed as the formula has. With a formula length of 3, two revealed
                        // substances keep it unknown and three or more reveal it; a length of 0
                        // reveals it at once.
                        bool isSerumDiscovered = progress.revealedSubstances.Length >= serumFormulaLength;

                        if (serumLabelValue)
                        {
                            if (isSerumDiscovered)
                            {
                                output = serum.GetLocalizedName();
                            }
                            else
                            {
                                if (GameManager.LanguageManager.TryGetLocalizedContent(Languages.LanguageDataTypes.Journal, entryUnknownId, out string localizedString))
                                {
                                    output = localizedString;
                                }
                            }

                            serumLabelValue.SetString(output);
                            serumLabelValue.SetAlpha(isSerumDiscovered ? 1f : unknownValueOpacity);
                        }
                        
                        if (serumTextArea)
                        {
                            if (isSerumDiscovered)
                            {
                                output = serum.GetLocalizedEffect();
                                serumTextArea.SetString(output);
                            }
                            
                            // The effect text is only written when discovered, but visibility is
                            // set either way, so an undiscovered serum hides any effect text left
                            // from a previously shown entry.
                            serumTextArea.gameObject.SetActive(isSerumDiscovered);
                        }
                    }
                    
                    // Clear the buffer so passives from the previous entry are not mixed in before
                    // TryGetPassives fills it by reference.
                    passivesList.Clear();

                    if (ResearchManager.TryGetPassives(researchId, ref passivesList))
                    {
                        // Reset output so that, if the placeholder lookup fails, the passive label
                        // is set to an empty string instead of keeping the serum text from above.
                        text = string.Empty;
                        output = text;

                        // Any unlocked passive reveals the section, and only the first passive in
                        // the list is shown; one unlocked effect with three listed passives still
                        // shows just passivesList[0].
                        bool isPassiveRevealed = progress.unlockedPassiveEffects.Length >= 1;
                        var passive = passivesList[0];
                        
                        if (passiveLabelValue)
                        {
                            if (isPassiveRevealed)
                            {
                                output = passive.GetLocalizedName();
                            }
                            else
                            {
                                if (GameManager.LanguageManager.TryGetLocalizedContent(Languages.LanguageDataTypes.Journal, entryUnknownId, out string localizedString))
                                {
                                    output = localizedString;
                                }
                            }

                            passiveLabelValue.SetString(output);
                            passiveLabelValue.SetAlpha(isPassiveRevealed ? 1f : unknownValueOpacity);
                        }
                        
                        if (passiveTextArea)
                        {
                            if (isPassiveRevealed)
                            {
                                output = passive.GetLocalizedEffect();
                                passiveTextArea.SetString(output);
                            }
                            
                            // As with the serum, the text area's visibility follows the reveal
                            // state on every call.
                            passiveTextArea.gameObject.SetActive(isPassiveRevealed);
                        }
                    }
                }
            }
        }
    }
}
