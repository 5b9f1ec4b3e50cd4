/*
 * An asset listing entity configs that make up a group. Membership is tested by comparing an
 * entity's config against each entry in order.
 */
using UnityEngine;

namespace Elnevel.Entity
{
    [CreateAssetMenu(fileName = "EntityGroup", menuName = "Entity/Group")]
    public class EntityGroupConfig : ScriptableObject
    {
        [SerializeField]
        protected EntityConfig[] configs;

        public EntityConfig this[int index]
        {
            get
            {
                return configs[index];
            }
        }

        /// <summary>
        /// Matches on the entity's Config, so every instance of a listed config is a member.
        /// </summary>
        public bool Contains(EntityBehaviour entity)
        {
            return Contains(entity.Config);
        }

        /// <summary>
        /// Compares by reference with the UnityEngine.Object equality operator. Returns false for
        /// an empty list.
        /// </summary>
        public bool Contains(EntityConfig entityConfig)
        {
            int configCount = configs.Length;
            if (configCount > 0)
            {
                for (int i = 0; i < configCount; i++)
                {
                    if(configs[i] == entityConfig)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

    }
}
