/*
 * Keeps a shop's stock. In Awake it builds a stock record per configured inventory and registers
 * itself for saving, and it fills its item displays once loading has finished. Stocking first
 * returns stock from displays whose inventory is no longer active. It then gives each allowed,
 * in-stock entry of every active inventory to a free matching display and decrements its count.
 * Stock records go into and come back from the save, and it plays transaction sounds and raises
 * buy and sell events for merchant cues.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Elnevel.AI.Tasks;
using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.Logic;
using Elnevel.Saving;
using Elnevel.Sound;

namespace Elnevel.World
{
    public class ShopManager : MonoBehaviour, ISaveComponent
    {
        [SerializeField] private ShopConfig config = null;
        [SerializeField] private AIEntity merchant = null;
        /// <summary>
        /// Bound to this manager in Start and filled in array order, so earlier displays get first
        /// pick.
        /// </summary>
        [SerializeField] private ShopItemDisplay[] displays = null;
        [SerializeField] private SoundSource transactionSound = null;

        [Header("Events")]
        [SerializeField] private UnityEvent OnBuySuccessful;
        [SerializeField] private UnityEvent OnBuyFail;
        [SerializeField] private UnityEvent OnSellSuccessful;
        [SerializeField] private UnityEvent OnSellFail;

        /// <summary>
        /// Inventories whose logic condition currently passes; rebuilt on each StockDisplays call.
        /// </summary>
        private List<ShopInventoryConfig> activeInventories = null;
        /// <summary>
        /// Resolves a display's stored inventory id to its config when checking whether that
        /// inventory is still active.
        /// </summary>
        private Dictionary<string, ShopInventoryConfig> inventoryIdToConfigMap = null;
        private const string loadID = "shop_manager";
        /// <summary>
        /// Stock records keyed by inventory id, created in Awake from config defaults and
        /// overwritten by LoadData.
        /// </summary>
        private Dictionary<string, ShopInventoryStockData> inventoryStockData = null;

        /// <summary>
        /// LoadData leaves this true only when the game started through a load transition; when
        /// false, StockDisplays only refreshes labels.
        /// </summary>
        private bool allowRestock = true;

        private static SaveVersion saveVersion = new(0, 0, 0);
        public PersistentState PersistentState => GameManager.SaveLoadManager.PersistentState;
        /// <summary>
        /// Set on the first frame after loading and state restore end, so stocking runs once.
        /// </summary>
        private bool HasUpdateInitialized { get; set; } = false;

        #region Saving

        public string LoadID => loadID;

        public bool ShouldSave => true;

        public SaveComponentFlags SaveFlags => SaveComponentFlags.None;

        public SaveVersion SaveVersion => ShopManager.saveVersion;

        [System.Serializable]
        private struct StateData
        {
            public ShopInventoryStockData[] inventoryStocks;
        }

        /// <summary>
        /// Walks the inventories in config order and writes one record per inventory with stock
        /// data. Each record is a new object, but it shares its itemData array with the live
        /// record.
        /// </summary>
        public object SaveData()
        {
            // Shop stock isn't constant, so it needs to save/load itself

            List<ShopInventoryStockData> data = new(inventoryStockData.Count);

            for (int i = 0; i < config.InventoryCount; i++)
            {
                if (config.TryGetInventory(i, out ShopInventoryConfig inventory))
                {
                    if (TryGetStockData(inventory.InventoryId, out ShopInventoryStockData stockData))
                    {
                        data.Add(new ShopInventoryStockData(stockData.inventoryName, stockData.itemData, stockData.hasBeenModified));
                    }
                }
            }

            StateData state = new()
            {
                inventoryStocks = data.ToArray(),
            };

            return state;
        }

        /// <summary>
        /// Saved records are matched to live ones by id. Records with unknown ids are ignored, live
        /// inventories missing from the save keep their Awake defaults, and the item array is
        /// replaced as a whole.
        /// </summary>
        public void LoadData(object dataIn)
        {
            StateData state = (StateData)dataIn;
            if (state.inventoryStocks != null)
            {
                for (int i = 0; i < state.inventoryStocks.Length; i++)
                {
                    ShopInventoryStockData inventoryData = state.inventoryStocks[i];

                    if (TryGetStockData(inventoryData.inventoryName, out ShopInventoryStockData data))
                    {
                        data.itemData = inventoryData.itemData;
                        data.hasBeenModified = inventoryData.hasBeenModified;
                    }
                }

                // Set only when the save held stock records.
                allowRestock = GameManager.StartBehaviour.StartMethod == GameStartupMethods.LoadTransition;
            }
        }

        #endregion Saving

        #region Stocking

        /// <summary>
        /// LoadData needs the stock records to exist, so they are built here. Each InventoryId must
        /// be unique, because Dictionary.Add throws on a repeated key.
        /// </summary>
        private void Awake()
        {
            activeInventories = new(config.InventoryCount);
            inventoryStockData = new();
            inventoryIdToConfigMap = new();

            for (int i = 0; i < config.InventoryCount; i++)
            {
                if (config.TryGetInventory(i, out ShopInventoryConfig inventory))
                {
                    ShopInventoryStockData stockData = CreateInventoryStockData(inventory);

                    inventoryStockData.Add(inventory.InventoryId, stockData);
                    inventoryIdToConfigMap.Add(inventory.InventoryId, inventory);
                }
            }
            SaveLoadManager.AddSaveComponent(gameObject, SaveObjectType.Object, this);
        }

        private void Start()
        {
            foreach (var display in displays)
            {
                display.SetManager(this);
            }
        }

        /// <summary>
        /// Waits until startup loading and persistent-state restore are both done, so stocking sees
        /// the loaded counts and global variables.
        /// </summary>
        private void Update()
        {
            if (!HasUpdateInitialized && !GameManager.StartBehaviour.IsLoadingState && !GameManager.SaveLoadManager.RestoringPersistentState)
            {
                HasUpdateInitialized = true;
                StockDisplays();
            }
        }

        /// <summary>
        /// Copies each entry's configured stock quantity into a new record; returns null for an
        /// inventory without an id.
        /// </summary>
        private ShopInventoryStockData CreateInventoryStockData(ShopInventoryConfig inventory)
        {
            if (string.IsNullOrEmpty(inventory.InventoryId))
            {
                return null;
            }

            ShopItemEntry[] entries = inventory.Items;
            ShopInventoryItemData[] itemData = new ShopInventoryItemData[entries.Length];
            for (int i = 0; i < entries.Length; i++)
            {
                ShopInventoryItemData data = new()
                {
                    entityId = entries[i].ItemType.EntityId,
                    stockQuantity = entries[i].StockQuantity
                };

                itemData[i] = data;
            }

            return new ShopInventoryStockData(inventory.InventoryId, itemData);
        }

        /// <summary>
        /// Labels are refreshed first, even when restocking is disabled.
        /// </summary>
        private void StockDisplays()
        {
            foreach (var display in displays)
            {
                display.UpdateLabelVisibility();
            }

            if (!allowRestock)
            {
                return;
            }

            // An entry is skipped unless its allowed difficulties contain every flag set in the
            // current settings, as Enum.HasFlag requires.
            DifficultyFlags difficulties = GameManager.DifficultySettings.GetDifficultyFlags();
            UpdateActiveInventories();

            // De-stock inactive inventories
            foreach (var display in displays)
            {
                // A stocked display whose inventory is no longer active gives one unit back to
                // that inventory and is emptied.
                if (display.IsStocked && !IsInventoryActive(display.CurrentInventory))
                {
                    if (TryGetStockData(display.CurrentInventory, out var stockData))
                    {
                        stockData.AddStock(display.CurrentInventoryItem);
                    }
                    display.ClearStock();
                }
            }

            // Restock
            for (int i = 0; i < activeInventories.Count; i++)
            {
                // Inventories are visited in config order, so earlier inventories claim free
                // displays first.
                ShopInventoryConfig inventory = activeInventories[i];

                if (TryGetStockData(inventory.InventoryId, out ShopInventoryStockData stockData))
                {
                    foreach (ShopItemEntry entry in inventory.Items)
                    {
                        if (entry.ItemType != null && !entry.ItemType.AllowedDifficulties.HasFlag(difficulties))
                        {
                            continue;
                        }

                        // Item must either have a null variable name, or pass check
                        if (!string.IsNullOrEmpty(entry.LogicVariable.VarName) && !HasGlobalVariables(entry.LogicVariable))
                        {
                            continue;
                        }

                        // Item must be in stock
                        if (stockData.TryGetItemData(entry.ItemType.EntityId, out var itemData)
                            && itemData.stockQuantity <= 0)
                        {
                            // An entry with no stock record is not skipped here; only a recorded
                            // count of 0 or less skips it.
                            continue;
                        }

                        // Each entry fills at most one display per pass: the first empty display
                        // whose type is among the entry's display types. That uses up one unit, so
                        // an entry with stock 3 is left with 2.
                        foreach (var display in displays)
                        {
                            if (!display.IsStocked && entry.DisplayTypes.HasFlag(display.DisplayType))
                            {
                                display.StockItem(entry);
                                display.CurrentInventory = inventory.InventoryId;
                                display.CurrentInventoryItem = entry.ItemType.EntityId;
                                stockData.RemoveStock(entry.ItemType.EntityId);
                                stockData.hasBeenModified = true;
                                break;
                            }
                        }
                    }
                }
            }
        }

        private void UpdateActiveInventories()
        {
            activeInventories.Clear();
            for (int i = 0; i < config.InventoryCount; i++)
            {
                if (config.TryGetInventory(i, out ShopInventoryConfig inventory))
                {
                    // Inventory must either have a null variable name, or pass check
                    if (string.IsNullOrEmpty(inventory.LogicVariable.VarName) || HasGlobalVariables(inventory.LogicVariable))
                    {
                        activeInventories.Add(inventory);
                    }
                }
            }
        }

        /// <summary>
        /// Restores a display from its saved inventory and item ids and keeps its sold-out flag
        /// across the clear. Returns false when either id is empty, no inventory matches, the item
        /// is missing, or the item isn't allowed at the current difficulty; in the last case the
        /// display has already been cleared.
        /// </summary>
        public bool LoadDisplay(ShopItemDisplay display)
        {
            if (string.IsNullOrEmpty(display.CurrentInventory) || string.IsNullOrEmpty(display.CurrentInventoryItem))
            {
                return false;
            }

            DifficultyFlags difficulties = GameManager.DifficultySettings.GetDifficultyFlags();

            for (int i = 0; i < config.InventoryCount; i++)
            {
                if (config.TryGetInventory(i, out ShopInventoryConfig inventory))
                {
                    if (inventory.MatchesId(display.CurrentInventory))
                    {

                        bool isSoldOut = display.IsSoldOut;
                        display.ClearStock();
                        if (inventory.TryGetItem(display.CurrentInventoryItem, out InventoryItemConfig itemConfig))
                        {
                            if (itemConfig != null && !itemConfig.AllowedDifficulties.HasFlag(difficulties))
                            {
                                break;
                            }
                            display.StockItem(itemConfig.EntityId, inventory);
                            if (isSoldOut)
                            {
                                display.SetSoldOut(true);
                            }
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        private bool IsInventoryActive(ShopInventoryConfig inventory)
        {
            return activeInventories.Contains(inventory);
        }

        private bool IsInventoryActive(string inventoryId)
        {
            // Null or empty ids, and ids not in the config, count as inactive.
            return !string.IsNullOrEmpty(inventoryId) && inventoryIdToConfigMap.TryGetValue(inventoryId, out var inventory) && IsInventoryActive(inventory);
        }

        private bool TryGetStockData(string inventoryId, out ShopInventoryStockData data)
        {
            data = null;
            if (string.IsNullOrEmpty(inventoryId))
            {
                return false;
            }

            return inventoryStockData.TryGetValue(inventoryId, out data);
        }

        /// <summary>
        /// True when the named global variable meets the condition for its type. Only the int case
        /// has a fallback: an unset variable is compared as 0, so a condition that 0 satisfies
        /// passes before the variable is ever written.
        /// </summary>
        private bool HasGlobalVariables(LogicVariable variable)
        {
            switch (variable.VarType)
            {
                case LogicVariableTypes.Bool:
                    if (PersistentState.TryGetGlobalValue(variable.VarName, out bool boolVal)
                        && LogicMath.HasBoolValue(boolVal, variable.BoolValue, variable.EqualOperation))
                    {
                        return true;
                    }
                    break;

                case LogicVariableTypes.Int:
                    if (PersistentState.TryGetGlobalValue(variable.VarName, out int intVal)
                        && LogicMath.HasIntValue(intVal, variable.IntValue, variable.EqualOperation))
                    {
                        return true;
                    }
                    if (!PersistentState.IsGlobalValueSet(variable.VarName)
                        && LogicMath.HasIntValue(0, variable.IntValue, variable.EqualOperation))
                    {
                        return true;
                    }
                    break;

                case LogicVariableTypes.Float:
                    if (PersistentState.TryGetGlobalValue(variable.VarName, out float floatVal)
                        && LogicMath.HasFloatValue(floatVal, variable.FloatValue, variable.EqualOperation))
                    {
                        return true;
                    }
                    break;

                case LogicVariableTypes.String:
                    if (PersistentState.TryGetGlobalValue(variable.VarName, out string stringVal)
                        && LogicMath.HasStringValue(stringVal, variable.StringValue, variable.EqualOperation))
                    {
                        return true;
                    }
                    break;
            }
            return false;
        }

        #endregion Stocking

        /// <summary>
        /// Returns the first display whose spawned item has the given type, or null.
        /// </summary>
        public ShopItemDisplay GetDisplayCarryingItem(InventoryItemConfig item)
        {
            foreach (var display in displays)
            {
                if (display.shopItem.spawnedItem.ItemType == item)
                {
                    return display;
                }
            }

            return null;
        }

        #region Transaction

        public void PlayMerchantSellSuccessfulCue()
        {
            PlayMerchantCue(MerchantSoundCues.SellSuccess);
        }

        /// <summary>
        /// Only successful buys and sells play the transaction sound; failures play nothing here.
        /// </summary>
        private void PlayShopSoundCue(MerchantSoundCues merchantCue)
        {
            switch (merchantCue)
            {
                case MerchantSoundCues.BuySuccess:
                case MerchantSoundCues.SellSuccess:
                    transactionSound.Play();
                    break;
            }
        }

        /// <summary>
        /// The transaction sound always plays first. The matching event is not raised while the
        /// merchant's converse task is speaking or waiting.
        /// </summary>
        public void PlayMerchantCue(MerchantSoundCues merchantCue)
        {
            PlayShopSoundCue(merchantCue);

            if (merchant && merchant.Think.TryGetConverseTask(out AIConverseTask converseTask))
            {
                if (converseTask.InAction(AI.AIConverseActions.Speak) || converseTask.InAction(AI.AIConverseActions.Wait))
                {
                    return;
                }
            }

            switch (merchantCue)
            {
                case MerchantSoundCues.BuySuccess:
                    OnBuySuccessful?.Invoke();
                    break;
                case MerchantSoundCues.BuyFailure:
                    OnBuyFail?.Invoke();
                    break;
                case MerchantSoundCues.SellSuccess:
                    OnSellSuccessful?.Invoke();
                    break;
                case MerchantSoundCues.SellFailure:
                    OnSellFail?.Invoke();
                    break;
            }
        }
        #endregion

        /// <summary>
        /// Unregisters the save object registered in Awake.
        /// </summary>
        private void OnDestroy()
        {
            SaveLoadManager.RemoveSaveObject(gameObject);
        }
    }
}
