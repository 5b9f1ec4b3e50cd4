/*
 * Editor-created asset holding a single serialized entity reference, with no accessors.
 */
using UnityEngine;

namespace Elnevel.Entity
{
    [CreateAssetMenu(fileName = "EntitySpawnInfo", menuName = "Entity/Spawn/Spawn Info")]
    public class EntitySpawnInfo : ScriptableObject
    {
        [SerializeField]
        private EntityConfig entity;
    }
}
