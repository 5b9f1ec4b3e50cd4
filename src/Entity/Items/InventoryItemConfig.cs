using Elnevel.Entity.Effects;
using Elnevel.Entity.Sound;
using Elnevel.Entity.Weapons;
using Elnevel.Seasonal;
using Elnevel.Sound;
using Elnevel.UI;
using UnityEngine;

namespace Elnevel.Entity.Items
{
    /// <summary>
    /// Defines an inventory item and sets up the weapon config if linked.
    /// </summary>
    [CreateAssetMenu(fileName = "Item", menuName = "Entity/Item/Item")]
    public class InventoryItemConfig : EntityConfig
    {
        /// <summary>
        /// Expands to the item language key, e.g. a localization id of "lamp" becomes "LAMP_NAME"
        /// after upper-casing.
        /// </summary>
        private const string itemNameFormat = "{0}_NAME";
        private const string keyPrefix = "KEY_{0}";

        [Header("Item")]
        [SerializeField]
        private DifficultyFlags allowedDifficulties = DifficultyFlags.Easy | DifficultyFlags.Normal | DifficultyFlags.Hard | DifficultyFlags.Expert;
        [SerializeField]
        private ItemGroups itemGroup;
        [SerializeField]
        private int subGroupIndex;
        [SerializeField]
        private bool canBeStored = true;
        [EnumMask]
        [SerializeField]
        private ItemActionFlags allowedActions = ItemActionFlags.Use | ItemActionFlags.Examine | ItemActionFlags.Drop;
        [SerializeField]
        protected EntityModel model;
        [SerializeField]
        protected EntityModel viewmodel;
        [SerializeField]
        private ItemVariants variants;
        [SerializeField]
        private Vector2Int gridShape = Vector2Int.one;
        [SerializeField]
        private int stackCountMax = 1;
        [SerializeField]
        private InventoryItemConfig.ExamineModelSettings examineModelSettings;
        [SerializeField]
        private InventoryItemConfig.ViewmodelModelSettings viewmodelSettings;
        [SerializeField]
        private PickupConfig pickup;
        [SerializeField]
        private PlayerWeaponConfig weapon;
        [SerializeField]
        private ItemTypeValue[] tradeValue;

        /// <summary>
        /// Public field, so it is serialized and shown in the inspector like the private serialized
        /// fields above.
        /// </summary>
        public bool showHealthCondition;

        [Header("Inventory")]
        [SerializeField]
        private InventoryItemEquipFlags equipType;
        [SerializeField]
        private bool autoBind = true;
        [SerializeField]
        private bool forceAdd;
        [EnumMask]
        [SerializeField]
        private InventoryGridTypeFlags allowedGridTypesForBinding = InventoryGridTypeFlags.Equip | InventoryGridTypeFlags.Storage;
        [SerializeField]
        private InventoryItemConfig.ModelParameters gridModelOffsets;
        [SerializeField]
        private int loadedCountMax;
        [SerializeField]
        private InventoryItemConfig loadedType;
        [SerializeField]
        private bool spawnLoaded;
        [SerializeField]
        private InventoryItemConfig containerItemType;
        [SerializeField]
        private bool canBindShortcut;
        [SerializeField]
        private bool skipOnScroll;
        /// <summary>
        /// A value of -1 means no target slot is set.
        /// </summary>
        [SerializeField]
        private int bindTargetSlot = -1;

        [Header("Use")]
        [SerializeField]
        private string useId;
        [SerializeField]
        private bool useAnimation;
        [SerializeField]
        private int useCost = 1;
        [SerializeField]
        private float useInputCooldown;
        [SerializeField]
        private EntityEffect useEffect;
        [SerializeField]
        private SoundAsset useSound;
        [SerializeField]
        private EntitySoundCueParams useSoundCue;
        [SerializeField]
        private InventoryItemConfig emptyItem;
        [SerializeField]
        private bool allowQuickUse;
        [SerializeField]
        private bool closeInventoryOnUse;
        [SerializeField]
        private float closeInventoryForceLowerDuration;

