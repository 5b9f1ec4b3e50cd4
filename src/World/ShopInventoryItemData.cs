namespace Elnevel.World
{
    /// <summary>
    /// Saved stock count of one item in a shop inventory, keyed by the item's entity id.
    /// </summary>
    [System.Serializable]
    public class ShopInventoryItemData
    {
        public string entityId;
        public int stockQuantity;
    }
}
