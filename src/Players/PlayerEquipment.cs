/*
 * Manages the player's carried equipment and its save state: a luggage-case inventory that is
 * animated onto the ground and opened, a journal, a monocle, the selected main weapon and an
 * offhand lantern slot. OnUpdate drives it on every unpaused frame. It ticks the shared timers,
 * then runs the inventory, main-weapon, offhand, journal, monocle and light-gem steps in that
 * order, most of them gated by the player's control flags. Weapon selection flows from inventory
 * items, shortcuts and loadouts through TryGetOrCreateWeapon into ApplySelectWeapon, which owns
 * currentWeapon. activeDrawnState records the draw state the player chose, and forcedDrawnState
 * records a temporary lowering that TryForceHolsterWeapon applies and later undoes. CreateLuggage
 * assigns the inventory reference, so it must run during initialization before anything reads
 * inventory; LoadData restores the inventory first so saved weapon links can find their items.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Elnevel.Animation;
using Elnevel.Cameras;
using Elnevel.Entity;
using Elnevel.Entity.Actors;
using Elnevel.Entity.Items;
using Elnevel.Entity.Weapons;
using Elnevel.Input;
using Elnevel.Saving;
using Elnevel.UI;
using Elnevel.World;

namespace Elnevel.Players
{
    public class PlayerEquipment : EntityEquipment, ISaveComponent
    {
        /// <summary>
        /// Boxed snapshot returned by SaveData and cast back in LoadData. The four draw-state ints
        /// hold WeaponDrawStates values, and the object fields hold whatever the weapon, inventory
        /// and journal SaveData calls return.
        /// </summary>
        private struct StateData
        {
            /// <summary>
            /// True when a main weapon was selected at save time; LoadData reads the weapon fields
            /// only when this is set.
            /// </summary>
            public bool hasWeapon;
            public bool hasOffhand;
            public int forcedDrawnState;
            public int activeDrawnState;
            public int offhandForcedState;
            public int offhandDrawnState;

            /// <summary>
            /// Entity ids of every item type in foundItems; LoadData rebuilds the set from them
            /// through SetItemTypeAsFound.
            /// </summary>
            public string[] inspected;

            public object weaponData;
            /// <summary>
            /// Holds an InventoryGridLinkData, or null when the weapon had no grid link;
            /// ConvertToGridLinkData also accepts a bare InventoryGridVector here.
            /// </summary>
            public object weaponLinkData;
            public object offhandData;
            public object offhandLinkData;
            public object inventoryData;
            public object journalData;
        }

        #region Serialized
        /// <summary>
        /// Source of the luggage prefab, the journal and monocle prefabs, the item types, the
        /// inventory upgrades and the weapon and offhand settings used throughout.
        /// </summary>
        [SerializeField] private PlayerEquipmentConfig config;
        [SerializeField] private ItemLoadoutConfig defaultLoadout;
        /// <summary>
        /// Added after defaultLoadout during new-game setup, so when both contain a weapon, the
        /// weapon from this loadout is the one left selected.
        /// </summary>
        [SerializeField] private ItemLoadout itemLoadout;

        [SerializeField] private Transform rightHandPivot;
        [SerializeField] private Transform leftHandPivot;

        /// <summary>
        /// Only exposed through HasInfiniteAmmo; nothing in this class reads it otherwise.
        /// </summary>
        [SerializeField] private bool infiniteAmmo;
        /// <summary>
        /// Exposed through WeaponSpreadModifier; the default of 1 leaves spread unchanged.
        /// </summary>
        [SerializeField] private float spreadModifier = 1f;
        #endregion // Serialized

        /// <summary>
        /// Minimum seconds between grunt cues from PlayInvalidInteractFX. Two failures 1 s apart
        /// play one grunt, while a third failure 3 s after the first plays another.
        /// </summary>
        private const float soundCueCooldown = 2.5f;
        /// <summary>
        /// Written into weaponDelayTimer on every paused frame, so after unpausing the weapons
        /// ignore input for this long, about three frames at 60 fps.
        /// </summary>
        private const float pauseDelayTime = 0.05f;
        /// <summary>
        /// Upper bound for scrollTimer, which OnUpdate counts upward until it reaches this value.
        /// </summary>
        private const float backpackScrollDelay = 0.15f;
        private const float backpackDelayTime = 0.25f;
        private const float backpackPlaceSize = 0.3f;
        private const float backpackCrouchThreshold = 1.25f;
        private const float backpackCrouchModMin = 0.5f;
        private const float backpackCrouchModMax = 0.9f;
        /// <summary>
        /// Interval between scroll selections while NextWeapon or PreviousWeapon is held, enforced
        /// through weaponScrollTimer. Holding the button for 1 s therefore selects about four
        /// times.
        /// </summary>
        private const float weaponScrollDelay = 0.25f;
        /// <summary>
        /// Seconds the reload button must be held before the ammo check opens. A shorter press that
        /// is released reloads instead.
        /// </summary>
        private const float weaponAmmoCheckTime = 0.2f;
        /// <summary>
        /// FOV the camera blends to over inventoryCameraFOVTime while the luggage opens; closing
        /// resets the FOV over the same time.
        /// </summary>
        private const float inventoryCameraFOV = 117f;
        private const float inventoryCameraFOVDelay = 0.3f;
        private const float inventoryCameraFOVTime = 0.1f;
        /// <summary>
        /// Flags for silent, complete adds used by AddItem, AddJournal and CreateWeaponItem. Both
        /// AddLoadout overloads build a local with the same value.
        /// </summary>
        private const InventoryOperationFlags invAddFlags = InventoryOperationFlags.Default | InventoryOperationFlags.Complete | InventoryOperationFlags.Silent;
        /// <summary>
        /// Vertical FOV for the world UI camera while the journal is open; OpenJournal converts it
        /// to horizontal before applying it.
        /// </summary>
        private const float journalWorldUICameraFOV = 60f;
        private const float journalWorldUICameraFOVTime = 0.1f;

        /// <summary>
        /// True from the start of the open animation until OnPlaceLuggage runs; CanOpenJournal
        /// refuses while it is set.
        /// </summary>
        private bool placingLuggage = false;
        private bool doBackpackClose = false;
        private bool delayBackpackOpen = false;
        private bool isInventoryOpen = false;
        /// <summary>
        /// Copied from the settings during initialization and exposed through SwitchWeaponDraw.
        /// </summary>
        private bool switchWeaponDraw = true;
        private bool forcedHolsterLantern = false;
        private bool isZoomedIn = false;
        /// <summary>
        /// Crouch state captured when the luggage opens; CloseLuggage uses it to put the player
        /// back in the same stance.
        /// </summary>
        private bool wasCrouched = false;
        private bool hasJournalItem = false;
        /// <summary>
        /// Cache behind HasLuggageCase. Once it becomes true it is not cleared anywhere here, and
        /// HasMonocle and OpenJournal read it directly.
        /// </summary>
        private bool hasLuggageItem = false;
        private bool luggageMoving = false;
        private bool forcedHidden = false;

        /// <summary>
        /// While positive, ShouldLowerWeapon and ShouldLowerOffhand report true. It is set through
        /// ForceLowerTimer and counted down in OnUpdate.
        /// </summary>
        private float forceLowerTimer = 0f;
        private float delayTimer = 0f;
        private float fovDelayTimer = 0f;
        /// <summary>
        /// While positive, UpdateInventory ignores the open, close and shelf-flip keys.
        /// </summary>
        private float inputDelayTimer = 0f;
        private float luggageMoveTimer = 0f;
        private float luggageMoveSpeed = 0f;
        /// <summary>
        /// Squared form of the configured break distance, set in CreateLuggage.
        /// </summary>
        private float placeBreakDistance = 0f;
        private float backpackDelayTimer = 0f;
        private float scrollTimer = 0f;
        /// <summary>
        /// While positive, UpdateWeapons only counts it down and skips all other weapon logic,
        /// forced lowering included.
        /// </summary>
        private float weaponDelayTimer = 0f;
        /// <summary>
        /// Cooldown between held-scroll selections, reset to weaponScrollDelay after each
        /// successful scroll.
        /// </summary>
        private float weaponScrollTimer = 0f;
        /// <summary>
        /// Counts down from soundCueCooldown after each grunt; PlayInvalidInteractFX stays silent
        /// until it reaches zero.
        /// </summary>
        private float soundCueTimer = 0f;

        /// <summary>
        /// Shortcut slot of the current weapon, used as the starting point for next and previous
        /// scrolling.
        /// </summary>
        private int shortcutIndex = 0;
        /// <summary>
        /// Is -1 when nothing is selected. lastWeaponIndex receives the old value whenever a weapon
        /// is replaced or cleared.
        /// </summary>
        private int currentWeaponIndex = -1;
        private int lastWeaponIndex = -1;
        private int activeWeaponCount = 0;

        /// <summary>
        /// Temporary state imposed by forced lowering, None when nothing is forced. While it is
        /// set, ApplySelectWeapon applies it instead of the requested state.
        /// </summary>
        private WeaponDrawStates forcedDrawnState = WeaponDrawStates.None;
        /// <summary>
        /// The draw state the player asked for. Forced lowering leaves it untouched, so it can be
        /// restored once lowering ends.
        /// </summary>
        private WeaponDrawStates activeDrawnState = WeaponDrawStates.Drawn;
        /// <summary>
        /// Offhand counterpart of forcedDrawnState. While it is not None, DrawOffhand and
        /// HolsterOffhand only record the request in offhandActiveDrawnState.
        /// </summary>
        private WeaponDrawStates offhandForcedDrawnState = WeaponDrawStates.None;
        private WeaponDrawStates offhandActiveDrawnState = WeaponDrawStates.Drawn;

        /// <summary>
        /// Weapon item types the player has already seen. ShouldEquip treats a type missing from
        /// the set as new and equips it; the set is saved as inspected ids.
        /// </summary>
        private HashSet<InventoryItemConfig> foundItems = null;

        /// <summary>
        /// Physics object the luggage was set down on. It is frozen while the case rests on it and
        /// released again in CloseLuggage.
        /// </summary>
        private PhysicsBehaviour placedPhysics = null;

        /// <summary>
        /// Maps a shortcut index to its hotkey action: index 0 is Weapon0, through index 9 for
        /// Weapon9.
        /// </summary>
        private readonly InputActions[] WeaponInputOrder = new InputActions[]
        {
           InputActions.Weapon0,
           InputActions.Weapon1,
           InputActions.Weapon2,
           InputActions.Weapon3,
           InputActions.Weapon4,
           InputActions.Weapon5,
           InputActions.Weapon6,
           InputActions.Weapon7,
           InputActions.Weapon8,
           InputActions.Weapon9,
        };

        private AnimationCurve luggageMoveCurve = null;
        private Animation.TransformAnimation luggageAnimation = default;

        private Vector3 luggageStartPosition;
        private Vector3 luggageLastPosition;
        private Vector3 luggageTargetPosition;
        private Vector3 luggagePlacePoint;
        private Vector3 playerPlacePoint;
        /// <summary>
        /// Reusable four-point buffer passed by ref to MathHelper.BoxRaycast during placement
        /// checks.
        /// </summary>
        private Vector3[] luggageCheckPoints;
        private Quaternion luggageStartRotation;
        private Quaternion luggageLastRotation;
        private Quaternion luggageTargetRotation;
        private PlayerControlModes lastControlMode;

        /// <summary>
        /// Last placement cast result. TryFindPlacePoint writes it, and FindInventoryPlacement
        /// reads its point and collider.
        /// </summary>
        private RaycastHit placeHit;

        /// <summary>
        /// Shared filter for loadable-ammo searches in TryFindWeaponItem and TryFindLoadedItem.
        /// </summary>
        private static InventoryFilterParams searchParams = InventoryFilterParams.Default;

        /// <summary>
        /// Assigned in CreateLuggage from the luggage prefab's own inventory, so it is null until
        /// that has run.
        /// </summary>
        private PlayerInventory inventory = null;
        private PlayerWeapon currentWeapon;
        private PlayerWeapon lastWeapon;
        /// <summary>
        /// Slot array read by GetWeapon and written by SetWeaponSlot.
        /// </summary>
        private PlayerWeapon[] weapons = null;
        private PlayerWeapon currentOffhand;
        private LuggageCase luggage;
        /// <summary>
        /// Created lazily by TryCreateJournal; HasCreatedJournal tells whether it has been set.
        /// </summary>
        private PlayerJournal journal;
        private HandLantern lantern;
        private LensZoom monocle;
        /// <summary>
        /// Taken from the selected weapon's viewmodel when it has a ring. Selecting a weapon
        /// without one leaves the previous reference in place.
        /// </summary>
        private LightGemRing lightGemRing;
        private Crosshair crosshair;
        private Transform cameraTr;
        private Transform selfTr;
        private Transform luggageTr;
        private Transform luggagePlaceTr;
        private Transform weaponContainer;
        private UIManager uiManager;
        private InGameHUD inGameHUD;
        private PlayerEntity self;
        /// <summary>
        /// World UI camera controller whose FOV OnJournalClosed resets.
        /// </summary>
        private CameraController worldUICamera;

        /// <summary>
        /// One-shot callback that HideLuggage runs and then clears at the end of the close
        /// animation. OpenJournal stores itself here to open after the case is put away.
        /// </summary>
        private Action OnLuggageHide;

        private const string loadID = "equipment";
        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

        #region Properties
        public bool HasInfiniteAmmo => infiniteAmmo;

        /// <summary>
        /// Queries the inventory for the journal item only until it is found, then returns the
        /// cached true without asking the inventory again.
        /// </summary>
        public bool HasJournal
        {
            get 
            {
                if (!HasJournalItem)
                {
                    HasJournalItem = inventory.HasItemQuantity(config.Journal.Item);
                }

                return HasJournalItem;
            }
        }

        /// <summary>
        /// Same caching as HasJournal, but keyed on the inventory settings' item. After the first
        /// positive check the inventory is no longer consulted.
        /// </summary>
        public bool HasLuggageCase
        {
            get
            {
                if(hasLuggageItem == false)
                {
                    if(inventory.HasItemQuantity(config.inventory.item))
                    {
                        hasLuggageItem = true;
                        return true;
                    }
                    return false;
                }

                return hasLuggageItem;
            }
        }
        /// <summary>
        /// Reads the cached luggage flag instead of HasLuggageCase, so it stays false until
        /// HasLuggageCase has found the case. It also needs the monocle item in the inventory.
        /// </summary>
        public bool HasMonocle => hasLuggageItem && inventory.HasItemQuantity(config.MonocleItem);

        public bool IsLuggageOpen => luggage && luggage.IsOpen;

        public bool IsPlacingLuggage => placingLuggage;

        /// <summary>
        /// Counts the journal as open while it is animating too, so a journal that is closing still
        /// blocks the luggage, weapon drawing and the monocle.
        /// </summary>
        public bool IsJournalOpen => HasCreatedJournal && (journal.IsOpen || journal.InAnimation);

        public bool CursorWithinLuggage => inventory.Controller.CursorWithinPanel;
        
        /// <summary>
        /// True when at least one offhand-type item sits equipped in the equipment group.
        /// </summary>
        public bool HasOffhandItem => inventory.GetEquipCount(ItemGroups.Equipment, (int)ItemEquipmentTypes.Offhand) > 0;
        
        /// <summary>
        /// Counts a weapon that is still drawing as drawn.
        /// </summary>
        public bool IsWeaponDrawn => currentWeapon && (currentWeapon.IsDrawn || currentWeapon.IsDrawing);
        public bool SwitchWeaponDraw { get { return switchWeaponDraw; } set { switchWeaponDraw = value; } }
        public bool IsWeaponGuarding => currentWeapon && currentWeapon.IsGuarding;
        public float InputDelayTime { get { return inputDelayTimer; } set { inputDelayTimer = value; } }

        /// <summary>
        /// Falls back to 1, no change, when no weapon is selected.
        /// </summary>
        public float MoveSpeedMod => currentWeapon ? currentWeapon.MoveSpeedModifier : 1f;
        public float WeaponDelayTime { get { return weaponDelayTimer; } set { weaponDelayTimer = value; } }
        public float WeaponSpreadModifier => spreadModifier;
        public HandLantern Lantern => lantern;
        public PlayerWeapon CurrentWeapon => currentWeapon;
        public LensZoom Monocle => monocle;
        public LuggageCase LuggageCase => luggage;

        public PlayerInventory Inventory { get => inventory; private set => inventory = value; }
        private bool HasJournalItem { get; set; } = false;
        private bool HasCreatedJournal { get; set; } = false;

        /// <summary>
        /// Write-only. Setting it to 1.5, for example, keeps the main weapon and offhand lowered
        /// for 1.5 s of unpaused time.
        /// </summary>
        public float ForceLowerTimer { set => forceLowerTimer = value; }
        
        public bool ShouldSave => true;
        public SaveVersion SaveVersion => saveVersion;
        public SaveComponentFlags SaveFlags => SaveComponentFlags.None;
        public bool IsActiveInPersistentState => true;
        public string LoadID => loadID;
        #endregion // Properties

        #region SaveData
        /// <summary>
        /// Builds a StateData snapshot: inspected item ids, the current weapon and offhand with
        /// their draw states and grid links, the inventory, and the journal when one exists.
        /// </summary>
        public object SaveData()
        {
            // The weapon references convert implicitly to bool, as they do in the checks elsewhere
            // in this class, so each flag is false when nothing is selected in that slot.
            StateData data = new StateData()
            {
                hasWeapon = currentWeapon,
                hasOffhand = currentOffhand,
            };

            // Inspected Item Types
            data.inspected = new string[foundItems.Count];
            // A HashSet has no indexer, so ids are copied with a running index in the set's
            // enumeration order.
            int index = 0;
            foreach (InventoryItemConfig itemType in foundItems)
            {
                data.inspected[index] = itemType.EntityId;
                index++;
            }

            // Weapon and Link Data
            if (data.hasWeapon && currentWeapon)
            {
                data.weaponData = currentWeapon.SaveData();
                data.activeDrawnState = (int)activeDrawnState;
                data.forcedDrawnState = (int)forcedDrawnState;

                // Stores null when the weapon reports no grid link.
                if (currentWeapon && currentWeapon.TryGetInventoryGridLinkData(out var gridLinkData))
                {
                    data.weaponLinkData = gridLinkData;
                }
                else
                {
                    data.weaponLinkData = null;
                }
            }

            // Offhand and Link Data
            if (data.hasOffhand && currentOffhand)
            {
                data.offhandData = currentOffhand.SaveData();
                data.offhandDrawnState = (int)offhandActiveDrawnState;
                data.offhandForcedState = (int)offhandForcedDrawnState;

                if (currentOffhand && currentOffhand.TryGetInventoryGridLinkData(out var gridLinkData))
                {
                    data.offhandLinkData = gridLinkData;
                }
                else
                {
                    data.offhandLinkData = null;
                }
            }

            // The inventory is always saved, even when no weapon or journal exists.
            data.inventoryData = inventory.SaveData();

            // journalData stays null when no journal was created, and LoadData uses that null to
            // skip journal creation.
            if(HasCreatedJournal)
            {
                data.journalData = journal.SaveData();
            }

            return data;
        }

        /// <summary>
        /// Restores state in dependency order: initialization, inventory contents, found item
        /// types, main weapon, offhand, then journal. Both weapon sections look up their linked
        /// items in the inventory through the saved grid links, so the inventory must load first.
        /// </summary>
        public void LoadData(object dataIn)
        {
            // Makes sure initialization has run before the luggage, inventory and crosshair
            // references below are used.
            TryInitialize();

            // dataIn must be the boxed StateData from SaveData; any other type makes the cast
            // throw.
            StateData data = (StateData)dataIn;

            if(crosshair)
            {
                crosshair.SetDefaultSprite();
            }

            inventory.LoadData(data.inventoryData);

            #region Inspected Items
            // Ids that cannot be found, or that belong to non-item types, are skipped without
            // error.
            if (data.inspected.Length > 0)
            {
                for (int x = 0; x < data.inspected.Length; x++)
                {
                    if (EntityManager.TryFindEntityType(data.inspected[x], out EntityConfig entityConfig))
                    {
                        if (entityConfig is InventoryItemConfig item)
                        {
                            SetItemTypeAsFound(item);
                        }
                    }
                }
            }
            #endregion // Inspected Items

            #region Weapons
            if (data.hasWeapon)
            {
                // Draw states are restored before selection, because ApplySelectWeapon reads
                // forcedDrawnState and activeDrawnState when it selects the weapon.
                activeDrawnState = (WeaponDrawStates)data.activeDrawnState;
                forcedDrawnState = (WeaponDrawStates)data.forcedDrawnState;

                WeaponEntity.WeaponData weaponData = (WeaponEntity.WeaponData)data.weaponData;
                
                if(EntityManager.TryFindEntityType(weaponData.entityID, out EntityConfig config))
                {
                    // A weapon type that is not allowed stays unselected, while the draw states
                    // loaded above are kept.
                    if(config.IsEntityAllowed())
                    {
                        // Creates the weapon and its viewmodel if needed but no new item, because
                        // the item already comes from the loaded inventory.
                        if(TryGetWeaponInstance(config as PlayerWeaponConfig, true, true, false, out var weapon))
                        {
                            var itemType = weapon.Config.ItemType;
                            var gridLinkData = ConvertToGridLinkData(data.weaponLinkData, itemType);

                            // The weapon is selected and given its saved data only when its linked
                            // item exists in the inventory.
                            if(inventory.TryGetItem(gridLinkData, out var item))
                            {
                                weapon.LinkItem(item);
                                item.SetWeaponLink(weapon);

                                // ApplySelectWeapon selects instantly with the restored draw
                                // states, and then the weapon's own saved data is applied on top
                                // of that selection.
                                ApplySelectWeapon(weapon);
                                weapon.LoadData(weaponData);

                                // Passive Upgrade Effects
                                if(weapon.IsDrawn && crosshair && weapon.Crosshair)
                                {
                                    crosshair.SetSprite(weapon.Crosshair);
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                activeDrawnState = WeaponDrawStates.None;
                forcedDrawnState = WeaponDrawStates.None;
            }
            #endregion Weapons

            #region Offhand
            // Unlike the main weapon, the offhand is selected and loaded even when its linked item
            // is not found, and no IsEntityAllowed check is made.
            if (data.hasOffhand)
            {
                offhandActiveDrawnState = (WeaponDrawStates)data.offhandDrawnState;
                offhandForcedDrawnState = (WeaponDrawStates)data.offhandForcedState;

                WeaponEntity.WeaponData weaponData = (WeaponEntity.WeaponData)data.offhandData;

                if (EntityManager.TryFindEntityType(weaponData.entityID, out EntityConfig config))
                {
                    if (TryGetWeaponInstance(config as PlayerWeaponConfig, true, true, false, out var weapon))
                    {
                        var itemType = weapon.Config.ItemType;
                        var gridLinkData = ConvertToGridLinkData(data.offhandLinkData, itemType);

                        if (inventory.TryGetItem(gridLinkData, out var item))
                        {
                            weapon.LinkItem(item);
                            item.SetWeaponLink(weapon);
                        }

                        ApplySelectOffhand(weapon);
                        weapon.LoadData(weaponData);
                    }
                }
            }
            else
            {
                offhandActiveDrawnState = WeaponDrawStates.None;
                offhandForcedDrawnState = WeaponDrawStates.None;
            }
            #endregion // Offhand

            #region Journal
            // The journal is created closed. AddJournal then makes sure the inventory holds the
            // journal item before its contents load.
            if (data.journalData != null && TryCreateJournal(self, false, out journal))
            {
                AddJournal();
                journal.LoadData(data.journalData);
            }
            #endregion // Journal
        }

        /// <summary>
        /// Accepts either a full InventoryGridLinkData or a bare InventoryGridVector. For a vector
        /// it picks the grid at the stored index if that grid allows the item type, otherwise the
        /// first Storage grid, and rewrites the vector's index to the chosen grid's. Any exception
        /// during the cast or lookup returns the default link.
        /// </summary>
        private InventoryGridLinkData ConvertToGridLinkData(object dataIn, InventoryItemConfig itemType)
        {
            try
            {
                InventoryGridLinkData linkData;

                if(dataIn is InventoryGridVector gridVector)
                {
                    string gridId = string.Empty;

                    // && binds tighter than ||, so the Storage search runs when the indexed grid
                    // is missing or rejects the type. For example, a weapon saved at index 3 in a
                    // grid that no longer allows it is moved to the storage grid's index.
                    if(Inventory.TryGetGrid(gridVector.Index, out var grid) && grid.AllowItemType(itemType) || Inventory.TryFindGrid(InventoryGridTypeFlags.Storage, out grid))
                    {
                        gridId = grid.GridId;
                        gridVector.Index = grid.GridIndex;
                    }
                    else
                    {
                        // When no grid is found, the vector is kept with an empty grid id.
                        gridId = string.Empty;
                    }

                    linkData = new InventoryGridLinkData(gridId, gridVector);
                }
                else
                {
                    linkData = (InventoryGridLinkData)dataIn;
                }

                return linkData;
            }
            catch
            {
                return default;
            }
        }
        #endregion // SaveData

        #region EntityInitialize
        /// <summary>
        /// Caches scene references and builds the luggage and monocle. CreateLuggage assigns
        /// inventory and registers it with the player, so it has to come before anything that reads
        /// inventory.
        /// </summary>
        protected override void OnEntityInitialize()
        {
            self = entityBehaviour as PlayerEntity;
            cameraTr = self.mainCameraTr;
            selfTr = self.transform;
            uiManager = GameManager.UIManager;
            inGameHUD = uiManager.inGameHUD;
            crosshair = inGameHUD.crosshair;
            switchWeaponDraw = GameManager.SettingsManager.SwitchWeaponDraw;
            // Four slots, one for each corner point MathHelper.BoxRaycast fills during placement
            // checks.
            luggageCheckPoints = new Vector3[4];
            placeHit = new RaycastHit();
            foundItems = new HashSet<InventoryItemConfig>();

            // Inventory System Initialization
            luggage = CreateLuggage();
            // Visuals/Misc Initialization
            monocle = CreateMonocle();

            SaveLoadManager.AddSaveComponent(self, this);
            // Cached for OnJournalClosed, which resets this camera's FOV.
            worldUICamera = self.Camera.GetCamera(CameraTypes.WorldUI).GetComponent<CameraController>();
        }

        /// <summary>
        /// Adds a Weapons child at zero local position and rotation. CreateWeapon parents new
        /// weapons under it, and GetWeaponContainer exposes it.
        /// </summary>
        protected override void CreateWeaponData()
        {
            base.CreateWeaponData();

            weaponContainer = new GameObject("Weapons").transform;
            weaponContainer.SetParent(tr);
            weaponContainer.localPosition = Vector3.zero;
            weaponContainer.localRotation = default;
        }

        /// <summary>
        /// Loadouts are applied only during new-game setup. Both loadouts are added in order with
        /// weapon drawing allowed, so when both contain a weapon, the one from itemLoadout is
        /// selected last and stays current.
        /// </summary>
        private void Start()
        {
            // Only apply loadouts on starting new game
            if(GameManager.StartBehaviour.InNewGameSetup)
            {
                crosshair.SetDefaultSprite();

                if (defaultLoadout)
                {
                    AddLoadout(defaultLoadout, true);
                }

                // NOTE: Having loadout in the editor will
                // override the default loadout.
                AddLoadout(itemLoadout, true);
            }
        }
        #endregion // EntityInitialize

        /// <summary>
        /// Per-frame driver. The inventory, journal and monocle steps run only under their control
        /// flags, while the weapon and offhand updates run on every unpaused frame and check the
        /// Weapons flag themselves.
        /// </summary>
        protected override void OnUpdate(float deltaTime)
        {
            // Pausing
            if (GameManager.IsPaused)
            {
                // Refreshed on every paused frame, so weapon input stays blocked for
                // pauseDelayTime after the game resumes.
                weaponDelayTimer = pauseDelayTime;

                if (currentWeapon)
                {
                    currentWeapon.CancelInput();
                }

                // A paused frame ticks no timers and runs no subsystem.
                return;
            }

            // Each countdown below stops at or just below zero rather than exactly at zero.
            // scrollTimer instead climbs and stops once it reaches backpackScrollDelay.
            if (inputDelayTimer > 0f) { inputDelayTimer -= deltaTime; }

            if (soundCueTimer > 0f) { soundCueTimer -= deltaTime; }
            if (forceLowerTimer > 0f) { forceLowerTimer -= deltaTime; }
            if (scrollTimer < backpackScrollDelay) { scrollTimer += deltaTime; }

            if (self.Control.HasControlFlags(PlayerControlFlags.Inventory))
            {
                UpdateInventory(deltaTime);
            }

            // Runs before UpdateOffhand, so the offhand lowering checks see this frame's
            // main-weapon draw state.
            UpdateWeapons(deltaTime);
            UpdateOffhand(deltaTime);

            if (self.Control.HasControlFlags(PlayerControlFlags.Journal))
            {
                UpdateJournal();
            }

            if (self.Control.HasControlFlags(PlayerControlFlags.Camera))
            {
                UpdateMonocle();
            }

            UpdateLightGem();
        }

        protected override bool ShouldSleep() => false;

        #region Loadout
        /// <summary>
        /// Add a preset loadout to the inventory from config
        /// </summary>
        /// <param name="name"></param>
        /// <param name="comparison"></param>
        /// <returns></returns>
        public bool AddLoadout(string name, StringComparison comparison)
        {
            // Looks the loadout up by name with the given string comparison and adds it with
            // weapon drawing allowed. Returns false when no loadout matches.
            if(config.TryGetLoadout(name, out var loadout, comparison))
            {
                AddLoadout(loadout, true);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Add new item entries from a loadout
        /// </summary>
        /// <param name="loadout"></param>
        public void AddLoadout(ItemLoadout loadout, bool tryDrawWeapon)
        {
            // Adds every entry of the loadout. Only the first weapon any entry reports is
            // remembered, and it is selected instantly once all entries are in.
            bool foundWeapon = false;
            PlayerWeapon foundWeaponRef = null;

            InventoryItem item = null;
            int itemQuantity = 0;
            int itemTotal = 0;

            InventoryOperationFlags invAddFlags = InventoryOperationFlags.Default
                                                | InventoryOperationFlags.Complete
                                                | InventoryOperationFlags.Silent;

            int length = loadout.EntryCount;

            // An empty loadout adds nothing and selects nothing.
            if (length > 0)
            {
                for (int i = 0; i < length; i++)
                {
                    ItemLoadoutEntry entry = loadout.GetEntry(i);
                    itemQuantity = 0;
                    itemTotal = entry.quantity;

                    if (entry.item)
                    {
                        // Creates items for this entry until their summed Quantity reaches
                        // entry.quantity. Each pass requests the full entry quantity again, so an
                        // item reporting 3 for a requested 3 ends the loop after one pass, while
                        // items reporting 1 each take three passes.
                        while (itemQuantity < itemTotal)
                        {
                            item = CreateItemEntry(entry, invAddFlags, tryDrawWeapon, out bool entryFoundWeapon, out PlayerWeapon entryWeaponRef);

                            if(entryFoundWeapon && !foundWeapon)
                            {
                                foundWeapon = true;
                                foundWeaponRef = entryWeaponRef;
                            }

                            if(item)
                            {
                                itemQuantity += item.Quantity;
                            }
                        }
                    }
                }
            }

            // Selection waits until every entry is in, so the chosen weapon's item is already
            // equipped by then.
            if (foundWeapon)
            {
                SelectWeapon(foundWeaponRef, true);
            }
        }

        /// <summary>
        /// Add new item entries from a loadout
        /// </summary>
        /// <param name="loadout"></param>
        public void AddLoadout(ItemLoadoutConfig loadout, bool tryDrawWeapon)
        {
            // Same procedure as the ItemLoadout overload, applied to an ItemLoadoutConfig: entries
            // are added in order and the first reported weapon is selected instantly at the end.
            bool foundWeapon = false;
            PlayerWeapon foundWeaponRef = null;

            InventoryItem item = null;
            int itemQuantity = 0;
            int itemTotal = 0;

            InventoryOperationFlags invAddFlags = InventoryOperationFlags.Default
                                                | InventoryOperationFlags.Complete
                                                | InventoryOperationFlags.Silent;

            int length = loadout.EntryCount;

            if (length > 0)
            {
                for (int i = 0; i < length; i++)
                {
                    ItemLoadoutEntry entry = loadout.GetEntry(i);
                    itemQuantity = 0;
                    itemTotal = entry.quantity;

                    if (entry.item)
                    {
                        // Same accumulation as the other overload: passes repeat until the created
                        // items' summed Quantity reaches the entry's quantity.
                        while (itemQuantity < itemTotal)
                        {
                            item = CreateItemEntry(entry, invAddFlags, tryDrawWeapon, out bool entryFoundWeapon, out PlayerWeapon entryWeaponRef);

                            if (entryFoundWeapon && !foundWeapon)
                            {
                                foundWeapon = true;
                                foundWeaponRef = entryWeaponRef;
                            }

                            if (item)
                            {
                                itemQuantity += item.Quantity;
                            }
                        }
                    }
                }
            }

            if (foundWeapon)
            {
                SelectWeapon(foundWeaponRef, true);
            }
        }

        /// <summary>
        /// Spawns one inventory item from a loadout entry under this transform and copies its
        /// quantity, loaded ammo and key id. Weapon items are linked to a weapon instance, then the
        /// item is added to the inventory. Returns the spawned item, or null if spawning failed; a
        /// weapon is reported in hasFoundWeapon only when tryDrawWeapon is set.
        /// </summary>
        private InventoryItem CreateItemEntry(ItemLoadoutEntry loadoutEntry, InventoryOperationFlags addFlags, bool tryDrawWeapon, out bool hasFoundWeapon, out PlayerWeapon foundWeapon)
        {
            hasFoundWeapon = false;
            foundWeapon = null;

            var item = loadoutEntry.item.CreateEntity<InventoryItem>(tr.position, tr.rotation, tr);
            
            if (item)
            {
                PlayerWeapon weapon = null;

                item.SetQuantity(loadoutEntry.quantity);
                item.SetLoadedQuantity(loadoutEntry.loadedAmmo);
                item.SetKeyId(loadoutEntry.keyId);

                if (item.ItemGroup == ItemGroups.Weapons)
                {
                    // Only weapon configs of the player type get a weapon instance here; any other
                    // weapon config leaves the item unlinked.
                    if (loadoutEntry.item.Weapon is PlayerWeaponConfig weaponConfig &&
                        TryGetOrCreateWeapon(weaponConfig, out weapon))
                    {
                        weapon.LinkItem(item);
                        // The weapon's loaded count is taken from the item so both agree. An entry
                        // with loadedAmmo 4 gives a weapon holding 4.
                        weapon.SetLoadedAmmoCount(item.LoadedQuantity);
                        item.SetWeaponLink(weapon);
                    }
                }

                // targetItem is the inventory entry that actually received the item, and that
                // entry is what gets equipped below.
                ItemTransferResult result = inventory.TryAddItem(item, addFlags, out InventoryItem targetItem);
                
                // A transfer result of None means nothing was added, so nothing is equipped or
                // reported.
                if (result != ItemTransferResult.None)
                {
                    // The item is equipped when the add placed it in an equip slot, or when it
                    // carries a weapon instance.
                    if (inventory.InEquipSlot(item) || (!hasFoundWeapon && weapon))
                    {
                        if(!hasFoundWeapon && tryDrawWeapon && weapon)
                        {
                            // Marking the type as found here means later pickups of it no longer
                            // count as first of their type in ShouldEquip.
                            SetItemTypeAsFound(item.ItemType);

                            foundWeapon = weapon;
                            hasFoundWeapon = true;
                        }

                        inventory.TryEquipItem(targetItem, false, false);
                    }
                }

                return item;
            }

            return null;
        }

        /// <summary>
        /// Add item to inventory
        /// </summary>
        /// <param name="item"></param>
        public ItemTransferResult AddItem(InventoryItem item)
        {
            // Adds a picked-up item silently. If the transfer did anything and ShouldEquip accepts
            // a weapon item, it equips the item and selects its weapon. When the item has no
            // PlayerWeapon linked yet, TrySelectItem finds or creates one through its weapon
            // branch.
            var result = inventory.TryAddItem(item, invAddFlags, out InventoryItem targetItem);
            
            if (result != ItemTransferResult.None && ShouldEquip(item) &&
                item.ItemGroup == ItemGroups.Weapons)
            {
                inventory.TryEquipItem(item, true, false);

                if(item.Weapon is PlayerWeapon weapon)
                {
                    SelectWeapon(weapon);
                    return result;
                }
                else
                {
                    TrySelectItem(item);
                }
            }

            return result;
        }
        #endregion // Loadout

        #region Inventory

        #region FirstTime
        /// <summary>
        /// True when the type has never been recorded by SetItemTypeAsFound.
        /// </summary>
        public bool IsFirstItemOfType(InventoryItemConfig itemConfig)
        {
            return foundItems.Contains(itemConfig) == false;
        }

        /// <summary>
        /// Records weapon item types only; non-weapon configs are ignored. A weapon in a weapon
        /// group records every item of that group, so picking up one of three grouped variants
        /// marks all three as seen.
        /// </summary>
        public void SetItemTypeAsFound(InventoryItemConfig itemConfig)
        {
            if (itemConfig.Weapon)
            {
                if (itemConfig.Weapon.WeaponGroup)
                {
                    foreach (var item in itemConfig.Weapon.WeaponGroup.ItemGroup)
                    {
                        if (!foundItems.Contains(item))
                        {
                            foundItems.Add(item);
                        }
                    }
                }
                else
                {
                    if (!foundItems.Contains(itemConfig))
                    {
                        foundItems.Add(itemConfig);
                    }
                }
            }
        }

        /// <summary>
        /// Checks if item is first of its type in inventory
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public override bool ShouldEquip(InventoryItem item)
        {
            // Equipment qualifies only when it already sits in an Equip grid. Weapons qualify when
            // nothing is selected or the type has never been seen. A null item, equipment that is
            // not allowed, or any other group yields false.
            bool shouldEquip = false;

            if (item == null || !AllowEquipment(item))
            {
                return shouldEquip;
            }

            InventoryItemConfig itemType = item.ItemType;
            ItemGroups itemGroup = item.ItemGroup;
            InventoryGrid itemGrid = item.ItemGrid;

            switch (itemGroup)
            {
                case ItemGroups.Equipment:
                    
                    if(itemGrid && itemGrid.IsGridType(InventoryGridTypeFlags.Equip))
                    {
                        shouldEquip = true;
                    }

                    break;
                case ItemGroups.Weapons:

                    // Equip this item if nothing is equipped in inventory.
                    // If we've never seen this item type before, equip it.
                    if (currentWeapon == null || IsFirstItemOfType(itemType))
                    {
                        shouldEquip = true;
                    }

                    break;
                default:
                    break;
            }

            return shouldEquip;
        }
        #endregion // FirstTime

        /// <summary>
        /// Uses the current active draw state and a non-instant transition.
        /// </summary>
        public override bool TrySelectItem(InventoryItem item) => TrySelectItem(item, activeDrawnState, false);

        /// <summary>
        /// Selects or equips an item from the inventory
        /// </summary>
        /// <param name="item"></param>
        public bool TrySelectItem(InventoryItem item, WeaponDrawStates drawState, bool instant)
        {
            // Routes by item group. Ammo is swapped for the weapon item loaded with it and handled
            // as a weapon, equipment that carries a weapon config is handled as a weapon, and
            // plain equipment is simply equipped. Returns true when the item was taken.
            if (!AllowEquipment(item))
            {
                return false;
            }

            bool tookItem = false;

            InventoryItemConfig itemType = item.ItemType;
            ItemGroups itemGroup = item.ItemGroup;
            ItemEquipmentTypes equipCategory = (ItemEquipmentTypes)item.SubGroupIndex;

            switch(itemGroup)
            {
                case ItemGroups.Ammo:

                    // Ammo item, find a matching loaded item in inventory
                    if(TryFindLoadedItem(itemType, out item))
                    {
                        // item now refers to the loaded weapon item, while itemGroup still holds
                        // the group of the item passed in.
                        goto case ItemGroups.Weapons;
                    }

                    break;
                case ItemGroups.Equipment:

                    if(itemType.Weapon)
                    {
                        goto case ItemGroups.Weapons;
                    }

                    // Plain equipment counts as taken only when TryEquipItem succeeds.
                    if (inventory.TryEquipItem(item))
                    {
                        tookItem = true;
                    }

                    break;
                case ItemGroups.Weapons:

                    // Check if we already have a instance of this item or need to create one
                    if (TryGetOrCreateWeapon(item, out PlayerWeapon weapon))
                    {
                        // Either the item is already equipped or equipping it must succeed before
                        // the selected weapon changes.
                        if (item.IsEquipped == true || inventory.TryEquipItem(item))
                        {
                            bool holsterOldWeapon = false;

                            // A different weapon: the old weapon's item is unequipped only when it
                            // belongs to the same group, so selecting an offhand equipment item
                            // leaves the main weapon's item equipped.
                            if (currentWeapon != weapon)
                            {
                                if (currentWeapon && currentWeapon.LinkedItem.ItemGroup == itemGroup)
                                {
                                    inventory.UnequipItem(currentWeapon.LinkedItem);
                                }

                                weapon.LinkItem(item);
                                tookItem = true;
                            }
                            else
                            {
                                // Same weapon instance but a different item, such as a second
                                // copy: the old item is unequipped and the weapon is redrawn below
                                // with the new link.
                                if (currentWeapon && currentWeapon.LinkedItem != item)
                                {
                                    inventory.UnequipItem(currentWeapon.LinkedItem);
                                    holsterOldWeapon = true;
                                }

                                weapon.LinkItem(item);
                                tookItem = true;
                            }

                            if (tookItem)
                            {
                                if(currentWeapon != weapon)
                                {
                                    // Offhand equipment goes to the offhand slot and is drawn at
                                    // once. Everything else replaces the main weapon with the
                                    // requested draw state.
                                    if(itemGroup == ItemGroups.Equipment && equipCategory == ItemEquipmentTypes.Offhand)
                                    {
                                        ApplySelectOffhand(weapon);
                                        DrawOffhand();
                                    }
                                    else
                                    {
                                        SelectWeapon(weapon, drawState, instant);
                                    }
                                }
                                else
                                {
                                    // The weapon is redrawn only when it was relinked to a
                                    // different item.
                                    if (holsterOldWeapon)
                                    {
                                        DrawWeapon();
                                    }
                                }
                            }
                        }
                    }

                    break;
            }

            return tookItem;
        }

        /// <summary>
        /// Undoes the selection an item stands for. An offhand equipment item clears the offhand if
        /// its weapon is the current offhand, and a weapon item clears the main weapon if it is the
        /// selected one. Ammo and non-offhand equipment change nothing.
        /// </summary>
        public void ClearItemSelect(InventoryItem item)
        {
            ItemGroups itemGroup = item.ItemGroup;

            switch (itemGroup)
            {
                case ItemGroups.Ammo:

                    break;
                case ItemGroups.Equipment:

                    ItemEquipmentTypes equipType = (ItemEquipmentTypes)item.SubGroupIndex;
                    
                    if(equipType != ItemEquipmentTypes.Offhand)
                    {
                        break;
                    }

                    if (item.ItemType && item.ItemType.Weapon)
                    {
                        if(item.ItemType.Weapon is PlayerWeaponConfig weapon &&
                            TryGetWeapon(weapon, out PlayerWeapon existingWeapon) &&
                            IsOffhandSelected(existingWeapon))
                        {
                            ClearOffhand();
                        }
                    }

                    break;
                case ItemGroups.Weapons:

                    // TryGetOrCreateWeapon may create an instance here, but a freshly created
                    // instance cannot be the selected weapon, so nothing is cleared in that case.
                    if (TryGetOrCreateWeapon(item, out PlayerWeapon selectedWeapon) && IsWeaponSelected(selectedWeapon))
                    {
                        ClearSelectedWeapon();
                    }

                    break;
            }
        }

        /// <summary>
        /// Plays at most one grunt per soundCueCooldown however often it is called, and restarts
        /// the cooldown each time it plays.
        /// </summary>
        private void PlayInvalidInteractFX()
        {
            if (soundCueTimer <= 0f)
            {
                self.Sounds.PlaySoundCue(PlayerSoundCues.Vocal_Grunt, EntitySoundChannels.Vocal);
                soundCueTimer = soundCueCooldown;
            }
        }

        /// <summary>
        /// True only when the luggage item is held and the case is currently open.
        /// </summary>
        public override bool IsInventoryOpen()
        {
            if (HasLuggageCase && IsLuggageOpen)
            {
                return true;
            }

            return false;
        }
        #endregion // Inventory

        #region Luggage
        /// <summary>
        /// Instantiates the luggage prefab under this transform and takes its inventory as this
        /// component's inventory. It sets the inventory's owner, targets the world UI camera and
        /// registers the inventory with the player. The model starts hidden, and the case is
        /// parented to a new LuggagePlacePoint, which OpenLuggage moves to the floor point and
        /// CloseLuggage returns to the player.
        /// </summary>
        private LuggageCase CreateLuggage()
        {
            PlayerEquipmentConfig.InventorySettings inventoryConfig = config.inventory;

            LuggageCase luggage                         = Instantiate(inventoryConfig.prefab, tr.position, tr.rotation, tr);
            Camera worldUICamera                        = self.Camera.cameras.worldUICamera;
            inventory                                   = luggage.Inventory;
            inventory.SetOwner(self);
            luggage.SetTargetCamera(worldUICamera);
            self.RegisterComponent(inventory, EntityComponentFlags.Inventory, true);
            luggageTr                                   = luggage.transform;
            // The case's starting local pose under its prefab parent is kept before it is
            // re-parented below.
            luggageStartPosition                        = luggageTr.localPosition;
            luggageStartRotation                        = luggageTr.localRotation;
            // Squared once here, so a configured 2 is stored as 4.
            placeBreakDistance                          = Mathf.Pow(inventoryConfig.placeBreakDistance, 2f);
            luggage.Model.SetActive(false);

            luggagePlaceTr                              = new GameObject("LuggagePlacePoint").transform;
            luggagePlaceTr.SetPositionAndRotation(tr.position, tr.rotation);
            luggagePlaceTr.SetParent(tr);

            // The case follows the place point from now on, so moving or animating the place point
            // moves the case.
            luggageTr.SetParent(luggagePlaceTr);

            return luggage;
        }

        /// <summary>
        /// Inventory update
        /// </summary>
        private void UpdateInventory(float deltaTime)
        {
            // While the case is open, it closes when ShouldCloseInventory says so. The place point
            // is kept parented to any moving platform under the player so the case rides along,
            // and it is unparented in world space once off the platform.
            if(luggage.IsOpen)
            {
                if(ShouldCloseInventory())
                {
                    CloseInventory();
                }

                if (self.movement.TryGetActivePlatform(out PhysicsParenter parent))
                {
                    luggagePlaceTr.SetParent(parent.transform, true);
                }
                else if (luggagePlaceTr.parent)
                {
                    luggagePlaceTr.SetParent(null, true);
                }
            }

            // Key handling waits for inputDelayTimer. The Inventory key closes an open case, or
            // opens a closed one when CanOpenLuggage allows.
            if (inputDelayTimer <= 0f)
            {
                if (InputManager.WasPressed(InputActions.Inventory))
                {
                    if (luggage.IsOpen)
                    {
                        CloseInventory();
                    }
                    else
                    {
                        if (CanOpenLuggage())
                        {
                            OpenLuggage();
                        }
                    }
                }

                // NextWeapon or Sneak flips the shelf with -1 and PreviousWeapon with +1, only
                // while the case is open and allows flipping.
                if(luggage.IsOpen && luggage.CanFlipShelf)
                {
                    if(InputManager.WasPressed(InputActions.NextWeapon) || 
                        InputManager.WasPressed(InputActions.Sneak))
                    {
                        luggage.FlipNextShelfMode(-1);
                    }
                    else if(InputManager.WasPressed(InputActions.PreviousWeapon))
                    {
                        luggage.FlipNextShelfMode(1);
                    }
                }
            }

            // The luggage animation is advanced only from this call in this class, so it stalls
            // while the Inventory control flag is off.
            if (luggageAnimation.IsPlaying)
            {
                luggageAnimation.Update(deltaTime);
            }
        }

        public void AddLuggageCase()
        {
            // Adds the luggage item only once. The journal item comes with it when the cached
            // journal flag is still false.
            if(!HasLuggageCase)
            {
                inventory.AddItemType(config.LuggageItem);

                if(!HasJournalItem)
                {
                    AddJournal();
                }
            }
        }
        
        public bool IsLuggageItemType(InventoryItemConfig itemType) => itemType == config.LuggageItem;

        /// <summary>
        /// Failure feedback is played by default.
        /// </summary>
        public bool CanOpenLuggage() => CanOpenLuggage(true);

        /// <summary>
        /// Check if we can open luggage
        /// </summary>
        /// <returns></returns>
        public bool CanOpenLuggage(bool playFailFX)
        {
            // Checks run in a fixed order and return at the first failure. Only the beast-form and
            // immobile failures play feedback, and only when playFailFX is set; the others fail
            // silently.
            if (!HasLuggageCase)
            {
                return false;
            }

            if(IsJournalOpen)
            {
                return false;
            }

            if(self.Interact.IsExamining)
            {
                return false;
            }

            if (self.TryGetComponent(EntityComponentFlags.BeastForm, out EntityBeastForm beastForm))
            {
                if(beastForm.AllowEquipment == false)
                {
                    if (playFailFX)
                    {
                        PlayInvalidInteractFX();
                        beastForm.LogInvalidInteraction();
                    }

                    return false;
                }
            }

            // Being airborne fails unless the player is on a moving platform. Immobility is
            // checked only once grounded or on a platform, so an airborne immobile player gets no
            // grunt.
            if (self.movement.IsGrounded == false && self.movement.OnMovingPlatform == false)
            {
                return false;
            }
            else if (self.movement.IsImmobile)
            {
                if(playFailFX)
                {
                    PlayInvalidInteractFX();
                }
                
                return false;
            }

            // A selected weapon that is not idle, for example mid-reload, also blocks opening.
            if (self.movement.IsSwimming || self.movement.OnClimbable || self.movement.IsSliding || currentWeapon && currentWeapon.IsIdle == false)
            {
                return false;
            }
            
            if(luggageAnimation.IsPlaying || luggage.InAnimation)
            {
                return false;
            }

            // && binds tighter here: carrying anything that is not a pickup, or having a next
            // carry object queued, blocks opening.
            if (self.Interact.IsCarrying && self.Interact.CarryPickup == false || self.Interact.NextCarryObject)
            {
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// Open luggage
        /// </summary>
        public void OpenLuggage()
        {
            // Opening the luggage also grants the journal item when it is missing.
            if(HasJournalItem == false)
            {
                AddJournal();
            }

            if(HasMonocle && monocle)
            {
                monocle.ZoomOut();
            }

            PlayerEquipmentConfig.InventorySettings inventoryConfig = config.inventory;
            Vector3 placeOrigin = tr.TransformPoint(inventoryConfig.placePoint);
            Vector3 placePoint = Vector3.zero;

            // Everything below runs only when a floor point is found; otherwise only the
            // invalid-placement feedback plays.
            if (FindInventoryPlacement(out placePoint))
            {
                inventory.TryApplyInventoryUpgrade(config.InventoryUpgradeProperties);
                luggage.SetOpened(false, true);

                // A busy weapon is interrupted so it cannot keep acting while the inventory
                // control mode is active.
                if (currentWeapon && currentWeapon.Action != WeaponActions.Idle)
                {
                    currentWeapon.Interrupt();
                }

                if (self.Interact.IsExamining)
                {
                    self.Interact.StopExamine();
                }

                // A carried physics pickup is taken out of the carry and handed to the inventory
                // controller as its next selected item.
                if(self.Interact.IsCarrying && self.Interact.CarryPhysics)
                {
                    ItemPickup carryPickup = self.Interact.CarryPickup;
                    self.Interact.ClearCarry();
                    inventory.Controller.SetNextSelectedItem(carryPickup);
                }

                self.Control.SetControlMode(PlayerControlModes.Inventory);
                self.Camera.SetEdgeScrolling(false);
                // Captured before SetCrouchMode below changes it, so CloseLuggage can restore the
                // original stance.
                wasCrouched = self.movement.IsCrouching;

                // Crouches when the floor point lies less than crouchThreshold above the place
                // origin, and never in water. With a threshold of 0.5, a floor 1.0 below the
                // origin gives -1.0 and crouches; a shelf 0.8 above it gives 0.8 and stays
                // standing.
                bool shouldCrouch = placePoint.y - placeOrigin.y < inventoryConfig.crouchThreshold && !self.movement.InWater;
                self.movement.SetCrouchMode(shouldCrouch);
                
                // On a platform the place point rides with it; otherwise it is unparented and
                // stays put in the world.
                if (self.movement.TryGetActivePlatform(out PhysicsParenter platform))
                {
                    luggagePlaceTr.SetParent(platform.transform);
                }
                else
                {
                    luggagePlaceTr.SetParent(null);
                }

                luggagePlacePoint = placePoint;
                playerPlacePoint = tr.position;

                // The case is rotated about the vertical axis only so that it faces the player. A
                // player at (0, 0, 2) and a point at (0, 0, 0) give direction (0, 0, 1), the
                // identity rotation.
                Vector3 direction = (tr.position - placePoint).normalized;
                Quaternion rotation = Quaternion.LookRotation(new Vector3(direction.x, 0f, direction.z));
                luggagePlaceTr.SetPositionAndRotation(placePoint, rotation);

                luggage.Model.SetActive(true);

                PlayerEquipmentConfig.AnimationSequence openSequence = config.inventory.openAnimation;

                // The case flies from an offset in front of the camera to the floor point, held
                // relative to the player, while the model scales from targetScale up to 1.
                // OnPlaceLuggage finishes opening when the animation completes.
                if(openSequence.enabled)
                {
                    var animation = new TransformAnimation(luggagePlaceTr)
                    {
                        positionStartTransform = cameraTr,
                        positionTargetTransform = selfTr,
                        startPosition = openSequence.cameraOffsetPosition,
                        targetPosition = selfTr.InverseTransformPoint(placePoint),
                        
                        rotationStartTransform = cameraTr,
                        startRotation = Quaternion.Euler(openSequence.cameraOffsetRotation),
                        targetRotation = rotation,
                        
                        scaleTransform = luggage.Model.transform,
                        startLocalScale = Vector3.one * openSequence.targetScale,
                        targetLocalScale = Vector3.one,
                        
                        delay = openSequence.delay,
                        
                        speed = openSequence.moveSpeed,
                        speedCurve = openSequence.moveSpeedCurve,
                        OnComplete = OnPlaceLuggage,
                    };
                    
                    animation.Play();

                    luggageAnimation = animation;

                    self.Camera.AddViewBuck(openSequence.cameraBuck);
                    // The camera widens to inventoryCameraFOV while the case is placed;
                    // CloseLuggage resets it over the same time.
                    self.Camera.SetCameraTargetFOV(inventoryCameraFOV, inventoryCameraFOVTime);

                    // The lock-on point is the floor point plus the case's view centre and the
                    // configured offset, converted into the player's local space so it follows the
                    // player.
                    if(openSequence.lockOn)
                    {
                        Vector3 localPoint = selfTr.InverseTransformPoint(placePoint + luggage.ViewCenterTarget + openSequence.lockOnOffset);
                        self.Camera.SetLockOnTarget(selfTr, localPoint);
                    }

                    luggage.OnStartPlace();
                    // placingLuggage is only set when the open animation is enabled.
                    placingLuggage = true;
                }
            }
            else
            {
                PlayInvalidLuggagePlacementFX();
            }
        }

        public int GetInventoryUpgradePropertyCount() => config.InventoryUpgradeCount;

        public PlayerEquipmentConfig.InventoryUpgrade GetInventoryUpgradeProperty(int index) => config.GetInventoryUpgrade(index);

        public bool TryGetInventoryUpgradeProperty(InventoryItemConfig itemType, out PlayerEquipmentConfig.InventoryUpgrade property)
        {
            // Looks up the upgrade configured for this item type; returns false when the config
            // has none.
            return config.TryGetInventoryUpgrade(itemType, out property);
        }

        private void OnPlaceLuggage()
        {
            // Completion handler of the open animation. It opens the case on the floor, re-enables
            // the edge scrolling OpenLuggage turned off, and ends the placing phase.
            luggage.OnPlacedOnFloor();
            luggage.Open();
            self.Camera.SetEdgeScrolling(true);

            placingLuggage = false;
        }

        /// <summary>
        /// Places the Luggage Case on the ground
        /// </summary>
        /// <returns></returns>
        private bool FindInventoryPlacement(out Vector3 foundPoint)
        {
            // Finds a floor point near the configured place point. Standing on an entity whose
            // physics is in water or on a moving object fails at once. Otherwise a sphere cast
            // from above the place point is tried, then retried with a height matched to the
            // camera, and the first success is used.
            PlayerEquipmentConfig.InventorySettings inventoryConfig = config.inventory;
            float placeRadius = inventoryConfig.placeRadius;
            float placeMaxHeight = inventoryConfig.placeMaxHeight;
            Vector3 targetPoint = tr.TransformPoint(inventoryConfig.placePoint);
            Vector3 originPoint = self.Camera.CameraPosition;
            bool isValid = false;

            // Check for passable ground
            Collider groundCollider = self.movement.GroundCollider;

            // Only ground colliders that belong to an entity with physics are checked here; plain
            // level geometry passes.
            if(groundCollider && groundCollider.gameObject.TryFindEntity(out var entity) && entity.PhysicsBehaviour)
            {
                if (entity.PhysicsBehaviour.InWater || entity.PhysicsBehaviour.OnMovingObject)
                {
                    foundPoint = targetPoint;
                    return false;
                }
            }

            if (TryFindPlacePoint(targetPoint, placeRadius, placeMaxHeight, out placeHit))
            {
                isValid = true;
            }
            else
            {
                // If we miss on the first pass, try matching the height to the camera
                placeMaxHeight = Mathf.Abs(originPoint.y - targetPoint.y - placeRadius);

                // The retry height is |camera y - target y - radius|. A camera at 1.7, a target at
                // 0.2 and a radius of 0.3 give 1.2, so the cast starts 1.2 above the target and
                // travels 2.2 down.
                if (TryFindPlacePoint(targetPoint, placeRadius, placeMaxHeight, out placeHit))
                {
                    isValid = true;
                }
            }

            if (isValid)
            {
                foundPoint = placeHit.point;

                // A physics object under the case is frozen (kinematic, no gravity, push cleared)
                // unless it rides a moving object. It is remembered either way, and CloseLuggage
                // then makes it non-kinematic with gravity.
                if (placeHit.collider.TryGetComponent(out PhysicsBehaviour objPhys))
                {
                    if (!objPhys.OnMovingObject)
                    {
                        objPhys.SetKinematic(true);
                        objPhys.SetGravity(false);
                        objPhys.ClearPush();
                    }

                    placedPhysics = objPhys;
                }

                // Landing on the water layer flags the case as in water; CloseLuggage clears the
                // flag.
                if (LayerHelper.IsLayer(placeHit.collider.gameObject, LayerTypes.Water))
                {
                    luggage.InWater = true;
                }

                return true;
            }

            // On failure foundPoint is the unadjusted place point, and no physics object is
            // frozen.
            foundPoint = targetPoint;

            return false;
        }

        /// <summary>
        /// Sphere-casts down on the place layers from height above targetPoint, over height + 1
        /// units. A hit is rejected when the line from 0.5 units off the surface, along its normal,
        /// to the camera is blocked. It is also rejected when MathHelper.BoxRaycast reports the
        /// forward and side clearance box blocked. hit always receives the cast result.
        /// </summary>
        private bool TryFindPlacePoint(Vector3 targetPoint, float radius, float height, out RaycastHit hit)
        {
            PlayerEquipmentConfig.InventorySettings inventoryConfig = config.inventory;
            float clearForward = inventoryConfig.placeClearanceForward;
            float clearSides = inventoryConfig.placeClearanceSides;

            targetPoint.y += height;
            Vector3 originPoint = self.Camera.CameraPosition;
            Vector3 forward = tr.forward;
            Vector3 right = tr.right;

            LayerMask playerLayer = inventoryConfig.placeLayer;
            LayerMask blockLayers = inventoryConfig.blockLayer;

            // With height 1.2, the cast starts 1.2 above targetPoint and travels 2.2, reaching 1
            // unit below it.
            if (UnityEngine.Physics.SphereCast(targetPoint, radius, Vector3.down, out placeHit, height + 1f, playerLayer))
            {
                hit = placeHit;
                // Lifting the test point off the surface keeps the surface itself from counting as
                // an obstruction in the checks below.
                targetPoint = hit.point + hit.normal * 0.5f;

                // The case must be visible from the camera; any block-layer hit between them
                // rejects the point.
                if (UnityEngine.Physics.Linecast(targetPoint, originPoint, blockLayers))
                {
                    return false;
                }

                if (MathHelper.BoxRaycast(targetPoint,
                    forward, right, clearForward, clearSides, blockLayers, ref luggageCheckPoints))
                {
                    return false;
                }

                return true;
            }

            hit = placeHit;
            return false;
        }

        private bool IsPointClear(Vector3 point, Vector3 direction, float distance, LayerMask blockLayer)
        {
            // True when a ray of the given length along direction from point hits nothing on
            // blockLayer.
            if (UnityEngine.Physics.Raycast(point, direction, distance, blockLayer))
            {
                return false;
            }

            return true;
        }

        private void PlayInvalidLuggagePlacementFX()
        {
            // Plays the grunt, subject to its cooldown. When a message is configured and the
            // action log accepts pickup messages, the message is shown for 5.5 seconds.
            PlayInvalidInteractFX();

            if (config.InvalidPlacementLogText)
            {
                var actionLog = GameManager.UIManager.GetWindow<ActionLogWindow>(UIWindowTypes.ActionLog);

                if(actionLog.AllowMessage(ActionLogOptions.Pickups))
                {
                    actionLog.AddLogMessage(config.InvalidPlacementLogText, 5.5f);
                    actionLog.OpenWindow();
                }
            }
        }

        protected override bool ShouldCloseInventory()
        {
            // Only an open case can be told to close: when equipment is no longer allowed, or when
            // a PlayerMobility component is found and reports the player off the ground, immobile,
            // sliding, climbing or swimming.
            if(luggage.IsOpen)
            {
                if(!AllowEquipment())
                {
                    return true;
                }

                if (entityBehaviour.TryGetComponent(EntityComponentFlags.Equipment, out PlayerMobility mobility) &&
                    (!mobility.IsNearGrounded || mobility.IsImmobile || mobility.IsSliding || mobility.IsClimbing || mobility.IsSwimming))
                {
                    return true;
                }
            }

            return false;
        }

        public override void CloseInventory()
        {
            // A non-forced close, so it is ignored while the case animates or the controller is in
            // its delay.
            CloseLuggage(false);
        }

        /// <summary>
        /// Shuts the luggage and stops providing vision.
        /// </summary>
        public void CloseLuggage(bool forceClose)
        {
            // A case that is already closed is left alone even when forced. A non-forced close
            // returns without closing during any running animation or controller delay.
            if (!luggage.IsOpen)
            {
                return;
            }

            if(!forceClose)
            {
                if(luggageAnimation.IsPlaying || luggage.InAnimation || inventory.Controller.InDelay)
                {
                    return;
                }
            }

            luggage.InWater = false;

            // A placement in progress is finished before the case closes.
            if (self.Interact.InteractMode == InteractMode.Place)
            {
                self.Interact.TryPlace();
            }

            // Returns the surface the case rested on to normal physics; the reference is dropped
            // so a second close leaves it alone.
            if (placedPhysics)
            {
                placedPhysics.SetKinematic(false);
                placedPhysics.SetGravity(true);
                placedPhysics = null;
            }

            // The journal is closed together with the luggage.
            if(HasJournal && IsJournalOpen)
            {
                CloseJournal();
            }

            // The item being placed goes back to being held before the case closes.
            inventory.Controller.SetPlacingItemToHold();
            luggage.Close();

            // The place point returns under the player, so the close animation starts from the
            // case's position in player space.
            luggagePlaceTr.SetParent(selfTr);
            self.Control.SetControlMode(PlayerControlModes.FirstPerson);

            // Crouching
            if (wasCrouched)
            {
                // Restores the stance from before opening. A player who was crouched crouches
                // again unless in water; one who was standing stands up only where CanStand
                // allows, so a low ceiling keeps them crouched.
                if (!self.movement.InWater)
                {
                    self.movement.SetCrouchMode(true);
                }
            }
            else
            {
                if (self.movement.CanStand())
                {
                    self.movement.SetCrouchMode(false);
                }
            }

            PlayerEquipmentConfig.AnimationSequence closeSequence = config.inventory.closeAnimation;

            // Reverse of the open animation: from the current local pose relative to the player to
            // the camera offset, scaling down to targetScale. HideLuggage runs on completion.
            if (closeSequence.enabled)
            {
                var animation = new Animation.TransformAnimation(luggagePlaceTr)
                {
                    positionStartTransform = selfTr,
                    startPosition = luggagePlaceTr.localPosition,
                    positionTargetTransform = cameraTr,
                    targetPosition = closeSequence.cameraOffsetPosition,

                    rotationStartTransform = selfTr,
                    startRotation = luggagePlaceTr.localRotation,
                    rotationTargetTransform = cameraTr,
                    targetRotation = Quaternion.Euler(closeSequence.cameraOffsetRotation),

                    scaleTransform = luggage.Model.transform,
                    startLocalScale = luggagePlaceTr.localScale,
                    targetLocalScale = Vector3.one * closeSequence.targetScale,

                    delay = closeSequence.delay,

                    speed = closeSequence.moveSpeed,
                    speedCurve = closeSequence.moveSpeedCurve,
                    OnComplete = HideLuggage,
                };

                animation.Play();
                self.Camera.ResetCameraFOV(inventoryCameraFOVTime);
                luggageAnimation = animation;
            }
        }

        /// <summary>
        /// Called after closing animation
        /// </summary>
        private void HideLuggage()
        {
            // Hides the model, then runs and clears the one-shot OnLuggageHide callback. Because
            // clearing comes after the call, any callback assigned during that call is dropped as
            // well.
            luggage.Model.SetActive(false);

            OnLuggageHide?.Invoke();
            OnLuggageHide = null;
        }
        #endregion // Luggage

        #region Journal

        /// <summary>
        /// Failure feedback is played by default.
        /// </summary>
        private bool CanOpenJournal() => CanOpenJournal(true);
        private bool CanOpenJournal(bool playFailFX)
        {
            // Blocks opening while the case is being placed or animating, while the weapon is
            // mid-attack, in a beast form without equipment (with feedback when playFailFX is
            // set), and while carrying anything.
            if (HasLuggageCase)
            {
                if(IsPlacingLuggage || LuggageCase.InAnimation)
                {
                    return false;
                }
            }
            
            if(CanInterruptWeapon() == false)
            {
                return false;
            }

            if (self.TryGetComponent(EntityComponentFlags.BeastForm, out EntityBeastForm beastForm))
            {
                if (beastForm.AllowEquipment == false)
                {
                    if (playFailFX)
                    {
                        PlayInvalidInteractFX();
                        beastForm.LogInvalidInteraction();
                    }

                    return false;
                }
            }

            if (self.Interact.IsCarrying)
            {
                return false;
            }

            return true;
        }

        public bool TryGetJournal(out PlayerJournal journal)
        {
            // Hands out the journal field even when none was created; the return value tells
            // whether it can be used.
            journal = this.journal;
            return HasCreatedJournal;
        }

        public bool TryGetOrCreateJournal(out PlayerJournal journal) => TryGetOrCreateJournal(false, out journal);

        public bool TryGetOrCreateJournal(bool open, out PlayerJournal journal)
        {
            // Returns the existing journal, or creates one with the requested open state; false
            // with null when no journal controller is configured.
            bool createdJournal = false;

            if(HasCreatedJournal)
            {
                journal = this.journal;
                createdJournal = true;
            }
            else if(TryCreateJournal(self, open, out journal))
            {
                createdJournal = true;
            }
            else
            {
                journal = null;
            }

            return createdJournal;
        }

        private bool TryCreateJournal(PlayerEntity owner, bool open, out PlayerJournal journal)
        {
            // Instantiates the configured journal controller under this transform with the
            // requested open state and caches it. An existing journal is returned untouched,
            // without applying open. With no controller configured it returns false and null.
            if(HasCreatedJournal)
            {
                journal = this.journal;
            }
            else if(config.Journal.Controller)
            {
                journal = Instantiate(config.Journal.Controller, tr.position, tr.rotation, tr);
                journal.SetOwner(owner);
                journal.SetOpen(open);
                this.journal = journal;
                HasCreatedJournal = true;
            }
            else
            {
                journal = null;
            }

            return HasCreatedJournal;
        }
        
        private void UpdateJournal()
        {
            // The Journal key toggles the journal. Opening needs the journal item, CanOpenJournal
            // and a journal instance; on first use the instance is created here already set open.
            if (HasJournal && InputManager.WasPressed(InputActions.Journal))
            {
                if(IsJournalOpen)
                {
                    CloseJournal();
                }
                else if(CanOpenJournal() && TryCreateJournal(self, true, out journal))
                {
                    OpenJournal();
                }
            }
        }

        public void AddJournal()
        {
            // Adds a single journal item only when the inventory does not already hold one.
            if(!HasJournal)
            {
                var journalItem = inventory.CreateItem(config.Journal.Item);
                journalItem.SetQuantity(1);
                inventory.TryAddItem(journalItem, invAddFlags);
            }
        }

        public bool HasReadable(string contentId)
        {
            // False until a journal exists, regardless of the content id.
            return HasCreatedJournal && journal.HasReadable(contentId);
        }

        public override void AddReadable(ReadableEntity readable)
        {
            // Readables are stored only once the journal item is held. The journal controller is
            // created closed when needed.
            if (HasJournal && TryGetOrCreateJournal(out journal))
            {
                journal.AddReadable(readable);
            }
        }

        public void CloseReadable()
        {
            if(HasCreatedJournal)
            {
                journal.OnCloseReadableWindow();
            }
        }

        public void OpenJournal()
        {
            // A journal still animating ignores the request.
            if(journal.InAnimation)
            {
                return;
            }

            // If the luggage is open it is closed, and OnLuggageHide is set to this method so the
            // journal opens once the close animation hides the case. The same deferral applies
            // when the case is already animating.
            if(hasLuggageItem)
            {
                bool closedLuggage = false;

                if (luggage.IsOpen)
                {
                    CloseInventory();
                    closedLuggage = true;
                }
                else if (luggageAnimation.IsPlaying || luggage.InAnimation)
                {
                    closedLuggage = true;
                }

                if (closedLuggage)
                {
                    OnLuggageHide = OpenJournal;
                    return;
                }
            }

            journal.gameObject.SetActive(true);
            journal.Open();
            // The current control mode is recorded before switching to the journal mode.
            lastControlMode = self.Control.ControlMode;
            self.Control.SetControlMode(PlayerControlModes.Journal);

            // The world UI camera takes a 60 degree vertical FOV, converted to the horizontal
            // value its controller expects.
            if(self.Camera.TryGetCamera(CameraTypes.WorldUI, out Camera camera) &&
               camera.TryGetComponent(out CameraController controller))
            {
                float worldUIFOVH = controller.VerticalToHorizontalFOV(journalWorldUICameraFOV);
                controller.SetCameraFOV(worldUIFOVH);
            }

            if (HasMonocle && monocle)
            {
                monocle.ZoomOut();
            }
        }

        public void CloseJournal()
        {
            // Ignored while the journal animates. Control returns to first person before the close
            // starts.
            if (HasCreatedJournal && !journal.InAnimation)
            {
                self.Control.SetControlMode(PlayerControlModes.FirstPerson);
                journal.Close();
            }
        }

        public void OnJournalClosed()
        {
            // Called when the journal has finished closing; puts the world UI camera back to its
            // default FOV.
            if(worldUICamera)
            {
                worldUICamera.ResetCameraFOV();
            }
        }
        #endregion // Journal

        #region Light Gem
        private void UpdateLightGem()
        {
            // The ring's brightness follows the model's current visibility value each frame.
            if (lightGemRing)
            {
                float brightnessTarget = self.Model.VisibilityInfo.value;
                lightGemRing.SetTargetBrightness(brightnessTarget);
            }
        }
        #endregion // Light Gem

        #region Monocle
        /// <summary>
        /// The monocle is instantiated under this transform during initialization, even before its
        /// item is held.
        /// </summary>
        private LensZoom CreateMonocle() 
            => Instantiate(config.Monocle, tr.position, tr.rotation, tr);
        
        private void UpdateMonocle()
        {
            // Without the monocle item it is kept zoomed out. With the luggage or journal open it
            // is zoomed out every frame. Otherwise the Zoom key toggles it.
            if (HasMonocle == false)
            {
                if (monocle)
                {
                    monocle.ZoomOut();
                }

                return;
            }

            // NOTE: This prevents issues if anything else uses the monocle
            if (IsLuggageOpen || IsJournalOpen)
            {
                monocle.ZoomOut();
                return;
            }

            if(InputManager.WasPressed(InputActions.Zoom))
            {
                monocle.ToggleZoom();
            }
        }
        #endregion // Monocle

        #region Weapons
        protected override Transform GetWeaponContainer() => weaponContainer;

        /// <summary>
        /// Returns the state the player chose, not a forced one.
        /// </summary>
        public override WeaponDrawStates GetWeaponDrawState() => activeDrawnState;

        public override bool TryGetCurrentWeapon(out WeaponEntity weapon)
        {
            weapon = this.currentWeapon;

            // True only when a main weapon is selected.
            return weapon != null;
        }

        public bool TryGetWeaponInstance(PlayerWeaponConfig weaponConfig, bool createWeapon, bool createViewmodel, bool createItem, out PlayerWeapon weapon)
        {
            // Returns an existing instance, or creates one when createWeapon is set, optionally
            // with its inventory item. With createViewmodel a missing viewmodel is built as well.
            // Returns false with null when no instance exists and none was created.
            bool createdWeapon = false;

            if (!HasWeaponData)
            {
                CreateWeaponData();
            }

            if (TryGetWeapon(weaponConfig, out weapon))
            {
                createdWeapon = true;
            }
            else if (createWeapon)
            {
                weapon = CreateWeapon(weaponConfig);

                if(createItem)
                {
                    CreateWeaponItem(weapon, out var item);
                }

                createdWeapon = true;
            }

            if (createViewmodel)
            {
                if (!weapon.Viewmodel)
                {
                    CreateViewmodel(weapon);
                }
            }

            if (createdWeapon)
            {
                return createdWeapon;
            }

            weapon = null;
            return createdWeapon;
        }

        public bool TryGetOrCreateWeapon(InventoryItem item, out PlayerWeapon weapon)
        {
            // A player weapon config on the item is looked up or created and linked back to the
            // item. Only when that fails does the method fall back to the current weapon accepting
            // this item as ammo, then to a stored weapon loaded with this type.
            InventoryItemConfig itemType = item.ItemType;

            if(itemType.Weapon is PlayerWeaponConfig playerWeapon)
            {
                if(TryGetOrCreateWeapon(playerWeapon, out weapon))
                {
                    item.SetWeaponLink(weapon);
                    return true;
                }
                else if(currentWeapon && currentWeapon.IsValidAmmoType(item))
                {
                    weapon = currentWeapon;
                    return true;
                }
                else if(TryFindLoadedItem(itemType, out item))
                {
                    if((playerWeapon = item.ItemType.Weapon as PlayerWeaponConfig) &&
                        TryGetOrCreateWeapon(playerWeapon, out weapon))
                    {
                        return true;
                    }
                }
            }

            weapon = null;
            return false;
        }

        public bool TryGetOrCreateWeapon(PlayerWeaponConfig weaponConfig, out PlayerWeapon weapon)
        {
            // Asks the base class for an existing or new instance and claims it for the player.
            // Returns false when the instance is not a PlayerWeapon.
            bool createdWeapon = false;

            if (base.TryGetOrCreateWeapon(weaponConfig, out WeaponEntity genWeapon))
            {
                weapon = genWeapon as PlayerWeapon;
                weapon.SetOwner(self);

                createdWeapon = weapon != null;
            }
            else
            {
                weapon = null;
            }

            return createdWeapon;
        }

        public bool TryGetOrCreateWeapon(PlayerWeaponConfig weaponConfig, out PlayerWeapon weapon, bool createItem)
        {
            // Same as the two-argument overload, but passes createItem on to the base lookup so no
            // inventory item is created when it is false.
            bool createdWeapon = false;

            if(base.TryGetOrCreateWeapon(weaponConfig, out WeaponEntity genWeapon, createItem))
            {
                weapon = genWeapon as PlayerWeapon;
                weapon.SetOwner(self);

                createdWeapon = weapon != null;
            }
            else
            {
                weapon = null;
            }

            return createdWeapon;
        }

        public bool TryGetWeapon(PlayerWeaponConfig weaponConfig, out PlayerWeapon weapon)
        {
            // Look-up only; nothing is created, and a non-player weapon counts as not found.
            if(base.TryGetWeapon(weaponConfig, out WeaponEntity genWeapon))
            {
                weapon = genWeapon as PlayerWeapon;
                return weapon != null;
            }

            weapon = null;
            return false;
        }

        public bool TryGetOverrideWeapon(WeaponConfig weaponConfig, out PlayerWeapon playerWeapon)
        {
            // Redirects to the beast-form weapon when the config asks for it and the player has a
            // beast form that provides a player weapon. Otherwise returns false with null.
            playerWeapon = null;

            // Beast Form
            if (   weaponConfig.RedirectToBeastFormWeapon 
                && self.TryGetComponent(EntityComponentFlags.BeastForm, out EntityBeastForm beastForm) 
                && beastForm.TryGetBeastFormWeapon(out WeaponEntity weapon)
                && weapon is PlayerWeapon beastWeapon)
            {
                playerWeapon = beastWeapon;
                return true;
            }

            return false;
        } 

        private PlayerWeapon CreateWeapon(PlayerWeaponConfig weaponConfig)
        {
            // Registers the instance in the shared weaponDict, keyed by config, and in weaponList,
            // so later TryGetWeapon calls find it instead of creating another.
            if (!HasWeaponData)
            {
                CreateWeaponData();
            }

            PlayerWeapon weapon = weaponConfig.CreateEntity(
                weaponContainer.position, weaponContainer.rotation, weaponContainer);
            weaponDict[weaponConfig] = weapon;
            weaponList.Add(weapon);
            weapon.SetOwner(self);

            return weapon;
        }

        private WeaponViewmodel CreateViewmodel(PlayerWeapon weapon)
        {
            // Builds the viewmodel under the viewmodel camera transform and attaches it to the
            // weapon. Returns null when the config defines no viewmodel.
            if (weapon.Config.Viewmodel)
            {
                WeaponViewmodel viewmodel = weapon.Config.CreateViewmodel(self.viewmodelCameraTr);
                weapon.SetViewmodel(viewmodel);
                return viewmodel;
            }

            return null;
        }

        private void SetWeaponSlot(int weaponIndex, PlayerWeapon weapon)
        {
            // Null weapons are ignored. Otherwise the weapon is claimed, hidden and stored at the
            // given slot.
            if (weapon == null)
            {
                return;
            }

            weapon.SetOwner(self);
            weapon.SetHidden(true);
            weapons[weaponIndex] = weapon;
        }
        #endregion // Weapons

        #region Weapon Instance
        public bool TryFindWeaponType(PlayerWeaponConfig weaponConfig, bool equip, bool select, bool createViewmodel,
            out PlayerWeapon weapon)
        {
            // Resolves a weapon instance for a config through the inventory. The current weapon of
            // that config is returned at once. Otherwise the item is equipped (equip set) or just
            // found, and its linked weapon, an existing instance or a newly created and linked one
            // is returned. False when the config is null or no item of its type exists.
            InventoryItem item = null;
            bool foundItem = false;

            if (weaponConfig == null)
            {
                weapon = null;
                return false;
            }

            if (currentWeapon && currentWeapon.Config == weaponConfig)
            {
                weapon = currentWeapon;
                return true;
            }

            if (equip)
            {
                if(inventory.TryEquipItem(weaponConfig.ItemType, select, out item))
                {
                    foundItem = true;
                }
            }
            else if(inventory.TryFindItem(weaponConfig.ItemType, out item))
            {
                foundItem = true;
            }

            if(foundItem)
            {
                // If we have the weapon, get the actual weapon instance.
                if (item.Weapon && item.Weapon as PlayerWeapon)
                {
                    weapon = item.Weapon as PlayerWeapon;
                    return true;
                }
                else if(TryGetWeaponInstance(weaponConfig, false, false, false, out weapon))
                {
                    return true;
                }
                else
                {
                    // We have the weapon in our inventory but not an instance
                    // of it created. Create one.
                    weapon = CreateWeapon(weaponConfig);
                    // The new weapon and its item are linked both ways, so later lookups through
                    // either side find the pair.
                    item.SetWeaponLink(weapon);

                    if (weapon.LinkedItem == null)
                    {
                        weapon.LinkItem(item);
                    }

                    if (createViewmodel)
                    {
                        CreateViewmodel(weapon);
                    }

                    return true;
                }
            }

            weapon = null;
            return false;
        }
        #endregion // Weapon Instance

        #region Weapon State
        public bool HasWeapon(InventoryItemConfig itemConfig)
        {
            // True when the inventory holds any quantity of the item type.
            bool hasWeapon = inventory.HasItemQuantity(itemConfig);

            if (hasWeapon)
            {
                return true;
            }

            return false;
        }

        public bool AllowWeaponSwitch(bool forcedHolster)
        {
            // Switching is refused when equipment is disallowed, while the weapon is forced down,
            // and underwater.
            if (!AllowEquipment())
            {
                return false;
            }

            // Disabled
            if (forcedHolster)
            {
                return false;
            }

            // Can't switch underwater
            if (self.Mobility.IsUnderwater)
            {
                return false;
            }

            return true;
        }

        public bool CanInterruptWeapon()
        {
            // Without weapon data there is nothing to interrupt. Otherwise only a drawn weapon in
            // its attack action refuses.
            if(!HasWeaponData)
            {
                return true;
            }

            if(currentWeapon && currentWeapon.IsDrawn && currentWeapon.Action == WeaponActions.Attack)
            {
                return false;
            }

            return true;
        }
        #endregion // Weapon State

        #region Weapon Update
        private void UpdateWeapons(float deltaTime)
        {
            // The scroll cooldown keeps counting down even while weaponDelayTimer blocks the rest.
            if(weaponScrollTimer > 0f)
            {
                weaponScrollTimer -= deltaTime;
            }

            // During the delay, neither forced lowering nor any input is processed.
            if(weaponDelayTimer > 0)
            {
                weaponDelayTimer -= deltaTime;
                return;
            }

            // Forced lowering is evaluated before input every frame, so its result both blocks
            // switching and ends the frame for the current weapon below.
            bool forcedHolster = TryForceHolsterWeapon();

            if(self.Control.HasControlFlags(PlayerControlFlags.Weapons))
            {
                bool allowSwitch = AllowWeaponSwitch(forcedHolster);
                bool shouldChangeWeapons = false;

                // Select a new weapon
                if(allowSwitch)
                {
                    // New selections need no current weapon, or a drawable weapon that input may
                    // interrupt or that is still drawing.
                    if(currentWeapon == null || (CanDrawWeapon() && 
                        (currentWeapon.CanInterrupt(WeaponInterruptFlags.Input) || currentWeapon.Action == WeaponActions.Draw)))
                    {
                        // Both scrolling and hotkeys need at least one shortcut slot.
                        if(inventory.ItemShortcutCountMax > 0)
                        {
                            // Scrolling uses IsPressed, so a held button repeats every
                            // weaponScrollDelay seconds.
                            if (weaponScrollTimer <= 0f)
                            {
                                // Next Weapon
                                if (InputManager.IsPressed(InputActions.NextWeapon) &&
                                    SelectNextWeapon(out _))
                                {
                                    weaponScrollTimer = weaponScrollDelay;
                                    shouldChangeWeapons = true;
                                }
                                // Previous Weapon
                                else if (InputManager.IsPressed(InputActions.PreviousWeapon) &&
                                    SelectPreviousWeapon(out _))
                                {
                                    weaponScrollTimer = weaponScrollDelay;
                                    shouldChangeWeapons = true;
                                }
                            }
                            
                            // Hotkeys are checked in slot order, and the loop stops after the
                            // first hotkey that selects a weapon.
                            bool shortcutChangeWeapon = false;

                            // Select via Weapon Hotkeys.
                            for (int i = 0; i < inventory.ItemShortcutCountMax && shortcutChangeWeapon == false; i++)
                            {
                                if(inventory.HasShortcutBounded(i) && InputManager.WasPressed(WeaponInputOrder[i]) &&
                                    TrySelectShortcutWeapon(i, out _))
                                {
                                    shouldChangeWeapons = true;
                                    shortcutChangeWeapon = true;
                                }
                            }
                        }
                    }
                }

                // Draw-state and attack input apply only to a selected weapon that is neither
                // being examined with nor forced down.
                if (currentWeapon)
                {
                    if(self.Interact.IsExamining)
                    {
                        return;
                    }

                    if(forcedHolster)
                    {
                        return;
                    }

                    #region Draw State
                    WeaponActions currentAction = currentWeapon.Action;
                    WeaponDrawStates currentDrawnState = currentWeapon.DrawnState;
                    bool canInterrupt = currentWeapon.CanInterrupt(WeaponInterruptFlags.Input);

                    // Holster-button state machine. From Drawn, a press holsters unless the weapon
                    // is already holstering or drawing. From Holstered and idle, a weapon that can
                    // be lowered manually lowers on a long hold and draws on a release; others
                    // draw on a press. From Lowered, a press draws.
                    if (allowSwitch && currentWeapon.CanHolster)
                    {
                        InputButtonDelta button = InputManager.GetButtonDelta(InputActions.HolsterWeapon);
                        WeaponDrawStates newDrawState = currentDrawnState;

                        switch(currentDrawnState)
                        {
                            case WeaponDrawStates.Drawn:

                                if(button.WasPressed && currentAction != WeaponActions.Holster && currentAction != WeaponActions.Draw)
                                {
                                    newDrawState = WeaponDrawStates.Holstered;
                                }

                                break;
                            case WeaponDrawStates.Holstered:

                                if(currentAction == WeaponActions.Idle)
                                {
                                    if (currentWeapon.CanManuallyLower)
                                    {
                                        // With a hold time of 0.5, holding the button for 0.5 s
                                        // lowers the weapon, while releasing sooner draws it.
                                        if (button.IsPressed && button.timePressed >= config.weapons.raiseLowerHoldTime)
                                        {
                                            newDrawState = WeaponDrawStates.Lowered;
                                        }
                                        else if (button.WasReleased)
                                        {
                                            newDrawState = WeaponDrawStates.Drawn;
                                        }
                                    }
                                    else if (button.WasPressed)
                                    {
                                        newDrawState = WeaponDrawStates.Drawn;
                                    }
                                }

                                break;
                            case WeaponDrawStates.Lowered:

                                if(button.WasPressed)
                                {
                                    newDrawState = WeaponDrawStates.Drawn;
                                }

                                break;
                            default:
                                break;
                        }


                        // A changed state is also recorded as activeDrawnState, so it is the state
                        // restored after any later forced lowering.
                        if(newDrawState != currentDrawnState)
                        {
                            activeDrawnState = newDrawState;
                            SetWeaponDrawn(currentWeapon, newDrawState, false);
                        }
                    }
                    #endregion // Draw State

                    #region Weapon Input
                    // Reads the weapon's state again, since the block above may just have changed
                    // it.
                    WeaponDrawStates drawState = currentWeapon.DrawnState;

                    switch(drawState)
                    {
                        case WeaponDrawStates.Drawn:
                        {
                                if(currentWeapon.HasPrimaryAttack)
                                {
                                    // Primary and secondary buttons each forward press, hold with
                                    // deltaTime, and release to the weapon. A release is not
                                    // reported on a frame where the button still counts as
                                    // pressed.
                                    var button = InputManager.GetButtonDelta(InputActions.PrimaryFire);

                                    if(button.WasPressed)
                                    {
                                        currentWeapon.OnInputPress(WeaponAttackModes.Primary);
                                    }
                                    
                                    if(button.IsPressed)
                                    {
                                        currentWeapon.OnInputHold(WeaponAttackModes.Primary, deltaTime);
                                    }
                                    else if(button.WasReleased)
                                    {
                                        currentWeapon.OnInputRelease(WeaponAttackModes.Primary);
                                    }
                                }

                                if (currentWeapon.HasSecondaryAttack)
                                {
                                    var button = InputManager.GetButtonDelta(InputActions.AlternateFire);

                                    if (button.WasPressed)
                                    {
                                        currentWeapon.OnInputPress(WeaponAttackModes.Secondary);
                                    }

                                    if (button.IsPressed)
                                    {
                                        currentWeapon.OnInputHold(WeaponAttackModes.Secondary, deltaTime);
                                    }
                                    else if (button.WasReleased)
                                    {
                                        currentWeapon.OnInputRelease(WeaponAttackModes.Secondary);
                                    }
                                }

                                // Use Loaded Ammo Active
                                if (currentWeapon.AmmoCapacityMax > 0)
                                {
                                    // Reload handling applies only to weapons that hold loaded
                                    // ammo.
                                    var reloadInput = InputManager.GetButtonDelta(InputActions.ReloadWeapon);
                                    // A reload button still held on a frame where weapons changed
                                    // is made to wait for release, so it does not act on the newly
                                    // selected weapon.
                                    bool resetReload = reloadInput.IsPressed && shouldChangeWeapons;

                                    if(resetReload)
                                    {
                                        InputManager.SetWaitForRelease(InputActions.ReloadWeapon, true);
                                    }

                                    if (!reloadInput.waitForRelease && !resetReload)
                                    {
                                        // Holding reload for weaponAmmoCheckTime opens the ammo
                                        // check, and releasing closes it. A quick tap instead
                                        // reloads on release: a 0.1 s tap reloads, while a 0.3 s
                                        // hold opens the check at 0.2 s and closes it on release.
                                        if ( reloadInput.timePressed >= weaponAmmoCheckTime && canInterrupt && 
                                            currentAction != WeaponActions.AmmoCheckOpen && 
                                            currentAction != WeaponActions.Reload && 
                                            currentAction != WeaponActions.Holster)
                                        {
                                            currentWeapon.AmmoCheckOpen();
                                        }
                                        else if (reloadInput.WasReleased)
                                        {
                                            if (currentAction == WeaponActions.AmmoCheckOpen)
                                            {
                                                currentWeapon.AmmoCheckClose();
                                            }
                                            else if (currentWeapon.AmmoCapacityMax > 0 && canInterrupt)
                                            {
                                                currentWeapon.Reload();
                                            }
                                        }
                                    }

                                    // Cycle Loaded Ammo Type
                                    if (currentWeapon.AmmoTypeCount > 1 && canInterrupt)
                                    {
                                        // Cycling needs more than one ammo type and an
                                        // interruptible weapon; the press loads the next available
                                        // type.
                                        if(InputManager.GetButtonDelta(InputActions.ChangeAmmoType).WasPressed)
                                        {
                                            currentWeapon.LoadNextAvailableAmmoType();
                                            return;
                                        }
                                    }
                                }
                            }
                            break;
                        case WeaponDrawStates.Holstered:
                        case WeaponDrawStates.Lowered:

                            // While holstered or lowered, pressing primary fire on an idle weapon
                            // draws it, unless the player is carrying something.
                            if (allowSwitch && currentWeapon.HasPrimaryAttack && currentAction == WeaponActions.Idle)
                            {
                                var button = InputManager.GetButtonDelta(InputActions.PrimaryFire);

                                if (button.IsPressed)
                                {
                                    // Cancel Back Item
                                    if (!self.Interact.IsCarrying)
                                    {
                                        DrawWeapon();

                                        // Weapons that require it wait for the fire button to be
                                        // released, so the press that drew them does not also
                                        // attack.
                                        if (currentWeapon.RequireReleaseAfterDraw)
                                        {
                                            InputManager.SetWaitForRelease(InputActions.PrimaryFire, true);
                                        }
                                    }
                                }
                            }

                            break;
                    }
                    #endregion // Inputs
                }
            }
        }

        private bool TryFindWeaponItem(InventoryItem item, out InventoryItem weaponItem)
        {
            // Maps an item to the weapon item it stands for. Equipment with a weapon config and
            // weapon items map to themselves. Ammo maps to the current weapon's item when it
            // accepts the ammo, else to any item that can load it. Everything else yields false
            // and null.
            switch(item.ItemGroup)
            {
                case ItemGroups.Equipment:
                    
                    if(item.ItemType.Weapon)
                    {
                        weaponItem = item;
                        return true;
                    }

                    break;
                case ItemGroups.Ammo:

                    if(currentWeapon && currentWeapon.IsValidAmmoType(item))
                    {
                        weaponItem = currentWeapon.LinkedItem;
                        return true;
                    }

                    if(inventory.TryFindItemWithLoadableType(item.ItemType, searchParams, out weaponItem))
                    {
                        return true;
                    }

                    break;
                case ItemGroups.Weapons:

                    weaponItem = item;
                    return true;
                default:
                    break;
            }

            weaponItem = null;
            return false;
        }

        private bool TryFindLoadedItem(InventoryItemConfig itemType, out InventoryItem item)
        {
            // The current weapon wins when it accepts this ammo type. Otherwise the storage grid
            // is searched for the first item actually loaded with it; with two crossbows of which
            // only the second holds this bolt type, the second is returned.
            if (currentWeapon && currentWeapon.IsValidAmmoType(itemType))
            {
                item = currentWeapon.LinkedItem;
                return true;
            }

            if (inventory.TryFindGrid(InventoryGridTypeFlags.Storage, out InventoryGrid grid))
            {
                var result = grid.TryFindItemsWithLoadableType(itemType, searchParams, out InventoryItem[] itemArray);

                if (result > 0)
                {
                    for (int i = 0; i < result; i++)
                    {
                        if (itemArray[i].IsLoadedWithType(itemType))
                        {
                            item = itemArray[i];
                            return true;
                        }
                    }
                }
            }

            item = null;
            return false;
        }

        private void ApplyGripState(HandGripTypes gripType)
        {
            // Readying a two-handed weapon drops whatever is being carried.
            if (self.Interact.IsCarrying && gripType == HandGripTypes.Both)
            {
                self.Interact.TryDropCarry(false);
            }
        }

        /// <summary>
        /// Lowers and draws both weapon viewmodels
        /// </summary>
        /// <returns></returns>
        private bool TryForceHolsterWeapon()
        {
            // Without a weapon, the forced state is still computed and stored, so
            // ApplySelectWeapon can apply it to the next weapon selected.
            if (currentWeapon == null)
            {
                forcedDrawnState = GetNextForcedState();
                return false;
            }

            bool forcedHolster = false;
            bool instant = false;
            WeaponDrawStates currentDrawnState = currentWeapon.DrawnState;
            WeaponDrawStates targetDrawState = WeaponDrawStates.None;

            // The lowering conditions decide both whether to lower and whether to lower instantly.
            if (ShouldLowerWeapon(true, currentWeapon, out instant))
            {
                targetDrawState = WeaponDrawStates.Lowered;
                forcedHolster = true;
            }

            // Lowering is applied only on the frame the state changes. When the condition clears,
            // the stored activeDrawnState is restored: grabbing a ladder lowers a drawn weapon and
            // sets the forced state to Lowered, and leaving the ladder draws it again.
            if (targetDrawState != WeaponDrawStates.None)
            {
                if(currentDrawnState != targetDrawState)
                {
                    currentWeapon.Interrupt();
                    SetWeaponDrawn(currentWeapon, targetDrawState, instant);
                    forcedDrawnState = targetDrawState;
                }

                forcedHolster = true;
            }
            else if (forcedDrawnState != WeaponDrawStates.None)
            {
                // Restore to stored drawn state when able.
                SetWeaponDrawn(currentWeapon, activeDrawnState, false);
                // Cleared after the restore so it runs only once per forced period.
                forcedDrawnState = WeaponDrawStates.None;
            }

            return forcedHolster;
        }

        private WeaponDrawStates GetNextForcedState()
        {
            // Checks only the conditions that need no weapon: carry, grip, movement, UI state and
            // the force-lower timer.
            if (ShouldLowerWeapon(false, null, out bool instant))
            {
                return WeaponDrawStates.Lowered;
            }

            return WeaponDrawStates.None;
        }

        private bool ShouldHideWeapon() => self.movement.IsUnderwater;

        private bool ShouldLowerWeapon(bool hasWeapon, PlayerWeapon weapon, out bool instant)
        {
            // Disallowed underwater use or a disallowed weapon type lowers instantly. Carrying
            // lowers for a queued next carry or a grip conflict, instantly when the carry has a
            // viewmodel. Interact grip conflicts lower. A holstered weapon that is not shown while
            // holstered never needs lowering. Last come mantling, climbing, the journal, inventory
            // mode and the force-lower timer.
            instant = false;

            if (hasWeapon)
            {
                if (!weapon.AllowUnderwater && self.Mobility.IsUnderwater)
                {
                    instant = true;
                    return true;
                }

                if (!AllowWeaponType(weapon.Config))
                {
                    instant = true;
                    return true;
                }
            }

            // The instant flag is set for a carry viewmodel even when the carry itself causes no
            // lowering, so a later condition in this method lowers instantly as well.
            if (self.Interact.IsCarrying)
            {
                if(self.Interact.HasCarryViewmodel)
                {
                    instant = true;
                }

                if(self.Interact.HasNextCarry)
                {
                    return true;
                }

                if (hasWeapon)
                {
                    if (weapon.GripType == HandGripTypes.Both || weapon.GripFlags.Conflict(self.Interact.CarryGripFlags))
                    {
                        return true;
                    }
                }
            }

            if(self.Interact.GripFlags != HandGripFlags.None)
            {
                if (hasWeapon)
                {
                    if (weapon.GripType == HandGripTypes.Both || weapon.GripFlags.Conflict(self.Interact.GripFlags))
                    {
                        return true;
                    }
                }
            }

            // This check comes after the underwater, type, carry and grip checks, so those still
            // lower a hidden holstered weapon.
            if (hasWeapon)
            {
                if (weapon.DrawnState == WeaponDrawStates.Holstered && !weapon.ShowWhileHolstered)
                {
                    return false;
                }
            }

            return self.movement.IsMantling || self.movement.IsHoldingMantle || self.movement.OnClimbable ||
                IsJournalOpen || self.Control.InInventoryMode || forceLowerTimer > 0f;
        }
        
        public void ClearForceHolster()
        {
            // Drops the forced state without restoring anything. The next update only reapplies
            // lowering if its conditions still hold.
            forcedDrawnState = WeaponDrawStates.None;
        }

        protected override void AddWeapon(WeaponEntity weapon, bool createItem)
        {
            // Registers with the base class, claims ownership, and on request creates or adds the
            // matching inventory item.
            base.AddWeapon(weapon);
            weapon.SetOwner(self);

            if(createItem)
            {
                CreateWeaponItem(weapon, out var item);
            }
        }

        protected override ItemTransferResult CreateWeaponItem(WeaponEntity weapon, out InventoryItem item)
        {
            // A weapon that already has a linked item just puts that item in the inventory and
            // reports Complete. Otherwise, when its item type can be added, a single item is
            // created, filled to the weapon's ammo capacity with the default ammo type, linked
            // both ways and added silently. Otherwise the result is None with a null item.
            ItemTransferResult result = ItemTransferResult.None;
            WeaponConfig weaponConfig = weapon.Config;
            InventoryItemConfig itemType = weaponConfig.ItemType;

            if (weapon.LinkedItem)
            {
                inventory.AddItem(weapon.LinkedItem);
                item = weapon.LinkedItem;
                result = ItemTransferResult.Complete;
            }
            else if (itemType && inventory.CanAddItemType(itemType))
            {
                item = inventory.CreateItem(itemType);
                item.SetOwner(entityBehaviour);
                item.SetQuantity(1);

                // Ranged weapon ammo
                if (weaponConfig.TryGetDefaultAmmoType(out WeaponAmmoTypeConfig ammoType))
                {
                    item.SetLoadedType(ammoType.ItemType);
                    // Fills the magazine completely, so a capacity of 6 gives a loaded quantity of
                    // 6.
                    item.SetLoadedQuantity(weapon.AmmoCapacityMax);
                }

                item.SetWeaponLink(weapon);
                weapon.LinkItem(item);
                result = inventory.TryAddItem(item, invAddFlags);
            }
            else
            {
                item = null;
            }

            return result;
        }
        #endregion // Weapon Update

        #region Weapon Control
        public PlayerWeapon GetWeapon(int weaponIndex)
        {
            // Valid indices run from 0 to Length - 1; with four slots, index 4 or -1 returns null.
            if (weaponIndex < 0 || weaponIndex > weapons.Length - 1)
            {
                return null;
            }

            return weapons[weaponIndex];
        }

        public PlayerWeapon GetDrawnWeapon()
        {
            // Also returns a weapon that is still drawing.
            if(currentWeapon)
            {
                if(currentWeapon.IsDrawn || currentWeapon.IsDrawing)
                {
                    return currentWeapon;
                }
            }

            return null;
        }
        
        public void ShowWeapon()
        {
            if (currentWeapon)
            {
                currentWeapon.SetHidden(false);
            }
        }

        public void HideWeapon()
        {
            if (currentWeapon)
            {
                currentWeapon.SetHidden(true);
            }
        }

        public void HideWeapons()
        {
            // Instantly holsters both the main weapon and the offhand without touching
            // activeDrawnState or the crosshair.
            if (currentWeapon)
            {
                currentWeapon.SetDrawnState(WeaponDrawStates.Holstered, true);
            }

            if (currentOffhand)
            {
                currentOffhand.SetDrawnState(WeaponDrawStates.Holstered, true);
            }
        }

        /// <summary>
        /// Checks against the currently selected weapon.
        /// </summary>
        public bool CanDrawWeapon() => CanDrawWeapon(currentWeapon);

        public bool CanDrawWeapon(PlayerWeapon targetWeapon)
        {
            // Check for non-weapon interactions.
            if (IsLuggageOpen || IsJournalOpen)
            {
                return false;
            }

            if(config.weapons.holsterUnderwater && self.movement.IsUnderwater && !targetWeapon.AllowUnderwater)
            {
                return false;
            }

            if (config.weapons.holsterOnLadder && self.movement.OnClimbable &&
                targetWeapon && targetWeapon.GripFlags.HasFlag(HandGripFlags.Both))
            {
                return false;
            }

            if (config.weapons.holsterOnMantle && self.movement.IsMantling)
            {
                return false;
            }

            return true;
        }

        public void DrawWeapon()
        {
            // Applies the grip first so a two-handed weapon drops the carry. It interrupts the
            // current action, then plays the inspect animation when available, otherwise a normal
            // draw, and records Drawn as the chosen state.
            if (currentWeapon)
            {
                ApplyGripState(currentWeapon.GripType);

                currentWeapon.Interrupt();

                if (currentWeapon.CanInspect())
                {
                    currentWeapon.Inspect();
                }
                else
                {
                    currentWeapon.Draw();
                }

                crosshair.SetSprite(currentWeapon.Crosshair);
                activeDrawnState = WeaponDrawStates.Drawn;
            }
        }

        public override void DrawWeapon(WeaponEntity weapon)
        {
            // A weapon other than the current one is equipped, and so selected, before drawing.
            if(currentWeapon != weapon)
            {
                EquipWeapon(weapon);
            }

            DrawWeapon();
        }

        public override void HolsterWeapon(WeaponEntity weapon)
        {
            // Ignored unless the weapon passed in is the current one.
            if(currentWeapon == weapon)
            {
                HolsterWeapon();
            }
        }

        public void HolsterWeapon()
        {
            // Only weapons that permit the Holstered state respond. An exit animation is preferred
            // over a plain holster, and the chosen state becomes Holstered.
            if (currentWeapon && currentWeapon.AllowDrawState(WeaponDrawStates.Holstered))
            {
                if (currentWeapon.CanExit())
                {
                    currentWeapon.Exit();
                }
                else
                {
                    currentWeapon.Holster();
                }

                crosshair.SetDefaultSprite();
                activeDrawnState = WeaponDrawStates.Holstered;
            }
        }

        public void SetWeaponForceHolster(bool holster)
        {
            // Passing true sets the forced state to Holstered, false clears it. When no lowering
            // condition holds, the next weapon update finds the forced state set and restores
            // activeDrawnState instead.
            forcedDrawnState = holster ? WeaponDrawStates.Holstered : WeaponDrawStates.None;
        }

        public void StopWeapon()
        {
            if(currentWeapon)
            {
                currentWeapon.Interrupt();
            }
        }

        public void SetWeaponLoadedAmmo(int ammoCount)
        {
            // Applies to the selected weapon only; nothing happens when none is selected.
            if(currentWeapon)
            {
                currentWeapon.SetLoadedAmmoCount(ammoCount);
            }
        }

        public void SetWeaponLoadedAmmo(int weaponIndex, int ammoCount)
        {
            // Goes through GetWeapon, so out-of-range indices are ignored.
            var weapon = GetWeapon(weaponIndex);

            if (weapon)
            {
                weapon.SetLoadedAmmoCount(ammoCount);
            }
        }

        public void SetWeaponDrawn(bool drawn)
        {
            if (currentWeapon)
            {
                // Always instant; activeDrawnState and the crosshair are left unchanged.
                WeaponDrawStates drawState = drawn ? WeaponDrawStates.Drawn : WeaponDrawStates.Holstered;
                currentWeapon.SetDrawAction(drawState, true);
            }
        }

        public override void SetWeaponDrawn(WeaponDrawStates drawState, bool instant)
        {
            // No-op when nothing is selected.
            if(currentWeapon)
            {
                SetWeaponDrawn(currentWeapon, drawState, instant);
            }
        }

        public void SetWeaponDrawn(PlayerWeapon weapon, WeaponDrawStates drawState, bool instant)
        {
            // Drawing applies the weapon's grip first. The crosshair is only updated for the
            // current weapon: its own sprite when drawn, the default otherwise.
            if(drawState == WeaponDrawStates.Drawn)
            {
                ApplyGripState(weapon.GripType);
            }

            weapon.SetDrawAction(drawState, instant);

            if (weapon == currentWeapon)
            {
                if (drawState == WeaponDrawStates.Drawn)
                {
                    crosshair.SetSprite(weapon.Crosshair);
                }
                else
                {
                    crosshair.SetDefaultSprite();
                }
            }
        }

        public bool IsWeaponSelected(PlayerWeapon weapon)
        {
            if(currentWeapon && currentWeapon == weapon)
            {
                return true;
            }

            return false;
        }

        public bool IsWeaponSelected(int weaponIndex)
        {
            // Compares against the recorded index, and only while a weapon is selected.
            if (currentWeapon && currentWeaponIndex == weaponIndex)
            {
                return true;
            }

            return false;
        }

        private int TryFindWeaponIndex(PlayerWeapon weapon)
        {
            // The index is the linked item's shortcut slot, or -1 for a missing weapon or an
            // unlinked weapon.
            if(weapon && weapon.LinkedItem)
            {
                return weapon.LinkedItem.ShortcutIndex;
            }
            else
            {
                return -1;
            }
        }

        private bool CanSelectWeapon(int weaponIndex)
        {
            // Same weapon as current
            if (currentWeaponIndex == weaponIndex)
            {
                return false;
            }

            var weapon = GetWeapon(weaponIndex);

            if (config.weapons.holsterOnLadder && self.movement.OnClimbable &&
                weapon.GripFlags.HasFlag(HandGripFlags.Both))
            {
                return false;
            }

            return true;
        }

        private bool CanSelectWeapon(PlayerWeapon weapon)
        {
            // Same weapon as current
            if (currentWeapon == weapon)
            {
                return false;
            }

            if (config.weapons.holsterOnLadder && self.movement.OnClimbable &&
                weapon.GripFlags.HasFlag(HandGripFlags.Both))
            {
                return false;
            }

            return true;
        }

        public void ToggleAimDownSights(bool toggle, WeaponEntity weapon)
        {
            // Only the current weapon's aim events matter, and none while it lowers or holsters.
            // Aiming while drawn shows the weapon's crosshair; anything else sets a null sprite.
            if (currentWeapon == null)
            {
                return;
            }

            if(weapon != currentWeapon)
            {
                return;
            }

            WeaponActions currentAction = currentWeapon.Action;

            if(currentAction == WeaponActions.Lower || currentAction == WeaponActions.Holster)
            {
                return;
            }

            if(toggle && currentWeapon && activeDrawnState == WeaponDrawStates.Drawn)
            {
                crosshair.SetSprite(currentWeapon.Crosshair);
                return;
            }

            crosshair.SetSprite(null);
        }

        /// <summary>
        /// Keeps the current active draw state and is not instant.
        /// </summary>
        public override void EquipWeapon(WeaponEntity weapon) => EquipWeapon(weapon, activeDrawnState, false);
        
        public override void EquipWeapon(WeaponEntity weapon, WeaponDrawStates drawState, bool instant)
        {
            // Null weapons are ignored. A weapon without an item gets one created; when no item
            // can be added, equipping stops here. Otherwise the weapon is added to equippedWeapons
            // and, as a player weapon, selected.
            if (weapon == null)
            {
                return;
            }

            if (!HasWeaponData)
            {
                CreateWeaponData();
            }

            InventoryItem item = weapon.LinkedItem;

            if (!item)
            {
                if ((CreateWeaponItem(weapon, out item)) != ItemTransferResult.None)
                {
                    weapon.LinkItem(item);
                }
                else
                {
                    return;
                }
            }

            equippedWeapons.Add(weapon);

            if (weapon is PlayerWeapon playerWeapon)
            {
                SelectWeapon(playerWeapon, drawState, instant);
            }
        }

        public override void UnequipWeapon(WeaponEntity weapon)
        {
            // Removes the weapon from equippedWeapons and unequips its item; only when it is the
            // current weapon is the selection cleared.
            if (HasWeaponData)
            {
                if (equippedWeapons.Contains(weapon))
                {
                    equippedWeapons.Remove(weapon);
                }

                if (weapon.LinkedItem)
                {
                    inventory.UnequipItem(weapon.LinkedItem);
                }

                if (currentWeapon == weapon)
                {
                    ClearSelectedWeapon();
                }
            }
        }

        public override void SelectWeapon(WeaponEntity weapon, WeaponDrawStates drawState, bool instant)
        {
            if (weapon is PlayerWeapon playerWeapon)
            {
                SelectWeapon(playerWeapon, drawState, instant);
            }
        }

        /// <summary>
        /// These overloads default to the current active draw state and look the shortcut index up
        /// from the weapon's linked item.
        /// </summary>
        public void SelectWeapon(PlayerWeapon weapon) => SelectWeapon(weapon, activeDrawnState, false);
        public void SelectWeapon(PlayerWeapon weapon, bool instant) => SelectWeapon(weapon, activeDrawnState, instant);
        public void SelectWeapon(PlayerWeapon weapon, WeaponDrawStates drawState, bool instant)
            => SelectWeapon(weapon, TryFindWeaponIndex(weapon), drawState, instant);
        public void SelectWeapon(PlayerWeapon weapon, int weaponIndex, WeaponDrawStates drawState, bool instant)
            => ApplySelectWeapon(weapon, weaponIndex, drawState, instant);

        /// <summary>
        /// Instant selection with the current draw states, as used by LoadData.
        /// </summary>
        public void ApplySelectWeapon(PlayerWeapon weapon)
            => ApplySelectWeapon(weapon, TryFindWeaponIndex(weapon), activeDrawnState, true);

        /// <summary>
        /// Central selection step. It does nothing for the current weapon or a weapon without an
        /// item. The old weapon is interrupted, instantly holstered, deselected and hidden, and its
        /// index is kept as the last index.
        /// </summary>
        public void ApplySelectWeapon(PlayerWeapon weapon, int weaponIndex, WeaponDrawStates drawState, bool instant)
        {
            if(currentWeapon == weapon)
            {
                return;
            }

            // Make sure this weapon has an item
            if (weapon.LinkedItem == null)
            {
                return;
            }

            // Nothing is selected yet on first use, so only the new weapon is set up.
            if (currentWeapon)
            {
                currentWeapon.Interrupt();
                currentWeapon.SetDrawAction(WeaponDrawStates.Holstered, true);
                currentWeapon.OnDeselectWeapon(instant);
                currentWeapon.SetHidden(true);
                lastWeaponIndex = currentWeaponIndex;
            }

            currentWeapon = weapon;
            currentWeaponIndex = weaponIndex;

            // The shortcut slot is updated only when the weapon's item is bound to a shortcut;
            // otherwise the previous slot stays.
            if(inventory.TryGetBoundShortcut(weapon.LinkedItem, out var shortcut))
            {
                shortcutIndex = shortcut.slot;
            }

            // Viewmodels are created lazily on first selection.
            if (weapon.Viewmodel == null)
            {
                CreateViewmodel(weapon);
            }

            if(weapon.Viewmodel && weapon.Viewmodel.LightGemRing)
            {
                lightGemRing = weapon.Viewmodel.LightGemRing;
            }

            if (weapon.Owner != self)
            {
                weapon.SetOwner(self);
            }

            weapon.OnSelectWeapon(instant);

            // A None draw state keeps the previous activeDrawnState.
            if(drawState != WeaponDrawStates.None)
            {
                activeDrawnState = drawState;
            }

            // A forced state wins: it is applied instantly, and the weapon's LastDrawnState keeps
            // the player's chosen state for when forcing ends. Otherwise the requested state is
            // applied, unless it is None.
            if(forcedDrawnState != WeaponDrawStates.None)
            {
                weapon.SetDrawAction(forcedDrawnState, true);
                weapon.LastDrawnState = activeDrawnState;
            }
            else if (drawState != WeaponDrawStates.None)
            {
                weapon.SetDrawAction(drawState, instant);
            }
        }

        public void SelectFirstWeapon()
        {
            // Starts the search at slot 0 with skipping allowed.
            SelectNextWeapon(0, true, out PlayerWeapon _);
        }

        public void SelectLastWeapon()
        {
            // Starts from the highest slot, ItemShortcutCountMax - 1, and searches backward.
            SelectPreviousWeapon(inventory.ItemShortcutCountMax - 1, true, out PlayerWeapon _);
        }

        public bool SelectNextWeapon() => SelectNextWeapon(this.shortcutIndex, true, out PlayerWeapon _);
        public bool SelectNextWeapon(out PlayerWeapon weapon) => SelectNextWeapon(shortcutIndex, true, out weapon);
        /// <summary>
        /// Scrolls forward from index to the next bound shortcut; false with null when there is
        /// none.
        /// </summary>
        public bool SelectNextWeapon(int index, bool allowSkip, out PlayerWeapon weapon)
        {
            // NOTE: This will find the next bounded shortcut.
            if (inventory.TryGetNextBoundedShortcut(index, out var shortcut))
            {
                return ScrollSelectWeapon(shortcut, 1, allowSkip, out weapon);
            }

            weapon = null;
            return false;
        }

        public bool SelectPreviousWeapon() => SelectPreviousWeapon(this.shortcutIndex, true, out PlayerWeapon _);
        public bool SelectPreviousWeapon(out PlayerWeapon weapon) => SelectPreviousWeapon(shortcutIndex, true, out weapon);
        /// <summary>
        /// Scrolls backward from index to the previous bound shortcut; false with null when there
        /// is none.
        /// </summary>
        public bool SelectPreviousWeapon(int index, bool allowSkip, out PlayerWeapon weapon)
        {
            // NOTE: This will find the previous bounded shortcut.
            if (inventory.TryGetPreviousBoundedShortcut(index, out var shortcut))
            {
                return ScrollSelectWeapon(shortcut, -1, allowSkip, out weapon);
            }

            weapon = null;
            return false;
        }

        private bool TrySelectShortcutWeapon(int index, out PlayerWeapon weapon)
        {
            // Hotkey entry point: looks up the shortcut bound to the slot, false with null when
            // the slot is unbound.
            if (inventory.TryGetBoundShortcut(index, out var shortcut))
            {
                return TrySelectShortcutWeapon(shortcut, out weapon);
            }

            weapon = null;
            return false;
        }

        private bool TrySelectShortcutWeapon(ItemShortcut shortcut, out PlayerWeapon weapon)
        {
            // Resolves the shortcut to a weapon item, either from the shortcut's own item or from
            // a stored item loaded with its item type, and selects that weapon. Hotkeying the
            // current weapon's slot toggles it: holster when drawn, draw when not. An ammo
            // shortcut reloads or switches ammo instead of holstering. Returns true once a weapon
            // instance was found.
            weapon = null;

            InventoryItem targetItem = shortcut.item;
            InventoryItem weaponItem = targetItem;
            InventoryItem lastItem = null;

            if(currentWeapon && currentWeapon.LinkedItem)
            {
                lastItem = currentWeapon.LinkedItem;
            }

            // If we find the corresponding shortcut item for our target item
            // and a weapon for it.
            if ((inventory.TryFindShortcutItem(shortcut, out targetItem) && TryFindWeaponItem(targetItem, out weaponItem)) ||
                TryFindLoadedItem(shortcut.itemType, out weaponItem))
            {
                // Check if we have an override.
                // Ie. Beast Form uses alt weapons.
                if(TryGetOverrideWeapon(weaponItem.ItemType.Weapon, out var overrideWeapon))
                {
                    // An override weapon replaces the resolved item with its own; a missing item
                    // is created and linked first.
                    weapon = overrideWeapon;
                    weaponItem = weapon.LinkedItem;

                    if (weaponItem == null)
                    {
                        CreateWeaponItem(weapon, out weaponItem);
                        weapon.LinkItem(weaponItem);
                    }
                }

                // An item without a weapon link gets an instance created for its config, without
                // creating another item.
                if(weaponItem.Weapon == null && TryGetOrCreateWeapon(weaponItem.ItemType.Weapon as PlayerWeaponConfig, out weapon, false))
                {
                    weaponItem.SetWeaponLink(weapon);
                }

                // Find our weapon instance.
                if (TryGetOrCreateWeapon(weaponItem, out weapon))
                {
                    // Take the item the weapon is linked to.
                    if(inventory.TryEquipItem(weaponItem, true, InventoryOperationFlags.Complete | InventoryOperationFlags.Silent))
                    {
                        // Equipping succeeded: the previous weapon's item is unequipped, then the
                        // weapon is redrawn if it is the same one or selected drawn if new.
                        shortcutIndex = shortcut.slot;

                        if(lastItem)
                        {
                            inventory.UnequipItem(lastItem);
                        }
                        
                        weapon.LinkItem(weaponItem);

                        // Same Weapon
                        if (currentWeapon == weapon)
                        {
                            DrawWeapon(weapon);
                        }
                        // New Weapon
                        else
                        {
                            SelectWeapon(weapon, WeaponDrawStates.Drawn, false);
                        }

                        // An ammo shortcut for ammo the weapon is not loaded with queues an
                        // ammo-type change to run after selection.
                        if(targetItem && targetItem.ItemGroup == ItemGroups.Ammo &&
                            !weapon.HasLoadedAmmoType(targetItem))
                        {
                            weapon.SetQueuedAmmoType(targetItem);
                            weapon.SetQueuedAction(WeaponActions.AmmoTypeChange);
                        }
                    }
                    else
                    {
                        // Same Weapon
                        if (currentWeapon == weapon)
                        {
                            shortcutIndex = shortcut.slot;

                            // If this is the current weapon shortcut, cycle.
                            if(lastItem == weaponItem)
                            {
                                // Same weapon and same item: a drawn weapon reloads on its loaded
                                // ammo type, switches on another type, or holsters for a non-ammo
                                // shortcut. A weapon that is neither drawn nor drawing is drawn.
                                if(currentWeapon.IsDrawn && currentWeapon.Action != WeaponActions.Holster)
                                {
                                    if(targetItem && targetItem.ItemGroup == ItemGroups.Ammo)
                                    {
                                        if (currentWeapon.HasLoadedAmmoType(targetItem))
                                        {
                                            currentWeapon.Reload();
                                        }
                                        else
                                        {
                                            currentWeapon.ChangeAmmoType(targetItem);
                                        }
                                    }
                                    else
                                    {
                                        HolsterWeapon();
                                    }
                                }
                                else if(!currentWeapon.IsDrawn && currentWeapon.Action != WeaponActions.Draw)
                                {
                                    DrawWeapon();
                                }
                            }
                            else
                            {
                                // Same weapon but a different item: the old item is swapped out
                                // and the weapon relinked and drawn.
                                if (lastItem)
                                {
                                    inventory.UnequipItem(lastItem);
                                }

                                SelectWeapon(weapon);
                                weapon.LinkItem(weaponItem);
                                weaponItem.SetEquipped(true);
                                DrawWeapon();
                            }
                        }
                        // New Weapon
                        else
                        {
                            // The item was already equipped but belongs to a new weapon: the old
                            // item is unequipped, the new one linked and marked equipped, and the
                            // weapon selected, drawing it when it is holstered or hidden.
                            if (lastItem)
                            {
                                inventory.UnequipItem(lastItem);
                            }

                            weapon.LinkItem(weaponItem);
                            weaponItem.SetEquipped(true);
                            SelectWeapon(weapon);

                            // Draw the weapon when switching
                            if (weapon.IsHolstered || weapon.IsHidden)
                            {
                                DrawWeapon();
                            }

                            if(targetItem && targetItem.ItemGroup == ItemGroups.Ammo &&
                                !weapon.HasLoadedAmmoType(targetItem))
                            {
                                weapon.SetQueuedAmmoType(targetItem);
                                weapon.SetQueuedAction(WeaponActions.AmmoTypeChange);
                            }
                        }
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Scroll version of shortcut selection, sharing the same resolution and override steps.
        /// When the shortcut lands on the current weapon's own item and skipping is allowed with
        /// more than one shortcut, it moves one more slot in the same direction, so scrolling does
        /// not stall on the current weapon. An ammo shortcut then queues a reload or an ammo-type
        /// change.
        /// </summary>
        private bool ScrollSelectWeapon(ItemShortcut shortcut, int direction, bool allowSkip, out PlayerWeapon weapon)
        {
            bool selected = false;

            InventoryItem targetItem = shortcut.item;
            InventoryItem weaponItem = targetItem;
            InventoryItem lastItem = null;

            weapon = null;

            if (currentWeapon && currentWeapon.LinkedItem)
            {
                lastItem = currentWeapon.LinkedItem;
            }

            // If we find the corresponding shortcut item for our target item
            // and a weapon for it.
            if ((inventory.TryFindShortcutItem(shortcut, out targetItem) && TryFindWeaponItem(targetItem, out weaponItem)) ||
                TryFindLoadedItem(shortcut.itemType, out weaponItem))
            {
                // Check if we have an override.
                // Ie. Beast Form uses alt weapons.
                if (TryGetOverrideWeapon(weaponItem.ItemType.Weapon, out var overrideWeapon))
                {
                    weapon = overrideWeapon;
                    weaponItem = weapon.LinkedItem;

                    if (weaponItem == null)
                    {
                        CreateWeaponItem(weapon, out weaponItem);
                        weapon.LinkItem(weaponItem);
                    }
                }

                if (weaponItem.Weapon == null && TryGetOrCreateWeapon(weaponItem.ItemType.Weapon as PlayerWeaponConfig, out weapon, false))
                {
                    weaponItem.SetWeaponLink(weapon);
                }

                // Find our weapon instance.
                if (TryGetOrCreateWeapon(weaponItem, out weapon))
                {
                    // Take the item the weapon is linked to.
                    if (inventory.TryEquipItem(weaponItem, true, InventoryOperationFlags.Complete | InventoryOperationFlags.Silent))
                    {
                        // Equipping succeeded, so the shortcut counts as selected whether the
                        // weapon was redrawn or newly selected.
                        shortcutIndex = shortcut.slot;

                        if (lastItem)
                        {
                            inventory.UnequipItem(lastItem);
                        }

                        weapon.LinkItem(weaponItem);

                        // Same Weapon
                        if (currentWeapon == weapon)
                        {
                            DrawWeapon(weapon);
                        }
                        // New Weapon
                        else
                        {
                            SelectWeapon(weapon, WeaponDrawStates.Drawn, false);
                        }

                        selected = true;
                    }
                    else
                    {
                        // Same Weapon
                        if (currentWeapon == weapon)
                        {
                            shortcutIndex = shortcut.slot;

                            // If this is the current weapon shortcut, cycle.
                            if (lastItem == weaponItem)
                            {
                                // The recursive call passes allowSkip false, so at most one extra
                                // slot is tried. With the current weapon in slot 1 and a forward
                                // search landing there, slot 1 is passed on and the next bound
                                // slot after it is used.
                                if(allowSkip && inventory.ItemShortcutCount > 1)
                                {
                                    if(direction > 0)
                                    {
                                        SelectNextWeapon(shortcut.slot, false, out weapon);
                                    }
                                    else
                                    {
                                        SelectPreviousWeapon(shortcut.slot, false, out weapon);
                                    }
                                }
                            }
                            else
                            {
                                // Same weapon but a different item: the old item is swapped out
                                // and the weapon relinked and drawn.
                                if (lastItem)
                                {
                                    inventory.UnequipItem(lastItem);
                                }

                                weapon.LinkItem(weaponItem);
                                weaponItem.SetEquipped(true);
                                DrawWeapon();
                            }
                        }
                        // New Weapon
                        else
                        {
                            // New weapon on an already-equipped item: the old item is unequipped,
                            // the new one linked and selected, drawing it when holstered or
                            // hidden.
                            if (lastItem)
                            {
                                inventory.UnequipItem(lastItem);
                            }

                            weapon.LinkItem(weaponItem);
                            weaponItem.SetEquipped(true);
                            SelectWeapon(weapon);

                            // Draw the weapon when switching
                            if (weapon.IsHolstered || weapon.IsHidden)
                            {
                                DrawWeapon();
                            }

                            selected = true;
                        }
                    }

                    // Reload on switch
                    if (targetItem && targetItem.ItemGroup == ItemGroups.Ammo)
                    {
                        // Cancel current action
                        if (weapon.Action == WeaponActions.AmmoTypeChange ||
                            weapon.Action == WeaponActions.Reload)
                        {
                            // A reload or ammo change already running is interrupted so the queued
                            // action below starts cleanly.
                            weapon.Interrupt();
                        }

                        // Matching ammo queues a reload; other ammo queues a change to that type.
                        if (weapon.HasLoadedAmmoType(targetItem))
                        {
                            weapon.SetQueuedAction(WeaponActions.Reload);
                        }
                        else
                        {
                            weapon.SetQueuedAmmoType(targetItem);
                            weapon.SetQueuedAction(WeaponActions.AmmoTypeChange);
                        }
                    }

                    // The slot is set to this shortcut whatever happened above.
                    shortcutIndex = shortcut.slot;
                    return selected;
                }
            }

            return selected;
        }

        public void ClearSelectedWeapon()
        {
            // Deselects instantly and sets the index to -1, keeping the old index as
            // lastWeaponIndex. Unlike ApplySelectWeapon, it does not hide the weapon or touch its
            // item.
            if(currentWeapon)
            {
                currentWeapon.Interrupt();
                currentWeapon.SetDrawAction(WeaponDrawStates.Holstered, true);
                currentWeapon.OnDeselectWeapon(true);
                lastWeaponIndex = currentWeaponIndex;
                currentWeapon = null;
                currentWeaponIndex = -1;
            }
        }

        public bool IsOffhandSelected(PlayerWeapon weapon)
        {
            // True only when an offhand is selected and it is this weapon.
            return currentOffhand && currentOffhand == weapon;
        }

        public void ApplySelectOffhand(PlayerWeapon weapon)
        {
            // The previous offhand is interrupted, holstered and deselected. The new one gets a
            // viewmodel if needed, is claimed, selected and instantly holstered, so it waits for
            // DrawOffhand.
            if(currentOffhand == weapon)
            {
                return;
            }

            if(currentOffhand)
            {
                currentOffhand.Interrupt();
                currentOffhand.SetDrawAction(WeaponDrawStates.Holstered, true);
                currentOffhand.OnDeselectWeapon(true);
            }

            this.currentOffhand = weapon;

            if (weapon.Viewmodel == null)
            {
                CreateViewmodel(weapon);
            }

            if(weapon.Owner != self)
            {
                weapon.SetOwner(self);
            }

            weapon.OnSelectWeapon(true);
            weapon.SetDrawAction(WeaponDrawStates.Holstered, true);
        }

        public void DrawOffhand()
        {
            // The chosen state is recorded even while forced, so the offhand draws when forcing
            // ends.
            if (currentOffhand && offhandForcedDrawnState == WeaponDrawStates.None)
            {
                currentOffhand.Draw();
            }

            this.offhandActiveDrawnState = WeaponDrawStates.Drawn;
        }

        public void HolsterOffhand()
        {
            // Same pattern as DrawOffhand: the holster is deferred while forced, but the choice is
            // recorded.
            if (currentOffhand && offhandForcedDrawnState == WeaponDrawStates.None)
            {
                currentOffhand.Holster();
            }

            this.offhandActiveDrawnState = WeaponDrawStates.Holstered;
        }

        private void UpdateOffhand(float deltaTime)
        {
            // Update drawn state
            if (currentOffhand && TryForceHolsterOffhand(currentOffhand))
            {
                return;
            }

            if(self.Control.HasControlFlags(PlayerControlFlags.Weapons))
            {
                if(InputManager.WasPressed(InputActions.Lantern))
                {
                    // Outside forced lowering, the key first makes sure the configured lantern is
                    // the selected offhand.
                    if (this.offhandForcedDrawnState == WeaponDrawStates.None)
                    {
                        TrySelectDefaultOffhand(out var _);
                    }

                    // Only an idle offhand, or one with no action, toggles between drawn and
                    // holstered.
                    if (currentOffhand && currentOffhand.Action is WeaponActions.None or WeaponActions.Idle)
                    {
                        if(currentOffhand.IsDrawn)
                        {
                            HolsterOffhand();
                        }
                        else
                        {
                            DrawOffhand();
                        }
                    }
                }
            }
        }

        private bool TrySelectDefaultOffhand(out PlayerWeapon weapon)
        {
            // Keeps the current offhand when its item is the lantern type. Otherwise it equips a
            // lantern item from the inventory and selects its weapon; false when no lantern
            // exists.
            bool result = false;

            if(currentOffhand && 
                currentOffhand.TryGetLinkedItem(out InventoryItem item))
            {
                if (item.IsItemType(config.offhands.lantern.ItemType, true))
                {
                    weapon = currentOffhand;
                    return true;
                }
            }

            if(TryFindWeaponType(config.offhands.lantern, true, false, false, out weapon))
            {
                ApplySelectOffhand(weapon);
                result = true;
            }

            return result;
        }

        public void ClearOffhand()
        {
            // Deselects instantly, then clears the slot even when nothing was selected.
            if(currentOffhand)
            {
                currentOffhand.Interrupt();
                currentOffhand.SetDrawAction(WeaponDrawStates.Holstered, true);
                currentOffhand.OnDeselectWeapon(true);
            }

            currentOffhand = null;
        }

        /// <summary>
        /// Lowers and draws both weapon viewmodels
        /// </summary>
        /// <returns></returns>
        private bool TryForceHolsterOffhand(PlayerWeapon weapon)
        {
            // Offhand version of TryForceHolsterWeapon. It lowers when ShouldLowerOffhand says so,
            // recording the forced state on the change. Once the conditions clear,
            // offhandActiveDrawnState is restored a single time.
            bool forcedHolster = false;
            bool instant = false;
            var currentDrawnState = weapon.DrawnState;
            var targetDrawState = WeaponDrawStates.None;

            if (ShouldLowerOffhand(out instant))
            {
                targetDrawState = WeaponDrawStates.Lowered;
            }

            if (targetDrawState != WeaponDrawStates.None)
            {
                if (currentDrawnState != targetDrawState)
                {
                    weapon.Interrupt();
                    SetWeaponDrawn(weapon, targetDrawState, instant);
                    offhandForcedDrawnState = targetDrawState;
                }

                forcedHolster = true;
            }
            else if (offhandForcedDrawnState != WeaponDrawStates.None)
            {
                // Restore to stored drawn state when able.
                SetWeaponDrawn(weapon, offhandActiveDrawnState, false);
                offhandForcedDrawnState = WeaponDrawStates.None;
            }

            return forcedHolster;
        }

        private bool ShouldLowerOffhand(out bool instant)
        {
            // Lowers instantly underwater, with a carry viewmodel, during a beast-form transition
            // or a beast form without equipment, and while a two-handed main weapon is drawn,
            // drawing, inspecting or raising. The remaining conditions lower with animation.
            if (self.movement.IsUnderwater || self.Interact.HasCarryViewmodel)
            {
                instant = true;
                return true;
            }

            if (self.TryGetComponent(EntityComponentFlags.BeastForm, out EntityBeastForm beastForm) && beastForm.InBeastForm)
            {
                if(beastForm.InTransition || !beastForm.AllowEquipment)
                {
                    instant = true;
                    return true;
                }
            }

            // The lantern yields to two-handed weapons even while they are still coming up.
            if(currentWeapon && currentWeapon.HasGripFlags(HandGripFlags.Both))
            {
                if(currentWeapon.IsDrawn ||
                    currentWeapon.InTargetAction(new WeaponActions[] { WeaponActions.Draw, WeaponActions.Inspect, WeaponActions.Raise })
                    )
                {
                    instant = true;
                    return true;
                }
            }

            instant = false;
            // Unlike the main weapon, any carry at all lowers the offhand here.
            return  self.movement.IsMantling || self.movement.IsHoldingMantle || self.movement.OnClimbable ||
                    self.Interact.IsCarrying || self.Control.InInventoryMode || IsJournalOpen || forceLowerTimer > 0f;
        }
        #endregion // Weapon Control
        public void UpdateWeaponSkins()
        {
            // Refreshes the skin of the selected main weapon and of the offhand, each only when
            // present.
            if(currentWeapon)
            {
                currentWeapon.UpdateWeaponSkin();
            }

            if(currentOffhand)
            {
                currentOffhand.UpdateWeaponSkin();
            }
        }

        #region Skill Events
        public void OnLandGround(float fallHeight)
        {
            // Forwards a landing to both slots' viewmodels.
            if(currentWeapon)
            {
                OnLandGround(currentWeapon, fallHeight);
            }

            if(currentOffhand)
            {
                OnLandGround(currentOffhand, fallHeight);
            }
        }

        private void OnLandGround(PlayerWeapon weapon, float fallHeight)
        {
            // Only weapons that are drawn or shown while holstered play the landing reaction,
            // which is passed the fall height.
            if(weapon.IsDrawn || weapon.ShowWhileHolstered)
            {
                if(weapon.TryGetViewmodel(out var viewmodel))
                {
                    viewmodel.OnLandGround(fallHeight);
                }
            }
        }
        #endregion // Skill Events

        protected override void OnPreDestroy()
        {
            // Removes this object from the save system before it is destroyed.
            SaveLoadManager.RemoveSaveObject(gameObject);
        }
    }
}
