/*
 * Serializable record pairing an entity with a timer and a count, both starting at zero.
 */
using System;

namespace Elnevel.Entity
{ 
    [Serializable]
    public struct EntityTimerInfo
    {
        public EntityBehaviour entity;
        public float timer;
        public int count;

        public EntityTimerInfo(EntityBehaviour entity)
        {
            this.entity = entity;
            timer = 0f;
            count = 0;
        }
    }
}
