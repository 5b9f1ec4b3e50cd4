/*
 * Serves as a shared identifier asset that groups items under one researchable kind.
 */
using UnityEngine;

namespace Elnevel.Research {
    [System.Serializable]
    [CreateAssetMenu(fileName = "ResearchableIdentifier", menuName = "Research/ResearchableIdentifier")]
    public class ResearchItemIdentifier : ScriptableObject
    {
        [SerializeField] private string identifierId;
        public string IdentifierId => identifierId;
    }
}
