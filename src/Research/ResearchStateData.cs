/*
 * Serializable container for saved research state, held as an array of research object data.
 */
using UnityEngine;

namespace Elnevel.Research
{
    [System.Serializable]
    public class ResearchStateData
    {
        public ResearchObjectData[] researchObjects = default;
    }
}
