/*
 * Stores an inspector-edited array of item configs in an asset and exposes that same array through
 * a read-only property, without copying it.
 */
using Elnevel.Entity.Items;
using UnityEngine;

namespace Elnevel.Entity.Items
{
    /// <summary>
    /// Create groupings of weighted item options.
    /// </summary>
    [CreateAssetMenu(fileName = "ItemGrouping", menuName = "Entity/Item/ItemGrouping")]
    public class ItemGrouping : ScriptableObject
    {
        [SerializeField]
        private InventoryItemConfig[] itemGroup;

        public InventoryItemConfig[] ItemGroup => itemGroup;
    }
}