        [Header("Equip")]
        [SerializeField]
        private SoundAsset equipSound;

        [Header("Examine")]
        [SerializeField]
        private bool examineGroup;
        [SerializeField]
        private ItemGroups examineItemGroup = ItemGroups.None;
        [SerializeField]
        private Vector3 examineRotationAxis = new Vector3(0, 90f, 0);
        [SerializeField]
        private float examineRotationSpeed = 1.0f;
        [SerializeField]
        private InventoryItemConfig.ModelParameters examineModelOffsets;
        [SerializeField]
        private SoundAsset examineLoopSound;
        [SerializeField]
        private bool autoCombine;
        [SerializeField]
        private InventoryItemConfig combineItem;
        [SerializeField]
        private InventoryItemConfig.ResearchModelParameters researchModelOffsets;
        [SerializeField]
        private Material researchSyringeLiquidMat;

        [Header("Split")]
        [SerializeField]
        private InventoryItemConfig splitItem;
        [SerializeField]
        private int splitCountMax;
        [SerializeField]
        private SoundAsset splitSound;

        [Header("Unload")]
        [SerializeField]
        private SoundAsset unloadSound;

        [Header("Drop")]
        [SerializeField]
        private SoundAsset dropSound;


        public DifficultyFlags AllowedDifficulties => allowedDifficulties;
        public bool CanBeStored => canBeStored;
        public bool ForceAdd => forceAdd;
        public bool CanBindShortcut => canBindShortcut;
        public bool AutoBind => autoBind;
        public InventoryItemEquipFlags EquipType => equipType;
        public InventoryGridTypeFlags AllowedGridTypesForBinding => allowedGridTypesForBinding;
        public int BindTargetSlot => bindTargetSlot;
        public bool SkipOnScroll => skipOnScroll;
        public bool AutoCombine => autoCombine;
        /// <summary>
        /// A counter is shown for stackable items and for items that can hold a loaded count.
        /// </summary>
        public bool ShowCounter => stackCountMax > 1 || loadedCountMax > 0;
        public bool IsStackable => StackCountMax > 1;
        /// <summary>
        /// Unity object truthiness: a missing or destroyed variants asset counts as having no
        /// variants.
        /// </summary>
        public bool HasVariants => variants && variants.Count > 0;
        public bool CanDrop => HasAction(ItemActionFlags.Drop);
        public int StackCountMax => stackCountMax;
        public int LoadedCountMax => loadedCountMax;
        /// <summary>
        /// A split limit of zero or less is reported as -1.
        /// </summary>
        public int SplitCountMax => (splitCountMax > 0) ? splitCountMax : -1;
        /// <summary>
        /// Throws if tradeValue was never serialized; the asset is expected to carry at least an
        /// empty array.
        /// </summary>
        public int TradeValueCount => tradeValue.Length;
        public bool UseAnimation => useAnimation;
        public int UseCost => useCost;
        public EntityEffect UseEffect => useEffect;
        public string UseActionName => useId;
        public float UseInputCooldown => useInputCooldown;
        public bool AllowQuickUse => allowQuickUse;
        public bool CloseInventoryOnUse => closeInventoryOnUse;
        public float CloseInventoryForceLowerDuration => closeInventoryForceLowerDuration;
        public ItemGroups ItemGroup => itemGroup;
        public int SubGroupIndex => subGroupIndex;
        public float ExamineRotationSpeed => examineRotationSpeed;
        public Vector3 ExamineRotationAxis => examineRotationAxis;
        public Vector2Int GridShape => gridShape;
        public ItemActionFlags Actions => allowedActions;
        /// <summary>
        /// The examine group only applies when examineGroup is ticked, otherwise None.
        /// </summary>
        public ItemGroups ExamineGroup => (examineGroup) ? examineItemGroup : ItemGroups.None;
        public EntitySoundCueParams UseSoundCue => useSoundCue;
        public EntityModel Model => model;
        public EntityModel Viewmodel => viewmodel;
        public WeaponConfig Weapon => weapon;
        public PickupConfig Pickup => pickup;
        public ModelParameters GridModelOffsets => gridModelOffsets;
        public ModelParameters ExamineModelOffsets => examineModelOffsets;
        public ResearchModelParameters ResearchModelOffsets => researchModelOffsets;
        public Material ResearchSyringeLiquidMat => researchSyringeLiquidMat;
        public InventoryItemConfig LoadedType => loadedType;
        public bool SpawnLoaded => spawnLoaded;
        public InventoryItemConfig ContainerItemType => containerItemType;
        public InventoryItemConfig CombineItem => combineItem;
        public InventoryItemConfig SplitItem => splitItem;
        public ItemTypeValue[] TradeValue => tradeValue;
        public SoundAsset EquipSound => equipSound;
        public SoundAsset UseSound => useSound;
        public SoundAsset UnloadSound => unloadSound;
        public SoundAsset SplitSound => splitSound;
        public SoundAsset ExamineLoopSound => examineLoopSound;
        /// <summary>
        /// Only the first trade value entry is used; with no entries the item is worth 0.
        /// </summary>
        public int SellValue => (tradeValue.Length > 0) ? tradeValue[0].SellValue : 0;
        public int BuyValue => (tradeValue.Length > 0) ? tradeValue[0].BuyValue : 0;

