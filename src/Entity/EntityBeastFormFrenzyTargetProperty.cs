/*
 * Describes one kind of frenzy target and the frenzy points it grants. An entity matches by AI
 * faction, by exact entity config or by config group. Damaging a match earns damageEntity and
 * killing one earns killEntity, and both are summed when both flags are passed.
 */
using UnityEngine;

namespace Elnevel.Entity
{ 
    [System.Serializable]
    public class EntityBeastFormFrenzyTargetProperty
    {
        [SerializeField]
        private EntityConfig entityType;

        [SerializeField]
        private EntityGroupConfig entityGroup;

        [SerializeField]
        private Elnevel.AI.AIFaction faction;

        [Header("Modifiers")]
        [SerializeField]
        private int damageEntity;
        [SerializeField]
        private int killEntity;

        public bool IsValidEntity(EntityBehaviour entity)
        {
            // With no faction assigned this check is skipped. A faction match returns true at
            // once, even if the config would not match.
            if(faction)
            {
                AIEntity entityAi = entity as AIEntity;
                if(entityAi != null && entityAi.Faction == faction)
                {
                    return true;
                }
            }

            EntityConfig entityConfig = entity.Config;
            // A non-AI entity, or an AI entity of another faction, falls through to here; an
            // entity without a config never matches.
            return entity.Config && IsValidEntityType(entityConfig);
        }
        
        public bool IsValidEntityType(EntityConfig entityType)
        {
            if(this.entityType == entityType)
            {
                return true;
            }
            if(entityGroup && entityGroup.Contains(entityType))
            {
                return true;
            }
            return false;
        }

        public int GetFrenzyAmount(EntityBeastFormFrenzyFlags flags)
        {
            int amount = 0;
            // Example: damageEntity 5 and killEntity 20 with both flags set gives 5 + 20 = 25;
            // with neither flag it gives 0.
            if ((flags & EntityBeastFormFrenzyFlags.DamageEntity) != 0)
            {
                amount += damageEntity;
            }
            if ((flags & EntityBeastFormFrenzyFlags.KillEntity) != 0)
            {
                amount += killEntity;
            }
            return amount;
        }
    }
}
