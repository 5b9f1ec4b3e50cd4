/*
 * Holds a serializable owner-and-items snapshot, a bit test for inventory operation flags, and a
 * mutable filter struct that pairs item property flags and a grid search option with four counts.
 * The filter's Allow and Require properties each test one bit of itemFlags, and AddItemFlags and
 * RemoveItemFlags change those bits in place.
 */
namespace Elnevel.Entity.Items
{
    [System.Serializable]
    public class InventoryData
    {
        public string ownerId;
        public ItemData[] items;
    }

    public static class InventoryExtensions
    {
        public static bool HasOperationFlag(this InventoryOperationFlags operationFlags , InventoryOperationFlags flags)
        {
            // True only when every bit of flags is also set in operationFlags, so an empty flags
            // value always gives true.
            return (operationFlags & flags) == flags;
        }
    }

    public struct InventoryFilterParams
    {
        public int quantity;
        public int quantitySpace;
        public int loadedCount;
        public int loadedSpace;

        public InventoryItemPropertyFlags itemFlags;
        public InventoryGridSearchOptions gridOption;

        /// <summary>
        /// All four counts start at zero.
        /// </summary>
        public InventoryFilterParams(InventoryItemPropertyFlags itemFlags, InventoryGridSearchOptions gridOption)
        {
            this.itemFlags = itemFlags;
            this.gridOption = gridOption;

            quantity = 0;
            quantitySpace = 0;
            loadedCount = 0;
            loadedSpace = 0;
        }
        public InventoryFilterParams(InventoryItemPropertyFlags itemFlags, InventoryGridSearchOptions gridOption, int quantity, int quantitySpace , int loadedCount , int loadedSpace)
        {
            this.itemFlags = itemFlags;
            this.gridOption = gridOption;
            this.quantity = quantity;
            this.quantitySpace = quantitySpace;
            this.loadedCount = loadedCount;
            this.loadedSpace = loadedSpace;
        }
        /// <summary>
        /// Gives Variants with First search and zero counts; each read builds a new value, so
        /// editing one never changes the next.
        /// </summary>
        public static InventoryFilterParams Default => new(InventoryItemPropertyFlags.Variants, InventoryGridSearchOptions.First);

        public bool AllowVariants => (itemFlags & InventoryItemPropertyFlags.Variants) != 0;
        public bool RequireQuantity => (itemFlags & InventoryItemPropertyFlags.Quantity) != 0;
        public bool RequireQuantitySpace => (itemFlags & InventoryItemPropertyFlags.QuantitySpace) != 0;
        public bool RequireLoadedQuantity => (itemFlags & InventoryItemPropertyFlags.LoadedCount) != 0;
        public bool RequireLoadedQuantitySpace => (itemFlags & InventoryItemPropertyFlags.LoadedSpace) != 0;

        /// <summary>
        /// Mutates this struct, so a call through a copy, such as a readonly field, leaves the
        /// stored value unchanged.
        /// </summary>
        public void AddItemFlags(InventoryItemPropertyFlags itemFlags)
        {
            this.itemFlags |= itemFlags;
        }
        public void RemoveItemFlags(InventoryItemPropertyFlags itemFlags)
        {
            // Clears only the given bits and leaves the rest set.
            this.itemFlags &= ~itemFlags;
        }
    }
}
