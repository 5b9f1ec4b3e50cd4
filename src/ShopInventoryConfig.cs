/*
 * Holds one shop's stock as an editor asset: an inventory id, extra ids that also identify it, a
 * logic variable and an array of item entries. MatchesId resolves a shop by id, and the two
 * lookups scan the entry array for an item by its entity id.
 */
using System;
using Elnevel.Entity.Items;
using Elnevel.Logic;
using UnityEngine;
using UnityEngine.Serialization;

namespace Elnevel
{
    [CreateAssetMenu(fileName = "ShopInventoryConfig", menuName = "Entity/Shop/ShopInventory")]
    public class ShopInventoryConfig : ScriptableObject
    {
        [SerializeField]
        private string inventoryId;

        [SerializeField]
        private string[] legacyIds;

        [SerializeField]
        private LogicVariable logicVariable;

        [Header("Items")]

        [SerializeField, FormerlySerializedAs("_items")]
        private ShopItemEntry[] items;

        public string InventoryId => inventoryId;

        public LogicVariable LogicVariable => logicVariable;

        public ShopItemEntry[] Items => items;

        /// <summary>
        /// Compares case-insensitively with the invariant culture, checking the main id first and
        /// then each legacy id in order, so "SHOP_A" matches "shop_a". The id must not be null,
        /// since Equals is called on it.
        /// </summary>
        public bool MatchesId(string id)
        {
            if (id.Equals(inventoryId, StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }

            foreach (string legacyId in legacyIds)
            {
                if (id.Equals(legacyId, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Scans the entries in array order with case-sensitive string equality, so the first entry
        /// whose item type has that entity id wins if ids repeat. On a miss the out value is null.
        /// </summary>
        public bool TryGetItemEntry(string itemId, out ShopItemEntry itemEntry)
        {
            for (int i = 0; i < items.Length; i++)
            {
                if (items[i].ItemType.EntityId == itemId)
                {
                    itemEntry = items[i];
                    return true;
                }
            }

            itemEntry = null;
            return false;
        }

        /// <summary>
        /// Runs the same scan as TryGetItemEntry but hands back only the matched entry's item type.
        /// </summary>
        public bool TryGetItem(string itemId, out InventoryItemConfig config)
        {
            for (int i = 0; i < items.Length; i++)
            {
                if (items[i].ItemType.EntityId == itemId)
                {
                    config = items[i].ItemType;
                    return true;
                }
            }

            config = null;
            return false;
        }
    }
}
