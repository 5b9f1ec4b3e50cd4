/*
 * Binds a shortcut slot number to an inventory item, or to just its config, and keeps a
 * skip-on-scroll flag copied from whichever is bound. The Bind overloads mark the shortcut bounded
 * and tell a bound item its slot through SetShortcutIndex. Clear undoes this and resets that index
 * to -1. Because this is a struct, callers must store the changed copy back.
 */
using UnityEngine;

namespace Elnevel.Entity.Items
{
	[System.Serializable]
	public struct ItemShortcut
	{
		public int slot;
		public bool bounded;
		public InventoryItem item;
		public InventoryItemConfig itemType;
		private bool skipOnScroll;

		public ItemShortcut(int slot)
		{
			this.slot = slot;
			bounded = false;
			item = null;
			itemType = null;
			skipOnScroll = false;
		}

		public ItemShortcut(int slot, InventoryItem item)
		{
			this.slot = slot;
			this.item = item;
			bounded = true;
			itemType = item.ItemType;
			skipOnScroll = item.SkipOnScroll;
		}

		public ItemShortcut(int slot, InventoryItemConfig itemType)
		{
			this.slot = slot;
			this.itemType = itemType;
			bounded = true;
			item = null;
			skipOnScroll = itemType.SkipOnScroll;
		}

		public bool IsBounded => bounded;
		public bool SkipOnScroll => skipOnScroll;

		public void Bind(InventoryItem item)
		{
			// A null item leaves the shortcut untouched, whereas the two-argument overload accepts
			// one.
			if (item == null) return;

			this.item = item;
			itemType = item.ItemType;

			item.SetShortcutIndex(slot);

			skipOnScroll = item.SkipOnScroll;

			bounded = true;
		}

		public void Bind(InventoryItem item, InventoryItemConfig itemType)
		{
			this.item = item;
			this.itemType = itemType;

			// Uses Unity's null check; with no item, skipOnScroll keeps its previous value instead
			// of taking the config's.
			if (item)
			{
				item.SetShortcutIndex(slot);

				skipOnScroll = item.SkipOnScroll;
			}

			bounded = true;
		}

		public void Bind(InventoryItemConfig itemType)
		{
			this.itemType = itemType;
			skipOnScroll = itemType.SkipOnScroll;

			bounded = true;
		}

		public void Clear()
		{
			bounded = false;

			if (item)
			{
				// The item's index goes back to -1 before the reference is dropped.
				item.SetShortcutIndex(-1);
			}

			item = null;
			itemType = null;
			skipOnScroll = false;
		}
	}
}
