using System;
using UnityEngine;

namespace Elnevel.Entity.Items
{
    /// <summary>
    /// Item helper methods used for sorting inventory.
    /// </summary>
    public static class ItemHelper
    {
        /// <summary>
        /// Not read by any method shown here.
        /// </summary>
        private static ItemGroups defaultGroup = ItemGroups.Weapons;
        private static StringComparison nameCompare = StringComparison.CurrentCultureIgnoreCase;

        /// <summary>
        /// Get the value of an item group flags.
        /// </summary>
        /// <param name="groupName">Name of group.</param>
        /// <returns>A group flag based off the group name string match.</returns>
        public static ItemGroups GetGroup(string groupName)
        {
            // Matching ignores case, e.g. "keys" gives Keys; unknown names give None.
            if (Enum.TryParse(groupName, true, out ItemGroups group))
            {
                return group;
            }
            return ItemGroups.None;
        }

        /// <summary>
        /// Convert an item group to its matching sort flag.
        /// </summary>
        /// <param name="group">The item group to convert.</param>
        /// <returns>The sort flag for the item group, or none if there is no match.</returns>
        public static ItemGroupSortFlags ToSortFlags(this ItemGroups group)
        {
            switch (group)
            {
                case ItemGroups.Equipment:
                    return ItemGroupSortFlags.Equipment;
                case ItemGroups.Weapons:
                    return ItemGroupSortFlags.Weapons;
                case ItemGroups.Ammo:
                    return ItemGroupSortFlags.Ammo;
                case ItemGroups.Food:
                // Food and Consumables share one sort flag.
                case ItemGroups.Consumables:
                    return ItemGroupSortFlags.Consumables;
                case ItemGroups.Treasure:
                    return ItemGroupSortFlags.Treasure;
                case ItemGroups.Keys:
                    return ItemGroupSortFlags.Keys;
                case ItemGroups.Notes:
                    return ItemGroupSortFlags.Notes;
                case ItemGroups.Currency:
                    return ItemGroupSortFlags.Currency;
                case ItemGroups.Junk:
                    return ItemGroupSortFlags.Junk;
                case ItemGroups.Research:
                    return ItemGroupSortFlags.Research;
                // Groups with no sort flag, such as None or LuggageCase, sort as None.
                default:
                    return ItemGroupSortFlags.None;
            }
        }
    }
}
