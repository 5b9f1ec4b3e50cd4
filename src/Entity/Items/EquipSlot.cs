/*
 * Holds the inventory item placed in one equipment slot; SlotItem replaces it outright, and
 * CurrentItem reads it back.
 */
using UnityEngine;
using Elnevel.UI;

namespace Elnevel.Entity.Items
{
    public class EquipSlot
    {
        [SerializeField] private InventoryItem item;
        [SerializeField] private ItemGroups itemGroup;

        public InventoryItem CurrentItem => item;

        /// <summary>
        /// Overwrites any item already in the slot, and passing null clears the slot.
        /// </summary>
        public void SlotItem(InventoryItem item)
        {
            this.item = item;
        }
    }
}
