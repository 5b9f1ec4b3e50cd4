/*
 * Holds a slot's quantity and loaded ammo, plus the values captured at construction, so HasChanged
 * reports any edit made since then.
 */
using UnityEngine;

namespace Elnevel.Entity.Items
{
	public struct ItemSlot
	{
		public int quantity;
		public int quantityMax;
		public int loadedAmmo;

		private int startQuantity;
		private int startLoadedAmmo;

		public ItemSlot(bool equipped)
		{
			quantity = equipped.ToInt();
			quantityMax = 1;
			startQuantity = quantity;
			loadedAmmo = 0;
			startLoadedAmmo = loadedAmmo;
		}

		public static ItemSlot Empty => new(false);

		public bool HasChanged => (quantity != startQuantity || loadedAmmo != startLoadedAmmo);
		/// <summary>
		/// quantityMax is ignored here: a slot with quantity 0 but ammo loaded is not empty.
		/// </summary>
		public bool IsEmpty => (quantity == 0 && loadedAmmo == 0);
	}
}
