/*
 * Serializable entry pairing an entity with quantities and a chance from 0 to 1.
 */
using UnityEngine;

namespace Elnevel.Entity
{
    [System.Serializable]
    public class EntitySpawnChance
    {
        public EntityConfig entity;
        public int quantity = 1;
        public int stackQuantity = -1;

        [Range(0f, 1f)]
        public float chance = 1f;
    }
}
