/*
 * Holds one stack of an inventory item: its quantity, an optional loaded item type with its own
 * count, its grid position and quarter-turn rotation, state flags, and the text icons and model
 * drawn over its cells. Stacking, loading, shape and variant rules come from the config cast from
 * the base class, so many properties simply forward to it. SetGridPlacement and the rotation
 * methods set position and rotation, and size, bounds and icon anchor cells are all derived from
 * those two values. Icons are created lazily into one set when the show and icon flags allow, then
 * scaled to the grid in UpdateItemScales. SaveData and LoadData round-trip the state through a
 * private struct, and LoadData sets position and rotation but not the grid reference.
 */
using Elnevel.Entity.Weapons;
using Elnevel.Languages;
using Elnevel.Saving;
using Elnevel.UI;
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.Entity.Items
{
	public class InventoryItem : EntityBehaviour, ISaveComponent
	{
		private int quantity;
		/// <summary>
		/// Count of the item type held in loadedType; clamped to LoadedCountMax, not StackCountMax.
		/// </summary>
		private int loadedQuantity;
		private int actionCount;
		private InventoryItemConfig loadedType;

		/// <summary>
		/// When true, SetQuantity, ModifyQuantity and SetLoadedQuantity return without changing
		/// anything, and HasQuantity passes for any amount.
		/// </summary>
		private bool infiniteQuantity;

		private Vector2Int gridPosition;

		private InventoryGridTypeFlags lastEquipGridType;
		/// <summary>
		/// Index into rotationAngles, 0 to 3; odd values swap the config shape's x and y for Width
		/// and Height.
		/// </summary>
		private int gridRotation;
		/// <summary>
		/// Becomes true after the first CreateIcon call and guards the icons set, which CreateIcon
		/// allocates only while this is false.
		/// </summary>
		private bool hasIcons;
		private WeaponModelData weaponData;

		private OrdinalDirection equipIconAnchor;
		private OrdinalDirection shortcutIconAnchor;

		private InventoryGrid itemGrid;

		private TextIcon quantityIcon;
		private TextIcon equipIcon;
		private TextIcon shortcutIcon;
		private ItemPickup pickupLink;
		private WeaponEntity weapon;

		[NonSerialized, ReadOnly] protected ItemStateFlags stateFlags;
		[NonSerialized, ReadOnly] private InventoryShowFlags showFlags;
		[NonSerialized, ReadOnly] private InventoryIconFlags iconFlags;

		private HashSet<TextIcon> icons;

		[NonSerialized] protected int slotIndex;
		/// <summary>
		/// -1 means no shortcut is bound; shortcut icons are only shown or created for other
		/// values.
		/// </summary>
		[NonSerialized] private int shortcutIndex = -1;

		[NonSerialized] protected EntityModel viewmodel;
		[NonSerialized] protected ItemModel itemModel;
		[NonSerialized] protected EntityBehaviour owner;

		[NonSerialized] protected string keyId = string.Empty;

		private static PropertyName entityTypeId = "entity_item";
		private const float itemPlaceHeight = -0.02f;
		private const float iconScale = 0.35f;

		private const string itemNameFormat = "{0}_NAME";
		private const string keyPrefixId = "KEY_{0}";
		private const string keyPrefixName = "KEY_{0}_NAME";

		private static float[] rotationAngles =
		{
			0, 90, 180, 270
		};

		public InventoryItemEquipFlags EquipType => config.EquipType;
		public bool IsEquipped => HasStateFlags(ItemStateFlags.Equipped);
		public bool IsSelected => HasStateFlags(ItemStateFlags.Selected);
		public bool InfiniteQuantity => infiniteQuantity;

		public bool HasWeaponData { get; set; }
		public bool IsWeaponDataDirty { get; set; }

		public bool CanBeStored => config.CanBeStored;
		public bool CanBindShortcut => config.CanBindShortcut;
		public bool AutoBind => config.AutoBind;
		public bool SkipOnScroll => config.SkipOnScroll;
		public bool AutoCombine => ItemType.AutoCombine;
		public bool IsStackable => ItemType.IsStackable;
		/// <summary>
		/// Example: StackCountMax 10 and quantity 10 gives true; with an infinite quantity the
		/// stored count still decides this.
		/// </summary>
		public bool IsStackFull => quantity >= StackCountMax;
		public bool HasVariants => ItemType.HasVariants;
		public bool RequiresSpace => Width > 0 && Height > 0;
		public bool InSlot => HasStateFlags(ItemStateFlags.Slotted);

		public int Quantity => quantity;
		public int LoadedQuantity => loadedQuantity;
		public int StackSpace => StackCountMax - quantity;
		public int StackCountMax => ItemType.StackCountMax;
		public int LoadedCountSpace => LoadedCountMax - loadedQuantity;
		public int LoadedCountMax => config.LoadedCountMax;
		public int ActionCount => actionCount;

		/// <summary>
		/// Example: GridShape (2,3) at rotation 1 or 3 gives Width 3 and Height 2; at rotation 0 or
		/// 2 it stays 2 by 3.
		/// </summary>
		public int Width => gridRotation % 2 != 0 ? GridShape.y : GridShape.x;
		public int Height => gridRotation % 2 != 0 ? GridShape.x : GridShape.y;

		public int BindTargetSlot => config.BindTargetSlot;
		public int SlotIndex
		{
			get => slotIndex;
			set => slotIndex = value;
		}

		public string KeyID => keyId;

		public ItemStateFlags StateFlags => stateFlags;

		public InventoryGridVector GridVector => new InventoryGridVector() { index = GridIndex, positionX = gridPosition.x, positionY = gridPosition.y, rotation = gridRotation };
		public Vector2Int GridShape => config.GridShape;
		public Vector2Int GridPosition => gridPosition;
		public Vector2Int Min => gridPosition;
		/// <summary>
		/// Exclusive upper corner: position (4,1) with size 3 by 2 gives Max (7,3), so the occupied
		/// cells run x 4..6 and y 1..2.
		/// </summary>
		public Vector2Int Max => gridPosition + new Vector2Int(Width, Height);
		public Vector2 Center => new Vector2(Width * 0.5f, Height * 0.5f);
		public bool OnGrid => itemGrid;

		public int RotatedIndex => gridRotation;
		public int ShortcutIndex => shortcutIndex;
		public float RotationAngle => rotationAngles[gridRotation];
		/// <summary>
		/// -1 and an empty id stand for an item that is not on any grid.
		/// </summary>
		public int GridIndex => itemGrid ? itemGrid.GridIndex : -1;
		public string GridId => itemGrid ? itemGrid.GridId : string.Empty;

		public InventoryGridTypeFlags LastEquipGridType => lastEquipGridType;

		public WeaponModelData WeaponData => weaponData;
		public WeaponEntity Weapon => weapon;

		public EntityModel Viewmodel => viewmodel;

		public InventoryItemConfig LoadedItemType => loadedType;
		public ItemPickup PickupLink => pickupLink;

		public InventoryGrid ItemGrid => itemGrid;

		public ItemGroups ItemGroup => config.ItemGroup;
		public int SubGroupIndex => config.SubGroupIndex;

		public EntityBehaviour Owner => owner;

		public TextIcon Counter => quantityIcon;
		public TextIcon EquipIcon { get => equipIcon; set => equipIcon = value; }

		public InventoryItemConfig ItemType => config;

		/// <summary>
		/// Every config-based property depends on the base config actually being an
		/// InventoryItemConfig; with any other type this cast yields null.
		/// </summary>
		private InventoryItemConfig config => base.config as InventoryItemConfig;
		/// <summary>
		/// Only usable while itemGrid is set; callers below check itemGrid before reaching it.
		/// </summary>
		private InventoryConfig InventoryConfig => itemGrid.Inventory.Config;

		private const string loadID = "item";

		private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

		/// <summary>
		/// Boxed and returned by SaveData, then unboxed by LoadData, so both sides must keep these
		/// fields matching.
		/// </summary>
		private struct StateData
		{
			public string entityID;
			public SaveObjectId pickupId;
			public string keyId;
			public int flags;
			public int quantity;
			public string loadedTypeId;
			public int loadedQuantity;
			public int actionCount;
			public bool onGrid;
			public string gridId;
			public InventoryGridVector grid;
		}

		// Save
		public string LoadID => loadID;
		public bool ShouldSave => true;
		public SaveVersion SaveVersion => saveVersion;
		public SaveComponentFlags SaveFlags => SaveComponentFlags.None;

		public object SaveData()
		{
			StateData data = new StateData()
			{
				entityID = EntityId,
				keyId = keyId,
				flags = (int)stateFlags,
				quantity = quantity,
				actionCount = actionCount
			};

			// The pickup is stored by its save object id, so LoadData can find the same scene
			// object again through SaveLoadManager.
			if (pickupLink && SaveLoadManager.TryGetGameObjectSaveId(pickupLink.gameObject, out SaveObjectId saveId))
				data.pickupId = saveId;

			// The loaded count is written only alongside a loaded type; with no type both stay at
			// their defaults.
			if (loadedType)
			{
				data.loadedTypeId = loadedType.EntityId;
				data.loadedQuantity = loadedQuantity;
			}

			if (itemGrid)
			{
				data.onGrid = true;
				data.gridId = itemGrid.GridId;
				data.grid = new InventoryGridVector() { index = itemGrid.GridIndex, positionX = gridPosition.x, positionY = gridPosition.y, rotation = gridRotation };
			}
			else data.onGrid = false;

			return data;
		}

		public void LoadData(object dataIn)
		{
			// Throws on cast if the saved object is not this private struct.
			StateData data = (StateData)dataIn;

			// Quantity is assigned directly here, bypassing the clamp and icon update that
			// SetQuantity applies.
			stateFlags = (ItemStateFlags)data.flags;
			quantity = data.quantity;

			keyId = data.keyId;
			actionCount = data.actionCount;

			// The loaded count is restored only when the saved type id resolves to an item config;
			// otherwise the current loadedType and loadedQuantity stay as they were.
			if (data.loadedTypeId != string.Empty && EntityManager.TryFindEntityType(data.loadedTypeId, out InventoryItemConfig loadedType))
			{
				this.loadedType = loadedType;
				loadedQuantity = data.loadedQuantity;
			}

			// If the saved pickup cannot be found, pickupLink keeps its current value.
			if (SaveLoadManager.TryFindGameObject(data.pickupId, out GameObject go))
				go.TryGetComponent(out pickupLink);

			if (data.onGrid)
			{
				// These properties will be set in the grid load data step.
				gridPosition = data.grid.Coordinate;
				gridRotation = data.grid.rotation;
			}
		}

		/// <summary>
		/// Hides the shortcut icon while the item is lifted off the grid; OnGridPlace shows it
		/// again.
		/// </summary>
		public void OnGridPickup()
		{
			if (shortcutIndex != -1 && shortcutIcon)
				shortcutIcon.SetRendered(false, true);
		}

		public void OnGridPlace()
		{
			if (shortcutIndex != -1 && shortcutIcon)
				shortcutIcon.SetRendered(true, true);
		}

		public void OnUnequip()
		{
			
		}

		public override PropertyName GetEntityTypeId() => entityTypeId;

		public override string GetLocalizationId()
		{
			string id = base.GetLocalizationId();

			// Keys share one config, so their id is built from keyId instead: keyId "red" gives
			// "KEY_RED".
			id = ItemGroup == ItemGroups.Keys ? string.Format(keyPrefixId, keyId.ToUpper()) : id;

			return id;
		}

		public override string GetLocalizedName()
		{
			string id = GetLocalizationId();

			// Key names use keyId unchanged and are uppercased in the lookup below; others append
			// "_NAME" to the localization id, so "X" looks up "X_NAME".
			id = ItemGroup == ItemGroups.Keys ? string.Format(keyPrefixName, keyId) : string.Format(itemNameFormat, id);

			// On a failed lookup the lookup id is returned in its original case, giving a readable
			// fallback instead of an empty name.
			return GameManager.LanguageManager.TryGetLocalizedContent(LanguageDataTypes.Items, id.ToUpper(), out string name) ? name : id;
		}

		public void SetOwner(EntityBehaviour owner) => this.owner = owner;

		public void SetEquipped(bool equipped)
		{
			if (equipped)
				stateFlags |= ItemStateFlags.Equipped;
			else
				stateFlags &= ~ItemStateFlags.Equipped;

			// The grid type is recorded only when equipping on a grid, so LastEquipGridType keeps
			// the last grid the item was equipped from after unequipping.
			if (IsEquipped)
			{
				if (itemGrid)
					lastEquipGridType = itemGrid.GridType;
			}

			ShowEquipIcon(equipped, true);
		}
		public void SetSelected(bool selected)
		{
			if (selected)
				stateFlags |= ItemStateFlags.Selected;
			else
				stateFlags &= ~ItemStateFlags.Selected;
		}
		public void SetSlotted(bool slotted)
		{
			if (slotted)
				stateFlags |= ItemStateFlags.Slotted;
			else
				stateFlags &= ~ItemStateFlags.Slotted;
		}

		/// <summary>
		/// True only when every bit in flags is set, so passing several flags requires all of them.
		/// </summary>
		public bool HasStateFlags(ItemStateFlags flags) => (stateFlags & flags) == flags;
		/// <summary>
		/// Replaces the whole flag set rather than adding to it.
		/// </summary>
		public void SetStateFlags(ItemStateFlags flags) => stateFlags = flags;

		public bool HasAction(ItemActionFlags action) => config.HasAction(action);

		public bool CanStack(InventoryItem item) => CanStack(item.ItemType, allowVariants: true);
		/// <summary>
		/// A full stack never accepts more. The same type stacks only when the max exceeds 1, while
		/// a variant passes even if its max is 1.
		/// </summary>
		public bool CanStack(InventoryItemConfig item, bool allowVariants = true)
		{
			if (quantity < StackCountMax)
			{
				if (StackCountMax > 1 && item == ItemType)
					return true;
				if (allowVariants && ItemType.IsTypeOrVariant(item))
					return true;
			}

			return false;
		}

		public bool IsItemType(InventoryItemConfig itemConfig, bool allowVariants)
		{
			// The variant test runs from the given config against this item, the reverse direction
			// of IsVariant below.
			if (config == itemConfig || allowVariants && itemConfig.IsVariant(this))
				return true;
			else
				return false;
		}
		public bool IsVariant(InventoryItem item)
		{
			return ItemType.IsVariant(item.ItemType);
		}

		public bool IsValid(InventoryFilterParams filter)
		{
			InventoryItemPropertyFlags flags = filter.itemFlags;

			// Each set flag adds one minimum check; with None every item passes. Example: the
			// Quantity flag with filter.quantity 3 rejects a stack of 2.
			if (flags != InventoryItemPropertyFlags.None)
			{
				if ((flags & InventoryItemPropertyFlags.Quantity) != 0 && quantity < filter.quantity)
					return false;
				if ((flags & InventoryItemPropertyFlags.QuantitySpace) != 0 && StackSpace < filter.quantitySpace)
					return false;

				if ((flags & InventoryItemPropertyFlags.LoadedCount) != 0 && loadedQuantity < filter.loadedCount)
					return false;
				if ((flags & InventoryItemPropertyFlags.LoadedSpace) != 0 && LoadedCountSpace < filter.loadedSpace)
					return false;
			}

			return true;
		}

		/// <summary>
		/// Combining is allowed when the two quantities summed name an existing variant: stacks of
		/// 2 and 3 combine if the type has a variant for 5.
		/// </summary>
		public bool CanCombine(InventoryItem item)
		{
			if (IsVariant(item))
			{
				int stackCount = quantity + item.Quantity;

				if (ItemType.HasVariant(stackCount))
					return true;
			}

			return false;
		}

		/// <summary>
		/// Checks the summed-quantity variant first; failing that, two items whose types share a
		/// non-null CombineItem combine into it.
		/// </summary>
		public bool TryGetCombineItem(InventoryItem item, out InventoryItemConfig combineItem)
		{
			if (IsVariant(item))
			{
				int stackCount = quantity + item.Quantity;

				if (ItemType.TryGetVariant(stackCount, out combineItem))
					return true;
			}

			if (ItemType.CombineItem != null && ItemType.CombineItem == item.ItemType.CombineItem)
			{
				combineItem = ItemType.CombineItem;
				return true;
			}

			combineItem = null;
			return false;
		}

		/// <summary>
		/// Returns the grid cell on the item's edge at the middle of the given side. Example:
		/// position (4,1), size 3 by 2 gives center offset (1,1), so Up is (5,1) and Down is (5,2).
		/// </summary>
		public Vector2Int GetCoordinate(CardinalDirection cardinal)
		{
			Vector2Int topLeft = gridPosition;
			// Inclusive bottom-right cell, one less than Max on each axis.
			Vector2Int bottomRight = (gridPosition + new Vector2Int(Width, Height)) - Vector2Int.one;

			Vector2 closestCenter = GetClosestCenter();
			Vector2Int closestCenterInt = gridPosition + new Vector2Int(Mathf.FloorToInt(closestCenter.x), Mathf.FloorToInt(closestCenter.y));

			switch (cardinal)
			{
				case CardinalDirection.Up: return new Vector2Int(closestCenterInt.x, topLeft.y);
				case CardinalDirection.Left: return new Vector2Int(topLeft.x, closestCenterInt.y);
				case CardinalDirection.Down: return new Vector2Int(closestCenterInt.x, bottomRight.y);
				case CardinalDirection.Right: return new Vector2Int(bottomRight.x, closestCenterInt.y);
			}

			// Reached only for an enum value outside the four listed cases.
			return Vector2Int.zero;
		}
		/// <summary>
		/// Returns the inclusive corner cell for an ordinal direction; y grows downward, so Upper
		/// uses the top-left y.
		/// </summary>
		public Vector2Int GetCoordinate(OrdinalDirection ordinal)
		{
			Vector2Int topLeft = gridPosition;
			Vector2Int bottomRight = (gridPosition + new Vector2Int(Width, Height)) - Vector2Int.one;

			switch (ordinal)
			{
				case OrdinalDirection.UpperRight: return new Vector2Int(bottomRight.x, topLeft.y);
				case OrdinalDirection.BottomRight: return bottomRight;
				case OrdinalDirection.BottomLeft: return new Vector2Int(topLeft.x, bottomRight.y);
				case OrdinalDirection.UpperLeft: return topLeft;
			}

			return Vector2Int.zero;
		}
		/// <summary>
		/// Half of the rotated size, floored: a 3 by 2 item gives (1,1); it is an offset from
		/// gridPosition, not a grid cell.
		/// </summary>
		public Vector2Int GetClosestCenter()
		{
			return new Vector2Int(Mathf.FloorToInt((Max.x - Min.x) / 2), Mathf.FloorToInt((Max.y - Min.y) / 2));
		}

		public void SetGridPlacement(InventoryGrid grid, Vector2Int point)
		{
			itemGrid = grid;
			gridPosition = point;
		}
		public void SetGridRotation(int rotation)
		{
			gridRotation = rotation;
		}

		/// <summary>
		/// Wraps around the four angles: clockwise from 3 goes to 0, counterclockwise from 0 goes
		/// to 3.
		/// </summary>
		public void Rotate(RotationDirection direction)
		{
			switch (direction)
			{
				case RotationDirection.Clockwise:
				gridRotation++;
				if (gridRotation > (rotationAngles.Length - 1))
					gridRotation = 0;
				break;
				case RotationDirection.Counterclockwise:
				gridRotation--;
				if (gridRotation < 0)
					gridRotation = rotationAngles.Length - 1;
				break;
			}
		}
		/// <summary>
		/// Steps in the given direction until the rotated shape fits the grid, trying at most four
		/// steps, the last of which returns to the current rotation. If none fits, gridRotation is
		/// left unchanged.
		/// </summary>
		public void Rotate(RotationDirection direction, InventoryGrid grid)
		{
			bool isValid = false;

			int index = gridRotation;
			int loops = 0;

			Vector2Int shape = GridShape;

			while (!isValid && loops < 4)
			{
				switch (direction)
				{
					case RotationDirection.Clockwise:
					index++;
					if (index > (rotationAngles.Length - 1))
						index = 0;
					break;
					case RotationDirection.Counterclockwise:
					index--;
					if (index < 0)
						index = rotationAngles.Length - 1;
					break;
				}

				// Even indices keep the config shape and odd ones swap it, matching the Width and
				// Height properties.
				shape.x = index % 2 == 0 ? GridShape.x : GridShape.y;
				shape.y = index % 2 == 0 ? GridShape.y : GridShape.x;

				if (grid.CanFitShape(shape, false))
					isValid = true;

				loops++;
			}

			if (isValid)
				gridRotation = index;
		}

		/// <summary>
		/// Min is inclusive and Max exclusive: with Min (4,1) and Max (7,3), point (6,2) is inside
		/// and (7,2) is not.
		/// </summary>
		public bool ContainsGridPoint(Vector2Int point)
		{
			return point.x >= Min.x && point.x < Max.x && point.y >= Min.y && point.y < Max.y;
		}

		public void SetShortcutIndex(int index)
		{
			shortcutIndex = index;

			// An existing icon is updated and hidden when the index is -1 or icons are not shown.
			if (shortcutIcon)
			{
				shortcutIcon.SetValue(index);
				shortcutIcon.SetRendered(index != -1 && HasShowFlags(InventoryShowFlags.Icons), true);
			}
			else if (HasShowFlags(InventoryShowFlags.Icons) && itemGrid)
			{
				InventoryConfig inventoryConfig = itemGrid.Inventory.Config;

				shortcutIcon = CreateIcon(inventoryConfig.shortcutIcon, inventoryConfig.shortcutIconAnchor, inventoryConfig.itemPlaceHeight);
				shortcutIcon.SetValue(shortcutIndex);
			}
		}
		public void SetKeyId(string keyId)
		{
			this.keyId = keyId;
		}

		public bool TryGetPickupLink(out ItemPickup pickup)
		{
			if (pickupLink)
			{
				pickup = pickupLink;
				return true;
			}

			pickup = null;
			return false;
		}
		/// <summary>
		/// Returns the existing pickup if there is one; otherwise spawns one from the config's
		/// pickup, if it has one, and links both sides to each other.
		/// </summary>
		public bool TryGetOrCreatePickupLink(out ItemPickup pickup)
		{
			if (pickupLink)
			{
				pickup = pickupLink;
				return true;
			}

			if (config.Pickup)
			{
				pickup = CreatePickupVariant();

				SetPickupLink(pickup);
				pickup.SetItemLink(this);
				return true;
			}

			pickup = null;
			return false;
		}
		private ItemPickup CreatePickupVariant()
		{
			// The global spawn flag is raised only around the spawn so the pickup created here is
			// marked as spawned for saving, then lowered again whether or not a pickup was made.
			SaveLoadManager.SetGlobalSpawnFlag(true);

			// Spawned at the item's position and rotation under the item's transform;
			// ConvertToPickup later moves it to the scene root.
			ItemPickup pickup = ItemType.CreatePickup(Transform.position, Transform.rotation, Transform);
			if (pickup)
			{
				SaveLoadManager.SetSaveObjectSpawnFlag(pickup.gameObject, pickup.EntityId);

				if (pickup.TryGetComponent(out DifficultyObjectModifier dom))
				{
					dom.SkipApply(true);
				}
			}

			SaveLoadManager.SetGlobalSpawnFlag(false);

			return pickup;
		}

		public void SetPickupLink(ItemPickup pickup)
		{
			pickupLink = pickup;
		}
		public void ClearPickupLink()
		{
			pickupLink = null;
		}

		/// <summary>
		/// Turns the item back into a world pickup, spawning one if needed. The item's own
		/// transform ends up under the pickup and the pickup is moved to the scene root.
		/// </summary>
		public ItemPickup ConvertToPickup()
		{
			if (pickupLink == null)
			{
				pickupLink = CreatePickupVariant();
				if (pickupLink)
					pickupLink.SetItemLink(this);
			}

			if (Model)
			{
				// The model pivot is brought back under the item before it is hidden, so it moves
				// with the item when the item is reparented below.
				Model.Pivot.SetParent(Transform, true);
				ShowModel(false);
			}

			HideIcons();

			if (pickupLink)
			{
				Transform.SetParent(pickupLink.Transform, true);
				pickupLink.gameObject.SetActive(true);

				pickupLink.IsStored = false;

                pickupLink.Transform.SetParent(null, true);

                pickupLink.ShowModel(true);

				// Transfers the loaded contents to the pickup; without a loaded type the pickup's
				// count is forced to 0 so no stale count remains.
				if (loadedType)
				{
					pickupLink.SetLoadedType(loadedType);
					pickupLink.SetLoadedCount(loadedQuantity);
				}
				else
					pickupLink.SetLoadedCount(0);

				// Passes the owner's game object, or null when no owner was set.
				pickupLink.ApplyConvertFromItem(owner ? owner.gameObject : null);
			}

			return pickupLink;
		}

		/// <summary>
		/// Only updates the flag and the counter; the stored quantity stays unchanged.
		/// </summary>
		public void SetInfiniteQuantity(bool infinite)
		{
			infiniteQuantity = infinite;

			if (quantityIcon)
				quantityIcon.SetInfinite(infinite);
		}

		public bool HasQuantity(int amount) => infiniteQuantity || quantity >= amount;
		public void SetQuantity(int quantity)
		{
			if (infiniteQuantity)
				return;

			// Clamped to 0..StackCountMax, so SetQuantity(15) with a max of 10 stores 10.
			this.quantity = Mathf.Clamp(quantity, 0, StackCountMax);

			UpdateQuantityIcon();
		}
		/// <summary>
		/// Both counts are skipped for infinite items, including the loaded count.
		/// </summary>
		public void SetQuantity(int quantity, int loadedQuantity)
		{
			if (infiniteQuantity)
				return;

			this.quantity = Mathf.Clamp(quantity, 0, StackCountMax);
			SetLoadedQuantity(loadedQuantity);

			UpdateQuantityIcon();
		}

		public bool CanLoadType(InventoryItemConfig itemType)
		{
			return config.CanLoadType(itemType);
		}
		public bool IsLoadedWithType(InventoryItemConfig itemType)
		{
			if (loadedType && loadedType.IsTypeOrVariant(itemType))
				return true;
			else
				return false;
		}
		/// <summary>
		/// Returns the full loaded count when the loaded type can stack with the item or is a
		/// variant of it, otherwise 0.
		/// </summary>
		public int GetLoadedQuantityOfType(InventoryItem item)
		{
			if (LoadedItemType)
			{
				if (LoadedItemType.CanStack(item) || LoadedItemType.IsVariant(item))
					return LoadedQuantity;
			}

			return 0;
		}
		public void SetLoadedQuantity(int quantity)
		{
			if (infiniteQuantity)
				return;

			// Example: LoadedCountMax 6 and a request of 8 stores 6; a negative request stores 0.
			loadedQuantity = Mathf.Clamp(quantity, 0, LoadedCountMax);

			UpdateQuantityIcon();

			// The chamber state is chosen from the requested value before clamping, so 0 or less
			// shows Empty.
			if (itemModel && config.Weapon)
				itemModel.SetLoadedState(quantity > 0 ? WeaponChamberStates.Loaded : WeaponChamberStates.Empty);

			// Marks the cached weapon data as stale only when some has been set; SetWeaponData or
			// SetWeaponDataDirty clears it again.
			if (HasWeaponData)
				IsWeaponDataDirty = true;
		}
		public void SetLoadedType(InventoryItemConfig loadedType)
		{
			this.loadedType = loadedType;

			if (itemModel && config.Weapon)
			{
				// The model changes only when the weapon config maps the new type to an ammo type;
				// a type with no mapping leaves the model as it was.
				if (config.Weapon.TryGetAmmoType(loadedType, out WeaponAmmoTypeConfig ammoType))
					itemModel.SetLoadedType(ammoType);
			}

			if (HasWeaponData)
				IsWeaponDataDirty = true;
		}

		public void SetActionCount(int count) => actionCount = count;

		public void SetWeaponLink(WeaponEntity weapon)
		{
			// Re-linking the same weapon does not dirty the cached data.
			if (this.weapon != weapon)
			{
				this.weapon = weapon;
				IsWeaponDataDirty = true;
			}
		}
		public void SetWeaponData(WeaponModelData data)
		{
			weaponData = data;
			HasWeaponData = true;
			IsWeaponDataDirty = false;
		}
		public void SetWeaponDataDirty(bool isDirty)
		{
			IsWeaponDataDirty = isDirty;
		}

		/// <summary>
		/// Clamped like SetQuantity: a stack of 8 with a max of 10 modified by 5 ends at 10, and by
		/// -12 ends at 0.
		/// </summary>
		public void ModifyQuantity(int amount)
		{
			if (infiniteQuantity)
				return;

			quantity = Mathf.Clamp(quantity + amount, 0, StackCountMax);

			UpdateQuantityIcon();
		}
		/// <summary>
		/// Goes through SetLoadedQuantity, so the clamp, the icon, the model state and the dirty
		/// flag all follow.
		/// </summary>
		public void ModifyLoadedQuantity(int amount)
		{
			SetLoadedQuantity(loadedQuantity + amount);
		}

		public void UpdateItemScales()
		{
			// Needs both a grid, for its scale modifier, and a model to scale.
			if (!itemGrid || !base.model)
				return;

			float gridItemScaleMod = itemGrid.GetItemScaleMod();

			Vector3 mask = config.GridModelOffsets.scaleOffset;
			// Uniform scale from the config modifier times the grid modifier, then masked per
			// axis: modifier 2, grid 0.5 and mask (1,0,1) give (1,0,1).
			float scaleMod = config.GridModelOffsets.scaleModifier * gridItemScaleMod;

			Vector3 offsetScale = new Vector3(scaleMod, scaleMod, scaleMod);
			base.model.Transform.localScale = Vector3.Scale(offsetScale, mask);

			if (base.model.Pivot)
			{
				Vector3 positionOffsetMod = config.GridModelOffsets.positionOffset * gridItemScaleMod;

				// The configured offset, with its x negated, is turned into a world point from the
				// pivot's space; the model is then moved so its bounds center lands on that point.
				Vector3 modelOffset = base.model.Pivot.TransformPoint(new Vector3(-positionOffsetMod.x, positionOffsetMod.y, positionOffsetMod.z));
				Vector3 difference = base.model.GetBounds().center;

				base.model.transform.position += (modelOffset - difference);
			}

			// Set icon scale (icon scale multiplied by item grid cell scale)
			if (icons != null)
			{
				// Icons scale with the grid cell: a grid modifier of 2 gives 2 times 0.35, so 0.7
				// on every axis.
				Vector3 iconScaleValue = gridItemScaleMod * iconScale * Vector3.one;
				foreach (TextIcon icon in icons)
				{
					if (icon)
						icon.RectTransform.localScale = iconScaleValue;
				}
			}
		}

		/// <summary>
		/// Besides setting the base model, keeps an ItemModel reference and copies the current
		/// loaded type and chamber state onto it, so a model assigned after loading shows the right
		/// ammo.
		/// </summary>
		public override void SetModel(EntityModel model)
		{
			base.SetModel(model);

			if (model is ItemModel itemModel)
			{
				this.itemModel = itemModel;

				if (loadedType && config.Weapon)
				{
					if (config.Weapon.TryGetAmmoType(loadedType, out WeaponAmmoTypeConfig ammoType))
					{
						itemModel.SetLoadedType(ammoType);
						itemModel.SetLoadedState(loadedQuantity > 0 ? WeaponChamberStates.Loaded : WeaponChamberStates.Empty);
					}
				}
			}
		}

		/// <summary>
		/// Hiding also turns off the model highlight so it is not left on.
		/// </summary>
		public void ShowModel(bool show)
		{
			if (base.model)
			{
				base.model.gameObject.SetActive(show);

				if (!show)
					base.model.SetHighlight(false);
			}
		}
		public void SetModelParent(Transform parent)
		{
			if (base.model)
				base.model.Pivot.SetParent(parent, true);
		}
		public void SetModelPositionAndRotation(Vector3 position, Quaternion rotation)
		{
			if (base.model)
				base.model.Pivot.SetPositionAndRotation(position, rotation);
		}

		public bool HasShowFlags(InventoryShowFlags flags) => (showFlags & flags) == flags;
		public void SetShowFlags(InventoryShowFlags showFlags) => this.showFlags = showFlags;
		/// <summary>
		/// Existing icons are only toggled; missing ones are created only when they would be
		/// visible. UpdateItemScales runs last so newly created icons get the grid scale instead of
		/// the base icon scale.
		/// </summary>
		public void ApplyShowFlags(bool instant = false)
		{
			if (base.model)
				ShowModel(HasShowFlags(InventoryShowFlags.Model));

			bool showIcons = HasShowFlags(InventoryShowFlags.Icons);

			if (equipIcon)
				equipIcon.SetRendered(showIcons && HasIconFlags(InventoryIconFlags.Equip) && IsEquipped, instant);
			else if (IsEquipped && showIcons && HasIconFlags(InventoryIconFlags.Equip) && itemGrid)
				equipIcon = CreateIcon(InventoryConfig.equipIcon, InventoryConfig.equipIconAnchor, InventoryConfig.itemPlaceHeight);

			// The counter exists only for configs that show one and only while the item is on a
			// grid.
			if (config.ShowCounter && OnGrid)
			{
				if (quantityIcon)
					quantityIcon.SetRendered(showIcons && HasIconFlags(InventoryIconFlags.Quantity), instant);
				else if (showIcons && HasIconFlags(InventoryIconFlags.Quantity))
				{
					quantityIcon = CreateIcon(InventoryConfig.counterIcon, InventoryConfig.counterIconAnchor, InventoryConfig.itemPlaceHeight);
					// The new counter gets its value right away, since SetQuantity only updates an
					// icon that already exists.
					UpdateQuantityIcon();
				}
			}

			if (CanBindShortcut)
			{
				if (shortcutIcon)
					shortcutIcon.SetRendered(showIcons && HasIconFlags(InventoryIconFlags.Shortcut) && shortcutIndex != -1, instant);
				else if (showIcons && HasIconFlags(InventoryIconFlags.Shortcut) && shortcutIndex != -1 && itemGrid)
				{
					shortcutIcon = CreateIcon(InventoryConfig.shortcutIcon, InventoryConfig.shortcutIconAnchor, InventoryConfig.itemPlaceHeight);
					shortcutIcon.SetValue(shortcutIndex);
				}
			}

			UpdateItemScales();
		}

		public bool HasIconFlags(InventoryIconFlags flags) => (iconFlags & flags) == flags;
		public void SetIconShowFlags(InventoryIconFlags iconFlags) => this.iconFlags = iconFlags;

		/// <summary>
		/// True if any bit of the grid type is in the config's allowed binding types.
		/// </summary>
		public bool CanBindInGrid(InventoryGridTypeFlags gridType) => (gridType & config.AllowedGridTypesForBinding) != 0;

		/// <summary>
		/// Destroys every icon object and empties the set; the fields holding individual icons keep
		/// their references.
		/// </summary>
		public void DestroyIcons()
		{
			if (icons == null)
				return;

			foreach (TextIcon icon in icons)
			{
				if (icon)
					Destroy(icon.gameObject);
			}

			icons.Clear();
		}
		public TextIcon CreateIcon(TextIcon iconPrefab, OrdinalDirection anchor, float height)
		{
			// Off the grid no icon is made and null is returned, so callers must be on a grid
			// first.
			if (itemGrid)
			{
				if (!hasIcons)
					icons = new HashSet<TextIcon>();

				Vector2Int coordinate = GetCoordinate(anchor);
				// The anchor cell is clamped to the grid so an item partly outside its bounds
				// still gets an icon cell.
				coordinate = itemGrid.GetClampedPoint(coordinate);

				InventoryCell iconCell = itemGrid.GetCell(coordinate);

				Vector3 position;
				Quaternion rotation;
				Vector3 localScale = Vector3.one * iconScale;

				if (iconCell)
				{
					// The icon is placed at the anchor's corner of that cell, raised by height
					// along negative z, and turned to the cell's rotation.
					position = iconCell.GetCorner(anchor, new Vector3(0, 0, -height));
					rotation = iconCell.RectTransform.rotation;
				}
				else
				{
					position = Transform.position;
					rotation = Transform.rotation;
				}

				TextIcon icon = GameObjectGenerator.Create<TextIcon>(iconPrefab, position, rotation);

				icon.Anchor = anchor;
				icon.RectTransform.SetParent(itemGrid.RectTransform, true);
				// Scale is set after parenting, so the base icon scale is local to the grid rect;
				// UpdateItemScales later multiplies it by the grid modifier.
				icon.RectTransform.localScale = localScale;
				icons.Add(icon);

				hasIcons = true;

				return icon;
			}

			return null;
		}

		/// <summary>
		/// Objects are activated before the fade starts. The shortcut icon is faded whenever a
		/// shortcut is bound, whatever the show flags.
		/// </summary>
		public void FadeInIcons(float duration)
		{
			if (IsEquipped && equipIcon && HasShowFlags(InventoryShowFlags.Icons))
			{
				equipIcon.gameObject.SetActive(true);
				equipIcon.Text.FadeIn(duration);
			}

			if (shortcutIndex != -1 && shortcutIcon)
			{
				shortcutIcon.gameObject.SetActive(true);
				shortcutIcon.Text.FadeIn(duration);
			}
		}

		/// <summary>
		/// Nothing happens unless icons are shown; a missing icon is created only with a grid and
		/// an inventory config.
		/// </summary>
		public void ShowEquipIcon(bool show, bool instant)
		{
			if (HasShowFlags(InventoryShowFlags.Icons))
			{
				if (equipIcon)
				{
					equipIcon.SetRendered(show, instant);
				}
				else if (itemGrid && itemGrid.Inventory.Config)
				{
					equipIcon = CreateIcon(InventoryConfig.equipIcon, InventoryConfig.equipIconAnchor, InventoryConfig.itemPlaceHeight);
					equipIcon.SetRendered(show, instant);
				}
			}
		}

		public void UpdateQuantityIcon()
		{
			if (quantityIcon)
			{
				// Items that can be loaded show their loaded count, others their stack quantity: a
				// magazine with 4 of 6 loaded shows 4.
				if (LoadedCountMax > 0)
					quantityIcon.SetValue(loadedQuantity);
				else
					quantityIcon.SetValue(quantity);
			}
		}

		/// <summary>
		/// Moves every icon back to the corner of its stored anchor cell, for example after the
		/// item has moved or rotated.
		/// </summary>
		public void UpdateIconOrientation(float height)
		{
			if (hasIcons && icons.Count > 0)
			{
				foreach (TextIcon icon in icons)
					OrientIcon(icon, icon.Anchor, height);
			}
		}
		public void OrientIcon(TextIcon icon, float height) => OrientIcon(icon, icon.Anchor, height);
		/// <summary>
		/// Same placement as CreateIcon without the fallback to the item's own transform, and the
		/// icon is re-parented to the grid rect.
		/// </summary>
		public void OrientIcon(TextIcon icon, OrdinalDirection anchor, float height)
		{
			if (itemGrid)
			{
				Vector2Int coordinate = GetCoordinate(anchor);
				coordinate = itemGrid.GetClampedPoint(coordinate);

				InventoryCell iconCell = itemGrid.GetCell(coordinate);

				Vector3 position = iconCell.GetCorner(anchor, new Vector3(0, 0, -height));
				Quaternion rotation = iconCell.RectTransform.rotation;

				icon.RectTransform.SetPositionAndRotation(position, rotation);
				icon.RectTransform.SetParent(itemGrid.RectTransform, true);
			}
		}
		/// <summary>
		/// Only deactivates the icon objects; DestroyIcons removes them.
		/// </summary>
		public void HideIcons()
		{
			if (hasIcons && icons.Count > 0)
			{
				foreach (TextIcon icon in icons)
					icon.gameObject.SetActive(false);
			}
		}
	}
}
