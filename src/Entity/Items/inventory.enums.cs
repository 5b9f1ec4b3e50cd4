/*
 * Declares the inventory vocabulary: cell display states, grid search order, panel and window
 * kinds, item actions, groups and equipment types, operation and display flags, and two structs
 * describing an item transfer. Bit-valued enums are combined with OR, while counted ones pick a
 * single value. Only ItemStateFlags carries the Flags attribute, so only its combined values print
 * as member names; the others print as numbers.
 */
using System.Collections.Generic;

namespace Elnevel.Entity.Items
{
    public enum InventoryCellState
    {
        Empty = 0,
        Occupied = 1,
        Equipped = 2,
        Hover = 3,
        Select = 4,
        Place = 5,
        Swap = 6,
        Combine = 7,
        Blocked = 8,
    }

    public enum InventoryGridSearchOptions
    {
        First = 0,
        Last = 1,
        Random = 2,
    }

    public enum InventoryGridTypeFlags
    {
        None = 0,
        Equip = 1 << 0,
        Storage = 1 << 1,
    }

    /// <summary>
    /// All is 2 | 4 | 8 = 14; the bit value 1 is not used.
    /// </summary>
    public enum InventoryIconFlags
    {
        None = 0,
        Quantity = 1 << 1,
        Equip = 1 << 2,
        Shortcut = 1 << 3,
        All = Quantity | Equip | Shortcut,
    }

    public enum InventoryItemEquipFlags
    {
        None = 0,
        Optional = 1 << 0,
        Required = 1 << 1,
        Locked = 1 << 2,
    }

    public enum InventoryItemPropertyFlags
    {
        None = 0,
        Variants = 1 << 0,
        Quantity = 1 << 1,
        QuantitySpace = 1 << 2,
        LoadedCount = 1 << 3,
        LoadedSpace = 1 << 4,
    }

    /// <summary>
    /// Bit 0 is Default; Add starts at 2.
    /// </summary>
    public enum InventoryOperationFlags
    {
        None = 0,
        Default = 1 << 0,
        Add = 1 << 1,
        Remove = 1 << 2,
        Swap = 1 << 3,

        Stack = 1 << 4,
        Combine = 1 << 5,

        Equip = 1 << 6,
        Select = 1 << 7,
        Drop = 1 << 8,

        Complete = 1 << 9,
        Silent = 1 << 10,
        Fit = 1 << 11,
        Message = 1 << 12,
        Weapon = 1 << 13,
        Force = 1 << 14,
    }

    public enum InventoryPanelTypes
    {
        Equipment = 0,
        Storage = 1,
        Placement = 2
    }

    /// <summary>
    /// All is 2 | 4 | 8 | 16 = 30, and the bit value 1 is not used.
    /// </summary>
    public enum InventoryShowFlags
    {
        None = 0,
        Background = 1 << 1,
        Grid = 1 << 2,
        Model = 1 << 3,
        Icons = 1 << 4,
        All = Background | Grid | Model | Icons
    }

    public enum InventorySlotFlags
    {
        None = 0,
        Equip = 1 << 0,
        Draw = 1 << 1,
        Swap = 1 << 2,
        Combine = 1 << 3,
    }

    public enum InventoryWindows
    {
        None = 0,
        Examine = 1,
        Journal = 2,
        KeyRing = 3,
    }

    public enum ItemActionFlags
    {
        None = 0,
        Equip = 1 << 0,
        Draw = 1 << 1,
        Use = 1 << 2,
        Examine = 1 << 3,
        Unload = 1 << 4,
        Split = 1 << 5,
        Drop = 1 << 6,
    }

    public enum ItemEquipmentTypes
    {
        None = 0,
        Offhand = 1,
        Finger = 2,
        Eye = 3,
    }

    /// <summary>
    /// Bit positions follow ItemGroups only up to Consumables. Keys is 5 in ItemGroups but 1
    /// &lt;&lt; 4 here, because this set has no Food, so shifting 1 by a group value does not
    /// convert between them.
    /// </summary>
    public enum ItemGroupSortFlags
    {
        None = 0,
        Equipment = 1 << 0,
        Weapons = 1 << 1,
        Ammo = 1 << 2,
        Consumables = 1 << 3,
        Keys = 1 << 4,
        Notes = 1 << 5,
        Currency = 1 << 6,
        Junk = 1 << 7,
        Treasure = 1 << 8,
        LuggageCase = 1 << 9,
        Research = 1 << 10,
    }

    /// <summary>
    /// None is -1, so a default (zero) value is Equipment, not None; code that means no group must
    /// set None explicitly.
    /// </summary>
    public enum ItemGroups
    {
        None = -1,
        Equipment = 0,
        Weapons = 1,
        Ammo = 2,
        Consumables = 3,
        Food = 4,
        Keys = 5,
        Notes = 6,
        Currency = 7,
        Junk = 8,
        Treasure = 9,
        LuggageCase = 10,
        Research = 11,
        Miscellaneous = 12,
    }

    /// <summary>
    /// Sub groups of the Miscellaneous item group; 0 is no sub group.
    /// </summary>
    public enum ItemMiscTypes
    {
        None = 0,
        Journal = 1,
    }

    [System.Flags]
    public enum ItemStateFlags
    {
        None = 0,
        Equipped = 1 << 0,
        Slotted = 1 << 1,
        Selected = 1 << 2
    }

    /// <summary>
    /// The sets are reference fields and are null in a default value, so they must be created
    /// before use; a copy of the struct shares the same sets.
    /// </summary>
    public struct ItemTransferData
    {
        public InventoryGrid grid;
        public HashSet<InventoryItem> transfers;
        public HashSet<InventoryItem> combinations;
        public HashSet<ItemStackData> stacks;
    }

    /// <summary>
    /// Counted outcomes, with None as the default.
    /// </summary>
    public enum ItemTransferResult
    {
        None = 0,
        Partial = 1,
        Complete = 2,
    }
}
