/*
 * Inspector-edited description of one shop listing: the item config and display types, the stock
 * count, stack and loaded contents, position, rotation and scale adjustments, and an optional
 * logic variable condition. Each field has a read-only property except name.
 */
using Elnevel.Logic;
using UnityEngine;

namespace Elnevel.Entity.Items
{
	[System.Serializable]
	public class ShopItemEntry
	{
		/// <summary>
		/// No code here reads this; Unity's inspector labels array elements with the first
		/// serialized string field.
		/// </summary>
		[SerializeField] private string name;
		[SerializeField] private InventoryItemConfig itemType;
		[SerializeField] private ShopDisplayType displayTypes;
		/// <summary>
		/// Defaults to 1, so a new entry lists a single unit.
		/// </summary>
		[SerializeField] private int stockQuantity = 1;
		[SerializeField] private int stackQuantity;
		[SerializeField] private InventoryItemConfig loadedType;
		[SerializeField] private int loadedQuantity;
		[SerializeField] private Vector3 positionOffset;
		[SerializeField] private Vector3 rotationOffset;
		[SerializeField] private Vector3 scaleFactor = Vector3.one;

		[Header("(Optional) Global logic variable condition")]
		[SerializeField] private LogicVariable logicVariable;

		public InventoryItemConfig ItemType => itemType;
		public ShopDisplayType DisplayTypes => displayTypes;
		public int StockQuantity => stockQuantity;
		public int StackQuantity => stackQuantity;
		public int LoadedQuantity => loadedQuantity;
		public InventoryItemConfig LoadedType => loadedType;
		public Vector3 PositionOffset => positionOffset;
		public Vector3 RotationOffset => rotationOffset;
		public Vector3 ScaleFactor => scaleFactor;
		public LogicVariable LogicVariable => logicVariable;
	}
}
