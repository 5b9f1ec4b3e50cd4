/*
 * Holds a shop's merchant and its inventory configs, and defines the serializable per-inventory
 * stock record that the shop manager saves and changes. Inventories are looked up by index, where
 * -1 picks a random one, or by id.
 */
using UnityEngine;

namespace Elnevel.World
{
    [CreateAssetMenu(menuName = "Entity/Shop/Shop", fileName = "ShopConfig")]
    public class ShopConfig : ScriptableObject
    {
        [SerializeField] private MerchantConfig merchant = null;
        [SerializeField] private ShopInventoryConfig[] inventories = null;

        public MerchantConfig Merchant => merchant;

        public int InventoryCount => inventories.Length;

        public bool TryGetInventory(int index, out ShopInventoryConfig inventory)
        {
            // -1 becomes a random index, and the range check below still applies to it.
            if (index == -1)
            {
                index = MathHelper.RandomInt(0, inventories.Length);
            }

            if (index >= 0 && index < inventories.Length)
            {
                inventory = inventories[index];
                return true;
            }
            inventory = null;
            return false;
        }

        /// <summary>
        /// Linear search returning the first inventory whose InventoryId equals id; a null or empty
        /// id returns false at once.
        /// </summary>
        public bool TryGetInventory(string id, out ShopInventoryConfig inventory)
        {
            inventory = null;
            if (string.IsNullOrEmpty(id))
            {
                return false;
            }

            for (int i = 0; i < inventories.Length; i++)
            {
                if (inventories[i].InventoryId == id)
                {
                    inventory = inventories[i];
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Stock counts for one inventory, keyed by inventoryName, which the manager fills with the
    /// inventory's id; hasBeenModified marks that a display took stock from it.
    /// </summary>
    [System.Serializable]
    public class ShopInventoryStockData
    {
        public string inventoryName = null;
        public ShopInventoryItemData[] itemData = null;
        public bool hasBeenModified = false;

        public ShopInventoryStockData(string inventoryName, ShopInventoryItemData[] itemData)
        {
            this.inventoryName = inventoryName;
            this.itemData = itemData;
            this.hasBeenModified = false;
        }

        public ShopInventoryStockData(string inventoryName, ShopInventoryItemData[] itemData, bool hasBeenModified)
        {
            this.inventoryName = inventoryName;
            this.itemData = itemData;
            this.hasBeenModified = hasBeenModified;
        }

        /// <summary>
        /// Returns the first entry whose entityId matches, or default when none does.
        /// </summary>
        public bool TryGetItemData(string entityId, out ShopInventoryItemData outItemData)
        {
            for (int i = 0; i < itemData.Length; i++)
            {
                if (entityId == itemData[i].entityId)
                {
                    outItemData = itemData[i];
                    return true;
                }
            }
            outItemData = default;
            return false;
        }

        /// <summary>
        /// Decrements every matching entry with no lower bound, so counts can go below zero; an
        /// unknown id changes nothing.
        /// </summary>
        public void RemoveStock(string entityId)
        {
            for (int i = 0; i < itemData.Length; i++)
            {
                if (entityId == itemData[i].entityId)
                {
                    itemData[i].stockQuantity--;
                }
            }
        }

        /// <summary>
        /// Counterpart of RemoveStock, incrementing every matching entry with no upper bound.
        /// </summary>
        public void AddStock(string entityId)
        {
            for (int i = 0; i < itemData.Length; i++)
            {
                if (entityId == itemData[i].entityId)
                {
                    itemData[i].stockQuantity++;
                }
            }
        }
    }
}