        /// <summary>
        /// Determine if this item type can be included in item processing, such as rewards and inventory.
        /// </summary>
        /// <returns>True if this can be processed.</returns>
        public bool IsAllowedItemType()
        {
            // Items whose prefab carries a seasonal object are excluded while that object reports
            // it is not allowed; items without a prefab or without that component are always
            // allowed.
            SeasonalObject seasonalObj;
            if (prefab && prefab.TryGetComponent(out seasonalObj) && seasonalObj.IsAllowed() == false)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Get the localized name of this item from the item language data.
        /// </summary>
        /// <returns>The localized item name, or the entity name if none is found.</returns>
        public override string GetLocalizedName()
        {
            // Falls back to the asset name when the language data has no entry for this item.
            string entityName = base.name;
            string localizationFormat = string.Format(itemNameFormat, GetLocalizationId().ToUpper());
            string localizedContent;
            if (GameManager.LanguageManager.TryGetLocalizedContent(Languages.LanguageDataTypes.Items, localizationFormat, out localizedContent))
            {
                entityName = localizedContent;
            }
            return entityName;
        }

        /// <summary>
        /// Get name of this item type, including variant quantity name.
        /// </summary>
        /// <param name="quantity">The current quantity of this item type.</param>
        /// <returns>Name text of item, with an overriden variant if found.</returns>
        public string GetLocalizedNameVariant(int quantity)
        {
            string entityName = base.name;
            // When a variant matches the quantity its own localized name wins, which may be this
            // config itself.
            if (TryGetVariant(quantity, out InventoryItemConfig variantConfig))
            {
                entityName = variantConfig.GetLocalizedName();
            }
            else
            {
                entityName = GetLocalizedName();
            }
            return entityName;
        }

        /// <summary>
        /// Check if this config has the action flag.
        /// </summary>
        /// <param name="actions">Actions flag to check.</param>
        /// <returns>True if this config has this flag.</returns>
        public bool HasAction(ItemActionFlags actions)
        {
            // True if any of the requested flags is set, not all of them.
            return (allowedActions & actions) != ItemActionFlags.None;
        }

        /// <summary>
        /// Check this item type is this config or a variant.
        /// </summary>
        /// <param name="itemType">The item type to check.</param>
        /// <returns>True if the item type matches.</returns>
        public bool IsTypeOrVariant(InventoryItemConfig itemType)
        {
            if (itemType == this)
            {
                return true;
            }
            else if (IsVariant(itemType))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Check if the item passed in can be stacked with this instance.
        /// </summary>
        /// <param name="item">The item that will be stacked with this instance.</param>
        /// <returns>True if this item can stack with this instance.</returns>
        public bool CanStack(InventoryItem item)
        {
            return CanStack(item.ItemType);
        }

        /// <summary>
        /// Check if the config passed in can be stacked with this instance.
        /// </summary>
        /// <param name="item">The item config that will be stacked with this instance.</param>
        /// <returns>True if this config can stack with this instance.</returns>
        public bool CanStack(InventoryItemConfig item)
        {
            // Stacking needs the exact same config; variants of this config do not stack here.
            if (StackCountMax > 1 && item == this)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Determine if this item can be picked up and added to the players inventory.
        /// </summary>
        /// <returns>True if this item can be added to the player inventory.</returns>
        public bool CanPickup()
        {
            // These groups can always be picked up, even when canBeStored is false.
            switch (itemGroup)
            {
                case ItemGroups.None:
                case ItemGroups.Keys:
                case ItemGroups.Treasure:
                case ItemGroups.Notes:
                case ItemGroups.LuggageCase:
                    return true;
            }
            return canBeStored;
        }

        /// <summary>
        /// Check if this item is a color variant.
        /// </summary>
        /// <param name="item">The item instance to check.</param>
        /// <returns>True if this instance exists as a color variation.</returns>
        public bool IsVariant(InventoryItem item)
        {
            return IsVariant(item.ItemType);
        }

        /// <summary>
        /// Check if this item is a color variant.
        /// </summary>
        /// <param name="item">The item config to check.</param>
        /// <returns>True if this item exists as a color variation.</returns>
        public bool IsVariant(InventoryItemConfig item)
        {
            return HasVariants && variants.IsVariant(item);
        }

        /// <summary>
        /// Check if looking for a valid variant based on the current quantity.
        /// </summary>
        /// <param name="quantity">The quantity to use when looking for an override.</param>
        /// <returns>True if a variant override is found.</returns>
        public bool HasVariant(int quantity)
        {
            return variants && variants.HasVariant(quantity);
        }

        /// <summary>
        /// Attempt to get a variant with an order quantity, where the order index is in highest to lowest sequence.
        /// </summary>
        /// <param name="quantity">The quantity to check against when the first MaxStackCount that the quantity is less or equal to.</param>
        /// <param name="foundVariant">The result of the variant search, except if no variant is found and is just the default instance.</param>
        /// <returns>False when no variant is not found and its the default instance.</returns>
        public bool TryGetVariant(int quantity, out InventoryItemConfig foundVariant)
        {
            // With a variants asset the decision is left to it entirely, so stackCountMax is not
            // checked on this path.
            if (variants)
            {
                return variants.TryGetVariant(quantity, out foundVariant);
            }
            else if (quantity <= stackCountMax)
            {
                foundVariant = this;
                return true;
            }
            foundVariant = null;
            return false;
        }

        /// <summary>
        /// Check if this item can load another item.
        /// </summary>
        /// <param name="loadableType">The item to check if it can be loaded.</param>
        /// <returns>True if the item type can be loaded.</returns>
        public bool CanLoadType(InventoryItemConfig loadableType)
        {
            // Only weapon items with a weapon config can load ammo; the weapon decides which types
            // are valid.
            if (ItemGroup == ItemGroups.Weapons && weapon && weapon.IsValidAmmoType(loadableType))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sort function to compare items lowest to highest max stack count.
        /// </summary>
        /// <param name="c1">First item to compare.</param>
        /// <param name="c2">Second item to compare.</param>
        /// <returns>Comparer result.</returns>
        private static int SortByQuantityMax(InventoryItemConfig c1, InventoryItemConfig c2)
        {
            // Ascending order, so a stack limit of 1 sorts before a stack limit of 10.
            return c1.StackCountMax.CompareTo(c2.StackCountMax);
        }

        /// <summary>
        /// Create a pickup from this item configured to this prefab name. Returns null if no valid prefab name set.
        /// </summary>
        /// <param name="position">Position to spawn at.</param>
        /// <param name="rotation">Rotation to spawn with.</param>
        /// <param name="parent">Transform to parent to, otherwise its world parent.</param>
        /// <returns>The instance of the created pickup, or null.</returns>
        public ItemPickup CreatePickup(Vector3 position, Quaternion rotation, Transform parent)
        {
            if (pickup == null)
            {
                return null;
            }
            return CreatePickup(pickup.PrefabName, position, rotation, parent);
        }

        /// <summary>
        /// Create a pickup from this item configured to this prefab name. Returns null if no valid prefab name set.
        /// </summary>
        /// <param name="name">Prefab name to use for pickup creation.</param>
        /// <param name="position">Position to spawn at.</param>
        /// <param name="rotation">Rotation to spawn with.</param>
        /// <param name="parent">Transform to parent to, otherwise its world parent.</param>
        /// <returns>The instance of the created pickup, or null.</returns>
        public ItemPickup CreatePickup(string name, Vector3 position, Quaternion rotation, Transform parent)
        {
            if (pickup == null)
            {
                return null;
            }
            // Initialized right after creation so callers receive a ready pickup.
            ItemPickup itemPickup = pickup.CreateEntity<ItemPickup>(name, position, rotation, parent);
            itemPickup.TryInitialize();
            return itemPickup;
        }

        /// <summary>
        /// Create a model for this config.
        /// </summary>
        /// <param name="position">Position to place model.</param>
        /// <param name="rotation">Rotation to initialize with.</param>
        /// <param name="parent">Parent to own the spawned model.</param>
        /// <returns>The instantiated model.</returns>
        public EntityModel CreateModel(Vector3 position, Quaternion rotation, Transform parent)
        {
            return CreateModel(model, position, rotation, parent);
        }

        /// <summary>
        /// Create a model for this config, with a scale modifier.
        /// </summary>
        /// <param name="position">Position to place model.</param>
        /// <param name="rotation">Rotation to initialize with.</param>
        /// <param name="scale">Multiple to apply to scale calculation.</param>
        /// <param name="parent">Parent to own the spawned model.</param>
        /// <returns>The instantiated model.</returns>
        public EntityModel CreateModel(Vector3 position, Quaternion rotation, float scale, Transform parent)
        {
            return CreateModel(model, position, rotation, scale, parent);
        }

        /// <summary>
        /// Create a view model for this config.
        /// </summary>
        /// <typeparam name="T">Script to return from the instantiated view model.</typeparam>
        /// <param name="parent">Parent to own the spawned view model.</param>
        /// <returns>The instantiated view model.</returns>
        public T CreateViewmodel<T>(Transform parent) where T : EntityModel
        {
            // Returns null when no viewmodel is assigned, and also when the instance is not of
            // type T.
            if (!viewmodel)
            {
                return null;
            }
            // Offsets are in the parent's local space, so the viewmodel follows the parent's
            // position and facing.
            Vector3 position = parent.TransformPoint(viewmodelSettings.positionOffset);
            Quaternion rotation = parent.rotation * Quaternion.Euler(viewmodelSettings.rotationOffset);
            return Instantiate(viewmodel, position, rotation, parent) as T;
        }

        /// <summary>
        /// Try to acquire the buy value at the quantity value, or 0 if nothing is found.
        /// </summary>
        /// <param name="quantity">Quantity of this item to look for buy value.</param>
        /// <returns>Amount of scrap needed to buy this item.</returns>
        public int GetBuyValue(int quantity)
        {
            // Only the first trade value entry is used for quantity pricing.
            if (tradeValue.Length > 0)
            {
                return tradeValue[0].GetBuyValue(quantity);
            }
            return 0;
        }

        /// <summary>
        /// Try to acquire the sell value at the quantity value, or 0 if nothing is found.
        /// </summary>
        /// <param name="quantity">Quantity of this item to look for sell value.</param>
        /// <returns>Amount of scrap given from selling items.</returns>
        public int GetSellValue(int quantity)
        {
            if (tradeValue.Length > 0)
            {
                return tradeValue[0].GetSellValue(quantity);
            }
            return 0;
        }

        /// <summary>
        /// Settings for inventory item.
        /// </summary>
        [System.Serializable]
        public class InventorySettings
        {
            public int loadedCountMax;
            public bool autoCombine;
            public bool showCounter;
            public bool useLoadedCounter;
            public bool lockWhenEquipped;
            public InventoryItemConfig combineItem;
            public ItemVariants variants;
            [Header("Model")]
            public Vector3 positionOffset;
            public Vector3 rotationOffset;
            public Vector2Int gridShape = Vector2Int.one;
            public int stackCountMax = 1;
            public bool canBeStored = true;
            public Vector3 scaleOffset = Vector3.one;
            public float scale = 1f;
            [Header("Actions")]
            public InventoryActionSettings actions = new InventoryActionSettings();
        }

        /// <summary>
        /// Settings for inventory action.
        /// </summary>
        [System.Serializable]
        public class InventoryActionSettings
        {
            public float inputCooldownTime;
            [Header("Equip")]
            public SoundAsset equipSound;
            [Header("Use")]
            public int cost;
            public string useID;
            [EnumMask]
            public ItemActionFlags allowedActions = ItemActionFlags.Use | ItemActionFlags.Examine | ItemActionFlags.Drop;
            public InventoryWindows showUI;
            public bool playWeaponViewmodel;
            public EntityEffect effect;
            public ScreenFlashConfig flashFX;
            public SoundAsset useSound;
            [Header("Unload")]
            public InventoryItemConfig loadedType;
            public SoundAsset unloadSound;
            [Header("Split")]
            public InventoryItemConfig splitItem;
            public SoundAsset splitSound;
            [Header("Examine")]
            public ExamineModelSettings examine = new ExamineModelSettings();
            /// <summary>
            /// -1 matches the unlimited value reported by SplitCountMax.
            /// </summary>
            public int splitCountMax = -1;
        }

        /// <summary>
        /// Inventory model settings.
        /// </summary>
        [System.Serializable]
        public class ModelParameters
        {
            public Vector3 positionOffset;
            public Vector3 rotationOffset;
            public Vector3 scaleOffset = Vector3.one;
            public float scaleModifier = 1f;
        }

        /// <summary>
        /// Inventory model settings.
        /// </summary>
        [System.Serializable]
        public class InventoryModelSettings
        {
            public Vector3 positionOffset;
            public Vector3 rotationOffset;
            public float scale = 1f;
        }

        /// <summary>
        /// Inventory model settings.
        /// </summary>
        [System.Serializable]
        public class ExamineModelSettings
        {
            public ItemModel model;
            public Vector3 positionOffset;
            public Vector3 rotationOffset;
            public SoundSource loopSound;
            public float scale = 1f;
            public float rotationSpeed = 1f;
            public Vector3 rotationAmount = new Vector3(0, 90, 0);
        }

        /// <summary>
        /// Inventory model settings.
        /// </summary>
        [System.Serializable]
        public class ResearchModelParameters
        {
            public Vector3 positionOffset;
            public Vector3 rotationOffset;
            public Vector3 scaleMod = Vector3.one;
        }

        /// <summary>
        /// Inventory model settings.
        /// </summary>
        [System.Serializable]
        public class ViewmodelModelSettings
        {
            public Vector3 positionOffset;
            public Vector3 rotationOffset;
        }
    }
}
