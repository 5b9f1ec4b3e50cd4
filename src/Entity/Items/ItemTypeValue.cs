/*
 * Serializable buy and sell prices for one inventory item type, charged either as a flat amount or
 * per unit.
 */
using System;

namespace Elnevel.Entity.Items
{
	[Serializable]
	public class ItemTypeValue
	{
		public InventoryItemConfig itemType;
		public bool perQuantity;
		public int buyValue;
		public int sellValue;

		public InventoryItemConfig ItemType => itemType;
		public bool PerQuantity => perQuantity;
		public int BuyValue => buyValue;
		public int SellValue => sellValue;

		public int GetBuyValue(int quantity)
		{
			// With perQuantity set, a buy value of 5 for 3 units gives 15; without it, quantity is
			// ignored and 5 is returned.
			if (!perQuantity)
				return buyValue;

			return buyValue * quantity;
		}

		public int GetSellValue(int quantity)
		{
			if (!perQuantity)
				return sellValue;

			return sellValue * quantity;
		}
	}
}
