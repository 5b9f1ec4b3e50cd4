/*
 * Pairs an item config with a grid position so the two travel as one value.
 */
using UnityEngine;

namespace Elnevel.Entity.Items
{
	public struct ItemStackData
	{
		public InventoryItemConfig itemConfig;
		public InventoryGridVector gridVector;

		public ItemStackData(InventoryItemConfig itemConfig, InventoryGridVector gridVector)
		{
			this.itemConfig = itemConfig;
			this.gridVector = gridVector;
		}
	}
}
