/*
 * Keeps an entity's items in an ItemCollection and a pending set, both created on first need, with
 * item objects parented under a container transform. Methods that change contents call
 * TryCreateContainer first, while read-only methods return empty defaults until the container
 * exists. Adding a stackable quantity first tops up existing stacks that have space, then spawns
 * new items for the rest through CreateItem and TryAddItem. Saving writes one record per item;
 * loading clears the inventory, recreates each item from its saved entity id and reattaches it.
 * Start fills the inventory from the serialized loadout.
 */
using Elnevel.Entity.Items;
using Elnevel.Entity.Weapons;
using Elnevel.Saving;
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.Entity
{
	public class EntityInventory : EntityComponent, ISaveComponent
	{
		/// <summary>
		/// Start reads EntryCount from this without a null check, so it must be assigned.
		/// </summary>
		[SerializeField] private ItemLoadout loadout;
		/// <summary>
		/// If left unassigned, CreateContainer makes a child GameObject named "Items" to serve as
		/// the parent for item objects.
		/// </summary>
		[SerializeField] protected Transform itemContainer;

		/// <summary>
		/// Items queued here are processed in one batch by ApplyWaitListActions; being a set, an
		/// item queued twice is kept once.
		/// </summary>
		protected HashSet<InventoryItem> waitingList;
		/// <summary>
		/// Stays null until SetOwner is called, and this value is what AddItem, TryAddItem and
		/// LoadData hand to each added item.
		/// </summary>
		protected EntityBehaviour oe;
		protected ItemCollection items;

		private static PropertyName componentId = "component_inventory";
		private static SaveVersion saveVersion = new SaveVersion( 0, 0, 0 );
		private const string loadId = "inventory";

		public ItemCollection Items => items;
		/// <summary>
		/// These counts report zero before the container exists instead of reading the uncreated
		/// collections.
		/// </summary>
		public int ItemCount => !HasCreatedContainer ? 0 : items.Count;
		public int KeyCount => !HasCreatedContainer ? 0 : items.KeyCount;
		public int WaitListCount => !HasCreatedContainer ? 0 : waitingList.Count;

		/// <summary>
		/// Set once by CreateContainer and never reset; it guards both items and waitingList, which
		/// are created together.
		/// </summary>
		private bool HasCreatedContainer { get; set; }

		/// <summary>
		/// Inventories that were never used or are empty are left out of the save.
		/// </summary>
		public virtual bool ShouldSave => HasCreatedContainer && items.Count > 0;
		public string LoadID => loadId;
		public SaveVersion SaveVersion => saveVersion;
		public SaveComponentFlags SaveFlags => SaveComponentFlags.None;

		/// <summary>
		/// One saved record per item; loadedType and loadedQuantity are filled only for items that
		/// have a loaded item type and keep their default values otherwise.
		/// </summary>
		private struct ItemStateData
		{
			public string entityId;
			public int quantity;
			public string loadedType;
			public int loadedQuantity;
			/// <summary>
			/// Holds ItemStateFlags cast to int, cast back in LoadData.
			/// </summary>
			public int flags;
			public string keyId;
		}

		private struct StateData
		{
			public ItemStateData[] items;
		}

		public virtual object SaveData()
		{
			StateData data = new StateData();
			// Creating the container first lets a never-used inventory save an empty array instead
			// of reading a missing collection.
			TryCreateContainer();

			data.items = new ItemStateData[items.Count];
			if ( items.Count > 0 )
			{
				int i = 0;
				foreach ( var item in items.ItemList )
				{
					data.items[i] = new ItemStateData { entityId = item.EntityId, flags = (int)item.StateFlags, quantity = item.Quantity, keyId = item.KeyID };

					// Only items with a loaded item type store its entity id and loaded quantity.
					if ( item.LoadedItemType )
					{
						data.items[i].loadedType = item.LoadedItemType.EntityId;
						data.items[i].loadedQuantity = item.LoadedQuantity;
					}

					i++;
				}
			}

			return data;
		}

		public virtual void LoadData( object dataIn )
		{
			// Clearing first makes the loaded records replace the current contents rather than add
			// to them.
			Clear();
			// The object must be a StateData as produced by SaveData; any other value makes this
			// cast throw.
			StateData data = (StateData)dataIn;

			if ( data.items.Length > 0 )
			{
				foreach ( var item in data.items )
				{
					// Records whose entity id no longer resolves are skipped, so the restored
					// inventory can hold fewer items than were saved.
					if ( EntityManager.TryFindEntityType( item.entityId, out EntityConfig itemType ) )
					{
						InventoryItem newItem = itemType.CreateEntity<InventoryItem>();
						if ( newItem )
						{
							newItem.SetOwner( oe );
							newItem.SetQuantity( item.quantity );
							newItem.SetKeyId( item.keyId );
							newItem.SetStateFlags( (ItemStateFlags)item.flags );
							// AddItem runs TryCreateContainer, so calling it before SetParent
							// ensures itemContainer exists when the item is parented.
							AddItem( newItem );
							newItem.Transform.SetParent( itemContainer );
							if ( item.loadedType != string.Empty && EntityManager.TryFindEntityType( item.loadedType, out InventoryItemConfig loadedItemType ) )
							{
								newItem.SetLoadedType( loadedItemType );
								newItem.SetLoadedQuantity( item.loadedQuantity );
							}
						}
					}
				}
			}
		}

		public override PropertyName GetComponentId()
		{
			return componentId;
		}

		private void CreateContainer()
		{
			items = new ItemCollection();
			waitingList = new HashSet<InventoryItem>();

			if ( itemContainer == null )
			{
				itemContainer = new GameObject( "Items" ).transform;
				itemContainer.SetParent( transform );
			}

			HasCreatedContainer = true;
		}

		protected void TryCreateContainer()
		{
			if ( !HasCreatedContainer )
			{
				CreateContainer();
			}
		}

		/// <summary>
		/// Each loadout entry becomes one new item through AddItemType, without merging into
		/// existing stacks.
		/// </summary>
		protected virtual void Start()
		{
			int loadoutCount = loadout.EntryCount;
			if ( loadoutCount > 0 )
			{
				for ( int i = 0; i < loadoutCount; i++ )
				{
					var loadoutEntry = loadout.GetEntry( i );
					AddItemType( loadoutEntry.item, loadoutEntry.quantity, loadoutEntry.loadedAmmo, loadoutEntry.keyId );
				}
			}
		}

		public virtual void SetOwner( EntityBehaviour entityBehaviour )
		{
			oe = entityBehaviour;
		}

		public virtual InventoryItem CreateItem( InventoryItemConfig itemType )
		{
			return itemType.CreateEntity<InventoryItem>();
		}

		/// <summary>
		/// When both flags are set, Add wins; Drop reports Complete whatever pickup results, and
		/// with neither flag the result is None.
		/// </summary>
		public ItemTransferResult ApplyItemActions( InventoryItem item, InventoryOperationFlags actions )
		{
			ItemTransferResult result = ItemTransferResult.None;

			if ( actions.HasFlag( InventoryOperationFlags.Add ) )
			{
				result = TryAddItem( item, actions );
			}
			else if ( actions.HasFlag( InventoryOperationFlags.Drop ) )
			{
				DropItem( item );
				result = ItemTransferResult.Complete;
			}

			return result;
		}

		/// <summary>
		/// Both overloads accept any type here; subclasses override them to impose limits.
		/// </summary>
		public virtual bool CanFitItemType( InventoryItemConfig itemType )
		{
			return true;
		}

		public virtual bool CanFitItemType( InventoryItemConfig itemType, int quantity )
		{
			return true;
		}

		/// <summary>
		/// Spreads the quantity over matching stacks with space without changing them, returning
		/// true only if existing stacks absorb all of it. Example: quantity 10 over stacks with
		/// space 4 and 7 gives 10-4=6, then 6-6=0, so true.
		/// </summary>
		public virtual bool CanStackItemType( InventoryItemConfig itemType, int quantity )
		{
			if ( !itemType.IsStackable ) return false;

			TryCreateContainer();
			int itemCount = items.Count;
			if ( itemCount > 0 )
			{
				int qtyCount = quantity;
				for ( int i = 0; i < itemCount; i++ )
				{
					var item = items[i];
					if ( item.IsItemType( itemType, true ) && item.StackSpace > 0 )
					{
						qtyCount -= Mathf.Min( qtyCount, item.StackSpace );

						if ( qtyCount <= 0 ) return true;
					}
				}
			}

			return false;
		}

		public bool CanAddItemType( InventoryItemConfig itemType )
		{
			bool result = false;

			// Refuses only a non-stackable type with a zero grid shape that the inventory already
			// holds; before the container exists every type is accepted.
			if ( ( itemType.GridShape == Vector2Int.zero && !itemType.IsStackable ) && HasCreatedContainer && items.HasItemType( itemType ) ) return result;

			result = true;
			return result;
		}

		public ItemTransferResult TryAddItem( InventoryItem item )
		{
			InventoryItem remainderItem;
			return TryAddItem( item, InventoryOperationFlags.None, out remainderItem );
		}

		public ItemTransferResult TryAddItem( InventoryItem item, InventoryOperationFlags addFlags )
		{
			InventoryItem remainderItem;
			return TryAddItem( item, addFlags, out remainderItem );
		}

		/// <summary>
		/// Pours a stackable item into existing stacks until it is empty or none has space, then
		/// keeps any leftover as its own entry. Example: quantity 15 and one stack with space 10
		/// leaves the stack 10 fuller and adds the item with 5. A fully absorbed item is destroyed
		/// and remainderItem is null; the result is Complete on both paths.
		/// </summary>
		public virtual ItemTransferResult TryAddItem( InventoryItem item, InventoryOperationFlags addFlags, out InventoryItem remainderItem )
		{
			TryCreateContainer();
			InventoryItemConfig targetType = item.ItemType;
			ItemGroups itemGroup = item.ItemGroup;
			bool isInfiniteQuantity = item.InfiniteQuantity;
			int subGroupIndex = item.SubGroupIndex;
			int itemQuantity = item.Quantity;

			if ( item.IsStackable )
			{
				InventoryItem stackItem;
				int stackQuantity = 0;
				while ( item.Quantity > 0 && items.TryGetItemTypeWithSpace( targetType, 1, out stackItem ) )
				{
					stackQuantity = Mathf.Min( item.Quantity, stackItem.StackSpace );
					stackItem.ModifyQuantity( stackQuantity );
					item.ModifyQuantity( -stackQuantity );
				}
			}

			if ( item.Quantity > 0 )
			{
				item.SetOwner( oe );
				items.AddItem( item );
				remainderItem = item;
			}
			else
			{
				// Unity's Destroy takes effect later in the frame, but callers must treat the item
				// as gone once remainderItem is null.
				Destroy( item.gameObject );
				remainderItem = null;
			}

			return ItemTransferResult.Complete;
		}

		/// <summary>
		/// Only fills existing stacks and never creates items. Example: 12 into a single stack with
		/// space 5 leaves a remainder of 7 and returns Partial; a non-stackable type or no stacks
		/// returns None with the full quantity as remainder.
		/// </summary>
		public virtual ItemTransferResult TryStackItemType( InventoryItemConfig itemType, int quantity, out int remainderQuantity )
		{
			TryCreateContainer();
			ItemTransferResult result = ItemTransferResult.None;

			int qtyToStack = 0;
			if ( itemType.IsStackable )
			{
				if ( items.Count > 0 )
				{
					while ( quantity > 0 && items.TryGetItemTypeWithSpace( itemType, 1, out InventoryItem item ) )
					{
						qtyToStack = Mathf.Min( quantity, item.StackSpace );
						item.ModifyQuantity( qtyToStack );
						quantity -= qtyToStack;
						result = quantity > 0 ? ItemTransferResult.Partial : ItemTransferResult.Complete;
					}
				}
			}

			remainderQuantity = quantity;
			return result;
		}

		/// <summary>
		/// After topping up stacks, the rest is split into new items of at most StackCountMax each:
		/// 25 with a maximum of 10 and no stacks yields items of 10, 10 and 5. remainderItems is
		/// ReusableArrayHolder.Items itself, so only its first itemCount entries come from this
		/// call.
		/// </summary>
		public virtual ItemTransferResult TryAddItemType( InventoryItemConfig itemType, int quantity, out int itemCount, out InventoryItem[] remainderItems )
		{
			TryCreateContainer();
			ItemTransferResult result = ItemTransferResult.None;

			int qtyToStack = 0;
			int originalQty = quantity;
			itemCount = 0;
            remainderItems = ReusableArrayHolder.Items;

            if ( itemType.IsStackable )
			{
				while ( quantity > 0 && items.TryGetItemTypeWithSpace( itemType, 1, out InventoryItem item ) )
				{
					qtyToStack = Mathf.Min( quantity, item.StackSpace );
					item.ModifyQuantity( qtyToStack );
					quantity -= qtyToStack;
				}

				if ( quantity <= 0 )
				{
					result = ItemTransferResult.Complete;
					return result;
				}
			}

			// This loop runs until the whole quantity has been assigned to new items.
			while ( quantity > 0 )
			{
				var newItem = CreateItem( itemType );
				qtyToStack = Mathf.Min( quantity, newItem.StackCountMax );
				newItem.SetQuantity( qtyToStack );
				if ( TryAddItem( newItem ) != ItemTransferResult.Complete )
				{
					ReusableArrayHolder.Items[itemCount++] = newItem;
				}

				quantity -= qtyToStack;
			}

			if ( quantity > 0 && quantity < originalQty )
			{
				result = ItemTransferResult.Partial;
			}
			else if ( quantity <= 0 )
			{
				result = ItemTransferResult.Complete;
			}

			return result;
		}

		public ItemTransferResult TryAddItemType( InventoryItemConfig itemType, int quantity, out int remainderCount )
		{
			return TryAddItemType( itemType, quantity, 0, 0, string.Empty, out remainderCount );
		}

		/// <summary>
		/// Works like the overload above, but every new item is also given loadedQuantity and
		/// keyId; remainderCount is zero when everything was placed.
		/// </summary>
		public virtual ItemTransferResult TryAddItemType( InventoryItemConfig itemType, int quantity, int loadedQuantity, int loadedType, string keyId, out int remainderCount )
		{
			TryCreateContainer();
			ItemTransferResult result = ItemTransferResult.None;

			int qtyToStack = 0;
			int originalQty = quantity;

			if ( itemType.IsStackable )
			{
				while ( quantity > 0 && items.TryGetItemTypeWithSpace( itemType, 1, out InventoryItem item ) )
				{
					qtyToStack = Mathf.Min( quantity, item.StackSpace );
					item.ModifyQuantity( qtyToStack );
					quantity -= qtyToStack;
				}

				if ( quantity <= 0 )
				{
					result = ItemTransferResult.Complete;
					remainderCount = 0;
					return result;
				}
			}

			while ( quantity > 0 )
			{
				var newItem = CreateItem( itemType );
				qtyToStack = Mathf.Min( quantity, newItem.StackCountMax );
				// Each new item gets the same loadedQuantity, not a share of it.
				newItem.SetQuantity( qtyToStack, loadedQuantity );
				newItem.SetKeyId( keyId );
				TryAddItem( newItem );
				quantity -= qtyToStack;
			}

			if ( quantity > 0 && quantity < originalQty )
			{
				result = ItemTransferResult.Partial;
			}
			else if ( quantity <= 0 )
			{
				result = ItemTransferResult.Complete;
			}

			remainderCount = quantity;
			return result;
		}

		/// <summary>
		/// The first non-None entry result becomes the running result, and once it is Complete any
		/// later entry that is not Complete lowers it to Partial; entries without an item are
		/// skipped.
		/// </summary>
		public ItemTransferResult TryAddLoadout( ItemLoadout loadout )
		{
			TryCreateContainer();
			ItemTransferResult result = ItemTransferResult.None;

			int loadoutCount = loadout.EntryCount;
			if ( loadoutCount > 0 )
			{
				for ( int i = 0; i < loadoutCount; i++ )
				{
					var loadoutEntry = loadout.GetEntry( i );
					if ( loadoutEntry.item )
					{
						ItemTransferResult addResult = TryAddItemType( loadoutEntry.item, loadoutEntry.quantity, loadoutEntry.loadedAmmo, loadoutEntry.loadedAmmoType, loadoutEntry.keyId, out int remainderQty );
						if ( result == ItemTransferResult.None && addResult != ItemTransferResult.None )
						{
							result = addResult;
						}
						else if ( result == ItemTransferResult.Complete && addResult != ItemTransferResult.Complete )
						{
							result = ItemTransferResult.Partial;
						}
					}
				}
			}

			return result;
		}

		public InventoryItem AddItemType( InventoryItemConfig itemType )
		{
			TryCreateContainer();
			// Creates the item at the container's position and rotation, parented to it, with
			// quantity 1 and no stacking.
			InventoryItem newItem = itemType.CreateEntity<InventoryItem>( itemContainer.position, itemContainer.rotation, itemContainer );
			newItem.SetQuantity( 1 );
			AddItem( newItem );
			return newItem;
		}

		public InventoryItem AddItemType( InventoryItemConfig itemType, int quantity, int loadedQuantity, string keyId )
		{
			TryCreateContainer();
			InventoryItem newItem = itemType.CreateEntity<InventoryItem>( itemContainer.position, itemContainer.rotation, itemContainer );
			newItem.SetQuantity( quantity, loadedQuantity );
			newItem.SetKeyId( keyId );
			AddItem( newItem );
			return newItem;
		}

		/// <summary>
		/// Adds without stacking or capacity checks; the owner is set after insertion.
		/// </summary>
		public void AddItem( InventoryItem item )
		{
			TryCreateContainer();
			items.AddItem( item );
			item.SetOwner( oe );
		}

		public bool HasItemQuantity( InventoryItem item )
		{
			if ( !HasCreatedContainer ) return false;
			return items.HasItem( item );
		}

		public int GetItemTypeQuantity( InventoryItemConfig itemConfig, bool allowVariants )
		{
			if ( !HasCreatedContainer ) return 0;
			return items.GetItemTypeQuantity( itemConfig, allowVariants );
		}

		public bool TryGetItemType( InventoryItemConfig itemType, out InventoryItem item )
		{
			if ( !HasCreatedContainer )
			{
				item = null;
				return false;
			}

			return items.TryGetItemType( itemType, out item );
		}

		public bool TryGetKeyCount( out int keyCount )
		{
			if ( HasCreatedContainer )
			{
				keyCount = items.KeyCount;
				return items.KeyCount > 0;
			}

			keyCount = 0;
			return false;
		}

		public bool HasKeyItem( string keyId )
		{
			if ( !HasCreatedContainer )
			{
				return false;
			}

			return items.HasKeyID( keyId );
		}

		public InventoryItem GetKeyItem( int index )
		{
			if ( !HasCreatedContainer )
			{
				return null;
			}

			return items.GetKeyItem( index );
		}

		/// <summary>
		/// Returns null, not an empty list, when the container is missing or holds no keys, so
		/// callers must check for null.
		/// </summary>
		public List<InventoryItem> GetKeyItems()
		{
			if ( HasCreatedContainer )
			{
				if ( items.KeyCount > 0 )
				{
					return items.KeyList;
				}
			}

			return null;
		}

		public bool TryGetKeyItem( string keyId, out InventoryItem item )
		{
			if ( HasCreatedContainer )
			{
				return items.TryGetKey( keyId, out item );
			}

			item = null;
			return false;
		}

		public virtual ItemTransferResult ModifyItemQuantity( InventoryItemConfig itemType, int value )
		{
			return ModifyItemQuantity( itemType, value, InventoryFilterParams.Default );
		}

		/// <summary>
		/// The sign of value picks the path and zero does nothing: -3 calls RemoveItemQuantity with
		/// 3, which passes -3 on to ModifyItemTypeQuantity.
		/// </summary>
		public virtual ItemTransferResult ModifyItemQuantity( InventoryItemConfig itemType, int value, InventoryFilterParams searchParams )
		{
			ItemTransferResult result = ItemTransferResult.None;

			if ( value > 0 )
			{
				result = AddItemQuantity( itemType, value, searchParams );
			}
			else if ( value < 0 )
			{
				result = RemoveItemQuantity( itemType, -value, searchParams );
			}

			return result;
		}

		public virtual ItemTransferResult AddItemQuantity( InventoryItemConfig itemType, int value, InventoryFilterParams filter )
		{
			TryCreateContainer();
			return items.ModifyItemTypeQuantity( itemType, value, filter.AllowVariants );
		}

		public virtual ItemTransferResult RemoveItemQuantity( InventoryItemConfig itemType, int value, InventoryFilterParams filter )
		{
			TryCreateContainer();
			return items.ModifyItemTypeQuantity( itemType, -value, filter.AllowVariants );
		}

		public void AddWaitListItem( InventoryItem item )
		{
			TryCreateContainer();
			waitingList.Add( item );
		}

		/// <summary>
		/// Every queued item gets the same actions, and the set is emptied afterwards even for
		/// items whose action produced None.
		/// </summary>
		public void ApplyWaitListActions( InventoryOperationFlags actions )
		{
			TryCreateContainer();
			if ( waitingList.Count > 0 )
			{
				foreach ( var item in waitingList )
				{
					ApplyItemActions( item, actions );
				}

				waitingList.Clear();
			}
		}

		public void ClearWaitList()
		{
			if ( HasCreatedContainer )
			{
				if ( waitingList.Count > 0 ) waitingList.Clear();
			}
		}

		/// <summary>
		/// RemoveItem and ClearItem share a body here so subclasses can override them separately.
		/// </summary>
		public virtual void RemoveItem( InventoryItem item )
		{
			if ( HasCreatedContainer )
			{
				items.RemoveItem( item );
			}
		}

		/// <summary>
		/// Removes item from the inventory but doesn't destroy it.
		/// </summary>
		/// <param name="item"></param>
		public virtual void ClearItem( InventoryItem item )
		{
			if ( HasCreatedContainer )
			{
				items.RemoveItem( item );
			}
		}

		/// <summary>
		/// The GameObject is destroyed even when the item was not in this inventory or the
		/// container was never created.
		/// </summary>
		public virtual void DestroyItem( InventoryItem item )
		{
			if ( HasCreatedContainer )
			{
				if ( items.HasItem( item ) )
				{
					items.RemoveItem( item );
				}
			}

			Destroy( item.gameObject );
		}

		public void Clear()
		{
			if ( HasCreatedContainer ) items.Clear();
		}

		/// <summary>
		/// Returns false for a missing item or one that is already equipped.
		/// </summary>
		public virtual bool TryEquipItem( InventoryItem item )
		{
			bool result = false;
			if ( item && !item.IsEquipped )
			{
				item.SetEquipped( true );
				result = true;
			}

			return result;
		}

		public virtual void EquipItem( InventoryItem item )
		{
			if ( item && !item.IsEquipped )
			{
				item.SetEquipped( true );
			}
		}

		public virtual void UnequipItem( InventoryItem item )
		{
			if ( item && item.IsEquipped )
			{
				item.SetEquipped( false );
			}
		}

		/// <summary>
		/// Only weapon-group items with a loaded quantity and a weapon holding ammo are unloaded;
		/// true means UnloadAmmo ran, and newItem is whatever it produced.
		/// </summary>
		public virtual bool UnloadItem( InventoryItem item, out InventoryItem newItem )
		{
			ItemGroups itemGroup = item.ItemGroup;
			if ( item.LoadedQuantity > 0 && itemGroup == ItemGroups.Weapons )
			{
				var weapon = item.Weapon;
				if ( weapon && weapon.LoadedAmmoCount > 0 )
				{
					weapon.UnloadAmmo( out newItem );
					return true;
				}
			}

			newItem = null;
			return false;
		}

		public virtual ItemPickup DropItem( InventoryItem item )
		{
			TryDropItem( item, out ItemPickup itemPickup );
			return itemPickup;
		}

		/// <summary>
		/// The item leaves the inventory before the pickup lookup, so it stays removed even when
		/// this returns false.
		/// </summary>
		public virtual bool TryDropItem( InventoryItem item, out ItemPickup pickup )
		{
			RemoveItem( item );
			return item.TryGetOrCreatePickupLink( out pickup );
		}
	}
}
