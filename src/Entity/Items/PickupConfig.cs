/*
 * Unity asset describing a pickup entity: which item config it grants, how it is placed and scaled
 * in a slot, its pickup animation, an AI-inventory hitbox option, attached VFX and sounds.
 * ItemEffectParams, declared alongside it, groups entity effects with a flash flag, a cost that
 * defaults to 1, a camera flash and a sound clip.
 */
using Elnevel.Sound;
using Elnevel.VFX;
using UnityEngine;

namespace Elnevel.Entity.Items
{
	[CreateAssetMenu(fileName = "Pickup", menuName = "Entity/Pickup/Pickup")]
	public class PickupConfig : EntityConfig
	{
		[Header("Pickup")]
		[SerializeField] private InventoryItemConfig item;
		[SerializeField] private bool carryOnly;

		[Header("Placement")]
		[SerializeField] private PlacementSettings placement;
		[SerializeField] private float slotScale = 1f;
		[SerializeField] private Vector3 slotOffset;

		[Header("Animation")]
		public bool pickupAnimation = true;
		public float pickupSpeed = 1f;
		public float pickupTargetScale = 1f;

		[Header("AI Inventory")]
		[SerializeField] private bool disableHitboxInAIInventory;

		[Header("FX")]
		[SerializeField] private VFXSystem attachFX;

		[SerializeField] private SoundAsset pickupSound;
		[SerializeField] private SoundAsset placeSound;
		[SerializeField] private SoundAsset emptySound;

		public InventoryItemConfig ItemType => item;
		public PlacementSettings Placement => placement;
		/// <summary>
		/// The pickup is carry-only in three cases: when it is flagged so, when it has no item
		/// config (Unity's null check), or when that item's CanPickup returns false.
		/// </summary>
		public bool IsCarryOnly => carryOnly || !item || (item && !item.CanPickup());
		public float SlotScale => slotScale;
		public Vector3 SlotOffset => slotOffset;
		public SoundAsset PickupSound => pickupSound;
		public SoundAsset PlaceSound => placeSound;
		public SoundAsset EmptySound => emptySound;
		public VFXSystem AttachFX => attachFX;
		public bool DisableHitboxInAIInventory => disableHitboxInAIInventory;

		[System.Serializable]
		public class PlacementSettings
		{
			/// <summary>
			/// Grouped with the position and rotation offsets so that one serialized object holds
			/// all placement options.
			/// </summary>
			public bool instantPickup;

			public Vector3 positionOffset;
			public Vector3 rotationOffset;
		}
	}

	[System.Serializable]
	public class ItemEffectParams
	{
		public Effects.EntityEffect[] effects;

		[Header("FX")]
		public bool flashEnabled;

		public int cost = 1;
		public UI.FlashParams cameraFlash = UI.FlashParams.Clear;

		public Elnevel.Sound.SoundClip soundClip;
	}
}
