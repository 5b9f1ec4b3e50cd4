/*
 * Defines the data assets for the research system: progression steps carrying a threshold count,
 * revealed substances, notes and a passive effect; an atlas of serum configs; and serum configs
 * holding a recipe, the items that may be researched into that serum, an output item, a base stack
 * count and a color. A serum config resolves its localized name and effect through the language
 * manager's Journal entries, and checks a proposed researched item and recipe against its own.
 * ResearchSerumFormula keeps an ordered substance list plus a set of the same items, so two
 * formulas can be compared with or without order.
 */
using FullSerializer;
using Elnevel.Entity.Items;
using Elnevel.Languages;
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.Research
{
    /// <summary>
    /// Data for one progression step: a threshold count, how many substances it reveals, and note
    /// ids and a passive effect to unlock. Nothing here compares the threshold; IsValid only checks
    /// that the step grants something.
    /// </summary>
    [System.Serializable]
    public class ResearchProgressionStep
    {
        [SerializeField] private int unlockAtResearchCount = 0;
        [SerializeField] private int revealedSubstanceCount = 1;
        [SerializeField] private string[] unlockedResearchNoteID = default;
        [SerializeField] private ResearchPassiveConfig unlockedResearchPassiveEffect = default;
        public int UnlockAtResearchCount => unlockAtResearchCount;
        public int RevealedSubstanceCount => revealedSubstanceCount;
        public string[] UnlockedResearchNoteID => unlockedResearchNoteID;
        public ResearchPassiveConfig UnlockedResearchPassiveEffect => unlockedResearchPassiveEffect;

        /// <summary>
        /// Sets the same defaults as the field initializers, so a step made with new has no notes
        /// and no passive and reveals one substance.
        /// </summary>
        public ResearchProgressionStep()
        {
            unlockAtResearchCount = 0;
            revealedSubstanceCount = 1;
            unlockedResearchNoteID = null;
            unlockedResearchPassiveEffect = null;
        }

        /// <summary>
        /// A step is valid if it grants at least one thing. The defaults pass because
        /// revealedSubstanceCount is 1; a step with 0 reveals, null or empty notes and no passive
        /// returns false.
        /// </summary>
        public bool IsValid()
        {
            return revealedSubstanceCount > 0 ||
                (unlockedResearchNoteID != null && unlockedResearchNoteID.Length > 0) ||
                unlockedResearchPassiveEffect != null;
        }
    }

    [CreateAssetMenu(fileName = "ResearchSerumAtlas", menuName = "Research/ResearchSerumAtlas")]
    public class ResearchSerumAtlas : ScriptableObject
    {
        [SerializeField] private ResearchSerumConfig[] researchSerumList = default;
        public ResearchSerumConfig[] ResearchSerumList => researchSerumList;
    }

    [CreateAssetMenu(fileName = "ResearchSerumConfig", menuName = "Research/ResearchSerumConfig")]
    public class ResearchSerumConfig : ScriptableObject
    {
        [SerializeField] private string serumId = string.Empty;
        /// <summary>
        /// Items accepted as the researched item for this serum; CanDistillSerum matches against
        /// them with ==.
        /// </summary>
        [SerializeField] private InventoryItemConfig[] serumResearchableItems = default;
        /// <summary>
        /// The serum's recipe; CanDistillSerum compares it as an unordered list with repeats, and
        /// TryGetSubstanceAtIndex reads it by index.
        /// </summary>
        [SerializeField] private InventoryItemConfig[] serumSubstances = default;
        [SerializeField] private InventoryItemConfig serumOutputItem = default;
        [SerializeField] private int serumStackBaseCount = 1;
        [SerializeField] private Color serumColor = Color.white;

        public string SerumID => serumId;
        public InventoryItemConfig[] SerumResearchableItems => serumResearchableItems;
        public InventoryItemConfig[] SerumSubstances => serumSubstances;
        public InventoryItemConfig SerumOutputItem => serumOutputItem;
        public int SerumStackBaseCount => serumStackBaseCount;
        public Color SerumColor => serumColor;

        /// <summary>
        /// Keys are the serum id plus a suffix, upper-cased as a whole: serum id "calm" gives the
        /// key "CALM_NAME".
        /// </summary>
        private const string serumNameFormat = "{0}_NAME";
        private const string serumDescriptionFormat = "{0}_DESC";
        /// <summary>
        /// Looks the key up in the Journal language data and returns an empty string when there is
        /// no entry.
        /// </summary>
        public string GetLocalizedName()
        {
            string localisedName = string.Empty;

            // Get localized key
            var substanceName = string.Format(serumNameFormat, serumId);

            if (GameManager.LanguageManager.TryGetLocalizedContent(LanguageDataTypes.Journal, substanceName.ToUpper(), out string content))
            {
                localisedName = content;
            }

            return localisedName;
        }

        /// <summary>
        /// Same lookup as GetLocalizedName but with the _DESC key, and also empty when there is no
        /// entry.
        /// </summary>
        public string GetLocalizedEffect()
        {
            string localisedEffect = string.Empty;

            // Get localized key
            var substanceDescription = string.Format(serumDescriptionFormat, serumId);

            if (GameManager.LanguageManager.TryGetLocalizedContent(LanguageDataTypes.Journal, substanceDescription.ToUpper(), out string content))
            {
                localisedEffect = content;
            }

            return localisedEffect;
        }

        /// <summary>
        /// Passes only if the substance count equals the recipe size, researchableItem is one of
        /// the researchable items, and both lists hold the same items in any order. Both lists are
        /// copied before sorting, so neither the caller's array nor the serum's recipe is
        /// reordered.
        /// </summary>
        public bool CanDistillSerum(InventoryItemConfig researchableItem, InventoryItemConfig[] substances)
        {
            if (substances.Length != serumSubstances.Length)
            {
                return false;
            }

            bool isValidResearchableItem = false;
            foreach (var item in serumResearchableItems)
            {
                if (item == researchableItem)
                {
                    isValidResearchableItem = true;
                    break;
                }
            }

            if (!isValidResearchableItem)
            {
                return false;
            }

            int size = serumSubstances.Length;
            var newFormula = new List<InventoryItemConfig>(substances);
            var copyFormula = new List<InventoryItemConfig>(serumSubstances);

            // Sorting both copies by EntityId lets a position-by-position compare ignore order
            // while still counting repeats. Recipe [B,A,A] matches input [A,B,A] because both sort
            // to [A,A,B]; input [A,B,B] fails at index 1.
            newFormula.Sort((InventoryItemConfig a, InventoryItemConfig b) => a.EntityId.CompareTo(b.EntityId));
            copyFormula.Sort((InventoryItemConfig a, InventoryItemConfig b) => a.EntityId.CompareTo(b.EntityId));
            for (int i = 0; i < size; ++i)
            {
                if (newFormula[i] != copyFormula[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Bounds-checked read of the recipe; for an out-of-range index reagent stays default and
        /// the method returns false.
        /// </summary>
        public bool TryGetSubstanceAtIndex(int index, out InventoryItemConfig reagent)
        {
            reagent = default;
            if (index >= 0 && index < serumSubstances.Length)
            {
                reagent = serumSubstances[index];
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// An ordered list of substances plus a set of the same items, used to compare an entered
    /// formula with or without regard to order.
    /// </summary>
    [System.Serializable]
    public class ResearchSerumFormula
    {
        public List<InventoryItemConfig> formulaSubstances = default;
        /// <summary>
        /// Distinct members of formulaSubstances, filled by AddSubstance; items put into the public
        /// list any other way do not appear here.
        /// </summary>
        private HashSet<InventoryItemConfig> substancesHashSet = default;
        /// <summary>
        /// Zero when the list is null, because the public field can be reassigned.
        /// </summary>
        public int FormulaSize => formulaSubstances != null ? formulaSubstances.Count : 0;

        public ResearchSerumFormula(List<InventoryItemConfig> reagants)
        {
            formulaSubstances = new List<InventoryItemConfig>();
            substancesHashSet = new HashSet<InventoryItemConfig>();
            for (int i = 0; i < reagants.Count; ++i)
            {
                AddSubstance(reagants[i]);
            }
        }

        /// <summary>
        /// Appends to the ordered list even when the item repeats, and records the item in the set
        /// once.
        /// </summary>
        public void AddSubstance(InventoryItemConfig reagant)
        {
            formulaSubstances.Add(reagant);
            if (!substancesHashSet.Contains(reagant))
            {
                substancesHashSet.Add(reagant);
            }
        }

        /// <summary>
        /// Sizes must match first. With includeOrder, each index must hold the same item. Without
        /// it, each candidate item only has to appear somewhere in this formula, so repeat counts
        /// are not compared: this [A,B] against candidate [A,A] returns true.
        /// </summary>
        public bool IsEqual(ResearchSerumFormula candidate, bool includeOrder)
        {
            if (candidate.FormulaSize != FormulaSize)
            {
                return false;
            }

            var candidateReagents = candidate.formulaSubstances;
            if (includeOrder)
            {
                for (int i = 0; i < candidateReagents.Count; ++i)
                {
                    if (formulaSubstances[i] != candidateReagents[i])
                    {
                        return false;
                    }
                }
            }
            else
            {
                for (int i = 0; i < candidateReagents.Count; ++i)
                {
                    if (!substancesHashSet.Contains(candidateReagents[i]))
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
