/*
 * Base for spawner-side hooks: returning false before instantiation cancels the spawn, and the
 * after-hook runs once per instance.
 */
using UnityEngine;

namespace Elnevel.Entity
{
    public abstract class EntitySpawnModifier : MonoBehaviour
    {
        public virtual bool OnBeforeInstantiate(EntitySpawn spawn)
        {
            return true;
        }

        public virtual void OnAfterInstantiate(EntitySpawn spawn, EntityBehaviour instance)
        {
            
        }
    }
}
