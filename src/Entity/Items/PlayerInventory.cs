/*
 * Manages a player's carried items. Most items sit on InventoryGrid instances, which are found by
 * grid type, item group or priority. Shapeless items and keys live only in the shared item list.
 * Ten shortcut slots each bind a concrete item, an item type, or both. Adding runs through
 * TryAddItem: it picks a grid, tops up existing stacks, combines variants, and then places, swaps
 * out, drops or destroys the item. Removal paths keep the item list, grid cells and shortcut slots
 * in step. SaveData and LoadData round-trip storage grid state, item records with grid positions,
 * and bound shortcuts. LoadData must size storage before placing items, and must place items
 * before rebinding shortcuts, because shortcuts are found again by grid coordinate. Grid
 * collections exist only after initialization, and most add, equip and drop paths read the player
 * captured in SetOwner.
 */
using System.Collections.Generic;
using Elnevel.Entity.Effects;
using Elnevel.Entity.Sound;
using Elnevel.Entity.Weapons;
using Elnevel.Players;
using Elnevel.Saving;
using Elnevel.UI;
using UnityEngine;

namespace Elnevel.Entity.Items
{
    /// <summary>
    /// Grids are held twice. gridList keeps them in order: its position is the grid index stored in
    /// saved grid vectors, and it decides ties in first-match searches. gridDict holds the same
    /// grids keyed by GridId. AddGrid and RemoveGrid keep the two in step.
    /// </summary>
    public class PlayerInventory : EntityInventory
    {
        /// <summary>
        /// Fixed number of shortcut slots. The scroll helpers further down wrap at the literal 9,
        /// which equals this value minus one, so the two have to change together.
        /// </summary>
        private const int itemShortcutCountMax = 10;

        private const string loadID = "inventory";

        private const string itemActionFormat = "PROMPT_INVENTORY_STORE_KEY";

        /// <summary>
        /// Supplies the placement height, drop settings, equip icon prefab and log text assets read
        /// throughout this class.
        /// </summary>
        [SerializeField]
        private InventoryConfig config;

        /// <summary>
        /// Creates and destroys item models, and carries out the combine, load and carry operations
        /// this class hands off.
        /// </summary>
        [SerializeField]
        private InventoryController controller;

        /// <summary>
        /// Seeds gridList and gridDict once, in OnEntityInitialize; grids added later through
        /// AddGrid are not written back into this array.
        /// </summary>
        [SerializeField]
        private InventoryGrid[] grids;

        /// <summary>
        /// Matched against each component modifier's ComponentId in CanUseItem, with the next field
        /// matched against PropertyId, to find a beast form restriction on a draw effect.
        /// </summary>
        private readonly string beastformComponentId = "component_beastform";
        private readonly string beastfromPropertyId = "beastForm";

        /// <summary>
        /// Passed to ShowModel when EquipAndReplaceItem places an item model on its grid.
        /// </summary>
        private bool isRendered = false;
        /// <summary>
        /// True only after SetOwner found a PlayerEntity on the owner. SelectItem, DrawItem, the
        /// player branch of UseItem and DropPickup do nothing player-specific while it is false.
        /// </summary>
        private bool isPlayerOwned = false;
        /// <summary>
        /// Number of occupied slots. The BindShortcut overloads add one only when the target slot
        /// was unbound, and the Clear methods subtract one per slot they clear. SaveData sizes its
        /// shortcut array from this value, and TryBindToAvailableShortcut refuses new binds once it
        /// reaches the maximum.
        /// </summary>
        private int itemShortcutCount;
        /// <summary>
        /// One entry per slot, indexed by slot number. Methods that change a shortcut obtained
        /// through an out parameter store it back with SetShortcut.
        /// </summary>
        private ItemShortcut[] itemShortcuts;
        /// <summary>
        /// Set by SetOwner. TryAddItem, TryEquipItem and the drop code read player.Equipment and
        /// player.Position, so those paths need a PlayerEntity owner.
        /// </summary>
        private PlayerEntity player;

        private List<InventoryGrid> gridList;
        private Dictionary<string, InventoryGrid> gridDict;

        /// <summary>
        /// Exposed only through PickupList and PickupListCount; the list is created in
        /// OnEntityInitialize.
        /// </summary>
        private List<ItemPickup> currentlyPicking;

        public int ItemShortcutCount => itemShortcutCount;
        public int ItemShortcutCountMax => itemShortcutCountMax;

        /// <summary>
        /// Reports zero before initialization, so every loop bounded by GridCount skips a gridList
        /// that does not exist yet.
        /// </summary>
        public int GridCount => HasInitialized ? gridList.Count : 0;

        public int PickupListCount => HasInitialized ? currentlyPicking.Count : 0;

        public EntityBehaviour Owner => oe;

        public InventoryController Controller => controller;

        public Transform ItemCache => itemContainer;

        public Transform Transform { get; set; }

        public InventoryConfig Config => config;

        public List<ItemPickup> PickupList { get => currentlyPicking; set => currentlyPicking = value; }

        /// <summary>
        /// Same value as config.itemPlaceHeight, which other placement calls read directly.
        /// </summary>
        private float ItemPlaceHeight => config.itemPlaceHeight;

        /// <summary>
        /// Holds 1 or -1. DropPickup negates it after each drop made while the luggage is open, and
        /// GetDropPoint scales its sideways direction by it, so consecutive drops alternate sides.
        /// Because it starts at 1, the first probe goes along negative local right.
        /// </summary>
        private int dropIndex = 1;

        #region Save/Load

        /// <summary>
        /// Snapshot boxed by SaveData and unboxed by LoadData. LoadData consumes its parts in a
        /// fixed order: storage grid, then items, then shortcuts.
        /// </summary>
        private struct InventoryData
        {
            /// <summary>
            /// The storage grid's own state, including any size override. It is serialized
            /// separately so LoadData can restore and size the grid before any item is placed.
            /// </summary>
            public SaveStateSerializedData storageGrid;
            /// <summary>
            /// One record per entry in the item list, in list order.
            /// </summary>
            public ItemData[] items;
            /// <summary>
            /// Packed densely: only bound slots are written, and each record carries its own slot
            /// number.
            /// </summary>
            public ShortcutData[] shortcuts;
        }

        [System.Serializable]
        private struct ItemData
        {
            /// <summary>
            /// Entity type id, resolved back through EntityManager.TryFindEntityType; on load,
            /// records whose id no longer resolves are skipped.
            /// </summary>
            public string id;
            public int quantity;
            /// <summary>
            /// Empty string when the item held nothing loaded. LoadData restores the loaded type
            /// and loadedQuantity only when this is non-empty and still resolves.
            /// </summary>
            public string loadedType;
            public int loadedQuantity;
            public int actionCount;
            /// <summary>
            /// ItemStateFlags stored as an int. Its Equipped and Selected bits also decide whether
            /// the item is equipped again on load.
            /// </summary>
            public int flags;
            public string keyId;
            /// <summary>
            /// When true, gridId (preferred) or the vector's grid index locates the grid, and the
            /// vector supplies the position and rotation to restore.
            /// </summary>
            public bool onGrid;
            public string gridId;
            public InventoryGridVector grid;
        }

        [System.Serializable]
        private struct ShortcutData
        {
            /// <summary>
            /// Original slot number, 0 to 9, needed because the array itself is packed.
            /// </summary>
            public int slot;
            /// <summary>
            /// True when a concrete item was bound; false means the slot held only an item type.
            /// </summary>
            public bool item;
            public string itemTypeId;
            /// <summary>
            /// Filled only when the bound item sat on a grid; LoadData uses these to find the item
            /// again by coordinate.
            /// </summary>
            public string gridId;
            public InventoryGridVector grid;
        }

        public bool ShouldSave => true;

        /// <summary>
        /// Takes the snapshot in three parts: storage grid state, every item in list order, and the
        /// bound shortcut slots.
        /// </summary>
        public override object SaveData()
        {
            var data = new InventoryData();

            // Without a storage grid, storageGrid keeps its default value.
            if (TryFindGrid(InventoryGridTypeFlags.Storage, out var storage))
            {
                data.storageGrid = storage.SaveData().Serialize();
            }

            // Allocated even when empty, so LoadData can read a non-null array and its Length.
            data.items = new ItemData[items.Count];

            if(items.Count > 0)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    var item = items.GetItem(i);

                    // Every item gets a record. The loaded fields start empty and zero and are
                    // filled in only below.
                    data.items[i] = new ItemData()
                    {
                        id = item.EntityId,
                        flags = (int)item.StateFlags,
                        quantity = item.Quantity,
                        loadedType = string.Empty,
                        loadedQuantity = 0,
                        actionCount = item.ActionCount,
                        keyId = item.KeyID,
                        onGrid = item.OnGrid,
                        gridId = item.GridId,
                        grid = item.GridVector,
                    };

                    if (item.LoadedItemType)
                    {
                        data.items[i].loadedType = item.LoadedItemType.EntityId;
                        data.items[i].loadedQuantity = item.LoadedQuantity;
                    }
                }
            }

            // The array length equals the bound count, while the loop visits all ten slots. The
            // separate bounded cursor writes entries contiguously. Example: with slots 2 and 7
            // bound, the array has two entries, entry 0 with slot 2 and entry 1 with slot 7.
            data.shortcuts = new ShortcutData[itemShortcutCount];

            if (itemShortcutCount > 0)
            {
                InventoryItem itemRef;
                InventoryItemConfig itemTypeRef;

                for (int i = 0, bounded = 0; i < itemShortcutCountMax; i++)
                {
                    if (itemShortcuts[i].IsBounded)
                    {
                        itemRef = itemShortcuts[i].item;
                        itemTypeRef = itemShortcuts[i].itemType;

                        var shortcut = new ShortcutData()
                        {
                            slot = i,
                            item = itemRef != null,
                            itemTypeId = (itemTypeRef != null ? itemTypeRef.EntityId : string.Empty)
                        };

                        // Only grid items record a location. A type-only slot or a shapeless item
                        // leaves gridId null and the vector at its default.
                        if (itemRef && itemRef.OnGrid)
                        {
                            shortcut.gridId = itemRef.GridId;
                            shortcut.grid = itemRef.GridVector;
                        }

                        data.shortcuts[bounded] = shortcut;

                        bounded++;
                    }
                }
            }

