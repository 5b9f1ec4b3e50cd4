/*
 * Defines loadout assets as arrays of entries, each naming an item config with its quantity,
 * loaded ammo count, integer ammo type, key id and an EntityModelFX; the asset exposes only the
 * entry count and lookup by index.
 */
using UnityEngine;

namespace Elnevel.Entity.Items
{
    [CreateAssetMenu(menuName = "Configs/Entity/Items/Item Loadout", fileName = "ItemLoadout", order = 40)]
    public class ItemLoadoutConfig : ScriptableObject
    {
        [SerializeField]
        private ItemLoadoutEntry[] entries;

        public int EntryCount { get { return entries.Length; } }

        public ItemLoadoutEntry GetEntry(int index)
        {
            return entries[index];
        }
    }

    [System.Serializable]
    public class ItemLoadoutEntry
    {
        public InventoryItemConfig item;
        public int quantity;
        public int loadedAmmo;
        public int loadedAmmoType;
        public string keyId;
        public EntityModelFX attachFX;

        /// <summary>
        /// ammoCount fills loadedAmmo and ammoType fills loadedAmmoType; attachFX is not set here
        /// and keeps its default.
        /// </summary>
        public ItemLoadoutEntry(InventoryItemConfig item, int quantity, int ammoCount, int ammoType, string keyId)
        {
            this.item = item;
            this.quantity = quantity;
            this.loadedAmmo = ammoCount;
            this.loadedAmmoType = ammoType;
            this.keyId = keyId;
        }
    }
}
