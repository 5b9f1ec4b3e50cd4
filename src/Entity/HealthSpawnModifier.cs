/*
 * Spawn modifier that applies a health change to each spawned instance that has an EntityHealth.
 * The float amount is cast to int, truncating toward zero, so 2.9 becomes 2.
 */
using Elnevel.Entity;
using UnityEngine;

namespace Elnevel.Entity
{
    public class HealthSpawnModifier : EntitySpawnModifier
    {
        [SerializeField] private EntityStatModifyType modifyType;

        [SerializeField] private float amount;

        public override void OnAfterInstantiate(EntitySpawn spawn, EntityBehaviour instance)
        {
            EntityHealth health;
            if (instance.TryGetComponent(out health))
            {
                health.Apply(modifyType, (int)amount, instance.gameObject);
            }
        }
    }
}
