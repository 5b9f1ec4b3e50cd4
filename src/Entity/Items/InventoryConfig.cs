/*
 * ScriptableObject created from the Configs/PlayerInventory menu that groups the player
 * inventory's settings: window prefabs and offsets, log text entries, label gradients, item
 * movement timings and heights, icon anchors, and nested rotator, drop and sound groups. It holds
 * data only and has no behaviour of its own.
 */
using System;
using UnityEngine;
using Elnevel.UI;
using Elnevel.UI.Journal;
using Elnevel.Rendering;
using Elnevel.Sound;
using TMPro;

namespace Elnevel.Entity.Items
{
    [CreateAssetMenu(fileName = "Inventory", menuName = "Configs/PlayerInventory", order = 40)]
    public class InventoryConfig : ScriptableObject
    {
        public DynamicProbeLightingConfig itemLightConfig;

        [Header("UI")]
        public ItemActionWindow actionWindowPrefab;
        public Vector3 actionWindowOffset;
        public ItemExamineWindow examineWindowPrefab;
        public Vector3 examineWindowOffset;
        public JournalUI journalWindowPrefab;
        public Vector3 labelOffset;

        /// <summary>
        /// The text entries are private serialized fields with read-only properties, so other code
        /// can read them but cannot reassign them.
        /// </summary>
        [SerializeField] private TextEntryAsset inventoryFullLogText;
        [SerializeField] private TextEntryAsset itemLogText;
        [SerializeField] private TextEntryAsset itemRequirementLogText;
        [SerializeField] private TextEntryAsset itemDroppedText;
        [SerializeField] private TextEntryAsset itemCannotUseText;
        
        public TMP_ColorGradient labelSelectGradient;
        public TMP_ColorGradient labelEmptyGradient;

        public TextEntryAsset InventoryFullLogText => inventoryFullLogText;
        public TextEntryAsset ItemLogText => itemLogText;
        public TextEntryAsset ItemRequirementLogText => itemRequirementLogText;
        public TextEntryAsset ItemDroppedText => itemDroppedText;
        public TextEntryAsset ItemCannotUseText => itemCannotUseText;

        /// <summary>
        /// Plain public fields, so their values can be edited in the inspector and changed by any
        /// code that holds the asset.
        /// </summary>
        public float itemMoveDelay = 0.2f;
        public float itemMoveSpeed = 1f;
        public float itemPlaceHeight = 0.02f;
        public float itemHoverHeight = 0.15f;
        public float itemPanelHeight = 0.5f;
        public float itemHoldDelay = 0.3f;
        /// <summary>
        /// The label sits at the bottom-left corner by default.
        /// </summary>
        public OrdinalDirection labelCornerAnchor = OrdinalDirection.BottomLeft;

        [Header("Rotator")]
        public RotatorSettings rotator;
        
        [Header("Actions")]
        public DropSettings drop;

        [Header("FX")]
        public SoundClips sounds;

        #region Icon

        [Header("Icon")]
        public float counterScale = 0.35f;
        /// <summary>
        /// Each icon gets its own corner so the counter, equip and shortcut icons do not overlap by
        /// default: bottom-right, upper-left and bottom-left.
        /// </summary>
        public OrdinalDirection counterIconAnchor = OrdinalDirection.BottomRight;
        public OrdinalDirection equipIconAnchor = OrdinalDirection.UpperLeft;
        public OrdinalDirection shortcutIconAnchor = OrdinalDirection.BottomLeft;
        public TextIcon counterIcon;
        public TextIcon equipIcon;
        public TextIcon shortcutIcon;

        #endregion

        #region Rotator

        /// <summary>
        /// Serializable, so each group nests inside the asset in the inspector.
        /// </summary>
        [Serializable]
        public class RotatorSettings
        {
            public SoundAsset rotateSound;
            public DynamicProbeLightingConfig modelLighting;
            public float autoRotateSpeed = 1f;
            public float manualRotateSpeed = 1f;
            /// <summary>
            /// The Range attribute limits inspector edits to 0 through 360, but code can still
            /// assign values outside that range.
            /// </summary>
            [Range(0f, 360f)] public float rotateAngle = 90f;
            public Vector3 rotationAmount = new Vector3(0, 90f, 0);
            /// <summary>
            /// Offset of the camera for the rotator, 0.2 up and 1 forward by default.
            /// </summary>
            public Vector3 cameraOffset = new Vector3(0, 0.2f, 1f);
        }

        #endregion

        #region Drop

        [Serializable]
        public class DropSettings
        {
            /// <summary>
            /// A LayerMask, so several layers can be selected as blocking at once.
            /// </summary>
            public LayerMask blockLayer;
            public float speed = 1f;
            public float height = 0.5f;
            public float distance = 1.5f;
            public float offset = 0.5f;
            public float checkRadius = 0.5f;
        }

        #endregion

        #region SFX

        [Serializable]
        public class SoundClips
        {
            public SoundAsset equipSound;
            public SoundAsset pickupSound;
            public SoundAsset placeSound;
            public SoundAsset rotateSound;
            public SoundAsset windowSound;
            public SoundAsset selectSound;
        }

        #endregion
    }
}
