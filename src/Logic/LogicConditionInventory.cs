/*
 * Evaluates a player target's luggage and inventory state, reporting true through GetResult(bool)
 * when the luggage is open (optionally on a given shelf mode), is closed, or the inventory holds a
 * required item or key. Targets that are missing or not players always report false.
 */
using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.Players;
using UnityEngine;

namespace Elnevel.Logic
{

    public class LogicConditionInventory : LogicCondition
    {

        [SerializeField]
        private bool inventoryOpen;

        [SerializeField]
        private bool inventoryClose;

        [SerializeField]
        private bool requireShelfMode;

        /// <summary>
        /// Compared only when requireShelfMode is set.
        /// </summary>
        [SerializeField]
        private LuggageCase.ShelfMode inventoryShelfMode;

        [SerializeField]
        private InventoryItemConfig item;

        [SerializeField]
        private string keyId;

        /// <summary>
        /// Minimum count for HasItemQuantity; ignored when a key is looked up by keyId.
        /// </summary>
        [SerializeField]
        private int quantity = 1;

        public override bool GetResult()
        {
            if (TryGetEntityTarget(out var entity))
            {
                if (entity is PlayerEntity player)
                {
                    // Once an item is set, the open check passes only through a matching shelf
                    // mode, and the close check never applies.
                    bool hasItem = item != null;

                    // Check for inventory toggle
                    if (inventoryOpen && player.Equipment.IsLuggageOpen && ((requireShelfMode == false && hasItem == false) || (requireShelfMode == true && inventoryShelfMode == player.Equipment.LuggageCase.ActiveShelfMode)))
                    {
                        return GetResult(true);
                    }

                    // Check for inventory toggle
                    if (hasItem == false && inventoryClose && player.Equipment.IsLuggageOpen == false)
                    {
                        return GetResult(true);
                    }

                    // Check for item quantity
                    if (hasItem == true)
                    {
                        // A key with a keyId is checked by id alone; if it is missing, the
                        // quantity check is not tried.
                        if (item.ItemGroup == ItemGroups.Keys && string.IsNullOrEmpty(keyId) == false)
                        {
                            if (player.Inventory.HasKeyItem(keyId))
                            {
                                return GetResult(true);
                            }
                        }
                        else if (player.Inventory.HasItemQuantity(item, quantity))
                        {
                            return GetResult(true);
                        }

                    }
                }
            }

            return GetResult(false);
        }

    }

}
