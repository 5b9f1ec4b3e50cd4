/*
 * Defines a mounted turret as a configuration asset. It sets which inventory items count as
 * ammunition, propellant and fuse, the projectile it fires, the capacity and per-action item
 * costs, and the effect and sounds for loading and firing. Apart from read-only accessors, the
 * only logic is the ammo check: the InventoryItem overload passes the item's ItemType to the
 * config overload, which compares it against the configured ammo list.
 */
using UnityEngine;
using UnityEngine.Assertions;
using Elnevel.Sound;
using Elnevel.Entity.Items;
using Elnevel.Entity.Weapons;
using Elnevel.Players;
using Elnevel.UI;
using Elnevel.Input;
using Elnevel.World;
using Elnevel.FX;
using Elnevel.VFX;
using Elnevel.Physics;

namespace Elnevel.Entity
{
	[CreateAssetMenu(fileName = "MountedTurret", menuName = "Entity/Weapon/Turret")]
	public class MountedTurretConfig : EntityConfig
	{
		[Header("Turret")]
		[SerializeField]
		private InventoryItemConfig[] ammoTypes;
		[SerializeField]
		private ProjectileConfig projectileType;
		[SerializeField]
		private InventoryItemConfig propellantType;
		[SerializeField]
		private InventoryItemConfig fuseType;

		[SerializeField]
		private int propellantCost = 1;

		[SerializeField]
		private int ammoCapacity = 1;

		[SerializeField]
		private int fireAmmoCost = 1;

		[SerializeField]
		private int fuseCost = 1;

		[SerializeField]
		private SoundAsset fuseSound;
		[SerializeField]
		private VFXSystem fireFX;
		[SerializeField]
		private SoundAsset muzzleLoadSound, propellantLoadSound, fireSound, fireLoopSound;

		public int PropellantCost => propellantCost;
		public int AmmoTypeCount => ammoTypes.Length;
		public int AmmoCapacity => ammoCapacity;
		public int FireAmmoCost => fireAmmoCost;
		public int FuseCost => fuseCost;

		public InventoryItemConfig FuseType => fuseType;
		public InventoryItemConfig PropellantType => propellantType;
		public ProjectileConfig ProjectileType => projectileType;

		public VFXSystem FireFX => fireFX;
		public SoundAsset MuzzleLoadSound => muzzleLoadSound;
		public SoundAsset PropellantLoadSound => propellantLoadSound;
		public SoundAsset FuseSound => fuseSound;
		public SoundAsset FireSound => fireSound;
		public SoundAsset FireLoopSound => fireLoopSound;

		/// <summary>
		/// Reads item.ItemType directly, so a null item throws NullReferenceException.
		/// </summary>
		public bool IsValidAmmoType(InventoryItem item)
		{
			return IsValidAmmoType(item.ItemType);
		}

		public bool IsValidAmmoType(InventoryItemConfig itemType)
		{
			// A capacity of zero or an empty ammo list rejects every item before the loop runs, so
			// a turret with ammoCapacity 0 accepts nothing even when ammo types are listed.
			if (AmmoCapacity > 0 && AmmoTypeCount > 0)
			{
				for (int i = 0; i < AmmoTypeCount; i++)
				{
					// Returns on the first listed entry that IsTypeOrVariant matches against
					// itemType, so order in the list changes which entry matches but not the
					// result.
					if (ammoTypes[i].IsTypeOrVariant(itemType))
					{
						return true;
					}
				}
			}

			return false;
		}
	}
}
