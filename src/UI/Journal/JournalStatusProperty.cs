/*
 * Serializable inspector data for one journal status entry: a property id and value id, sprite,
 * material, value text color, an item type with a flag for its variants, and a minimum value, each
 * exposed through a read-only property.
 */
using System;
using UnityEngine;
using Elnevel.Entity.Items;

namespace Elnevel.UI.Journal
{
	[Serializable]
	public class JournalStatusProperty
	{
		public string PropertyId => propertyId;
		
		[SerializeField]
		private string propertyId;

		public string ValueId => valueId;
		
		[SerializeField]
		private string valueId;

		public Sprite Sprite => sprite;
		
		[SerializeField]
		private Sprite sprite;

		public Material Material => material;

		[SerializeField]
		private Material material;

		public Color ValueTextColor => valueTextColor;

		/// <summary>
		/// Defaults to white when not set in the inspector.
		/// </summary>
		[SerializeField]
		private Color valueTextColor = Color.white;

		public InventoryItemConfig ItemType => itemType;

		[SerializeField]
		private InventoryItemConfig itemType;

		public bool IncludeItemVariants => includeItemVariants;
		
		[SerializeField]
		private bool includeItemVariants;

		public float MinValue => minValue;

		[SerializeField]
		private float minValue;
	}
}
