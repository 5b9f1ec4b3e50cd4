/*
 * An asset holding inventory item configs as the list of research substances. It is created from
 * the Research asset menu and exposed read-only.
 */
using Elnevel.Entity.Items;
using UnityEngine;

namespace Elnevel.Research
{
    [CreateAssetMenu(fileName = "ResearchSubstanceAtlas", menuName = "Research/ResearchSubstanceAtlas")]
    public class ResearchSubstanceAtlas : ScriptableObject
    {
        [SerializeField] private InventoryItemConfig[] researchSubstanceList = default;
        public InventoryItemConfig[] ResearchSubstanceList => researchSubstanceList;
    }
}
