/*
 * Player equipment asset grouping settings for luggage placement, inventory upgrades, the journal,
 * the monocle, weapon and offhand slots, named item loadouts and a UI text entry. Nested
 * serializable classes hold per-feature settings that are edited inline in the inspector. Two
 * lookups search their arrays linearly: TryGetInventoryUpgrade by item and TryGetLoadout by asset
 * name. Each returns the first match, or false with a null out value on a miss.
 */
using Elnevel.Cameras;
using Elnevel.Entity.Items;
using Elnevel.Entity.Weapons;
using Elnevel.UI;
using System;
using UnityEngine;

namespace Elnevel.Entity
{
    [CreateAssetMenu(fileName = "Player_Equipment", menuName = "Configs/PlayerEquipment", order = 40)]
    public class PlayerEquipmentConfig : ScriptableObject
    {
        #region INVENTORY
        [Serializable]
        public class InventorySettings
        {
            // Fields
            public InventoryItemConfig item = null;

            public LuggageCase prefab = null;

            public LayerMask placeLayer = default;

            public LayerMask blockLayer = default;

            public float crouchThreshold = 0.5f;

            public Vector3 placePoint = Vector3.zero;

            public float placeRadius = 0f;

            public float placeMaxHeight = 0f;

            public float placeClearanceForward = 1f;

            public float placeClearanceSides = 1f;

            public float placeBreakDistance = 1.5f;

            public AnimationSequence openAnimation = null;

            public AnimationSequence closeAnimation = null;
        }

        [Serializable]
        public class AnimationSequence
        {
            public float delay = 0f;

            public bool enabled = true;

            public Vector3 pivotOffsetPosition = Vector3.zero;

            public Vector3 pivotOffsetRotation = Vector3.zero;

            public Vector3 cameraOffsetPosition = Vector3.zero;

            public Vector3 cameraOffsetRotation = Vector3.zero;

            public ViewBuckParams cameraBuck = default;

            public float moveSpeed = 1f;

            /// <summary>
            /// The default curve is constant at 1 across 0..1.
            /// </summary>
            public AnimationCurve moveSpeedCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);

            public bool lockOn = false;

            public Vector3 lockOnOffset = Vector3.zero;

            public float targetScale = 0.1f;
        }

        /// <summary>
        /// luggageItem is a separate serialized field from inventory.item and is read through
        /// LuggageItem.
        /// </summary>
        [SerializeField] private InventoryItemConfig luggageItem = null;

        public InventorySettings inventory = null;

        public InventoryItemConfig LuggageItem => luggageItem;
        #endregion

        #region INVENTORY_UPGRADE
        [Serializable]
        public class InventoryUpgrade
        {
            [field: SerializeField] public InventoryItemConfig Item { get; private set; } = null;

            [field: SerializeField] public InventoryProperty Property { get; private set; } = null;
        }

        /// <summary>
        /// Starts as an empty array, so InventoryUpgradeCount is 0 before any upgrades are
        /// assigned.
        /// </summary>
        [SerializeField] private InventoryUpgrade[] inventoryUpgrades = Array.Empty<InventoryUpgrade>();

        /// <summary>
        /// Returns the backing array itself, so callers that edit its elements change this asset's
        /// data.
        /// </summary>
        public InventoryUpgrade[] InventoryUpgradeProperties => inventoryUpgrades;

        public int InventoryUpgradeCount => inventoryUpgrades.Length;

        /// <summary>
        /// index must lie in 0..InventoryUpgradeCount-1; otherwise the array indexer throws
        /// IndexOutOfRangeException.
        /// </summary>
        public InventoryUpgrade GetInventoryUpgrade(int index)
        {
            return inventoryUpgrades[index];
        }

        public bool TryGetInventoryUpgrade(InventoryItemConfig itemType, out InventoryUpgrade property)
        {
            int count = InventoryUpgradeCount;

            if (count > 0)
            {
                for (int i = 0; i < count; ++i)
                {
                    // The out parameter takes each entry as it is tested. The first entry whose
                    // Item equals itemType is returned, so a later duplicate for the same item is
                    // never reached.
                    property = inventoryUpgrades[i];

                    if (property.Item == itemType)
                    {
                        return true;
                    }
                }
            }

            // On a miss property is null, so callers must check the returned bool.
            property = null;

            return false;
        }
        #endregion

        #region JOURNAL
        [Serializable]
        public class JournalVariables
        {
            [SerializeField] private PlayerJournal journalController = null;

            [SerializeField] private InventoryItemConfig journalItem = null;

            public PlayerJournal Controller => journalController;

            public InventoryItemConfig Item => journalItem;
        }

        /// <summary>
        /// The journal controller and item are kept together and read through the Journal property.
        /// </summary>
        [SerializeField] private JournalVariables journal = null;
        #endregion

        #region MONOCLE
        [SerializeField] private LensZoom monocle = null;

        [SerializeField] private InventoryItemConfig monocleItem = null;
        #endregion

        #region WEAPONS
        [Serializable]
        public class WeaponSettings
        {
            // Fields
            public bool holsterUnderwater = false;

            public bool holsterOnLadder = false;

            public bool holsterOnMantle = false;

            [Header("Weapon Slots")]
            public PlayerWeaponConfig weapon0 = null;

            public PlayerWeaponConfig weapon1 = null;

            public PlayerWeaponConfig weapon2 = null;

            public PlayerWeaponConfig weapon3 = null;

            public PlayerWeaponConfig weapon4 = null;

            public float raiseLowerHoldTime = 0.2f;
        }
        #endregion

        #region OFFHANDS
        [Serializable]
        public class OffhandSettings
        {
            public PlayerWeaponConfig lantern = null;
        }
        #endregion

        #region PLAYER LOADOUTS
        /// <summary>
        /// TryGetLoadout looks up loadouts by their asset name.
        /// </summary>
        [SerializeField] private ItemLoadoutConfig[] loadouts = Array.Empty<ItemLoadoutConfig>();
        #endregion

        // Fields
        public WeaponSettings weapons = null;

        public OffhandSettings offhands = null;


        [Header("UI")]
        [SerializeField] private TextEntryAsset invalidPlacementLogText = null;


        // Properties
        public JournalVariables Journal => journal;

        public LensZoom Monocle => monocle;

        public InventoryItemConfig MonocleItem => monocleItem;

        public TextEntryAsset InvalidPlacementLogText => invalidPlacementLogText;

        // Methods
        public bool TryGetLoadout(string name, out ItemLoadoutConfig loadout, StringComparison comparison)
        {
            if (loadouts.Length > 0)
            {
                foreach (var c in loadouts)
                {
                    // name is the receiver of Equals, so it must not be null when any loadout
                    // exists; c.name is the Unity object name of the loadout asset.
                    if (name.Equals(c.name, comparison))
                    {
                        loadout = c;
                        return true;
                    }
                }
            }

            // Reached when the array is empty or no name matches.
            loadout = null;
            return false;
        }
    }
}
