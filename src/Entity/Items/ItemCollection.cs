using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.Entity.Items
{
    /// <summary>
    /// Inventory storage for various item types.
    /// </summary>
    public class ItemCollection
    {
        private bool initializedKeys;
        private List<InventoryItem> itemList;
        private Dictionary<InventoryItemConfig, List<InventoryItem>> itemDict;
        private List<InventoryItem> keyList;
        private Dictionary<string, InventoryItem> keyDict;


        /// <summary>
        /// Key storage starts uninitialized; InitializeKeys runs on the first key added, and key
        /// queries check initializedKeys first.
        /// </summary>
        public ItemCollection()
        {
            itemList = new List<InventoryItem>();
            itemDict = new Dictionary<InventoryItemConfig, List<InventoryItem>>();
            keyDict = new Dictionary<string, InventoryItem>();
        }

        /// <summary>
        /// Key storage is created lazily by AddItem when a key item arrives.
        /// </summary>
        public ItemCollection(InventoryItem[] includeItems)
        {
            itemList = new List<InventoryItem>();
            itemDict = new Dictionary<InventoryItemConfig, List<InventoryItem>>();
            AddItems(includeItems);
        }

        public InventoryItem this[int i] { get { return GetItem(i); } }
        public List<InventoryItem> ItemList => itemList;
        /// <summary>
        /// Null until the first key item is added.
        /// </summary>
        public List<InventoryItem> KeyList => keyList;
        public int Count => itemList.Count;
        /// <summary>
        /// Reports 0 until key storage exists, so a caller need not test KeyList for null.
        /// </summary>
        public int KeyCount => initializedKeys ? keyList.Count : 0;

        public object SaveData()
        {
            StateData stateData;
            // One entry per item in list order; an empty collection saves an empty array.
            stateData.items = new ItemData[Count];
            if (stateData.items.Length > 0)
            {
                int i = 0;
                foreach (var item in itemList)
                {
                    stateData.items[i].name = item.EntityId;
                    stateData.items[i].quantity = item.Quantity;
                    stateData.items[i].loadedQuantity = item.LoadedQuantity;
                    ++i;
                }
            }
            return stateData;
        }

        public void LoadData(object dataIn)
        {
            // Loading only empties the collection and destroys its item objects; the data passed
            // in is not read.
            Clear();
        }

        private void InitializeKeys()
        {
            keyList = new List<InventoryItem>();
            keyDict = new Dictionary<string, InventoryItem>();
            initializedKeys = true;
        }

        /// <summary>
        /// Add a single item to this collection.
        /// </summary>
        /// <param name="item">Item to add.</param>
        public void AddItem(InventoryItem item)
        {
            itemList.Add(item);

            List<InventoryItem> items;
            if (!itemDict.TryGetValue(item.ItemType, out items))
            {
                items = new List<InventoryItem>();
            }
            items.Add(item);
            // Items are grouped per exact config, so variants get their own bucket.
            itemDict[item.ItemType] = items;

            // Add keys to key list.
            if (item.ItemGroup == ItemGroups.Keys && item.KeyID != null)
            {
                if (!initializedKeys)
                {
                    InitializeKeys();
                }
                keyDict[item.KeyID] = item;
                keyList.Add(item);
            }
        }

        /// <summary>
        /// Add an array of items to this collection.
        /// </summary>
        /// <param name="items">Items to add to this collection.</param>
        public void AddItems(InventoryItem[] items)
        {
            // Throws when passed a null array.
            if (items.Length > 0)
            {
                foreach (var item in items)
                {
                    AddItem(item);
                }
            }
        }

        /// <summary>
        /// Check if item exists.
        /// </summary>
        /// <param name="item">The item to check.</param>
        /// <returns>True when the item already exists.</returns>
        public bool HasItem(InventoryItem item)
        {
            return itemList.Contains(item);
        }

        /// <summary>
        /// Check if item type in collection is this config.
        /// </summary>
        /// <param name="itemType">The item type in config form to check.</param>
        /// <returns>True if this item type exists in the collection.</returns>
        public bool HasItemType(InventoryItemConfig itemType)
        {
            // Can stay true after all items of the type are removed, because RemoveItem leaves the
            // emptied list in the dictionary.
            return itemDict.ContainsKey(itemType);
        }

        /// <summary>
        /// Get a live instance of an item at this index.
        /// </summary>
        /// <param name="index">The index of the item to get.</param>
        /// <returns>An instance of an item at this index in the list.</returns>
        public InventoryItem GetItem(int index)
        {
            if (index >= 0 && index < Count)
            {
                return itemList[index];
            }
            return null;
        }

        /// <summary>
        /// Fill a list with all of the items in this collection matching the requested item group.
        /// </summary>
        /// <param name="itemGroup">The item group to find in this collection.</param>
        /// <param name="items">The list that receives the matching live item instances.</param>
        public void FilterItems(ItemGroups itemGroup, ref List<InventoryItem> items)
        {
            // The list passed in is cleared first, so it holds only this call's matches.
            items.Clear();
            if (Count > 0)
            {
                for (int i = 0; i < itemList.Count; i++)
                {
                    if (itemList[i].ItemGroup == itemGroup)
                    {
                        items.Add(itemList[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Get a sum of the current quantity matching the item type from all live instances in this collection.
        /// </summary>
        /// <param name="itemConfig">Stackable item config to count in this collection.</param>
        /// <returns>An integer sum of the quantity for the item type found.</returns>
        public int GetItemTypeQuantity(InventoryItemConfig itemConfig, bool allowVariants)
        {
            int quantity = 0;
            if (Count > 0)
            {
                foreach (var item in itemList)
                {
                    // Loaded rounds are not counted, only the stack quantity.
                    if (item.IsItemType(itemConfig, allowVariants))
                    {
                        quantity += item.Quantity;
                    }
                }
            }
            return quantity;
        }

        /// <summary>
        /// Go over all the items in this collection, add or subtract the quantity from stacked items of this same type.
        /// </summary>
        /// <param name="itemType">Item config to find existing stacked instances.</param>
        /// <param name="quantity">Amount of quantity to add to existing instances.</param>
        /// <returns>Whether none, part or all of the quantity could be applied to existing items.</returns>
        public ItemTransferResult ModifyItemTypeQuantity(InventoryItemConfig itemType, int quantity, bool allowVariants)
        {
            ItemTransferResult result = ItemTransferResult.None;
            // Original request, kept to tell a partial transfer from no transfer.
            int remaining = quantity;
            bool subtracting = quantity < 0;
            // Valid quantity and has items.
            if (quantity != 0 && Count > 0)
            {
                int amount = 0;
                // Stops as soon as the whole quantity has been applied, walking items in list
                // order.
                for (int i = 0; result != ItemTransferResult.Complete && quantity != 0 && i < Count; i++)
                {
                    var item = itemList[i];
                    amount = 0;
                    if (item.IsItemType(itemType, allowVariants) || item.CanStack(itemType, allowVariants))
                    {
                        // Adding.
                        if (quantity > 0 && item.StackSpace > 0)
                        {
                            // Fills each stack up to its free space, e.g. adding 7 with 3 free in
                            // the first stack and 10 in the second puts 3 then 4.
                            amount = Mathf.Min(quantity, item.StackSpace);
                            item.ModifyQuantity(amount);
                            quantity -= amount;
                        }
                        // Subtracting.
                        else if (quantity < 0 && item.Quantity > 0)
                        {
                            // Takes what each stack has, e.g. removing 5 from stacks of 2 and 6
                            // takes 2 then 3.
                            amount = Mathf.Min(Mathf.Abs(quantity), item.Quantity);
                            item.ModifyQuantity(-amount);
                            quantity += amount;
                        }

                        if (amount != 0)
                        {
                            // Adding or subtracted all required.
                            if (quantity == 0)
                            {
                                result = ItemTransferResult.Complete;
                            }
                            // Removed or added some.
                            else if (quantity != remaining)
                            {
                                result = ItemTransferResult.Partial;
                            }
                        }
                    }
                }
                // Destroy instances with 0 quantity.
                if (subtracting && result != ItemTransferResult.None)
                {
                    for (int i = itemList.Count - 1; i >= 0; i--)
                    {
                        var item = itemList[i];
                        if (item.Quantity <= 0)
                        {
                            RemoveItem(item);
                            // Destroys the item component only, unlike Clear which destroys the
                            // whole game object.
                            Object.Destroy(item);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Attempt to find an existing item match in this collection.
        /// </summary>
        /// <param name="itemType">Item type to look for.</param>
        /// <param name="foundItem">An existing item that matches the item type.</param>
        /// <returns>Returns true when an existing item match is found.</returns>
        public bool TryGetItemType(InventoryItemConfig itemType, out InventoryItem foundItem)
        {
            if (itemDict.TryGetValue(itemType, out List<InventoryItem> items))
            {
                // Find first valid item with non zero quantity.
                foreach (var item in items)
                {
                    // Skips emptied stacks still kept under this type.
                    if (item.Quantity > 0)
                    {
                        foundItem = item;
                        return true;
                    }
                }
            }
            foundItem = null;
            return false;
        }

        /// <summary>
        /// Attempt to get an item of this item type that has empty stack capacity.
        /// </summary>
        /// <param name="itemType">Item config type to look for.</param>
        /// <param name="spaceCount">Min amount of room.</param>
        /// <param name="foundItem">The returned item, if one was found.</param>
        /// <returns>True when an item was found.</returns>
        public bool TryGetItemTypeWithSpace(InventoryItemConfig itemType, int spaceCount, out InventoryItem foundItem)
        {
            if (itemDict.TryGetValue(itemType, out List<InventoryItem> items))
            {
                foreach (var item in items)
                {
                    // Only the exact config is searched; variants are in their own buckets.
                    if (item.StackSpace >= spaceCount)
                    {
                        foundItem = item;
                        return true;
                    }
                }
            }
            foundItem = null;
            return false;
        }

        /// <summary>
        /// Check if this key id is already in this inventory.
        /// </summary>
        /// <param name="keyId">Unique key id to look for in this inventory.</param>
        /// <returns>True when the id is found in this inventory.</returns>
        public bool HasKeyID(string keyId)
        {
            if (initializedKeys && keyDict.ContainsKey(keyId))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Get an item by a key index.
        /// </summary>
        /// <param name="index">The key index to get.</param>
        /// <returns>An instance of the item of this key.</returns>
        public InventoryItem GetKeyItem(int index)
        {
            if (initializedKeys && index >= 0 && index < keyList.Count)
            {
                return keyList[index];
            }
            return null;
        }

        /// <summary>
        /// Check if this key is in this inventory.
        /// </summary>
        /// <param name="keyId">The key id to look for in this inventory.</param>
        /// <param name="item">The found item value, if one was found.</param>
        /// <returns>True when the key is found in the inventory.</returns>
        public bool TryGetKey(string keyId, out InventoryItem item)
        {
            if (initializedKeys && keyDict.TryGetValue(keyId, out item))
            {
                return true;
            }
            item = null;
            return false;
        }

        /// <summary>
        /// Check if this key is in this inventory.
        /// </summary>
        /// <param name="index">Index of the key to look for.</param>
        /// <param name="item">The found item value, if the index is valid.</param>
        /// <returns>False if the index is out of bounds.</returns>
        public bool TryGetKey(int index, out InventoryItem item)
        {
            // Uses KeyCount, which is 0 until keys exist.
            if (initializedKeys && index >= 0 && index < KeyCount)
            {
                item = keyList[index];
                return true;
            }
            item = null;
            return false;
        }

        /// <summary>
        /// Try to get the item at this index.
        /// </summary>
        /// <param name="index">Index in the collection to look for.</param>
        /// <param name="item">The returned item value, if the index is valid.</param>
        /// <returns>False when the index is outside the collection bounds.</returns>
        public bool TryGetItem(int index, out InventoryItem item)
        {
            if (index >= 0 && index < Count)
            {
                item = itemList[index];
                return true;
            }
            item = null;
            return false;
        }

        /// <summary>
        /// Remove this item from this collection.
        /// </summary>
        /// <param name="item">The item to remove.</param>
        public void RemoveItem(InventoryItem item)
        {
            itemList.Remove(item);
            List<InventoryItem> items;
            // The per-type list is kept even when it becomes empty.
            if (itemDict.TryGetValue(item.ItemType, out items))
            {
                items.Remove(item);
            }
            if (initializedKeys && item.ItemGroup == ItemGroups.Keys && item.KeyID != null)
            {
                keyDict.Remove(item.KeyID);
                keyList.Remove(item);
            }
        }

        /// <summary>
        /// Clear this inventory. This will destroy all the item instances.
        /// </summary>
        public void Clear()
        {
            if (itemList.Count > 0)
            {
                // Walks back to front because each item is removed from the list while iterating.
                for (int i = itemList.Count - 1; i >= 0; i--)
                {
                    InventoryItem item = itemList[i];
                    itemList.Remove(item);
                    Object.Destroy(item.gameObject);
                }
            }
            itemList.Clear();
            itemDict.Clear();
            if (initializedKeys)
            {
                keyList.Clear();
                keyDict.Clear();
            }
        }

        /// <summary>
        /// Save record per item, keyed by entity id.
        /// </summary>
        private struct ItemData
        {
            public string name;
            public int quantity;
            public int loadedQuantity;
        }

        private struct StateData
        {
            public ItemData[] items;
        }
    }
}
