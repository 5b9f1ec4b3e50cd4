/*
 * Serializable lists of item and weapon entries with their quantities, plus a check for whether
 * the table grants anything.
 */
using Elnevel.Entity.Weapons;
using System;
using UnityEngine;

namespace Elnevel.Entity.Items
{
	[Serializable]
	public class ItemTable
	{
		[Serializable]
		public class ItemEntry
		{
			public InventoryItem item;
			public int quantity;
		}

		[Serializable]
		public class WeaponEntry
		{
			public WeaponEntity weapon;
			public int quantity;
			public int loadedAmmo;
		}

		public ItemEntry[] items;
		public WeaponEntry[] weapons;

		public bool IsEmpty
		{
			// Empty only when every item quantity, every weapon quantity and every weapon's loaded
			// ammo is zero or below; a weapon with loaded ammo but zero quantity still counts as
			// content.
			get
			{
				foreach (ItemEntry entry in items)
				{
					if (entry.quantity > 0)
						return false;
				}

				foreach (WeaponEntry entry in weapons)
				{
					if (entry.quantity > 0 || entry.loadedAmmo > 0)
						return false;
				}

				return true;
			}
		}
	}
}
