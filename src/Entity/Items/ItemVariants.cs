using UnityEngine;

namespace Elnevel.Entity.Items
{
	[CreateAssetMenu(fileName = "Item Variant", menuName = "Item/Item Variants", order = 1)]
	public class ItemVariants : ScriptableObject
	{
		public InventoryItemConfig[] items;

		public int Count => items.Length;

		/// <summary>
		/// Matches by EntityId rather than reference, so distinct config instances with the same id
		/// count as one variant.
		/// </summary>
		public bool IsVariant(InventoryItemConfig config)
		{
			if (config)
			{
				foreach (InventoryItemConfig item in items)
				{
					// Comparing to item that's in the list
					if (config.EntityId.Equals(item.EntityId))
						return true;
				}
			}

			return false;
		}

		/// <summary>
		/// True if any variant's stack can hold the quantity.
		/// </summary>
		public bool HasVariant(int quantity)
		{
			foreach (InventoryItemConfig item in items)
			{
				if (quantity <= item.StackCountMax)
					return true;
			}

			return false;
		}

		/// <summary>
		/// Picks the smallest stack that still fits, e.g. quantity 1 with maxima 1 and 20 yields
		/// the one-unit variant. Fails if none fits.
		/// </summary>
		public bool TryGetVariant(int quantity, out InventoryItemConfig variant)
		{
			bool found = false;
			int curMaxStackCount = int.MaxValue;
			variant = null;

			if (items.Length > 0)
			{
				foreach (InventoryItemConfig item in items)
				{
					// Found variant, and prefer the one with lower stack count
					// E.g: a single bullet is preferred over the pack
					if (quantity <= item.StackCountMax &&
						item.StackCountMax < curMaxStackCount)
					{
						// New max
						curMaxStackCount = item.StackCountMax;
						variant = item;
						found = true;
					}
				}
			}

			return found;
		}
	}
}
