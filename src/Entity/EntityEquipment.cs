/*
 * Tracks an entity's equipment, mainly the weapons it owns, with inventory hooks that subclasses
 * override; here those hooks return false or do nothing. Weapons live in three collections built
 * lazily by CreateWeaponData: a list giving index order, a dictionary keyed by WeaponConfig, and a
 * set of equipped weapons. Creating or adding a weapon registers it in the list and dictionary and
 * makes this entity its owner, while equipping only touches the set. An optional EntityBeastForm
 * component on the same entity decides which items and weapon types are allowed, and TryGuardHit
 * lets every drawn weapon try to block a hit.
 */
using System.Collections.Generic;

using UnityEngine;

using Elnevel.Entity.Items;
using Elnevel.Entity.Weapons;

namespace Elnevel.Entity
{
    public class EntityEquipment : EntityComponent
    {
        private static readonly PropertyName componentId = "component_equipment";
        public override PropertyName GetComponentId() { return componentId; }

        // INVENTORY

        public bool AllowEquipment()
        {
            // Entities without a beast form component may always equip; with one, its
            // AllowEquipment flag decides.
            return !entityBehaviour.TryGetComponent(EntityComponentFlags.BeastForm, out EntityBeastForm beastform)
                || beastform.AllowEquipment;
        }

        /// <summary>
        /// Items that are not weapons are allowed whenever non-null; weapon items defer to
        /// AllowWeaponType for their WeaponConfig.
        /// </summary>
        public virtual bool AllowEquipment(InventoryItem item)
        {
            if (item == null)
            {
                return false;
            }

            InventoryItemConfig itemType = item.ItemType;
            return !itemType.Weapon || AllowWeaponType(itemType.Weapon);
        }

        /// <summary>
        /// Only the null check looks at the item; otherwise the answer is the entity-wide
        /// AllowEquipment().
        /// </summary>
        public virtual bool ShouldEquip(InventoryItem item)
        {
            if (item == null)
            {
                return false;
            }

            return AllowEquipment();
        }

        public virtual bool TrySelectItem(InventoryItem item)
        {
            return false;
        }

        public virtual bool IsInventoryOpen()
        {
            return false;
        }

        public virtual void CloseInventory() { }
        protected virtual bool ShouldCloseInventory() { return false; }

        public virtual void AddReadable(ReadableEntity readable) { }

        // WEAPONS

        protected HashSet<WeaponEntity> equippedWeapons;
        protected List<WeaponEntity> weaponList;
        protected Dictionary<WeaponConfig, WeaponEntity> weaponDict;

        /// <summary>
        /// False until CreateWeaponData runs; the three collections are null before then, so
        /// readers check this first.
        /// </summary>
        protected bool HasWeaponData { get; set; }

        /// <summary>
        /// Replaces all three collections, so calling it when data already exists would discard
        /// registered weapons; callers only call it while HasWeaponData is false.
        /// </summary>
        protected virtual void CreateWeaponData()
        {
            weaponList = new List<WeaponEntity>();
            weaponDict = new Dictionary<WeaponConfig, WeaponEntity>();

            equippedWeapons = new HashSet<WeaponEntity>();
            HasWeaponData = true;
        }

        /// <summary>
        /// New weapons are spawned at this transform's position and rotation and parented to it;
        /// the base returns tr.
        /// </summary>
        protected virtual Transform GetWeaponContainer()
        {
            return tr;
        }

        public virtual int GetWeaponCount()
        {
            // Returns 0 before any weapon data exists, which keeps index-based lookups away from
            // the null list.
            return HasWeaponData ? weaponList.Count : 0;
        }

        public virtual WeaponDrawStates GetWeaponDrawState()
        {
            return WeaponDrawStates.None;
        }

        /// <summary>
        /// Without a beast form component every type is allowed. Types that require beast form are
        /// allowed only while in beast form; any other type, or a null config, is allowed outside
        /// beast form and, inside it, only if the beast form permits equipment.
        /// </summary>
        public bool AllowWeaponType(WeaponConfig weaponType)
        {
            if (entityBehaviour.TryGetComponent(EntityComponentFlags.BeastForm, out EntityBeastForm entityBeastForm))
            {
                if (weaponType && weaponType.RequireBeastform)
                {
                    return entityBeastForm.InBeastForm;
                }
                else if (entityBeastForm.InBeastForm)
                {
                    return entityBeastForm.AllowEquipment;
                }
            }

            return true;
        }

