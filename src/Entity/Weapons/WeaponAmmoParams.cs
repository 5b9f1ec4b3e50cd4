/*
 * Plain serializable ammo settings: the consumed item, its cost, a flag for paying on attack
 * frames, and the eject config.
 */
using System;

namespace Elnevel.Entity.Weapons
{
	[Serializable]
	public class WeaponAmmoParams
	{
		public Items.InventoryItemConfig ammoType;
		public int cost;
		public bool payOnAttackFrames;
		public WeaponEjectConfig eject;
	}
}
