/*
 * Serializable slot counts: quantity, loaded ammo, and a maximum quantity defaulting to 1.
 */
using System;

namespace Elnevel.Entity.Weapons
{
	[Serializable]
	public class WeaponLoadoutSlot
	{
		public int quantity;
		public int loadedAmmo;
		public int quantityMax = 1;
	}
}
