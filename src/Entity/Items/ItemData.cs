using UnityEngine;

namespace Elnevel.Entity.Items
{
    /// <summary>
    /// Item data instance stored in grouping configs.
    /// </summary>
    [System.Serializable]
    public class ItemData
    {
        /// <summary>
        /// Grouping-side item record with quantity, loaded ammo and grid placement.
        /// </summary>
        public int quantity;
        public int loadedAmmo;
        public int gridIndex;
        public InventoryGridVector gridVector;
    }
}