            return data;
        }

        /// <summary>
        /// Rebuilds the inventory in a fixed order: reset or initialize, restore and resize
        /// storage, recreate items, then rebind shortcuts. Shortcuts come last because they look up
        /// their items by grid coordinate.
        /// </summary>
        public override void LoadData(object dataIn)
        {
            // Clears existing contents when reloading; otherwise initializes, so the grid
            // collections and shortcut array exist.
            if (HasInitialized)
            {
                Clear();
            }
            else
            {
                TryInitialize();
            }

            // Only an InventoryData boxed by SaveData can be passed; any other object type makes
            // this unboxing cast throw InvalidCastException.
            var inventoryData = (InventoryData)dataIn;
            // Stays zero when there is no storage grid, which skips the resize below.
            var gridSizeOverride = Vector2Int.zero;
            var itemDataCount = inventoryData.items.Length;

            // Local cast of the owner, used by the luggage-case pass below.
            var player = oe as PlayerEntity;

            // Storage is restored first. The starting size is its override size when one exists,
            // otherwise its current size.
            if (TryFindGrid(InventoryGridTypeFlags.Storage, out var storage))
            {
                storage.LoadData(inventoryData.storageGrid.DeserializeData());

                if (storage.HasOverrideSize)
                {
                    gridSizeOverride = storage.OverrideSize;
                }
                else
                {
                    gridSizeOverride = storage.GridSize;
                }

                // This first pass only sizes storage. Among allowed luggage-case items that map to
                // an inventory upgrade, any upgrade larger on either axis replaces the whole size.
                // Example: starting from 6x4, a 5x8 upgrade is taller, so the size becomes 5x8,
                // not 6x8.
                if (itemDataCount > 0)
                {
                    for (int i = 0; i < itemDataCount; i++)
                    {
                        var itemData = inventoryData.items[i];

                        if (EntityManager.TryFindEntityType(itemData.id, out InventoryItemConfig itemType) && itemType.IsAllowedItemType())
                        {
                            if(itemType.ItemGroup == ItemGroups.LuggageCase)
                            {
                                if(player.Equipment.TryGetInventoryUpgradeProperty(itemType, out var upgradeProperty))
                                {
                                    if(upgradeProperty.Property.GridSize.x > gridSizeOverride.x || upgradeProperty.Property.GridSize.y > gridSizeOverride.y)
                                    {
                                        gridSizeOverride = upgradeProperty.Property.GridSize;
                                    }
                                }
                            }
                        }
                    }
                }

                // Resized before any item is placed, so saved positions inside an upgraded area
                // stay valid. A zero axis leaves the grid as restored.
                if(gridSizeOverride.x > 0 && gridSizeOverride.y > 0)
                {
                    storage.Resize(gridSizeOverride.x, gridSizeOverride.y);
                }
            }

            // Second pass: creates each item and restores its state and position.
            if (itemDataCount > 0)
            {
                for (int i = 0; i < itemDataCount; i++)
                {
                    var itemData = inventoryData.items[i];

                    // Unknown ids, and types that fail IsAllowedItemType, are skipped with no
                    // replacement.
                    if (EntityManager.TryFindEntityType(itemData.id, out InventoryItemConfig itemType) && itemType.IsAllowedItemType())
                    {
                        // The saved quantity can select a variant config, and the entity is then
                        // created from that variant.
                        if (itemType.TryGetVariant(itemData.quantity, out var variantType))
                        {
                            itemType = variantType;
                        }

                        var item = itemType.CreateEntity<InventoryItem>();

                        if (item)
                        {
                            item.SetQuantity(itemData.quantity);
                            item.SetKeyId(itemData.keyId);
                            item.SetActionCount(itemData.actionCount);

                            // Flags are applied before placement. Their Equipped and Selected bits
                            // are read again to equip the item once it lands.
                            var flags = (ItemStateFlags)itemData.flags;
                            item.SetStateFlags(flags);

                            bool equippedItem = flags.HasFlag(ItemStateFlags.Equipped);
                            bool selectItem = flags.HasFlag(ItemStateFlags.Selected);

                            // Loaded contents are restored only when the saved loaded type still
                            // resolves.
                            if (itemData.loadedType != string.Empty)
                            {
                                if (EntityManager.TryFindEntityType(itemData.loadedType, out InventoryItemConfig loadedType))
                                {
                                    item.SetLoadedType(loadedType);
                                    item.SetLoadedQuantity(itemData.loadedQuantity);
                                }
                            }

                            bool itemOnGrid = false;
                            InventoryGrid itemGrid;

                            // The saved placement is honored only when the grid resolves and
                            // accepts the item at the exact saved position and rotation. Otherwise
                            // itemOnGrid is reset and the item goes through the normal add path.
                            if (itemData.onGrid)
                            {
                                // A non-empty gridId takes precedence; the grid index inside the
                                // saved vector is used only when no id was stored.
                                if (itemData.gridId != null && itemData.gridId != string.Empty)
                                {
                                    if (TryGetGrid(itemData.gridId, out itemGrid))
                                    {
                                        itemOnGrid = true;
                                    }
                                }
                                else if (TryGetGrid(itemData.grid.index, out itemGrid))
                                {
                                    itemOnGrid = true;
                                }

                                var gridVector = new InventoryGridVector(new Vector2Int(itemData.grid.positionX, itemData.grid.positionY), itemData.grid.rotation);

                                if (itemOnGrid && itemGrid.AllowItem(item) && itemGrid.CanAddItem(item) && itemGrid.CanAddItemAt(gridVector, item))
                                {
                                    // SetItem places the item, equips it when flagged, and adds it
                                    // to the item list.
                                    SetItem(item, itemGrid, new Vector2Int(itemData.grid.positionX, itemData.grid.positionY), itemData.grid.rotation, equippedItem, selectItem);
                                }
                                else
                                {
                                    itemOnGrid = false;
                                }
                            }
                            else
                            {
                                itemGrid = null;
                            }

                            // Items not returned to their saved cell are added with Combine and
                            // without logging. Complete or Partial counts as accepted and
                            // re-equips when flagged. None drops the item into the world.
                            if (!itemOnGrid)
                            {
                                if (TryAddItem(item, InventoryOperationFlags.Combine, false) != ItemTransferResult.None)
                                {
                                    if (equippedItem)
                                    {
                                        TryEquipItem(item, selectItem, false);
                                    }
                                }
                                else
                                {
                                    DropItem(item);
                                }
                            }
                        }
                    }
                }
            }

            // The count and every slot are reset before rebinding, because the BindShortcut
            // overloads add to the count only for slots that are currently unbound.
            itemShortcutCount = 0;

            // Clear out existing shortcuts
            for (int i = 0; i < itemShortcuts.Length; i++)
            {
                itemShortcuts[i].Clear();
            }

            if (inventoryData.shortcuts.Length > 0)
            {
                InventoryItem itemRef;
                InventoryItemConfig itemTypeRef;
                ShortcutData shortcutDataRef;
                InventoryGrid grid;
                bool shortcutBound = false;

                for (int i = 0; i < inventoryData.shortcuts.Length; i++)
                {
                    shortcutDataRef = inventoryData.shortcuts[i];
                    shortcutBound = false;
                    
                    // Operator precedence groups the whole id check as one operand. The grid index
                    // is therefore tried both when no id was stored and when the stored id no
                    // longer resolves.
                    if(shortcutDataRef.gridId != null && shortcutDataRef.gridId != string.Empty && TryGetGrid(shortcutDataRef.gridId, out grid) || TryGetGrid(shortcutDataRef.grid.index, out grid))
                    {
                        // A slot saved with a concrete item is rebound to whatever item now
                        // occupies the saved coordinate, provided that item can take a shortcut.
                        if (shortcutDataRef.item && grid.TryGetItem(shortcutDataRef.grid.Coordinate, out itemRef) && grid.TryGetItem(shortcutDataRef.grid.Coordinate, out itemRef) && itemRef.CanBindShortcut)
                        {
                            BindShortcut(itemRef, shortcutDataRef.slot);
                        }
                        else if (shortcutDataRef.itemTypeId != string.Empty && EntityManager.TryFindEntityType(shortcutDataRef.itemTypeId, out itemTypeRef) && itemTypeRef.CanBindShortcut)
                        {
                            BindShortcut(shortcutDataRef.slot, itemTypeRef);
                        }
                        else shortcutBound = true;
                    }
                    else shortcutBound = true;

                    // If the shortcut didn't bind for some reason. Just bind it on the storage grid.
                    if (shortcutBound && TryFindGrid(InventoryGridTypeFlags.Storage, out var storageGrid))
                    {
                        // Only a concrete item at the saved coordinate is rebound here; a
                        // type-only binding is not retried.
                        if (storageGrid.TryGetItem(shortcutDataRef.grid.Coordinate, out itemRef) && itemRef.CanBindShortcut)
                        {
                            BindShortcut(itemRef, shortcutDataRef.slot);
                        }
                    }
                }
            }
        }

        #endregion

        #region Init/Asset

        /// <summary>
        /// Creates the grid list, grid dictionary and pickup list, then registers each serialized
        /// grid through AddGrid. Finally builds all ten shortcut slots, each constructed with its
        /// own slot index.
        /// </summary>
        protected override void OnEntityInitialize()
        {
            base.OnEntityInitialize();

            TryCreateContainer();

            Transform = GetComponent<Transform>();
            gridList = new List<InventoryGrid>();
            gridDict = new Dictionary<string, InventoryGrid>();
            currentlyPicking = new List<ItemPickup>();

            if (grids.Length > 0)
            {
                for (int i = 0; i < grids.Length; i++)
                {
                    AddGrid(grids[i]);
                }
            }

            itemShortcuts = new ItemShortcut[itemShortcutCountMax];

            for (int i = 0; i < itemShortcutCountMax; i++)
            {
                itemShortcuts[i] = new ItemShortcut(i);
            }
        }

        #endregion

        /// <summary>
        /// Stores the argument in oe every time. The player field, the controller's owner and
        /// isPlayerOwned are set only when the argument carries a PlayerEntity component.
        /// </summary>
        public override void SetOwner(EntityBehaviour entityBehaviour)
        {
            oe = entityBehaviour;

            if (entityBehaviour.TryGetComponent(out player))
            {
                SetEntityBehaviour(player);
                controller.SetOwner(player);

                isPlayerOwned = true;
            }
        }

        /// <summary>
        /// If the neccessary requirements are not met for the inventory upgrade, then upgrades will not be made.
        /// </summary>
        /// <param name="upgradeProperties"></param>
        public bool TryApplyInventoryUpgrade(PlayerEquipmentConfig.InventoryUpgrade[] upgradeProperties)
        {
            // Grows storage to the largest width and the largest height among upgrades whose item
            // the inventory holds. It starts from the current size, so it never shrinks the grid.
            // Example: a 6x4 grid with held upgrades of 8x4 and 5x6 becomes 8x6. Returns true
            // whenever a storage grid with positive size exists, even if the size did not change.
            var gridSizeOverride = Vector2Int.zero;

            var itemCount = items.Count;

            if(TryFindGrid(InventoryGridTypeFlags.Storage, out var storage))
            {
                gridSizeOverride = storage.GridSize;

                var count = upgradeProperties.Length;

                if (count > 0)
                {
                    var x = gridSizeOverride.x;
                    var y = gridSizeOverride.y;

                    for (int i = 0; i < count; i++)
                    {
                        var upgrade = upgradeProperties[i];

                        // An upgrade counts when at least one of its items is held anywhere in the
                        // inventory.
                        if (HasItemQuantity(upgrade.Item))
                        {
                            var gridSize = upgrade.Property.GridSize;

                            if (gridSize.x > x)
                            {
                                x = gridSize.x;
                            }

                            if (gridSize.y > y)
                            {
                                y = gridSize.y;
                            }
                        }
                    }

                    gridSizeOverride.x = x;
                    gridSizeOverride.y = y;
                }

                if(gridSizeOverride.x > 0 && gridSizeOverride.y > 0)
                {
                    storage.Resize(gridSizeOverride.x, gridSizeOverride.y);

                    return true;
                }
            }

            return false;
        }

        #region Grids

        /// <summary>
        /// Dictionary.Add throws ArgumentException for a GridId that is already registered. The
        /// list position assigned here becomes the index that TryGetGrid(int) and saved grid
        /// vectors refer to.
        /// </summary>
        public void AddGrid(InventoryGrid grid)
        {
            if(!HasInitialized)
            {
                TryInitialize();
            }

            gridDict.Add(grid.GridId, grid);
            gridList.Add(grid);
        }

        /// <summary>
        /// Fails for a null or empty id, and before initialization.
        /// </summary>
        public bool TryGetGrid(string gridId, out InventoryGrid grid)
        {
            if(HasInitialized && !string.IsNullOrEmpty(gridId) && gridDict.TryGetValue(gridId, out grid))
            {
                return true;
            }

            grid = null;
            return false;
        }

        /// <summary>
        /// The index is the grid's position in gridList.
        /// </summary>
        public bool TryGetGrid(int gridIndex, out InventoryGrid grid)
        {
            if(HasInitialized && gridIndex >= 0 && gridIndex < gridList.Count)
            {
                grid = gridList[gridIndex];

                return true;
            }

            grid = null;
            return false;
        }

        /// <summary>
        /// Returns the first grid in list order whose type matches; Priority is not considered.
        /// </summary>
        public bool TryFindGrid(InventoryGridTypeFlags gridType, out InventoryGrid grid)
        {
            if(GridCount > 0)
            {
                for (int i = 0; i < GridCount; i++)
                {
                    if (gridList[i].IsGridType(gridType))
                    {
                        grid = gridList[i];
                        return true;
                    }
                }
            }

            grid = null;
            return false;
        }

        /// <summary>
        /// Among grids accepting the item group and subgroup, the lowest Priority wins. The strict
        /// comparison keeps the earlier grid on a tie. Example: priorities 2, 0, 0 select the
        /// second grid.
        /// </summary>
        private bool TryFindGrid(ItemGroups itemGroup, int subGroupIndex, out InventoryGrid grid)
        {
            var gridFound = false;

            grid = null;
            
            if(GridCount > 0)
            {
                InventoryGrid gridRef;
                var gridPriority = -1;

                for (int i = 0; i < GridCount; i++)
                {
                    gridRef = gridList[i];

                    if(gridRef.AllowItemType(itemGroup, subGroupIndex))
                    {
                        if (!gridFound || gridRef.Priority < gridPriority)
                        {
                            grid = gridRef;
                            gridPriority = grid.Priority;

                            gridFound = true;
                        }
                    }
                }
            }

            return gridFound;
        }

        /// <summary>
        /// Works like the group search, but a candidate must also accept the config and fit its
        /// shape per CanFitShape. Unless allowSwap is set, its ItemCount must also be below
        /// MaxItemCount. A candidate that fails a later check does not replace the current best.
        /// </summary>
        private bool TryFindGrid(InventoryItemConfig itemConfig, bool allowSwap, out InventoryGrid grid)
        {
            var gridFound = false;

            grid = null;

            if (GridCount > 0)
            {
                var itemGroup = itemConfig.ItemGroup;
                var subGroupIndex = itemConfig.SubGroupIndex;

                InventoryGrid gridRef;
                var gridPriority = -1;

                for (int i = 0; i < GridCount; i++)
                {
                    gridRef = gridList[i];

                    if (gridRef.AllowItemType(itemConfig))
                    {
                        if (!gridFound || gridRef.Priority < gridPriority)
                        {
                            if (gridRef.CanFitShape(itemConfig.GridShape, true))
                            {
                                if (allowSwap || gridRef.ItemCount < gridRef.MaxItemCount)
                                {
                                    grid = gridRef;
                                    gridPriority = grid.Priority;

                                    gridFound = true;
                                }
                            }
                        }
                    }
                }
            }

            return gridFound;
        }

        private bool TryFindGrid(InventoryItem item, out InventoryGrid grid)
        {
            return TryFindGrid(item, false, out grid);
        }

        /// <summary>
        /// Item-based search. When swapping is not allowed, CanAddItem replaces the item count
        /// comparison.
        /// </summary>
        private bool TryFindGrid(InventoryItem item, bool allowSwap, out InventoryGrid grid)
        {
            var gridFound = false;

            grid = null;

            if (GridCount > 0)
            {
                InventoryGrid gridRef;
                var gridPriority = -1;

                for (int i = 0; i < GridCount; i++)
                {
                    gridRef = gridList[i];

                    if (gridRef.AllowItem(item))
                    {
                        if (!gridFound || gridRef.Priority < gridPriority)
                        {
                            if (gridRef.CanFitShape(item.GridShape, true))
                            {
                                if(allowSwap || gridRef.CanAddItem(item))
                                {
                                    grid = gridRef;
                                    gridPriority = grid.Priority;

                                    gridFound = true;
                                }
                            }
                        }
                    }
                }
            }

            return gridFound;
        }

        /// <summary>
        /// The same priority search, limited to grids of the given type.
        /// </summary>
        private bool TryFindGrid(InventoryItem item, InventoryGridTypeFlags gridType, bool allowSwap, out InventoryGrid grid)
        {
            var gridFound = false;

            grid = null;

            if (GridCount > 0)
            {
                var itemGroup = item.ItemGroup;
                var subGroupIndex = item.SubGroupIndex;
                var itemRef = item.ItemGrid;

                InventoryGrid gridRef;
                var gridPriority = -1;

                for (int i = 0; i < GridCount; i++)
                {
                    gridRef = gridList[i];

                    if (gridRef.IsGridType(gridType))
                    {
                        if (gridRef.AllowItem(item))
                        {
                            if (!gridFound || gridRef.Priority < gridPriority)
                            {
                                if (gridRef.CanFitShape(item.GridShape, true))
                                {
                                    if (allowSwap || gridRef.CanAddItem(item))
                                    {
                                        grid = gridRef;
                                        gridPriority = grid.Priority;

                                        gridFound = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return gridFound;
        }

        /// <summary>
        /// Searches in two phases. When the item has an equip type, equip grids are searched first
        /// by priority, without a shape check, and any hit is returned at once. Otherwise all grids
        /// accepting the equip type and the item are searched, with storage grids excluded unless
        /// allowStorageGrid is set. Example: an equipType of None goes straight to the second
        /// phase.
        /// </summary>
        private bool TryFindGrid(InventoryItem item, InventoryItemEquipFlags equipType, bool allowSwap, bool allowStorageGrid, out InventoryGrid grid)
        {
            var gridFound = false;

            grid = null;

            var count = GridCount;
            var gridPriority = -1;

            if (count > 0)
            {
                InventoryGrid gridRef;

                // Search through equip grids first.
                if(equipType != InventoryItemEquipFlags.None)
                {
                    for (int i = 0; i < count; i++)
                    {
                        gridRef = gridList[i];

                        if (gridRef.IsGridType(InventoryGridTypeFlags.Equip))
                        {
                            if (gridRef.AllowItem(item))
                            {
                                if (!gridFound || gridRef.Priority < gridPriority)
                                {
                                    if (allowSwap || gridRef.CanAddItem(item))
                                    {
                                        grid = gridRef;
                                        gridPriority = grid.Priority;

                                        gridFound = true;
                                    }
                                }
                            }
                        }
                    }

                    if(gridFound)
                    {
                        return gridFound;
                    }
                }

                for (int i = 0; i < count; i++)
                {
                    gridRef = gridList[i];

                    var storageAllowed = allowStorageGrid ? true : !gridRef.GridType.HasFlag(InventoryGridTypeFlags.Storage);

                    if (gridRef.AllowEquipType(equipType) && gridRef.AllowItem(item) && storageAllowed)
                    {
                        if (!gridFound || gridRef.Priority < gridPriority)
                        {
                            if (allowSwap || gridRef.CanAddItem(item))
                            {
                                grid = gridRef;
                                gridPriority = grid.Priority;

                                gridFound = true;
                            }
                        }
                    }
                }
            }

            return gridFound;
        }

        /// <summary>
        /// Resets the cell state on every grid.
        /// </summary>
        public void ClearGridCellState()
        {
            if(GridCount > 0)
            {
                for (int i = 0; i < GridCount; i++)
                {
                    gridList[i].ClearCellState();
                }
            }
        }

        /// <summary>
        /// Ignored before initialization and for unregistered ids. Removing a grid shifts the list
        /// index of every later grid, which changes what saved grid indices resolve to.
        /// </summary>
        public void RemoveGrid(InventoryGrid grid)
        {
            if (!HasInitialized)
            {
                return;
            }

            if (gridDict.ContainsKey(grid.GridId))
            {
                gridDict.Remove(grid.GridId);
                gridList.Remove(grid);
            }
        }

        /// <summary>
        /// Uses equality rather than IsGridType, so a grid whose flags combine Equip with other
        /// flags is not counted.
        /// </summary>
        public bool InEquipSlot(InventoryItem item)
        {
            if (item.ItemGrid && item.ItemGrid.GridType == InventoryGridTypeFlags.Equip)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the item count of the highest-priority grid accepting the group, whether or not
        /// those items are marked equipped.
        /// </summary>
        public int GetEquipCount(ItemGroups itemGroup, int subGroupIndex)
        {
            if(TryFindGrid(itemGroup, subGroupIndex, out var grid))
            {
                return grid.ItemCount;
            }

            return 0;
        }

        /// <summary>
        /// Returns the grid's FirstItem; the item's IsEquipped flag is not checked.
        /// </summary>
        public bool TryFindEquippedItem(ItemGroups itemGroup, int subGroupIndex, out InventoryItem item)
        {
            if(TryFindGrid(itemGroup, subGroupIndex, out var grid) && grid.ItemCount > 0)
            {
                item = grid.FirstItem;
                return true;
            }

            item = null;
            return false;
        }

        #endregion

        #region Find/Get

        public bool TryFindItem<T>(InventoryItemConfig itemConfig, out T item) where T : InventoryItem
        {
            return TryFindItem(itemConfig, false, out item);
        }

        /// <summary>
        /// Builds a filter that stops at the first match. With allowVariants, the Variants flag
        /// lets variant types match too.
        /// </summary>
        public bool TryFindItem<T>(InventoryItemConfig itemConfig, bool allowVariants, out T item) where T : InventoryItem
        {
            var propertyFlags = InventoryItemPropertyFlags.None;

            // Treat variants as one item type.
            if (allowVariants)
            {
                propertyFlags |= InventoryItemPropertyFlags.Variants;
            }

            var filter = new InventoryFilterParams(propertyFlags, InventoryGridSearchOptions.First);
            return TryFindItem(itemConfig, filter, out item);
        }

        /// <summary>
        /// Searches only grids accepting the config's group and subgroup, in list order; the first
        /// grid reporting a match wins.
        /// </summary>
        public bool TryFindItem<T>(InventoryItemConfig itemConfig, InventoryFilterParams filter, out T item) where T : InventoryItem
        {
            if(GridCount > 0)
            {
                var itemGroup = itemConfig.ItemGroup;
                var subGroupIndex = itemConfig.SubGroupIndex;

                for (int i = 0; i < GridCount; i++)
                {
                    if (gridList[i].AllowItemType(itemGroup, subGroupIndex))
                    {
                        if (gridList[i].TryFindItem(itemConfig, filter, out item))
                        {
                            return true;
                        }
                    }
                }
            }

            item = null;
            return false;
        }

        /// <summary>
        /// Searches every non-empty grid in list order for an item that can hold the given loadable
        /// type.
        /// </summary>
        public bool TryFindItemWithLoadableType<T>(InventoryItemConfig loadableType, InventoryFilterParams filter, out T item) where T : InventoryItem
        {
            if(GridCount > 0)
            {
                for (int i = 0; i < GridCount; i++)
                {
                    if(gridList[i].ItemCount > 0)
                    {
                        if(gridList[i].TryFindItemWithLoadableType(loadableType, filter, out var itemRef))
                        {
                            item = itemRef as T;
                            return true;
                        }
                    }
                }
            }

            item = null;
            return false;
        }

        public bool HasItemQuantity(InventoryItemConfig itemConfig)
        {
            return GetItemQuantity(itemConfig) > 0;
        }

        /// <summary>
        /// GetItemQuantity counts the exact type without variants. A quantity of zero or less
        /// always passes.
        /// </summary>
        public bool HasItemQuantity(InventoryItemConfig itemConfig, int quantity)
        {
            return GetItemQuantity(itemConfig) >= quantity;
        }

        public bool HasItemQuantity(InventoryItemConfig itemConfig, int quantity, bool includeVariants)
        {
            return GetItemTypeQuantity(itemConfig, includeVariants) >= quantity;
        }

        /// <summary>
        /// True as soon as any grid accepting the type's group reports an item of that type under
        /// the filter.
        /// </summary>
        public bool HasItemQuantity(InventoryItemConfig itemType, InventoryFilterParams filter)
        {
            if (GridCount > 0)
            {
                var itemGroup = itemType.ItemGroup;
                var subGroupIndex = itemType.SubGroupIndex;

                for (int i = 0; i < GridCount; i++)
                {
                    if (gridList[i].AllowItemType(itemGroup, subGroupIndex))
                    {
                        if (gridList[i].HasItemOfType(itemType, filter))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        public int GetItemQuantity(InventoryItemConfig itemConfig)
        {
            return GetItemTypeQuantity(itemConfig, false);
        }

        /// <summary>
        /// Initializes on demand, then resolves the grid by id and the item by the link's
        /// coordinate.
        /// </summary>
        public bool TryGetItem(InventoryGridLinkData gridLink, out InventoryItem item)
        {
            if (!HasInitialized)
            {
                TryInitialize();
            }

            if (GridCount > 0 && TryGetGrid(gridLink.GridId, out var grid))
            {
                if (grid.TryGetItem(gridLink.GridVector.Coordinate, out item))
                {
                    return true;
                }
            }

            item = null;
            return false;
        }

        /// <summary>
        /// The same lookup, but the grid is chosen by the vector's list index.
        /// </summary>
        public bool TryGetItem(InventoryGridVector gridVector, out InventoryItem item)
        {
            if(!HasInitialized)
            {
                TryInitialize();
            }

            if (GridCount > 0 && TryGetGrid(gridVector.index, out var grid))
            {
                if (grid.TryGetItem(gridVector.Coordinate, out item))
                {
                    return true;
                }
            }

            item = null;
            return false;
        }

        #endregion

        #region Set/Equip

        /// <summary>
        /// Places an item at an explicit position; LoadData uses it. A model is created and
        /// parented to the grid panel only when the grid shows models and the type has one. The
        /// item is equipped after placement when asked. It is added to the item list and parented
        /// under itemContainer even when grid is null.
        /// </summary>
        public void SetItem(InventoryItem item, InventoryGrid grid, Vector2Int gridPosition, int rotation, bool equip, bool select)
        {
            var parentActive = gameObject.activeSelf;

            item.SetOwner(oe);

            if (grid)
            {
                var placeGrid = grid.HasShowFlags(InventoryShowFlags.Model);
                var showCounter = grid.HasShowFlags(InventoryShowFlags.Icons) ? item.ItemType.ShowCounter : false;

                if (placeGrid && item.ItemType.Model)
                {
                    item.SetModel(controller.CreateModel(item));

                    var panel = grid.Panel;

                    item.Model.Pivot.SetParent(panel.RectTransform, true);
                    item.ShowModel(parentActive);
                }

                grid.PlaceItem(item, new InventoryGridVector(gridPosition, rotation), config.itemPlaceHeight);

                // The select argument fills TryEquipItem's findEquipSlot parameter, and swapping
                // is off.
                if(equip)
                {
                    TryEquipItem(item, select, false);
                }

                grid.UpdateQuantityCount();
            }

            items.AddItem(item);
            item.Transform.SetParent(itemContainer, true);
        }

        /// <summary>
        /// The same placement without equipping, with the grid taken from the vector's index. An
        /// index that does not resolve still adds the item to the list.
        /// </summary>
        public void PlaceItem(InventoryItem item, InventoryGridVector gridVector)
        {
            var parentActive = gameObject.activeSelf;

            item.SetOwner(oe);

            if (TryGetGrid(gridVector.index, out var grid))
            {
                var placeGrid = grid.HasShowFlags(InventoryShowFlags.Model);

                if (placeGrid && item.ItemType.Model)
                {
                    item.SetModel(controller.CreateModel(item));

                    var panel = grid.Panel;

                    item.Model.Pivot.SetParent(panel.RectTransform, true);
                    item.ShowModel(parentActive);
                }

                grid.PlaceItem(item, gridVector, config.itemPlaceHeight);
            }

            items.AddItem(item);
            item.Transform.SetParent(itemContainer, true);
        }

        /// <summary>
        /// Try and add an item into the player inventory.
        /// </summary>
        /// <param name="item">The item that we are adding.</param>
        /// <param name="logAction">Log the UI action of this item, should be false on initialization.</param>
        /// <returns></returns>
        public ItemTransferResult TryAddItem(InventoryItem item, InventoryOperationFlags addFlags, bool logAction)
        {
            // Wrapper that discards the remainder item.
            return TryAddItem(item, addFlags, logAction, out var _);
        }

        /// <summary>
        /// This overridden entry point logs pickups by default.
        /// </summary>
        public override ItemTransferResult TryAddItem(InventoryItem item, InventoryOperationFlags addFlags, out InventoryItem remainderItem)
        {
            return TryAddItem(item, addFlags, true, out remainderItem);
        }

        /// <summary>
        /// Tries in order: shapeless items and keys bypass grids; otherwise a grid is chosen, a
        /// full equip grid may swap out its last item, the item tops up existing stacks, variants
        /// may combine, and the rest goes in the first free cell or replaces an equipped item.
        /// Anything not completed is dropped under the Drop flag, or destroyed if already listed.
        /// The result reports Complete, Partial or None; remainderItem holds what is left.
        /// </summary>
        public ItemTransferResult TryAddItem(InventoryItem item, InventoryOperationFlags addFlags, bool logAction, out InventoryItem remainderItem)
        {
            var result = ItemTransferResult.None;

            var itemType = item.ItemType;
            var itemGroup = item.ItemGroup;
            var equipType = item.EquipType;
            var infiniteQuantity = item.InfiniteQuantity;
            var equipOperation = addFlags.HasOperationFlag(InventoryOperationFlags.Equip);
            var selectOperation = addFlags.HasOperationFlag(InventoryOperationFlags.Select);
            // Equipping without a luggage case forces swapping, since there is no storage to fall
            // back on; the displaced item is then dropped below.
            var swapOperation = addFlags.HasOperationFlag(InventoryOperationFlags.Swap) || (!player.Equipment.HasLuggageCase && equipOperation);
            var dropOperation = addFlags.HasOperationFlag(InventoryOperationFlags.Drop);
            var equipEquipGrid = false;
            // Storage grids are considered only when the item is storable and a luggage case is
            // owned.
            var itemCanStore = item.CanBeStored && player.Equipment.HasLuggageCase;
            var showModel = false;
            var itemSubGroup = item.SubGroupIndex;
            var itemQuantity = item.Quantity;

            // Starts as the incoming item, so callers see it unchanged when nothing is placed.
            remainderItem = item;

            // A zero grid shape or a key bypasses grids. A key whose KeyID matches an existing key
            // adds its quantity to that key, and the incoming object is destroyed. Other shapeless
            // types return None if the type is already listed; otherwise they are added, written
            // to the journal, and selected on request.
            if (itemType.GridShape == Vector2Int.zero || itemGroup == ItemGroups.Keys)
            {
                if(itemGroup == ItemGroups.Keys)
                {
                    if (logAction)
                    {
                        LogItemPickupAction(item, 5.5f);
                    }

                    if (items.TryGetKey(item.KeyID, out var foundKey))
                    {
                        foundKey.ModifyQuantity(item.Quantity);
                        DestroyItem(item);

                        result = ItemTransferResult.Complete;
                        return result;
                    }
                }
                else if (items.HasItemType(itemType))
                {
                    return result;
                }

                item.SetOwner(oe);
                item.Transform.SetParent(itemContainer, true);

                items.AddItem(item);

                if(player.Equipment.TryGetOrCreateJournal(out var journal))
                {
                    journal.AddItem(item);
                }

                if (selectOperation)
                {
                    player.Equipment.TrySelectItem(item);
                }

                result = ItemTransferResult.Complete;
                return result;
            }

            if (TryFindGrid(item, equipType, swapOperation, itemCanStore, out var grid))
            {
                // True only when equipping into a grid whose type is exactly Equip; it later
                // decides whether the placed item gets equipped.
                equipEquipGrid = equipOperation && grid.GridType == InventoryGridTypeFlags.Equip;

                // A full equip grid with swapping allowed displaces its last item. Without a
                // luggage case, that item is dropped with logging. Otherwise it moves into
                // storage, preferring the incoming item's grid vector, and is dropped only if that
                // fails and Drop is set.
                if (grid.IsGridType(InventoryGridTypeFlags.Equip) && !grid.AllowItemCount(grid.ItemCount + 1) && swapOperation)
                {
                    var swapItem = grid.LastItem;

                    if (swapItem)
                    {
                        if (!player.Equipment.HasLuggageCase)
                        {
                            TryDropItem(swapItem, true, out var _);
                        }
                        else if (!TryPlaceItemIntoGrid(swapItem, InventoryGridTypeFlags.Storage, item.GridVector) && dropOperation)
                        {
                            DropItem(swapItem);
                        }
                    }
                }

                // Tops up existing stacks of the same type. Example: incoming 15 with a found
                // stack that has 10 free moves 10 and returns Partial. The loop then looks for
                // another stack; if none has space, the remaining 5 are placed as a new item. A
                // Complete transfer destroys the emptied incoming item.
                while (item.Quantity > 0 && (item.IsStackable || item.HasVariants) && grid.TryGetFirstItemWithSpace(itemType, true, out InventoryItem foundItem))
                {
                    result = TransferQuantity(item, foundItem);

                    grid.UpdateQuantityCount();

                    if (result == ItemTransferResult.Complete)
                    {
                        controller.DestroyItem(item.ItemGrid, item);
                        remainderItem = null;
                        return result;
                    }
                }

                // Variant items with the Combine flag and AutoCombine may merge with a combinable
                // item on the grid. Only a Complete result returns here; a partial combine
                // continues to placement.
                if (item.HasVariants && addFlags.HasFlag(InventoryOperationFlags.Combine))
                {
                    if (item.AutoCombine && grid.FindCombinableItem(item, out var combinedItem))
                    {
                        result = controller.CombineItem(grid, item, combinedItem, out remainderItem);

                        if (result == ItemTransferResult.Complete)
                        {
                            return result;
                        }
                    }
                }

                // Places the remainder in the first free cell. A model is created if missing and
                // parented, hidden, to the grid panel. An AutoBind item may take any free shortcut
                // slot; otherwise it only fills a slot already bound to its type. The item is
                // equipped when equipEquipGrid is set.
                if (grid.GetFirstAvailablePlace(item, out InventoryGridVector gridPosition))
                {
                    var placeGrid = grid.HasShowFlags(InventoryShowFlags.Model);
                    var showCounter = grid.HasShowFlags(InventoryShowFlags.Icons) ? item.ItemType.ShowCounter : false;

                    item.SetOwner(oe);

                    if (placeGrid && itemType.Model)
                    {
                        if(!item.Model)
                        {
                            item.SetModel(controller.CreateModel(item));
                        }

                        item.ShowModel(showModel);

                        var panel = grid.Panel;

                        item.Model.Pivot.SetParent(panel.RectTransform, true);
                    }

                    grid.PlaceItem(item, gridPosition, config.itemPlaceHeight);

                    if (item.CanBindShortcut)
                    {
                        if(item.AutoBind)
                        {
                            TryBindToAvailableShortcut(item);
                        }
                        else TryBindItemByItemType(item);
                    }

                    if (equipEquipGrid)
                    {
                        TryEquipItem(item, false, false);
                    }

                    items.AddItem(item);
                    item.Transform.SetParent(itemContainer, true);

                    grid.UpdateQuantityCount();

                    result = ItemTransferResult.Complete;

                    return result;
                }
                else if (equipEquipGrid && grid.AllowReplaceOnEquip)
                {
                    EquipAndReplaceItem(item);
                    items.AddItem(item);
                    item.Transform.SetParent(itemContainer, true);

                    grid.UpdateQuantityCount();

                    result = ItemTransferResult.Complete;                   
                    return result;
                }
            }
            else if (itemType.ContainerItemType)
            {
                var filter = InventoryFilterParams.Default;
                filter.AddItemFlags(InventoryItemPropertyFlags.LoadedSpace);
                filter.loadedSpace = 1;

                if (TryFindItem(itemType.ContainerItemType, filter, out InventoryItem foundItem))
                {
                    result = TransferQuantityToLoadedQuantity(item, foundItem);

                    grid = foundItem.ItemGrid;

                    if(grid)
                    {
                        grid.UpdateQuantityCount();
                    }

                    if (result == ItemTransferResult.Complete)
                    {
                        DestroyItem(item);
                        remainderItem = null;
                    }
                }
            }

            // Reached by anything that did not return above.
            if (dropOperation)
            {
                DropItem(item);
            }
            else if (items.HasItem(item))
            {
                controller.DestroyItem(item.ItemGrid, item);
            }

            return result;
        }

        /// <summary>
        /// Adds a quantity of a type rather than an existing item. Stackable types first fill
        /// stacks already in the list. The rest is split into new items of at most StackCountMax,
        /// each added through TryAddItem, stopping at the first one that is not Complete. Example:
        /// 25 of a type with a maximum of 10, and one stack with 4 free, gives 4 to that stack and
        /// then new items of 10, 10 and 1.
        /// </summary>
        public override ItemTransferResult TryAddItemType(InventoryItemConfig itemType, int quantity, int loadedQuantity, int loadedType, string keyId, out int remainderCount)
        {
            var result = ItemTransferResult.None;
            var spawnQuantity = 0;
            var originalQuantity = quantity;

            if (itemType.IsStackable)
            {
                while (quantity > 0 && items.TryGetItemTypeWithSpace(itemType, 1, out InventoryItem foundItem))
                {
                    spawnQuantity = Mathf.Min(quantity, foundItem.StackSpace);
                    foundItem.ModifyQuantity(spawnQuantity);

                    quantity -= spawnQuantity;
                }

                // quantity is exactly zero here, since each step adds at most what remains.
                if (quantity <= 0)
                {
                    result = ItemTransferResult.Complete;
                    remainderCount = quantity;
                    return result;
                }
            }

            while (quantity > 0)
            {
                var item = CreateItem(itemType);

                spawnQuantity = Mathf.Min(quantity, item.StackCountMax);

                // Every new item receives the full loadedQuantity, not a share of it.
                item.SetQuantity(spawnQuantity, loadedQuantity);

                // loadedType is an index resolved through the weapon's ammo types.
                if(itemType.Weapon && itemType.Weapon.TryGetAmmoType(loadedType, out var ammoType))
                {
                    item.SetLoadedType(ammoType.ItemType);
                }

                item.SetKeyId(keyId);

                quantity -= spawnQuantity;

                // A failed add returns whatever that item still holds to the remainder, then
                // stops.
                if (TryAddItem(item, InventoryOperationFlags.Add, out var _) != ItemTransferResult.Complete)
                {
                    quantity += item.Quantity;
                    break;
                }
            }

            // None when nothing was added, Partial when some was, Complete when all was. A
            // starting quantity of zero returns Complete.
            if (quantity > 0 && quantity < originalQuantity)
            {
                result = ItemTransferResult.Partial;
            }
            else if (quantity <= 0)
            {
                result = ItemTransferResult.Complete;
            }

            remainderCount = quantity;
            return result;
        }

        /// <summary>
        /// Moves quantity from source into target's free stack space. An infinite source fills the
        /// target, and an infinite target absorbs the whole source; both report Partial. Otherwise,
        /// example: 7 into 3 free space moves 3, leaves 4, Partial. 3 into 5 free space gives
        /// Complete, and no free space gives None.
        /// </summary>
        public ItemTransferResult TransferQuantity(InventoryItem source, InventoryItem target)
        {
            var result = ItemTransferResult.None;

            if(source.InfiniteQuantity)
            {
                target.ModifyQuantity(target.StackSpace);

                result = ItemTransferResult.Partial;
            }
            else if(target.InfiniteQuantity)
            {
                source.ModifyQuantity(-source.Quantity);

                result = ItemTransferResult.Partial;
            }
            else
            {
                var transferQuantity = Mathf.Min(source.Quantity, target.StackSpace);

                if (transferQuantity > 0)
                {
                    source.ModifyQuantity(-transferQuantity);
                    target.ModifyQuantity(transferQuantity);

                    result = source.Quantity > 0 ? ItemTransferResult.Partial : ItemTransferResult.Complete;
                }
            }

            return result;
        }

        /// <summary>
        /// Loads source quantity into the target's loaded space and sets the target's loaded type
        /// to the source type. Example: 5 into a target with 2 loaded space moves 2, the source
        /// keeps 3, and the result is Partial.
        /// </summary>
        public ItemTransferResult TransferQuantityToLoadedQuantity(InventoryItem source, InventoryItem target)
        {
            var result = ItemTransferResult.None;

            var transferQuantity = Mathf.Min(source.Quantity, target.LoadedCountSpace);

            if (transferQuantity > 0)
            {
                source.ModifyQuantity(-transferQuantity);
                target.ModifyLoadedQuantity(transferQuantity);
                target.SetLoadedType(source.ItemType);

                result = source.Quantity > 0 ? ItemTransferResult.Partial : ItemTransferResult.Complete;
            }

            return result;
        }

        /// <summary>
        /// True when any grid accepts the type and CanFitShape reports that its shape fits.
        /// </summary>
        public override bool CanFitItemType(InventoryItemConfig itemType)
        {
            if(GridCount > 0)
            {
                for (int i = 0; i < GridCount; i++)
                {
                    var gridRef = gridList[i];

                    if(gridRef.AllowItemType(itemType))
                    {
                        if(gridRef.CanFitShape(itemType.GridShape, true))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        private void SwapUntilFit(InventoryItem item, InventoryGrid targetGrid)
        {
            var sourceGrid = item.ItemGrid;
            var gridVector = InventoryGridVector.zero;

            if (sourceGrid)
            {
                if (sourceGrid.GridType == InventoryGridTypeFlags.Storage)
                {
                    gridVector = new InventoryGridVector(item.GridPosition, item.RotatedIndex);
                }

                sourceGrid.RemoveItem(item);
            }
                
            // Max count is -1, it does not have a max item allowance.
            if(targetGrid.MaxItemCount != -1 && (targetGrid.ItemCount + 1) > targetGrid.MaxItemCount)
            {
                var swapItem = targetGrid.LastItem;

                if(swapItem)
                {
                    targetGrid.RemoveItem(swapItem);

                    if(swapItem.CanBeStored && TryFindGrid(InventoryGridTypeFlags.Storage, out var storageGrid) && targetGrid != storageGrid)
                    {
                        if (storageGrid.CanAddItemAt(gridVector, swapItem) || storageGrid.GetFirstAvailablePlace(swapItem, out gridVector))
                        {
                            storageGrid.PlaceItem(swapItem, gridVector, config.itemPlaceHeight);

                            return;
                        }
                    }

                    DropItem(swapItem);
                }
            }
        }

        /// <summary>
        /// Moves an item into the first grid of the given type other than its current one. It
        /// prefers gridVector and falls back to the first free place, which overwrites gridVector.
        /// The item leaves its old grid and is unequipped. Returns false for a null item, no such
        /// grid, the same grid, or no room.
        /// </summary>
        private bool TryPlaceItemIntoGrid(InventoryItem item, InventoryGridTypeFlags gridType, InventoryGridVector gridVector)
        {
            var success = false;

            if (item)
            {
                var originGrid = item.ItemGrid;

                if (TryFindGrid(gridType, out var charBagGrid) && charBagGrid != originGrid)
                {
                    if (charBagGrid.CanAddItemAt(gridVector, item) || charBagGrid.GetFirstAvailablePlace(item, out gridVector))
                    {
                        if(originGrid)
                        {
                            originGrid.RemoveItem(item);
                        }

                        charBagGrid.PlaceItem(item, gridVector, ItemPlaceHeight);
                        UnequipItem(item);
                        success = true;
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Positive values add, negative values remove, and zero returns None.
        /// </summary>
        public override ItemTransferResult ModifyItemQuantity(InventoryItemConfig itemConfig, int value)
        {
            return ModifyItemQuantity(itemConfig, value, InventoryFilterParams.Default);
        }

        public override ItemTransferResult ModifyItemQuantity(InventoryItemConfig itemConfig, int value, InventoryFilterParams searchParams)
        {
            var result = ItemTransferResult.None;

            if (value > 0)
            {
                result = AddItemQuantity(itemConfig, value, searchParams);
            }
            else if (value < 0)
            {
                result = RemoveItemQuantity(itemConfig, value, searchParams);
            }

            return result;
        }

        /// <summary>
        /// Adds only through the storage grid. A storable type tops up its first matching item, or
        /// creates new placed items. A container type adds to the loaded quantity of the first
        /// container with loaded space. The loop stops when a found item has no room, nothing more
        /// fits, or the type is neither storable nor has a container type. Example: adding 15 with
        /// no existing item and a stack maximum of 10 creates an item of 10 and carries 5 into the
        /// next pass.
        /// </summary>
        public override ItemTransferResult AddItemQuantity(InventoryItemConfig itemConfig, int value, InventoryFilterParams filter)
        {
            if (value < 0)
            {
                return RemoveItemQuantity(itemConfig, Mathf.Abs(value), filter);
            }

            var result = ItemTransferResult.None;
            var itemGroup = itemConfig.ItemGroup;
            var foundItem = (InventoryItem)null;
            var grid = (InventoryGrid)null;
            var lastQuantity = 0;
            var maxItemQuantity = 0;
            var added = 0;
            var remainder = value;
            var useItemFlags = filter.AllowVariants;

            if (TryFindGrid(InventoryGridTypeFlags.Storage, out grid))
            {
                while (remainder > 0)
                {
                    if (itemConfig.CanBeStored)
                    {
                        if (grid.TryGetFirstItem(itemConfig, filter, out foundItem))
                        {
                            lastQuantity = foundItem.Quantity;
                            maxItemQuantity = foundItem.StackCountMax - lastQuantity;
                            added = Mathf.Min(remainder, maxItemQuantity);

                            // A full first match ends the loop with the remainder unplaced; no
                            // other item is searched for.
                            if (added <= 0)
                            {
                                break;
                            }

                            foundItem.ModifyQuantity(added);
                            remainder -= added;

                            result = remainder > 0 ? ItemTransferResult.Partial : ItemTransferResult.Complete;
                        }
                        else
                        {
                            if (!grid.CanFitShape(itemConfig.GridShape, true))
                            {
                                break;
                            }

                            var gridVector = default(InventoryGridVector);

                            // The new entity is created under itemContainer, and is placed only if
                            // a free place exists.
                            if (itemConfig.CreateEntity<EntityBehaviour>(itemContainer.position, itemContainer.rotation, itemContainer).TryGetComponent(out foundItem)
                                && grid.GetFirstAvailablePlace(foundItem, out gridVector))
                            {
                                var gridPanel = grid.Panel;

                                foundItem.SetModel(controller.CreateModel(foundItem));
                                foundItem.Model.Pivot.SetParent(gridPanel.RectTransform, true);

                                grid.PlaceItem(foundItem, gridVector, config.itemPlaceHeight);
                                foundItem.SetOwner(oe);
                                items.AddItem(foundItem);

                                maxItemQuantity = foundItem.StackCountMax;
                                added = Mathf.Min(remainder, maxItemQuantity);

                                // The quantity is set after placement, once the model and owner
                                // are set up.
                                foundItem.SetQuantity(added);
                                remainder -= added;

                                result = remainder > 0 ? ItemTransferResult.Partial : ItemTransferResult.Complete;
                            }
                            else break;
                        }
                    }
                    else if (itemConfig.ContainerItemType)
                    {
                        filter.loadedSpace = 1;
                        filter.AddItemFlags(InventoryItemPropertyFlags.LoadedSpace);

                        if (grid.TryGetFirstItem(itemConfig.ContainerItemType, filter, out foundItem))
                        {
                            maxItemQuantity = foundItem.LoadedCountSpace;
                            added = Mathf.Min(remainder, maxItemQuantity);

                            if (added <= 0)
                            {
                                break;
                            }

                            foundItem.ModifyLoadedQuantity(added);
                            remainder -= added;

                            result = remainder > 0 ? ItemTransferResult.Partial : ItemTransferResult.Complete;
                        }
                        else break;
                    }
                    else break;
                }
            }

            return result;
        }

        public ItemTransferResult RemoveItemQuantity(InventoryItemConfig itemConfig, int value)
        {
            return RemoveItemQuantity(itemConfig, value, InventoryFilterParams.Default);
        }

        /// <summary>
        /// Subtracts from matching items one at a time until the amount is met or no match remains.
        /// Emptied items are removed from the list and grid and destroyed through the controller.
        /// The sign of value is ignored. Example: removing 12 from stacks of 5 and 10 empties and
        /// destroys the 5 (Partial, 7 left), then leaves 3 in the second (Complete).
        /// </summary>
        public override ItemTransferResult RemoveItemQuantity(InventoryItemConfig itemConfig, int value, InventoryFilterParams searchParams)
        {
            var result = ItemTransferResult.None;
            var foundItem = (InventoryItem)null;
            var itemSubtraction = 0;
            var quantity = Mathf.Abs(value);

            while (quantity > 0 && TryFindItem(itemConfig, searchParams, out foundItem))
            {
                itemSubtraction = Mathf.Min(foundItem.Quantity, quantity);
                foundItem.ModifyQuantity(-itemSubtraction);

                if(itemSubtraction != 0 && foundItem.ItemGrid)
                {
                    foundItem.ItemGrid.UpdateQuantityCount();
                }

                if (foundItem.Quantity <= 0)
                {
                    items.RemoveItem(foundItem);

                    var foundItemGrid = foundItem.ItemGrid;

                    foundItemGrid.ClearGridPoints(foundItem);
                    foundItemGrid.RemoveItem(foundItem);
                    controller.DestroyItem(foundItemGrid, foundItem);
                }

                quantity -= itemSubtraction;

                if (quantity > 0)
                {
                    result = ItemTransferResult.Partial;
                }
                else
                {
                    result = ItemTransferResult.Complete;
                }
            }

            return result;
        }

        /// <summary>
        /// Takes the item out of the list and its grid and hides its model, without destroying
        /// anything; dropping calls this before creating a pickup.
        /// </summary>
        public override void ClearItem(InventoryItem item)
        {
            base.RemoveItem(item);

            item.ShowModel(false);

            var grid = item.ItemGrid;

            if (grid)
            {
                grid.ClearGridPoints(item);
                grid.RemoveItem(item);
            }
        }

        public override void RemoveItem(InventoryItem item)
        {
            base.RemoveItem(item);
        }

        /// <summary>
        /// Destroys an item and everything attached to it. A linked pickup not flagged Spawned is
        /// first re-parented under itemContainer. A shortcut bound to the item passes to another
        /// item of the slot's type when one exists; otherwise its item reference is cleared. The
        /// item then leaves the list and its grid, and its counter, model and own object are
        /// destroyed.
        /// </summary>
        public override void DestroyItem(InventoryItem item)
        {
            if(item.PickupLink)
            {
                if(!SaveLoadManager.HasSaveObjectFlags(item.PickupLink.gameObject, SaveObjectFlags.Spawned))
                {
                    item.PickupLink.Transform.SetParent(itemContainer);
                }
            }

            if(TryGetBoundShortcut(item, out var shortcut) && shortcut.IsBounded)
            {
                item.SetShortcutIndex(-1);
                shortcut.item = null;

                if (shortcut.itemType && TryFindItem(shortcut.itemType, out InventoryItem foundItem))
                {
                    shortcut.item = foundItem;
                    foundItem.SetShortcutIndex(shortcut.slot);
                }

                SetShortcut(shortcut.slot, shortcut);
            }

            if (items.HasItem(item))
            {
                RemoveItem(item);
            }

            var itemGrid = item.ItemGrid;

            if (itemGrid)
            {
                if(itemGrid.ContainsItem(item))
                {
                    itemGrid.ClearGridPoints(item);
                    itemGrid.RemoveItem(item);
                }

                itemGrid.ClearCellState(item);
            }

            if (item.Counter)
            {
                Destroy(item.Counter.gameObject);
            }

            if (item.Model)
            {
                Destroy(item.Model.gameObject);
            }

            Destroy(item.gameObject);
        }

        #endregion

        #region Shortcuts

        /// <summary>
        /// Does not check if the shortcut itemReference is null. Check when calling TryGetBoundItem().
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public bool HasShortcutBounded(int index)
        {
            // Indices outside 0 to 9 return false instead of throwing.
            return index >= 0 && index < itemShortcutCountMax ? itemShortcuts[index].IsBounded : false;
        }

        /// <summary>
        /// On failure, slot 0 is returned as a placeholder, so callers must check the result before
        /// using shortcut.
        /// </summary>
        public bool TryGetBoundShortcut(InventoryItem item, out ItemShortcut shortcut)
        {
            // Linear search here since we only have at max 10 shortcuts.
            for (int i = 0; i < itemShortcutCountMax; i++)
            {
                if (itemShortcuts[i].IsBounded && itemShortcuts[i].item == item)
                {
                    shortcut = itemShortcuts[i];
                    return true;
                }
            }

            shortcut = itemShortcuts[0];
            return false;
        }

        /// <summary>
        /// Returns the first shortcut match by the provided item type.
        ///
        /// This shortcut could be bound to a bounded nor unbounded item, but will bind to this item type.
        /// </summary>
        /// <param name="itemType"></param>
        /// <returns></returns>
        public bool TryGetBoundShortcut(InventoryItemConfig itemType, out ItemShortcut shortcut)
        {
            // Matches the type or any of its variants through IsTypeOrVariant; the lowest matching
            // slot wins.
            for (int i = 0; i < itemShortcutCountMax; i++)
            {
                shortcut = itemShortcuts[i];
                if (shortcut.IsBounded && shortcut.itemType && shortcut.itemType.IsTypeOrVariant(itemType))
                {
                    return true;
                }
            }

            shortcut = itemShortcuts[0];
            return false;
        }

        /// <summary>
        /// With itemTypeOnly, only type slots holding no concrete item qualify, so a new item can
        /// claim them.
        /// </summary>
        public bool TryGetBoundShortcut(InventoryItemConfig itemType, bool itemTypeOnly, out ItemShortcut shortcut)
        {
            for (int i = 0; i < itemShortcutCountMax; i++)
            {
                shortcut = itemShortcuts[i];
                if (shortcut.IsBounded && shortcut.itemType && shortcut.itemType.IsTypeOrVariant(itemType))
                {
                    if (!itemTypeOnly || shortcut.item == null)
                    {
                        return true;
                    }
                }
            }

            shortcut = itemShortcuts[0];
            return false;
        }

        /// <summary>
        /// False for out-of-range slots.
        /// </summary>
        public bool IsShortcutBoundToItem(InventoryItem item, int slot)
        {
            if (slot >= 0 && slot < itemShortcutCountMax)
            {
                var shortcut = itemShortcuts[slot];

                return shortcut.IsBounded && shortcut.item == item;
            }

            return false;
        }


        /// <summary>
        /// Uses exact type equality, so variants do not match here, unlike TryGetBoundShortcut.
        /// </summary>
        public bool IsItemTypeBounded(InventoryItemConfig itemType)
        {
            for (int i = 0; i < itemShortcutCountMax; i++)
            {
                if (itemShortcuts[i].IsBounded && itemShortcuts[i].itemType == itemType)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// shortcut is returned for any valid index, even an unbound one; the bool reports whether
        /// it is bound.
        /// </summary>
        public bool TryGetBoundShortcut(int index, out ItemShortcut shortcut)
        {
            if (index >= 0 && index < itemShortcutCountMax)
            {
                shortcut = itemShortcuts[index];

                return shortcut.IsBounded;
            }

            shortcut = itemShortcuts[0];
            return false;
        }

        /// <summary>
        /// Fills a type-only slot lazily: the first item of that type found is stored in the slot,
        /// written back, and given the slot index.
        /// </summary>
        public bool TryGetBoundItem(int index, out InventoryItem item)
        {
            if (TryGetBoundShortcut(index, out var shortcut))
            {
                if (shortcut.item)
                {
                    item = shortcut.item;
                    return true;
                }
                else if (shortcut.itemType && TryFindItem(shortcut.itemType, out item))
                {
                    shortcut.item = item;

                    item.SetShortcutIndex(index);
                    SetShortcut(index, shortcut);

                    return true;
                }
            }

            item = null;
            return false;
        }

        /// <summary>
        /// Try and find an item with the same item type, if not try and bind to the first available slot.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool TryBindToAvailableShortcut(InventoryItem item)
        {
            // Tries in order: refuse when every slot is counted as used; honor the item's
            // BindTargetSlot if that slot is free; fill a slot already bound to the type with no
            // item; otherwise take the first free slot from index 1 upward.
            if (itemShortcutCount >= itemShortcutCountMax)
            {
                return false;
            }

            // Manual bind from item controller.
            if (item.BindTargetSlot != -1)
            {
                if (!HasShortcutBounded(item.BindTargetSlot))
                {
                    BindShortcut(item, item.BindTargetSlot);
                    return true;
                }
            }

            if (TryGetBoundShortcut(item.ItemType, true, out ItemShortcut shortcutItemType))
            {
                shortcutItemType.item = item;

                item.SetShortcutIndex(shortcutItemType.slot);
                SetShortcut(shortcutItemType.slot, shortcutItemType);
            }
            else if (TryGetFirstUnboundedIndex(out int index))
            {
                BindShortcut(item, index);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only fills an existing type slot that has no concrete item; it never claims a new slot.
        /// </summary>
        public bool TryBindItemByItemType(InventoryItem item)
        {
            if (TryGetBoundShortcut(item.ItemType, out var itemTypeShortcut) && itemTypeShortcut.item == null)
            {
                itemTypeShortcut.item = item;

                item.SetShortcutIndex(itemTypeShortcut.slot);
                SetShortcut(itemTypeShortcut.slot, itemTypeShortcut);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Try find an item based on either the source, or destination item type.
        /// 
        /// i.e. find from the item reference, and find with the item type reference if the item reference is null.
        /// </summary>
        /// <param name="shortcut"></param>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool TryFindShortcutItem(ItemShortcut shortcut, out InventoryItem item)
        {
            // Unlike TryGetBoundItem, a found item is not written back into the slot.
            if(shortcut.item)
            {
                item = shortcut.item;
                return true;
            }
            else if(shortcut.itemType && TryFindItem(shortcut.itemType, out item))
            {
                return true;
            }

            item = null;
            return false;
        }

        /// <summary>
        /// Scanning starts at slot 1, so slot 0 is never offered here.
        /// </summary>
        public bool TryGetFirstUnboundedIndex(out int index)
        {
            for (int i = 1; i < itemShortcutCountMax; i++)
            {
                if (!itemShortcuts[i].IsBounded)
                {
                    index = i;
                    return true;
                }
            }

            index = -1;
            return false;
        }

        /// <summary>
        /// Walks forward from index, wrapping from 9 to 0, and returns the first bound slot not
        /// marked SkipOnScroll. Example: starting from 7, with slot 8 bound but skipped and slot 2
        /// bound, it checks 8, 9, 0 and 1, then returns 2. A start of -1 scans 0 to 9 without
        /// wrapping.
        /// </summary>
        public bool TryGetNextBoundedShortcut(int index, out ItemShortcut shortcut)
        {
            if (itemShortcutCount > 0)
            {
                var itemIndexStart = index;

                 while(TryGetNextShortcutIndex(itemIndexStart, index, out index))
                {
                    shortcut = itemShortcuts[index];

                    if (shortcut.IsBounded && !shortcut.SkipOnScroll)
                    {
                        return true;
                    }

                    if (itemIndexStart == -1 && index >= itemShortcutCountMax - 1)
                    {
                        break;
                    }
                }
            }

            shortcut = itemShortcuts[0];
            return false;
        }

        /// <summary>
        /// Returns false when the walk comes back to its start, or when a -1 start would wrap past
        /// 9.
        /// </summary>
        private bool TryGetNextShortcutIndex(int startIndex, int index, out int result)
        {
            index++;

            if (index > 9)
            {
                if (startIndex == -1)
                {
                    result = index;
                    return false;
                }

                index = 0;
            }

            result = index;

            if (result == startIndex)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Item-based forward walk that checks the bound item's own SkipOnScroll. Example: starting
        /// from 3, the loop visits 4 to 9 and then 0 to 2, stopping before the next index would
        /// equal the start.
        /// </summary>
        public bool TryGetNextBoundedItem(int index, out InventoryItem item)
        {
            if(itemShortcutCount > 0)
            {
                var i = index;

                if(i > 9)
                {
                    i = 0;
                }

                while ((index != -1 && (i + 1) % itemShortcutCountMax != index % itemShortcutCountMax) || (index == -1 && i + 1 < 9))
                {
                    i++;

                    if(i > 9)
                    {
                        i = 0;
                    }

                    var shortcut = itemShortcuts[i];

                    if (shortcut.IsBounded && shortcut.item && !shortcut.item.SkipOnScroll)
                    {
                        item = shortcut.item;
                        return true;
                    }
                }
            }

            item = null;
            return false;
        }

        /// <summary>
        /// Backward counterpart. Starting from 4, it checks 3, 2, 1, 0 and then 9 down to 5,
        /// stopping on reaching 4 again. A -1 start begins at 9.
        /// </summary>
        public bool TryGetPreviousBoundedShortcut(int index, out ItemShortcut shortcut)
        {
            if(itemShortcutCount > 0)
            {
                var itemIndexStart = index;

                while(TryGetPreviousShortcutIndex(itemIndexStart, index, out index))
                {
                    shortcut = itemShortcuts[index];

                    if(shortcut.IsBounded && !shortcut.SkipOnScroll)
                    {
                        return true;
                    }
                }
            }

            shortcut = itemShortcuts[0];
            return false;
        }

        /// <summary>
        /// Example: starting from 4, the loop visits 3 down to 0 and then 9 down to 5. A negative
        /// index starts from the top slot and walks down.
        /// </summary>
        public bool TryGetPreviousBoundedItem(int index, out InventoryItem item)
        {
            if (itemShortcutCount > 0)
            {
                var i = index;

                if (i < 0)
                {
                    i = 9;
                }

                while ((index != -1 && (i + itemShortcutCountMax - 1) % itemShortcutCountMax != index) || (index == -1 && i - 1 >= 0))
                {
                    i--;

                    if(i < 0)
                    {
                        i = 9;
                    }

                    var shortcut = itemShortcuts[i];

                    if (shortcut.IsBounded && shortcut.item && !shortcut.item.SkipOnScroll)
                    {
                        item = shortcut.item;
                        return true;
                    }
                }
            }

            item = null;
            return false;
        }

        /// <summary>
        /// Returns false on reaching the start, or on reaching slot 0 for a -1 start.
        /// </summary>
        private bool TryGetPreviousShortcutIndex(int startIndex, int index, out int result)
        {
            index--;

            if (index < 0)
            {
                index = 9;
            }

            result = index;

            if (result == startIndex || (startIndex == -1 && index == 0))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns false only when the item already sits in this slot. An item bound elsewhere
        /// swaps slots when swapping is allowed and both slots are bound. Otherwise the target slot
        /// and every other slot holding the item are cleared before binding. Ammo binds together
        /// with its type, so the slot can later be refilled by another item of that ammo type.
        /// </summary>
        public bool BindShortcut(InventoryItem item, int slot, bool allowSwap)
        {
            // Do nothing if the shortcut is already bounded.
            if(IsShortcutBoundToItem(item, slot))
            {
                return false;
            }

            var itemBoundIndex = -1;

            if(item.ShortcutIndex != -1)
            {
                itemBoundIndex = item.ShortcutIndex;
            }

            var isAmmo = item.ItemGroup == ItemGroups.Ammo;
            var itemType = isAmmo ? item.ItemType : null;

            if (allowSwap && itemBoundIndex != -1 && TrySwapShortcuts(itemBoundIndex, slot))
            {
                return true;
            }

            // Remove any shortcuts on this index, and any present shortcut bind for this raw item.
            ClearShortcut(slot);
            // Clearing first keeps one item in at most one slot and keeps itemShortcutCount
            // accurate before the new bind adds to it.
            ClearShortcuts(item);

            if (isAmmo)
            {
                BindShortcut(item, itemType, slot);
            }
            else BindShortcut(item, slot);

            return true;
        }

        /// <summary>
        /// The count rises only for a slot that was unbound, so rebinding an occupied slot keeps it
        /// correct. Out-of-range slots are ignored.
        /// </summary>
        public void BindShortcut(InventoryItem item, int slot)
        {
            if (slot >= 0 && slot < itemShortcutCountMax)
            {
                if(!itemShortcuts[slot].IsBounded)
                {
                    itemShortcutCount++;
                }

                itemShortcuts[slot].Bind(item);

                item.SetShortcutIndex(slot);
            }
        }

        public void BindShortcut(InventoryItem item, InventoryItemConfig itemType, int slot)
        {
            if (slot >= 0 && slot < itemShortcutCountMax)
            {
                if (!itemShortcuts[slot].IsBounded)
                {
                    itemShortcutCount++;
                }

                itemShortcuts[slot].Bind(item, itemType);

                item.SetShortcutIndex(slot);
            }
        }

        /// <summary>
        /// Type-only binding: no item's ShortcutIndex changes until an item is found for the slot
        /// later.
        /// </summary>
        public void BindShortcut(int index, InventoryItemConfig itemType)
        {
            if (index >= 0 && index < itemShortcutCountMax)
            {
                if (!itemShortcuts[index].IsBounded)
                {
                    itemShortcutCount++;
                }

                itemShortcuts[index].Bind(itemType);
            }
        }

        /// <summary>
        /// Writes a modified shortcut back into the array; out-of-range slots are ignored.
        /// </summary>
        private void SetShortcut(int slot, ItemShortcut shortcut)
        {
            if (slot >= 0 && slot < itemShortcutCountMax)
            {
                itemShortcuts[slot] = shortcut;
            }
        }

        /// <summary>
        /// Exchanges the item and type bindings of two slots. Both must already be bound; otherwise
        /// nothing changes.
        /// </summary>
        private bool TrySwapShortcuts(int slot1, int slot2)
        {
            if(TryGetBoundShortcut(slot1, out var shortcutSwap) && TryGetBoundShortcut(slot2, out var shortcutTarget))
            {
                // Get shortcuts.
                var itemSwap = shortcutSwap.item;
                var itemTypeSwap = shortcutSwap.itemType;
                var itemTarget = shortcutTarget.item;
                var itemTypeTarget = shortcutTarget.itemType;

                // assign shortcut items to target items.
                if (itemTypeTarget)
                {
                    shortcutSwap.Bind(itemTarget, itemTypeTarget);
                }
                else shortcutSwap.Bind(itemTarget);

                if (itemTypeSwap)
                {
                    shortcutTarget.Bind(itemSwap, itemTypeSwap);
                }
                else shortcutTarget.Bind(itemSwap);

                // assign to index.
                SetShortcut(slot1, shortcutSwap);
                SetShortcut(slot2, shortcutTarget);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Binds the first item found of the type into the first slot bound to that type, replacing
        /// any item the slot already held.
        /// </summary>
        public bool TryFindItemToItemTypeBind(InventoryItemConfig itemType, out InventoryItem foundItem)
        {
            if(TryGetBoundShortcut(itemType, out var shortcut) && TryFindItem(itemType, out foundItem))
            {
                foundItem.SetShortcutIndex(shortcut.slot);
                shortcut.item = foundItem;

                SetShortcut(shortcut.slot, shortcut);

                return true;
            }

            foundItem = null;
            return false;
        }

        private bool TryBindFromItemToType(InventoryItem item)
        {
            var itemCleared = false;

            if (TryGetBoundShortcut(item, out var shortcut) && shortcut.IsBounded)
            {
                item.SetShortcutIndex(-1);

                shortcut.item = null;

                if (shortcut.itemType && TryFindItem(shortcut.itemType, out InventoryItem foundItem))
                {
                    shortcut.item = foundItem;

                    foundItem.SetShortcutIndex(shortcut.slot);

                    itemCleared = true;
                }

                SetShortcut(shortcut.slot, shortcut);
            }

            return itemCleared;
        }

        /// <summary>
        /// Clears every slot holding the item and resets the item's ShortcutIndex; null is ignored.
        /// </summary>
        public void ClearShortcuts(InventoryItem item)
        {
            if(item == null)
            {
                return;
            }

            for (int i = 0; i < itemShortcutCountMax; i++)
            {
                if (itemShortcuts[i].IsBounded && itemShortcuts[i].item == item)
                {
                    item.SetShortcutIndex(-1);
                    itemShortcuts[i].Clear();

                    itemShortcutCount--;
                }
            }
        }

        /// <summary>
        /// Clears slots bound to exactly this type; variants are not matched.
        /// </summary>
        public void ClearShortcuts(InventoryItemConfig itemType)
        {
            if (itemType == null)
            {
                return;
            }

            for (int i = 0; i < itemShortcutCountMax; i++)
            {
                if (itemShortcuts[i].IsBounded && itemShortcuts[i].itemType == itemType)
                {
                    itemShortcuts[i].Clear();

                    itemShortcutCount--;
                }
            }
        }

        /// <summary>
        /// Unbound or out-of-range indices are ignored.
        /// </summary>
        public void ClearShortcut(int index)
        {
            if(HasShortcutBounded(index))
            {
                var item = itemShortcuts[index].item;

                if (item)
                {
                    item.SetShortcutIndex(-1);
                }
                    

                itemShortcuts[index].Clear();
                itemShortcutCount--;
            }
        }

        #endregion

        #region Equip/Item Handling

        /// <summary>
        /// Equips the first item of a config. A shapeless type only returns the listed item,
        /// without equipping it. Otherwise a grid is chosen with swapping allowed, and its first
        /// item is equipped with Equip, Swap and Combine. Failing that, a storable type is taken
        /// from storage and also selected. The bool argument fills TryEquipItem's findEquipSlot
        /// parameter. The (T) cast throws InvalidCastException for an item of another type.
        /// </summary>
        public bool TryEquipItem<T>(InventoryItemConfig itemConfig, bool selectItem, out T item) where T : InventoryItem
        {
            var itemGroup = itemConfig.ItemGroup;
            var equipType = itemConfig.SubGroupIndex;

            if(itemConfig.GridShape == Vector2Int.zero)
            {
                if(items.TryGetItemType(itemConfig, out InventoryItem itemRef))
                {
                    item = (T)itemRef;
                }
                else item = null;

                return item != null;
            }

            if (TryFindGrid(itemConfig, true, out InventoryGrid foundGrid))
            {
                if(foundGrid.TryGetFirstItem(itemConfig, out item))
                {
                    TryEquipItem(item, selectItem, 
                        InventoryOperationFlags.Equip | InventoryOperationFlags.Swap | InventoryOperationFlags.Combine);

                    return true;
                }
                else if(itemConfig.CanBeStored && TryFindGrid(InventoryGridTypeFlags.Storage, out var storageGrid) && storageGrid != foundGrid)
                {
                    if(storageGrid.TryGetFirstItem(itemConfig, out item))
                    {
                        TryEquipItem(item, selectItem, 
                        InventoryOperationFlags.Equip | InventoryOperationFlags.Swap | InventoryOperationFlags.Combine | InventoryOperationFlags.Select);

                        return true;
                    }
                }
            }

            item = null;
            return false;
        }

        /// <summary>
        /// Always requests Equip, Select and Combine; adds Swap only when asked.
        /// </summary>
        public bool TryEquipItem(InventoryItem item, bool findEquipSlot, bool allowSwap)
        {
            var operationFlags = InventoryOperationFlags.Equip | InventoryOperationFlags.Select | InventoryOperationFlags.Combine;

            if (allowSwap)
            {
                operationFlags |= InventoryOperationFlags.Swap;
            }

            return TryEquipItem(item, findEquipSlot, operationFlags);
        }

        public bool TryEquipItem(InventoryItem item, bool findEquipSlot, InventoryOperationFlags operationFlags)
        {
            return TryEquipItem(item, findEquipSlot, operationFlags, false, false);
        }

        /// <summary>
        /// Refuses null items, items already equipped, and items the player equipment declines.
        /// With findEquipSlot, an item outside an equip grid moves to the best equip grid at
        /// position zero. When Swap is set and that grid holds items, its last item goes to storage
        /// at the moved item's old vector or the first free place, or is dropped under Drop.
        /// Equipping a weapon unequips the current one first, and Select draws the item.
        /// </summary>
        public bool TryEquipItem(InventoryItem item, bool findEquipSlot, InventoryOperationFlags operationFlags, bool instant, bool logAction)
        {
            if(item == null || item.IsEquipped || !player.Equipment.ShouldEquip(item))
            {
                return false;
            }

            var itemCategory = item.ItemGroup;
            var subGroupIndex = item.SubGroupIndex;
            var equipPosition = InventoryGridVector.zero;
            var itemGrid = item.ItemGrid;
            var equipType = item.EquipType;
            var existsInEquipGrid = itemGrid ? itemGrid.IsGridType(InventoryGridTypeFlags.Equip) : false;

            var equipOperation = operationFlags.HasOperationFlag(InventoryOperationFlags.Equip);
            var swapOperation = operationFlags.HasOperationFlag(InventoryOperationFlags.Swap);
            var dropOperation = operationFlags.HasOperationFlag(InventoryOperationFlags.Drop);
            var selectOperation = operationFlags.HasOperationFlag(InventoryOperationFlags.Select);

            if (findEquipSlot && !existsInEquipGrid && TryFindGrid(item, equipType, swapOperation, true, out var foundEquipGrid) && foundEquipGrid != itemGrid && foundEquipGrid.IsGridType(InventoryGridTypeFlags.Equip))
            {
                var swapPosition = item.GridVector;
                itemGrid.RemoveItem(item);

                if(foundEquipGrid.ItemCount > 0 && swapOperation)
                {
                    var swapItem = foundEquipGrid.LastItem;

                    if (swapItem)
                    {
                        foundEquipGrid.SetCellState(swapItem, InventoryCellState.Empty);
                        foundEquipGrid.RemoveItem(swapItem);

                        var charBagGrid = TryFindGrid(InventoryGridTypeFlags.Storage, out var charBag) ? charBag : null;

                        if (charBagGrid && foundEquipGrid != charBagGrid && (charBagGrid.CanAddItemAt(swapPosition, swapItem) || charBagGrid.GetFirstAvailablePlace(swapItem, out swapPosition)))
                        {
                            charBagGrid.PlaceItem(swapItem, swapPosition, ItemPlaceHeight);
                            swapItem.SetEquipped(false);
                        }
                        else if(dropOperation)
                        {
                            TryDropItem(swapItem, logAction, out var _);
                        }
                    }
                }

                foundEquipGrid.PlaceItem(item, equipPosition, ItemPlaceHeight);
                itemGrid = foundEquipGrid;
            }

            if (equipOperation && !item.IsEquipped)
            {
                if (itemCategory == ItemGroups.Weapons)
                {
                    var currentWeapon = player.Equipment.CurrentWeapon;

                    if (currentWeapon)
                    {
                        player.Equipment.UnequipWeapon(currentWeapon);
                    }
                }

                item.SetEquipped(true);

                if (itemGrid)
                {
                    itemGrid.SetCellState(item, InventoryCellState.Equipped);
                }

                if (selectOperation)
                {
                    player.Equipment.TrySelectItem(item, WeaponDrawStates.Drawn, instant);
                }
            }

            return item.IsEquipped;
        }

        /// <summary>
        /// Marks the item equipped and its cell Equipped without touching player equipment. Returns
        /// true for any non-null item, including one already equipped.
        /// </summary>
        public override bool TryEquipItem(InventoryItem item)
        {
            var success = false;

            if(item)
            {
                if (!item.IsEquipped)
                {
                    item.SetEquipped(true);

                    var grid = item.ItemGrid;

                    if (grid)
                    {
                        grid.SetCellState(item, InventoryCellState.Equipped);
                    }
                }
                
                success = true;
            }

            return success;
        }

        /// <summary>
        /// Places an item on the best grid for it. When the grid is at MaxItemCount, its last item
        /// is replaced; a MaxItemCount of -1 never triggers this. The replaced item goes to storage
        /// if it fits, and is unequipped if it is an equipped weapon; otherwise it is dropped and
        /// logged. The new item is placed at position zero and linked to player equipment according
        /// to its group and subgroup.
        /// </summary>
        public void EquipAndReplaceItem(InventoryItem item)
        {
            if (TryFindGrid(item, true, out var equipGrid))
            {
                var itemGroup = item.ItemGroup;
                var itemSubGroup = item.SubGroupIndex;

                if (equipGrid.CanFitShape(item.GridShape, true))
                {
                    if(equipGrid.MaxItemCount != -1 && (equipGrid.ItemCount + 1) > equipGrid.MaxItemCount)
                    {
                        var replacedItem = equipGrid.LastItem;

                        if(replacedItem)
                        {
                            // Try and find storage grid first.
                            if (TryFindGrid(InventoryGridTypeFlags.Storage, out var storageGrid) && equipGrid != storageGrid && storageGrid.GetFirstAvailablePlace(replacedItem, out var gridPosition))
                            {
                                equipGrid.RemoveItem(replacedItem);
                                storageGrid.PlaceItem(replacedItem, gridPosition, config.itemPlaceHeight);

                                // Remove weapons.
                                if (replacedItem.ItemGroup == ItemGroups.Weapons && replacedItem.IsEquipped)
                                {
                                    UnequipItem(replacedItem);
                                }
                            }
                            // Drop the item if there is no room for it anywere else on the player.
                            else
                            {
                                DropItem(replacedItem);

                                LogItemDroppedAction(replacedItem, 10f);
                            }
                        }
                    }

                    var placeGrid = equipGrid.HasShowFlags(InventoryShowFlags.Model);
                    var showCounter = equipGrid.HasShowFlags(InventoryShowFlags.Icons) ? item.ItemType.ShowCounter : false;

                    item.SetOwner(oe);

                    if (placeGrid && item.ItemType.Model)
                    {
                        if(!item.Model)
                        {
                            item.SetModel(controller.CreateModel(item));
                        }

                        item.ShowModel(isRendered);

                        var panel = equipGrid.Panel;

                        item.Model.Pivot.SetParent(panel.RectTransform, true);
                    }

                    equipGrid.PlaceItem(item, new InventoryGridVector(Vector2Int.zero, 0), config.itemPlaceHeight);
                }

                // The equip icon is created once per item, and never for junk.
                if (equipGrid.HasShowFlags(InventoryShowFlags.Icons) && !item.EquipIcon && itemGroup != ItemGroups.Junk)
                {
                    item.EquipIcon = item.CreateIcon(config.equipIcon, config.equipIconAnchor, config.itemPlaceHeight);
                }

                switch (itemGroup)
                {
                    // Equipment subgroups link the item to its weapon instance. Offhand items are
                    // applied as the offhand, finger items are selected as the weapon and hidden,
                    // and eye items are only linked.
                    case ItemGroups.Equipment:
                        item.SetEquipped(true);

                        var equipEquipGroup = (ItemEquipmentTypes)itemSubGroup;

                        switch (equipEquipGroup)
                        {
                            case ItemEquipmentTypes.Offhand:
                                if (item.ItemType.Weapon)
                                {
                                    if (player.Equipment.TryFindWeaponType(item.ItemType.Weapon as PlayerWeaponConfig, false, false, false, 
                                        out PlayerWeapon offhand))
                                    {
                                        offhand.LinkItem(item);
                                        player.Equipment.ApplySelectOffhand(offhand);
                                    }
                                }
                                break;
                            case ItemEquipmentTypes.Finger:
                                if (item.ItemType.Weapon)
                                {
                                    if (player.Equipment.TryFindWeaponType(item.ItemType.Weapon as PlayerWeaponConfig, false, false, false, 
                                        out PlayerWeapon ringWeapon))
                                    {
                                        ringWeapon.LinkItem(item);
                                        player.Equipment.ApplySelectWeapon(ringWeapon);
                                        ringWeapon.SetHidden(true);
                                    }
                                }
                                break;
                            case ItemEquipmentTypes.Eye:
                                if (item.ItemType.Weapon)
                                {
                                    if(player.Equipment.TryFindWeaponType(item.ItemType.Weapon as PlayerWeaponConfig, false, false, false, 
                                        out PlayerWeapon eyeRefWeapon))
                                    {
                                        eyeRefWeapon.LinkItem(item);
                                    }
                                }
                                break;
                        }
                            break;
                    // The item linked to a different current weapon is unequipped first. This item
                    // then takes the weapon slot and is linked in both directions.
                    case ItemGroups.Weapons:
                        if (player.Equipment.CurrentWeapon && player.Equipment.CurrentWeapon.LinkedItem != item)
                        {
                            UnequipItem(player.Equipment.CurrentWeapon.LinkedItem);
                        }

                        item.SetEquipped(true);

                        var weaponGrid = item.ItemGrid;

                        if (weaponGrid)
                        {
                            weaponGrid.SetCellState(item, InventoryCellState.Equipped);
                        }

                        if (player.Equipment.TryFindWeaponType(item.ItemType.Weapon as PlayerWeaponConfig, false, false, false, out PlayerWeapon wepRef))
                        {
                            item.SetWeaponLink(wepRef);

                            wepRef.LinkItem(item);
                            player.Equipment.ApplySelectWeapon(wepRef);
                        }
                        break;
                    case ItemGroups.Junk:
                        controller.CarryItem(item);
                        break;
                }

                // AutoBind items claim a shortcut once equipped.
                if(item.CanBindShortcut && item.AutoBind)
                {
                    TryBindToAvailableShortcut(item);
                }
            }
        }

        /// <summary>
        /// Basic unequip: the cell state returns to Occupied, and the player equipment clears any
        /// selection of the item.
        /// </summary>
        public override void UnequipItem(InventoryItem item)
        {
            if(item && item.IsEquipped)
            {
                item.SetEquipped(false);

                var grid = item.ItemGrid;

                if(grid)
                {
                    grid.SetCellState(item, InventoryCellState.Occupied);
                }

                player.Equipment.ClearItemSelect(item);
            }
        }

        /// <summary>
        /// Unequip driven by flags. Equipped and selected are cleared without changing cell state.
        /// An item in an exact Equip grid that is not Locked moves to storage when Swap is set,
        /// trying position zero first. With Drop, the item is dropped if it could not move, or
        /// straight away when Swap is absent.
        /// </summary>
        public void UnequipItem(InventoryItem item, InventoryOperationFlags operationFlags, bool logAction)
        {
            if(item == null || !item.IsEquipped)
            {
                return;
            }

            var itemType = item.ItemType;
            var itemGroup = item.ItemGroup;
            var itemSubGroup = item.SubGroupIndex;
            var swapPosition = InventoryGridVector.zero;
            var equipType = item.EquipType;
            var grid = item.ItemGrid;

            var swapOperation = operationFlags.HasOperationFlag(InventoryOperationFlags.Swap);
            var dropOperation = operationFlags.HasOperationFlag(InventoryOperationFlags.Drop);
            var selectOperation = operationFlags.HasOperationFlag(InventoryOperationFlags.Select);

            var isEquipGrid = grid ? grid.GridType == InventoryGridTypeFlags.Equip : false;

            item.SetEquipped(false);
            item.SetSelected(false);

            if (isEquipGrid && equipType != InventoryItemEquipFlags.Locked)
            {
                if ((!swapOperation || !TryPlaceItemIntoGrid(item, InventoryGridTypeFlags.Storage, swapPosition)) 
                    && dropOperation)
                {
                    TryDropItem(item, logAction, out var _);
                }
            }

            if (selectOperation)
            {
                player.Equipment.ClearItemSelect(item);
            }
        }

        /// <summary>
        /// Marks the item selected. For player owners, offhand items become the offhand, and finger
        /// items or weapons become the selected weapon; other groups only get the flag.
        /// </summary>
        public void SelectItem(InventoryItem item)
        {
            var itemCategory = item.ItemGroup;
            var subCategory = item.SubGroupIndex;

            item.SetSelected(true);

            if (isPlayerOwned)
            {
                switch (itemCategory)
                {
                    // Select this shortcut.
                    case ItemGroups.Equipment:
                        var equipType = (ItemEquipmentTypes)subCategory;

                        switch (equipType)
                        {
                            case ItemEquipmentTypes.Offhand:
                                if (item.Weapon is PlayerWeapon offhandWeapon)
                                {
                                    player.Equipment.ApplySelectOffhand(offhandWeapon);
                                }
                                break;
                            case ItemEquipmentTypes.Finger:
                                if (item.Weapon is PlayerWeapon fingerWeapon)
                                {
                                    player.Equipment.SelectWeapon(fingerWeapon);
                                }
                                break;
                        };
                        break;

                    case ItemGroups.Weapons:
                        if (item.Weapon is PlayerWeapon wepReference)
                        {
                            player.Equipment.SelectWeapon(wepReference);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Draws at once, closing the luggage first. Offhand items are applied and drawn. Finger
        /// items and weapons are drawn if already selected; otherwise they are selected in the
        /// drawn state.
        /// </summary>
        public void DrawItem(InventoryItem item)
        {
            var itemType = item.ItemType;
            var itemCategory = item.ItemGroup;
            var subCategory = item.SubGroupIndex;

            if (isPlayerOwned)
            {
                switch (itemCategory)
                {
                    // Select this shortcut.
                    case ItemGroups.Equipment:
                        var equipType = (ItemEquipmentTypes)subCategory;

                        switch (equipType)
                        {
                            case ItemEquipmentTypes.Offhand:
                                if (item.Weapon is PlayerWeapon offhandWeapon)
                                {
                                    if (player.Equipment.IsLuggageOpen)
                                    {
                                        player.Equipment.CloseInventory();
                                    }

                                    player.Equipment.ApplySelectOffhand(offhandWeapon);
                                    player.Equipment.DrawOffhand();
                                }
                                break;
                            case ItemEquipmentTypes.Finger:
                                if (item.Weapon is PlayerWeapon fingerWeapon)
                                {
                                    if (player.Equipment.IsLuggageOpen)
                                    {
                                        player.Equipment.CloseInventory();
                                    }

                                    if (player.Equipment.IsWeaponSelected(fingerWeapon))
                                    {
                                        player.Equipment.DrawWeapon();
                                    }
                                    else
                                    {
                                        player.Equipment.SelectWeapon(fingerWeapon, WeaponDrawStates.Drawn, false);
                                    }
                                }
                                break;
                        };
                        break;

                    case ItemGroups.Weapons:
                        if (item.Weapon is PlayerWeapon wepReference)
                        {
                            if (player.Equipment.IsLuggageOpen)
                            {
                                player.Equipment.CloseInventory();
                            }

                            if (player.Equipment.IsWeaponSelected(wepReference))
                            {
                                player.Equipment.DrawWeapon();
                            }
                            else
                            {
                                player.Equipment.SelectWeapon(wepReference, WeaponDrawStates.Drawn, false);
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Use a particular item.
        /// </summary>
        /// <param name="item"></param>
        public void UseItem(InventoryItem item)
        {
            // The local config is the item's type and hides the inventory's config field in this
            // method.
            var config = item.ItemType;
            var category = item.ItemGroup;

            var useEffect = config.UseEffect;

            // A refused use logs a message and, if the owner has a sound component, plays a
            // thinking vocal cue.
            if(!CanUseItem(item))
            {
                LogCannotUseItemAction(5.5f);

                if(oe.TryGetComponent(EntityComponentFlags.Sound, out EntitySound entitySound))
                {
                    entitySound.PlaySoundCue(PlayerSoundCues.Vocal_Think, EntitySoundChannels.Vocal);
                }

                return;
            }

            var useCost = config.UseCost;

            // UseCost is consumed only when the item holds enough. Example: quantity 3 with cost 1
            // leaves 2. Quantity 1 with cost 1 clears the item's grid cells before setting 0.
            // Quantity 0 with cost 1 skips the whole use. A cost of 0 never consumes.
            if (useCost == 0 || item.Quantity >= useCost)
            {
                if (useCost > 0)
                {
                    var begQuantity = item.Quantity - useCost;

                    if (begQuantity <= 0)
                    {
                        var grid = item.ItemGrid;

                        if(grid)
                        {
                            grid.ClearGridPoints(item);
                            grid.ClearCellState(item);
                        }
                    }

                    item.SetQuantity(begQuantity);
                }

                // The use effect is applied to the owner through its EntityStatus component, with
                // the owner's object as the source.
                if(useEffect && oe.TryGetComponent<EntityStatus>(out var entityStatus))
                {
                    entityStatus.AddEffect(useEffect, oe.gameObject);
                }

                if (isPlayerOwned)
                {
                    if (config.UseSound)
                    {
                        player.Sounds.PlaySound(config.UseSound);
                    }

                    var soundCue = config.UseSoundCue;

                    if(soundCue.HasCueId)
                    {
                        player.Sounds.PlaySoundCue(config.UseSoundCue);
                    }

                    if (config.UseAnimation && config.Weapon && player.Equipment.TryGetWeaponInstance(config.Weapon as PlayerWeaponConfig, 
                        true, true, false, out var wep))
                    {
                        wep.Draw();
                    }

                    // A drawn weapon or offhand is forced lowered for the configured duration
                    // before the inventory closes.
                    if (config.CloseInventoryOnUse)
                    {
                        if(player.Equipment.CurrentWeapon || player.Equipment.HasOffhandItem)
                        {
                            player.Equipment.ForceLowerTimer = config.CloseInventoryForceLowerDuration;
                        }

                        player.Equipment.CloseInventory();
                    }
                }

                // Journals open the journal window, and junk is carried through the controller;
                // other groups do nothing more here.
                switch (category)
                {
                    case ItemGroups.Miscellaneous:
                        if (item.SubGroupIndex == (int)ItemMiscTypes.Journal)
                        {
                            player.Equipment.OpenJournal();
                        }
                        break;

                    case ItemGroups.Junk:
                        controller.CarryItem(item);
                        break;
                }
            }
        }

        /// <summary>
        /// Use is blocked only for items with a use animation and a weapon, while the owner is
        /// settled in a beast form mode rather than in transition. The first draw state with a
        /// wielder effect is inspected. Any beastform component modifier whose beastForm value
        /// differs from the current mode id blocks use. Example: current mode A with a modifier
        /// value B returns false, while a value A keeps use allowed.
        /// </summary>
        public bool CanUseItem(InventoryItem item)
        {
            var itemType = item.ItemType;

            if(itemType.UseAnimation && itemType.Weapon && oe.TryGetComponent(EntityComponentFlags.BeastForm, out EntityBeastForm beastForm) 
                && beastForm.TryGetBeastFormMode(out var beastFormMode) && !beastForm.InTransition)
            {
                // Go and get the draw animation, find the associated effect that has the beast form component with the transform blend.
                var drawEffect = (EntityEffect)null;
                var seq = itemType.Weapon.GetSequence(WeaponActions.Draw);

                if(seq && seq.GetStateCount() > 0)
                {
                    for (int i = 0; i < seq.GetStateCount(); i++)
                    {
                        var state = seq.GetState(i);

                        if(state.WielderEffect)
                        {
                            drawEffect = state.WielderEffect;
                            break;
                        }
                    }
                }

                if(drawEffect)
                {
                    var beastFormId = beastFormMode.ModeId;

                    for (int i = 0; i < drawEffect.ComponentModifiers.Length; i++)
                    {
                        var compModifier = drawEffect.ComponentModifiers[i];

                        if(compModifier.ComponentId == beastformComponentId)
                        {
                            for (int j = 0; j < compModifier.Modifiers.Length; j++)
                            {
                                var modifier = compModifier.Modifiers[j];

                                if(modifier.PropertyId == beastfromPropertyId && modifier.StringValue != beastFormId)
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Delegates to the controller, passing the target item's grid.
        /// </summary>
        public void LoadItem(InventoryItem item, InventoryItem targetItem)
        {
            controller.LoadItem(targetItem.ItemGrid, item, targetItem);
        }

        /// <summary>
        /// After the base unload produces newItem, the controller creates its model, and the source
        /// item's counter shows the weapon's remaining loaded ammo.
        /// </summary>
        public override bool UnloadItem(InventoryItem item, out InventoryItem newItem)
        {
            if (base.UnloadItem(item, out newItem))
            {
                controller.CreateModel(newItem);

                item.Counter.SetValue(item.Weapon.LoadedAmmoCount);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Try drop an item from the inventory, with the option to log an action.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool TryDropItem(InventoryItem item, bool logAction, out ItemPickup pickup)
        {
            // Logs the drop only when it succeeded; on failure, pickup comes back null.
            var wasDropped = false;

            if (TryDropItem(item, out pickup))
            {
                if (logAction)
                {
                    LogItemDroppedAction(item, 10f);
                }

                wasDropped = true;
            }
            else pickup = null;

            return wasDropped;
        }

        /// <summary>
        /// Unequips the item, clears its shortcuts, and takes it out of the list and grid. Then it
        /// gets or creates the pickup, moves it to the player's position, and hands it to
        /// DropPickup.
        /// </summary>
        public override bool TryDropItem(InventoryItem item, out ItemPickup pickup)
        {
            var wasDropped = false;

            if(item.IsEquipped)
            {
                UnequipItem(item);
            }

            ClearShortcuts(item);
            ClearItem(item);

            if(item.TryGetOrCreatePickupLink(out pickup))
            {
                pickup.Transform.position = player.Position;

                DropPickup(pickup);
                wasDropped = true;
            }

            return wasDropped;
        }

        /// <summary>
        /// Only player-owned inventories move the pickup. With the luggage open, the pickup starts
        /// above the inventory transform and, if it has physics, follows to a drop point beside it,
        /// facing the camera; dropIndex alternates the side. With the luggage closed, the pickup is
        /// placed above the player and its physics is woken so it falls.
        /// </summary>
        public void DropPickup(ItemPickup pickup)
        {
            if (isPlayerOwned)
            {
                var cameraTr = player.mainCameraTr;

                var dropPos = Transform.TransformPoint(new Vector3(0f, config.drop.height, 0f));

                pickup.gameObject.SetActive(true);
                pickup.ShowModel(true);
                pickup.Transform.SetParent(null, true);

                var rotation = Quaternion.identity;

                if (player.Equipment.IsLuggageOpen)
                {
                    var dropPoint = GetDropPoint(dropPos);
                    var placement = pickup.Config.Placement;

                    // Using the drop point's own height for the camera position keeps the
                    // direction horizontal. The rotation therefore only turns about the vertical
                    // axis before the placement offset is added.
                    var direction = new Vector3(cameraTr.position.x, dropPoint.y, cameraTr.position.z) - dropPoint;
                    rotation = Quaternion.LookRotation(direction.normalized);
                    rotation *= Quaternion.Euler(placement.rotationOffset);

                    if (pickup.TryGetComponent<PhysicsBehaviour>(out var pb))
                    {
                        pb.SetKinematic(false);
                        pb.SetCollidable(true);
                        pb.SetGravity(true);

                        pickup.Transform.SetPositionAndRotation(dropPos, rotation);
                        // The physics body is enabled first, then follows from above the inventory
                        // to the drop point at the configured drop speed.
                        pb.SetFollowing(dropPoint, rotation, true, config.drop.speed);

                        pb.Drop(player.gameObject);
                    }
                    else
                    {
                        pickup.Transform.SetPositionAndRotation(dropPoint, rotation);
                    }

                    // Flips the side for the next drop.
                    dropIndex = -dropIndex;
                }
                else
                {
                    var dropPoint = player.Transform.TransformPoint(new Vector3(0f, config.drop.height, 0f));

                    rotation = Quaternion.LookRotation(cameraTr.forward);

                    pickup.Transform.position = dropPoint;

                    if (pickup.TryGetComponent<PhysicsBehaviour>(out var pb))
                    {
                        pb.SetKinematic(false);
                        pb.SetCollidable(true);
                        pb.SetGravity(true);
                        pb.WakeRigidbody();
                    }
                }
            }
        }

        /// <summary>
        /// Probes the side given by dropIndex first, then the opposite side. Each probe aims at the
        /// drop distance along local right, at drop height, with random jitter of up to the offset
        /// on x and z, converted to world space. It sphere-casts from origin toward that point over
        /// distance plus checkRadius. A clear probe returns its target; a blocked one keeps the hit
        /// point. If both sides are blocked, the second hit point is returned. Example: with
        /// dropIndex 1, the first probe aims at local x of minus the distance.
        /// </summary>
        public Vector3 GetDropPoint(Vector3 origin)
        {
            var targetPoint = origin;

            var dropDirection = Vector3.zero;
            var randomRadius = Vector2.zero;
            var rayhit = new RaycastHit();

            var dropDistance = config.drop.distance;
            var dropHeight = config.drop.height;
            var offset = config.drop.offset;
            var raycastRadius = config.drop.checkRadius;

            var distanceCheck = dropDistance + raycastRadius;

            for(int i = -1; i < 2; i += 2)
            {
                dropDirection = Vector3.right * dropIndex * i;

                targetPoint = new Vector3(dropDirection.x * dropDistance, dropHeight, dropDirection.z * dropDistance);

                // random circle around.
                randomRadius = new Vector2(MathHelper.RandomFloat(-offset, offset), MathHelper.RandomFloat(-offset, offset));
                targetPoint.x += randomRadius.x;
                targetPoint.z += randomRadius.y;

                targetPoint = Transform.TransformPoint(targetPoint);

                dropDirection = (targetPoint - origin).normalized;

                // Only colliders on blockLayer stop the cast.
                if (UnityEngine.Physics.SphereCast(origin, raycastRadius, dropDirection, out rayhit, distanceCheck, config.drop.blockLayer))
                {
                    targetPoint = rayhit.point;
                }
                else return targetPoint;
            }

            return targetPoint;
        }

        #endregion

        #region Logging

        /// <summary>
        /// Logs the localized item name as the single message argument. Nothing is logged when the
        /// text asset, item or item type is missing.
        /// </summary>
        public void LogItemPickupAction(InventoryItem item, float duration)
        {
            if(config.ItemLogText && item && item.ItemType)
            {
                LogItemAction(config.ItemLogText, ActionLogOptions.Pickups,  
                    item.GetLocalizedName(), duration);
            }
        }

        /// <summary>
        /// Same as the pickup log, but names an item type the player lacks.
        /// </summary>
        public void LogItemRequirementAction(InventoryItemConfig itemType, float duration)
        {
            if(config.ItemRequirementLogText && itemType)
            {
                LogItemAction(config.ItemRequirementLogText, ActionLogOptions.Pickups, 
                    itemType.GetLocalizedName(), duration);
            }
        }

        /// <summary>
        /// Message without arguments; skipped when no text asset is assigned.
        /// </summary>
        public void LogInventoryFullAction(float duration)
        {
            if(config.InventoryFullLogText)
            {
                LogItemAction(config.InventoryFullLogText, ActionLogOptions.Pickups, duration);
            }
        }

        /// <summary>
        /// Logs the localized name of the dropped item when the text asset is set.
        /// </summary>
        public void LogItemDroppedAction(InventoryItem item, float duration)
        {
            if(config.ItemDroppedText && item && item.ItemType)
            {
                LogItemAction(config.ItemDroppedText, ActionLogOptions.Pickups, 
                    item.GetLocalizedName(), duration);
            }
        }

        /// <summary>
        /// Message without arguments, shown when an item cannot be used.
        /// </summary>
        public void LogCannotUseItemAction(float duration) 
        {
            if(config.ItemCannotUseText)
            {
                LogItemAction(config.ItemCannotUseText, ActionLogOptions.Pickups, duration);
            }
        }

        /// <summary>
        /// A message appears only when the action log window allows the option, and the window is
        /// opened after each message is added.
        /// </summary>
        private void LogItemAction(TextEntryAsset asset, ActionLogOptions option, float duration)
        {
            var actionLog = GameManager.UIManager.GetWindow<ActionLogWindow>(UIWindowTypes.ActionLog);

            if(actionLog.AllowMessage(option))
            {
                actionLog.AddLogMessage(asset, duration, System.Array.Empty<string>());
                actionLog.OpenWindow();
            }
        }

        /// <summary>
        /// Same as the overload above, with the item name passed as the only format argument.
        /// </summary>
        private void LogItemAction(TextEntryAsset asset, ActionLogOptions option, string itemNameLoc, float duration)
        {
            var actionLog = GameManager.UIManager.GetWindow<ActionLogWindow>(UIWindowTypes.ActionLog);

            if(actionLog.AllowMessage(option))
            {
                actionLog.AddLogMessage(asset, duration, new string[] { itemNameLoc });
                actionLog.OpenWindow();
            }
        }

        #endregion
    }
}
