/*
 * Describes one researchable group: an identifier, a diagram sprite and the item configs that
 * count as that group. It can test whether given entity ids belong to the group.
 */
using Elnevel.Entity.Items;
using System;
using UnityEngine;
namespace Elnevel.Research
{
    [Serializable]
    public class ResearchItemProperty
    {
        [SerializeField] private ResearchItemIdentifier identifier;
        [SerializeField] private Sprite diagramSprite;
        [SerializeField] private InventoryItemConfig[] itemConfigs;
        public ResearchItemIdentifier Identifier => identifier;
        public Sprite DiagramSprite => diagramSprite;
        public InventoryItemConfig[] ItemConfigs => itemConfigs;

        /// <summary>
        /// Returns true as soon as any one of the given ids is in the group, not only when all of
        /// them are. An empty array gives false.
        /// </summary>
        public bool ContainsItems(string[] entityId)
        {
            int size = entityId.Length;
            if (size == 0)
            {
                return false;
            }

            for (int i = 0; i < size; i++)
            {
                if (ContainsItem(entityId[i]))
                {
                    return true;
                }
            }

            return false;
        }

        public bool ContainsItem(string entityId)
        {
            int size = itemConfigs.Length;
            if (size == 0)
            {
                return false;
            }

            for (int i = 0; i < size; i++)
            {
                // Compares entity ids as ordinal strings, so a difference in case does not match.
                if (itemConfigs[i].EntityId == entityId)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
