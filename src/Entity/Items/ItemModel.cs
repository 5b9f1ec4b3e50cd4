/*
 * Extends the base entity model with two optional serialized parts: a health bar aimed at the
 * entity holding an inventory item, and a weapon cartridge that receives ammo type and chamber
 * state from callers. Each call is skipped when its part is unassigned.
 */
using Elnevel.Entity.Weapons;
using UnityEngine;

namespace Elnevel.Entity.Items
{
    public class ItemModel : EntityModel
    {
        [SerializeField]
        private EntityHealthBar healthBar;

        [SerializeField]
        private WeaponCartridge weaponCartridge;

        public override void SetOwner(EntityBehaviour owner)
        {
            base.SetOwner(owner);
            // Unity's truth checks also reject destroyed objects. The bar follows the item's
            // holder, not the item, and keeps its old target when either is missing.
            if (healthBar && owner is InventoryItem inventoryItem && inventoryItem && inventoryItem.Owner)
            {
                healthBar.SetEntity(inventoryItem.Owner);
            }
        }

        public override void SetRendered(bool isRendered)
        {
            base.SetRendered(isRendered);
            if (weaponCartridge)
            {
                // Runs after the base render change on every call, whether shown or hidden.
                weaponCartridge.RefreshCartridgeState();
            }
        }

        public void SetLoadedType(WeaponAmmoTypeConfig ammoType)
        {
            if (weaponCartridge)
            {
                weaponCartridge.SetAmmoType(ammoType);
            }
        }

        public void SetLoadedState(WeaponChamberStates chamberState)
        {
            if (weaponCartridge)
            {
                weaponCartridge.SetCartridgeState(chamberState);
            }
        }
    }
}
