/*
 * Fills the pathology page for the selected research entry with a numbered list of revealed
 * substances and a syringe bar filled by how much of the serum formula is known. The serum name
 * and dose appear once the whole formula is revealed. ApplyMode reads progression, entry and serum
 * data from the research manager and reuses the base class's element pool for the rows. Without
 * progression data the bar fill is left unchanged and the unknown label is shown.
 */
using Elnevel.Entity.Items;
using Elnevel.Research;
using UnityEngine;

namespace Elnevel.UI.Journal
{
    public class JournalPathologyPanel : JournalResearchPanel
    {
        [Header("Pathology")]
        [SerializeField] private TextBehaviour serumLabel;
        [SerializeField] private StatusBar syringeLiquidBar;
        [SerializeField] private UIImage syringeDropletImage;
        [SerializeField] private CanvasRenderer dosePanel;
        [SerializeField] private TextBehaviour doseValueText;

        /// <summary>
        /// Row text is the substance's 1-based position, then its localized name, as in "2. Name".
        /// </summary>
        private const string substanceLabelFormat = "{0}. {1}";
        private const string serumUnknownId = "SERUM_UNKNOWN";

        protected override void OnInitialize()
        {
            elementList = new System.Collections.Generic.List<JournalDiagramElement>();
        }

        public override void ApplyMode(JournalModes mode)
        {
            if (!IsOpen)
            {
                return;
            }

            TryInitialize();

            // Hide every pooled row first so rows from an entry with more substances do not stay
            // visible.
            int elementCount = elementList.Count;
            for (int i = 0; i < elementCount; i++)
            {
                elementList[i].gameObject.SetActive(false);
            }

            if (researchData == null)
            {
                return;
            }

            string researchId = researchData.researchId;
            bool success = false;

            string labelText = string.Empty;
            UpdateSpeciesLabel(researchId);

            if (ResearchManager.TryGetProgressionData(researchId, out ResearchProgressionData progress))
            {
                int revealedCount = progress.revealedSubstances.Length;

                if (revealedCount > 0)
                {
                    for (int i = 0; i < revealedCount; i++)
                    {
                        // Rows run in reverse order of the revealed array. With three substances,
                        // row 0 shows index 2 labelled "3." and row 2 shows index 0 labelled "1.",
                        // so the last revealed substance is on top with its original number.
                        int index = revealedCount - (1 + i);
                        InventoryItemConfig itemConfig = progress.revealedSubstances[index];
                        if (TryGetOrCreateElement(i, out var element))
                        {
                            labelText = itemConfig.GetLocalizedName();
                            labelText = string.Format(substanceLabelFormat, index + 1, labelText);
                            element.SetLabelText(labelText);
                            element.gameObject.SetActive(true);
                        }
                    }
                }

                if (ResearchManager.TryGetResearchEntry(researchId, out var entry))
                {
                    int serumFormulaLength = entry.SerumFormulaLength;
                    if (serumFormulaLength > 0)
                    {
                        // Fill is the revealed fraction, so 2 of 4 substances give 0.5, where
                        // integer division would give 0. More substances than the formula length
                        // give a value above 1, and the length check above avoids dividing by
                        // zero.
                        float fill = (revealedCount * 1f) / (serumFormulaLength * 1f);

                        if (syringeLiquidBar)
                        {
                            syringeLiquidBar.SetFillAmount(fill);
                        }

                        // success marks the serum as fully discovered and decides both the label
                        // text and the dose panel below.
                        if (revealedCount >= serumFormulaLength)
                        {
                            success = true;
                        }
                    }
                }
            }

            if (ResearchManager.TryGetSerum(researchId, out var serum))
            {
                if (syringeLiquidBar)
                {
                    syringeLiquidBar.SetFillColor(serum.SerumColor);
                }

                if (syringeDropletImage)
                {
                    syringeDropletImage.SetColor(serum.SerumColor);
                }

                if (serumLabel)
                {
                    if (success)
                    {
                        // A discovered serum is named after its output item when it has one,
                        // otherwise by its raw SerumID.
                        var serumOutputItem = serum.SerumOutputItem;
                        if (serumOutputItem)
                        {
                            labelText = serumOutputItem.GetLocalizedName();
                        }
                        else
                        {
                            labelText = serum.SerumID;
                        }
                    }
                    else
                    {
                        // When the unknown key has no translation the label is cleared rather than
                        // left with the last substance label.
                        if (!GameManager.LanguageManager.TryGetLocalizedContent(Languages.LanguageDataTypes.Journal, serumUnknownId, out labelText))
                        {
                            labelText = string.Empty;
                        }
                    }

                    serumLabel.SetString(labelText);
                }

                if (doseValueText)
                {
                    doseValueText.SetString(serum.SerumStackBaseCount.ToString());
                }

                if (dosePanel)
                {
                    // The dose value is written on every refresh, but its panel is only visible
                    // once the formula is complete.
                    dosePanel.gameObject.SetActive(success);
                }
            }
        }
    }
}
