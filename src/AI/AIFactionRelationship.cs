/*
 * Asset that describes how two faction groups relate: the direction it applies in, the relation
 * type, a threat flag mask and a threat modifier that defaults to 1.
 */
using UnityEngine;

namespace Elnevel.AI
{
    [CreateAssetMenu(fileName = "AIFactionRelationship", menuName = "AI/Faction/Faction Relationship")]
    public class AIFactionRelationship : ScriptableObject
    {
        [SerializeField] private AIFactionGroup factionGroupA;
        [SerializeField] private AIFactionGroup factionGroupB;
        
        [SerializeField] private AIRelationDirection direction = AIRelationDirection.Both;
        
        [Header("Properties")]
        [SerializeField] private AIRelationType relationType;
        [SerializeField, EnumMask] private AIThreatFlags threatFlags;
        [SerializeField] private float threatModifier = 1f;

        public AIFactionGroup FactionGroupA => factionGroupA;
        public AIFactionGroup FactionGroupB => factionGroupB;
        public AIRelationDirection RelationDirection => direction;
        public AIRelationType RelationType => relationType;
        public float ThreatModifier => threatModifier;
        public AIThreatFlags ThreatFlags => threatFlags;
    }
}