        public bool HasWeaponType(WeaponEntity weapon)
        {
            return HasWeaponType(weapon.Config);
        }

        public bool HasWeaponType(WeaponConfig weaponType)
        {
            // Only one weapon per WeaponConfig is looked up here, through the dictionary key.
            return HasWeaponData && weaponDict.ContainsKey(weaponType);
        }

        public virtual bool TryGetCurrentWeapon(out WeaponEntity weapon)
        {
            weapon = null;
            return false;
        }

        public virtual bool TryGetWeapon(WeaponConfig weaponType, out WeaponEntity weapon)
        {
            if (HasWeaponType(weaponType))
            {
                return weaponDict.TryGetValue(weaponType, out weapon);
            }

            weapon = null;
            return false;
        }

        /// <summary>
        /// Returns the weaponIndex-th weapon, in list order, whose IsEntityType matches. With list
        /// [swordA, bow, swordB] and weaponIndex 1 for the sword config, swordA bumps the counter
        /// to 1 and swordB is returned.
        /// </summary>
        public virtual bool TryGetWeapon(WeaponConfig weaponType, int weaponIndex, out WeaponEntity weapon)
        {
            int count = GetWeaponCount();
            int weaponOfTypeIndex = 0;

            for (int i = 0; i < count; i++)
            {
                weapon = weaponList[i];

                if (weapon.IsEntityType(weaponType))
                {
                    if (weaponIndex == weaponOfTypeIndex)
                    {
                        return true;
                    }

                    weaponOfTypeIndex++;
                }
            }

            weapon = null;
            return false;
        }

        /// <summary>
        /// Bounds-checked against GetWeaponCount, so a negative or too-large index, or missing
        /// data, yields false and null.
        /// </summary>
        public virtual bool TryGetWeapon(int index, out WeaponEntity weapon)
        {
            int count = GetWeaponCount();
            if (index >= 0 && index < count)
            {
                weapon = weaponList[index];
                return true;
            }

            weapon = null;
            return false;
        }

        // In case we want to swap weapon items with weapons that the player doesn't have, we create a new weapon for them and equip that instead.
        public virtual bool TryGetOrCreateWeapon(WeaponConfig weaponType, out WeaponEntity weapon)
        {
            // An existing weapon of this config is reused; otherwise a new one is spawned and
            // registered, and success depends only on creation returning non-null.
            bool foundWeapon = false;
            if (HasWeaponType(weaponType))
            {
                foundWeapon = weaponDict.TryGetValue(weaponType, out weapon);
            }
            else
            {
                weapon = CreateWeapon(weaponType);
                foundWeapon = weapon != null;
            }

            return foundWeapon;
        }

        /// <summary>
        /// Same as the overload above, but forwards createItem to AddWeapon(weapon, createItem),
        /// which the base ignores.
        /// </summary>
        public virtual bool TryGetOrCreateWeapon(WeaponConfig weaponType, out WeaponEntity weapon, bool createItem)
        {
            bool foundWeapon = false;
            if (HasWeaponType(weaponType))
            {
                foundWeapon = weaponDict.TryGetValue(weaponType, out weapon);
            }
            else
            {
                weapon = CreateWeapon(weaponType, createItem);
                foundWeapon = weapon != null;
            }

            return foundWeapon;
        }

        /// <summary>
        /// Creates weapon data on demand, spawns the entity at the container's pose under it, then
        /// registers it through AddWeapon.
        /// </summary>
        protected WeaponEntity CreateWeapon(WeaponConfig weaponType)
        {
            if (!HasWeaponData)
            {
                CreateWeaponData();
            }

            Transform weaponContainer = GetWeaponContainer();
            WeaponEntity newEntity = weaponType.CreateEntity(weaponContainer.position, weaponContainer.rotation, weaponContainer);

            AddWeapon(newEntity);

            return newEntity;
        }

        protected WeaponEntity CreateWeapon(WeaponConfig weaponType, bool createItem)
        {
            if (!HasWeaponData)
            {
                CreateWeaponData();
            }

            Transform weaponContainer = GetWeaponContainer();
            WeaponEntity newEntity = weaponType.CreateEntity(weaponContainer.position, weaponContainer.rotation, weaponContainer);

            AddWeapon(newEntity, createItem);

            return newEntity;
        }

