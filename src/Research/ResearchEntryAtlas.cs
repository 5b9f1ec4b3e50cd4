/*
 * Asset, made from the Research/ResearchEntryAtlas menu, that exposes its serialized array of
 * research entry configs through a getter.
 */
using UnityEngine;

namespace Elnevel.Research
{
    [CreateAssetMenu(fileName = "ResearchEntryAtlas", menuName = "Research/ResearchEntryAtlas")]
    public class ResearchEntryAtlas : ScriptableObject
    {
        [SerializeField] private ResearchEntryConfig[] researchEntries;

        public ResearchEntryConfig[] ResearchEntries => researchEntries;
    }
}