        /// <summary>
        /// Refuses a second weapon of a config already present, so each config keeps one entry in
        /// both the list and the dictionary.
        /// </summary>
        public virtual bool TryAddWeapon(WeaponEntity weapon)
        {
            WeaponConfig weaponType = weapon.Config;

            if (!HasWeaponType(weaponType))
            {
                if (!HasWeaponData)
                {
                    CreateWeaponData();
                }

                AddWeapon(weapon);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Assigning by indexer means a repeated config replaces the dictionary entry while the
        /// list still gains another element.
        /// </summary>
        protected virtual void AddWeapon(WeaponEntity weapon)
        {
            WeaponConfig weaponType = weapon.Config;
            weapon.SetOwner(entityBehaviour);

            weaponDict[weaponType] = weapon;
            weaponList.Add(weapon);
        }

        /// <summary>
        /// The base ignores createItem; overrides can use it when registering a weapon.
        /// </summary>
        protected virtual void AddWeapon(WeaponEntity weapon, bool createItem)
        {
            AddWeapon(weapon);
        }

        public virtual void EquipWeapon(WeaponEntity weapon)
        {
            EquipWeapon(weapon, false);
        }

        /// <summary>
        /// The base ignores instant. Equipping only adds to the equipped set and does not register
        /// the weapon in the list or dictionary.
        /// </summary>
        public virtual void EquipWeapon(WeaponEntity weapon, bool instant)
        {
            if (!HasWeaponData)
            {
                CreateWeaponData();
            }

            equippedWeapons.Add(weapon);
        }

        public virtual void EquipWeapon(WeaponEntity weapon, WeaponDrawStates drawState, bool instant)
        {
            if (!HasWeaponData)
            {
                CreateWeaponData();
            }

            // The HashSet makes equipping the same weapon twice a no-op.
            equippedWeapons.Add(weapon);
            // Unlike the other overload, this also applies the draw state to the weapon itself.
            weapon.SetDrawnState(drawState, instant);
        }

        public virtual void UnequipWeapon(WeaponEntity weapon)
        {
            // Without weapon data, or for a weapon that is not equipped, nothing changes.
            if (HasWeaponData && equippedWeapons.Contains(weapon))
            {
                equippedWeapons.Remove(weapon);
            }
        }

        public virtual void DrawWeapon(WeaponEntity weapon) { }
        public virtual void HolsterWeapon(WeaponEntity weapon) { }

        public virtual void SetWeaponDrawn(WeaponDrawStates drawState)
        {
            SetWeaponDrawn(drawState, false);
        }

        public virtual void SetWeaponDrawn(WeaponDrawStates drawState, bool instant) { }

        public virtual void SelectWeapon(WeaponEntity weapon, WeaponDrawStates drawState, bool instant) { }

        protected virtual ItemTransferResult CreateWeaponItem(WeaponEntity weapon, out InventoryItem item)
        {
            // Only the player can equip/unequip weapons currently.
            item = null;
            // Returns the default ItemTransferResult with a null item.
            return default(ItemTransferResult);
        }

        // CALLBACKS

        public WeaponGuardResult TryGuardHit(AttackHitInfo attackEvent, DamageEventInfo damageEvent)
        {
            // Both start at None, so the returned result is never below None in the enum's
            // ordering.
            WeaponGuardResult guardResult = WeaponGuardResult.None;
            WeaponGuardResult returnResult = WeaponGuardResult.None;

            // Walks weapons by index, so only registered weapons are asked, not the equipped set.
            int weaponCount = GetWeaponCount();
            if (weaponCount > 0)
            {
                for (int i = 0; i < weaponCount; i++)
                {
                    if (TryGetWeapon(i, out WeaponEntity weapon)
                        && weapon.IsDrawn)
                    {
                        guardResult = weapon.TryGuardHit(attackEvent, damageEvent);
                        // Keeps the greatest result by enum value, so the strongest guard outcome
                        // among drawn weapons wins regardless of list order.
                        returnResult = guardResult > returnResult ? guardResult : returnResult;
                    }
                }
            }

            return returnResult;
        }
    }
}
