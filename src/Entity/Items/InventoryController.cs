/*
 * Runs a grid-based inventory screen each frame. It reads pointer and button or direction input,
 * tracks which panels and grids the pointer is over, and moves a selected item through hover,
 * place, pickup, interact and examine modes. Panels and grids report pointer entry and exit
 * through the Add/Remove cursor methods, which keep stacks whose newest entry becomes the current
 * target. OnUpdate resolves a grid point and passes it to SelectPoint, which highlights an item or
 * hovers the carried one. TryPlaceItemOnGrid chooses between stacking, combining, loading ammo,
 * swapping and plain placement, while ConvertItemToPickup and ConvertPickupToItem move items
 * between the grid and the world. SetOwner must run before any path that reads the owner.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using Elnevel;
using Elnevel.Input;
using Elnevel.Players;
using Elnevel.Sound;
using Elnevel.UI;
using Elnevel.Entity.Weapons;



namespace Elnevel.Entity.Items
{
    /// <summary>
    /// ShouldSleep returns false, and SetRendering switches the component's enabled flag together
    /// with the canvas.
    /// </summary>
    public class InventoryController : GameLoopComponent
    {
        /// <summary>
        /// Hover highlights whatever is under the point. Place carries selectedItem over a grid or
        /// panel. Pickup waits for a world pickup being placed by the owner so it can be pulled
        /// back in. Interact is entered by OpenActionWindow. Examine is entered when an examine or
        /// journal window opens.
        /// </summary>
        public enum ControlMode { Hover, Place, Pickup, Interact, Examine };
        /// <summary>
        /// Chooses the branch in ConvertItemToPickup. Place tries to set the pickup down in the
        /// world in front of the player. Hold passes it to the carry system, or drops it when it
        /// has no carry setup. Drop hands it straight to the inventory's drop.
        /// </summary>
        public enum PlaceOptions { Place, Drop, Hold };
        /// <summary>
        /// Keys for the windows dictionary. Examine and Journal both switch the controller to
        /// Examine mode when opened.
        /// </summary>
        public enum WindowTypes { Action, Examine, Journal};

        [SerializeField] private InventoryConfig config;
        [SerializeField] private PlayerInventory inventory;
        [SerializeField] private Canvas mainCanvas;
        /// <summary>
        /// Scanned by TryFindPanel and UpdateGridOpacity, and deactivated as a group when rendering
        /// is turned off.
        /// </summary>
        [SerializeField] private InventoryPanel[] panels = null;
        [SerializeField] private SoundSource soundSource = null;
        [SerializeField] private InventoryPanel placementPanel = null;

        /// <summary>
        /// Appended to the item's name for the pivot GameObject that CreateModel builds around each
        /// grid model.
        /// </summary>
        private const string pivotSuffix = "_Pivot";

        /// <summary>
        /// True while the pointer drives selection, false while direction keys do. MoveDirection
        /// switches it off. Primary fire, pointer motion into a new cell, or a pointer entering a
        /// grid switches it back on.
        /// </summary>
        private bool usingCursor = true;
        /// <summary>
        /// Makes the next OnUpdate reselect even when the point has not changed. It is cleared only
        /// at the end of an update that gets past the pause and delay checks, so it survives
        /// skipped frames.
        /// </summary>
        private bool forceUpdate = false;
        /// <summary>
        /// Set after a swap. The next time the pointer moves into a different cell, the grab offset
        /// taken from the swapped-out item is dropped.
        /// </summary>
        private bool wasSwapped = false;
        private bool waitForGridMode = false;
        /// <summary>
        /// While true, SetItemTarget only records the target pose, and OnUpdate blends the model
        /// from the last pose toward it. While false, the model snaps.
        /// </summary>
        private bool itemLerp = false;
        /// <summary>
        /// Set by FocusPanel and cleared by StopFocus. While set, pointer-to-grid tracking and all
        /// grid input handling in OnUpdate are skipped.
        /// </summary>
        private bool inFocus = false;
        private bool automaticRotate = false;
        /// <summary>
        /// Remembers that PickItemToPlace unequipped the carried item, so TryPlaceItemOnGrid can
        /// re-equip it after a drop. That method resets it on every return.
        /// </summary>
        private bool wasEquipped = false;
        /// <summary>
        /// True for items that just entered the inventory from a pickup, an unload or a split.
        /// TryAutoBindNewItem binds shortcuts only while it is set, and placing, swapping or
        /// converting back to a pickup clears it.
        /// </summary>
        private bool placingNewItem = false;
        /// <summary>
        /// While positive, OnUpdate counts it down and ignores all input. The Use action sets it to
        /// the item's UseInputCooldown.
        /// </summary>
        private float delayTimer = 0;
        /// <summary>
        /// Blend progress from 0 to 1. It is raised by deltaTime times config.itemMoveSpeed, so a
        /// speed of 4 finishes a blend in a quarter second. Values of 1 or more mean no blend is
        /// running.
        /// </summary>
        private float itemMoveTimer = 1.0f;
        /// <summary>
        /// Repeat delay for direction moves. MoveDirection sets it to config.itemMoveDelay, and
        /// releasing any direction key zeroes it so the next press moves at once.
        /// </summary>
        private float moveTimer = 0.0f;
        /// <summary>
        /// Number of whole updates to skip. FocusPanel and StopFocus set it to 1.
        /// </summary>
        private int delayFrameCount = 0;
        private int dropIndex = 1;
        private Vector2 lastCursorPosition = Vector2.zero;
        /// <summary>
        /// Cells between the item's origin and the cell the pointer grabbed it by, added to pointer
        /// cells in cursor mode. An item at (2,1) grabbed at (3,2) gives (-1,-1), so a pointer at
        /// (5,4) hovers it at (4,3).
        /// </summary>
        private Vector2Int cursorOffset = Vector2Int.zero;
        /// <summary>
        /// Grid cell under the pointer this frame. lastCursorPoint keeps the previous frame's cell
        /// so movement between cells can be detected.
        /// </summary>
        private Vector2Int cursorPoint = Vector2Int.zero;
        private Vector2Int lastCursorPoint = Vector2Int.zero;
        /// <summary>
        /// The raw point last passed to SelectPoint, before the grab offset is added. Keyboard
        /// navigation moves from here.
        /// </summary>
        private Vector2Int selectedPoint = Vector2Int.zero;
        private Vector2Int lastSelectedPoint = Vector2Int.zero;
        /// <summary>
        /// Start and end poses of the model blend run in OnUpdate.
        /// </summary>
        private Vector3 targetItemPosition = Vector3.zero;
        private Vector3 lastItemPosition = Vector3.zero;
        private Quaternion targetItemRotation = Quaternion.identity;
        private Quaternion lastItemRotation = Quaternion.identity;
        /// <summary>
        /// Current interaction mode. It only changes through SetControlMode, which also forwards a
        /// player control mode.
        /// </summary>
        private ControlMode controlMode = ControlMode.Hover;
        private ControlMode nextControlMode = ControlMode.Hover;
        /// <summary>
        /// Primary fire state sampled once per update and read by several branches later in the
        /// same frame.
        /// </summary>
        private InputButtonDelta primaryFireDelta = new InputButtonDelta();
        /// <summary>
        /// Filled by the raycast in IsValidPlacePoint.
        /// </summary>
        private RaycastHit placementHit = default;
        private Camera targetCamera = null;
        private Transform cameraTr = null;
        /// <summary>
        /// In Hover, the highlighted item under the point. In Place, the item being carried, which
        /// is then not part of any grid or the inventory.
        /// </summary>
        private InventoryItem selectedItem = null;
        /// <summary>
        /// Queued by SetNextSelectedItem and consumed once by ApplyNextSelectedItem.
        /// </summary>
        private InventoryItem nextSelectedItem = null;
        private ItemModel selectedItemModel = null;
        /// <summary>
        /// Windows created lazily by OpenWindow, cached per type. windowList keeps the same windows
        /// for iteration in CloseWindows. The action window is kept separately in actionWindow.
        /// </summary>
        private Dictionary<WindowTypes, InventoryWindow> windows = null;
        private List<InventoryWindow> windowList = null;
        /// <summary>
        /// Set from outside. It is the fallback source of a grid in TryFindActiveGrid, the
        /// reference pose for FocusPanel, and the parent of the action window.
        /// </summary>
        private InventoryPanel activePanel = null;
        private InventoryPanel focusPanel = null;
        /// <summary>
        /// Panels under the pointer, newest last. cursorPanel mirrors the newest entry, or null
        /// when the list is empty.
        /// </summary>
        private InventoryPanel cursorPanel = null;
        private List<InventoryPanel> cursorPanels = null;
        /// <summary>
        /// Grids under the pointer, newest last. cursorGrid mirrors the newest entry.
        /// lastCursorGrid is the grid most recently left, and its highlight is cleared on a forced
        /// hover update.
        /// </summary>
        private List<InventoryGrid> cursorGrids = null;
        private InventoryGrid cursorGrid = null;
        private InventoryGrid lastCursorGrid = null;
        /// <summary>
        /// Grid that input acts on. OnUpdate rewrites it each frame through TryFindActiveGrid, and
        /// MoveDirection points it at a neighbouring grid when navigation crosses over.
        /// </summary>
        private InventoryGrid activeGrid = null;
        private ItemActionWindow actionWindow = null;
        private PlayerEntity owner = null;

        /// <summary>
        /// Index i is shortcut slot i. Pressing the key binds the hovered item to that slot, or
        /// clears the slot if it already holds that item.
        /// </summary>
        private readonly InputActions[] WeaponInputOrder =
        {
            InputActions.Weapon0, InputActions.Weapon1, InputActions.Weapon2,
            InputActions.Weapon3, InputActions.Weapon4, InputActions.Weapon5,
            InputActions.Weapon6, InputActions.Weapon7, InputActions.Weapon8,
            InputActions.Weapon9
        };

        /// <summary>
        /// DirectionInput, Directions and MoveDirections are parallel arrays. Forward maps to Up
        /// and to (0,-1), so grid y grows downward. MoveDirection indexes MoveDirections by the
        /// CardinalDirection's integer value, so this order must match that enum's values.
        /// </summary>
        private readonly InputActions[] DirectionInput =
        {
            InputActions.MoveForward, InputActions.MoveLeft, InputActions.MoveBackward, InputActions.MoveRight
        };

        private CardinalDirection[] Directions =
        { CardinalDirection.Up, CardinalDirection.Left, CardinalDirection.Down, CardinalDirection.Right, };

        private Vector2Int[] MoveDirections =
        {
            new Vector2Int( 0, -1), new Vector2Int(-1,  0),
            new Vector2Int( 0,  1), new Vector2Int( 1,  0)
        };

        /// <summary>
        /// Priority order for the Jump shortcut in Hover mode. The first action the item supports
        /// is applied and the rest are skipped.
        /// </summary>
        private ItemActionFlags[] AutoUseActions =
        {
            ItemActionFlags.Equip, ItemActionFlags.Use, ItemActionFlags.Split
        };

        /// <summary>
        /// Raised after a window is closed through CloseWindow(InventoryWindow), but not for the
        /// action window closed directly in CloseWindows.
        /// </summary>
        public System.Action ClosedWindow;
        public bool InDelay => delayTimer > 0;
        /// <summary>
        /// False with no owner. Otherwise it depends on the owner holding the Inventory control
        /// flag.
        /// </summary>
        public bool CanControl
        {
            get
            {
                if (!HasOwner)
                    return false;
                else return owner.Control.HasControlFlags(
                    PlayerControlFlags.Inventory);
            }
        }
        public bool IsPlacing => controlMode == ControlMode.Place;
        public bool UsingCursor => usingCursor;
        public bool CursorWithinPanel => activePanel && activePanel.ContainsCursor;
        /// <summary>
        /// Set by OpenActionWindow. Cleared by the action paths and window close paths that
        /// explicitly reset it.
        /// </summary>
        public bool UsingActionWindow { get; private set; } = false;

        public float DelayTime { get => delayTimer; set => delayTimer = value; }
        public Vector2Int SelectedPoint => selectedPoint;
        /// <summary>
        /// Grid point that StopFocus selects when leaving a focus panel in keyboard mode.
        /// </summary>
        public Vector2Int NextPoint { get; set; }
        public InventoryPanel ActivePanel
        {
            get => activePanel;
            set => activePanel = value;
        }
        /// <summary>
        /// Returns the newest panel under the pointer, not activePanel.
        /// </summary>
        public InventoryPanel SelectedPanel => cursorPanel;
        public InventoryItem SelectedItem => selectedItem;

        private UIManager UIManager => GameManager.UIManager;
        private bool IsPaused => GameManager.IsPaused;
        private bool HasOwner { get; set; } = false;
        private int PanelCount { get; set; } = 0;
        
        private void Awake()
        {
            TryInitialize();
        }

        private void Start()
        {
            // Starts hidden. The canvas and the component stay off until SetRendering(true).
            SetRendering(false);
        }

        /// <summary>
        /// Creates the cursor stacks and window collections that AddCursorPanel, AddCursorGrid and
        /// OpenWindow rely on, and caches the panel count used by UpdateGridOpacity.
        /// </summary>
        protected override void OnInitialize()
        {
            PanelCount = panels.Length;
            placementHit = new RaycastHit();
            cursorPanels = new List<InventoryPanel>();
            cursorGrids = new List<InventoryGrid>();
            windows = new Dictionary<WindowTypes, InventoryWindow>();
            windowList = new List<InventoryWindow>();
        }

        /// <summary>
        /// Must be called before mode changes, pickups, drops or window closes, since those paths
        /// read owner's Control, Interact and Equipment components.
        /// </summary>
        public void SetOwner(PlayerEntity player)
        {
            owner = player;
            HasOwner = owner != null;
        }

        /// <summary>
        /// Each frame: honour the pause, timers and frame skips; track the pointer cell; act on the
        /// current mode; then, when a grid is found and no panel is focused, handle shortcut,
        /// navigation and action inputs; finally advance the model blend.
        /// </summary>
        protected override void OnUpdate(float deltaTime)
        {
            // While paused nothing runs, and the move and delay timers do not advance either.
            if (IsPaused)
                return;
            
            // The move repeat timer runs down even during the delays below, so a delay can end
            // with navigation already allowed.
            if (moveTimer > 0.0f)
                moveTimer -= deltaTime;
            
            // Returning early here also skips clearing forceUpdate and storing lastCursorPosition,
            // so a pending reselect still happens once the delay ends.
            if (delayTimer > 0.0f)
            {
                delayTimer -= deltaTime;
                return;
            }

            if (delayFrameCount > 0)
            {
                delayFrameCount--;
                return;
            }
 
            primaryFireDelta = InputManager.GetButtonDelta(InputActions.PrimaryFire);
            
            // Clicking while keyboard navigation is active hands control back to the pointer and
            // clears the keyboard highlight. forceUpdate makes the Hover branch reselect under the
            // pointer in this same frame.
            if (!usingCursor && primaryFireDelta.WasPressed)
            {
                if (activeGrid)
                    activeGrid.ClearCellState();
                
                SetCursorMode(true);
                forceUpdate = true;
            }

            Vector2 cursorPosition = InputManager.MousePosition;
            Vector2Int point = selectedPoint;

            // Pointer cells are read only while the pointer is over a grid and no panel is
            // focused. Otherwise point keeps the keyboard selection.
            if (cursorGrid && !inFocus)
            {
                if (waitForGridMode)
                {
                    SetControlMode(nextControlMode);
                    waitForGridMode = false;
                }

                lastCursorPoint = cursorPoint;
                cursorPoint = cursorGrid.ScreenPositionToGrid(cursorPosition);

                // Requires both actual pointer motion and a change of cell. A still mouse
                // therefore does not take over from keyboard navigation, and jitter inside one
                // cell does not either.
                if (lastCursorPosition != cursorPosition && cursorPoint != lastCursorPoint)
                {
                    SetCursorMode(true);

                    if (wasSwapped)
                    {
                        cursorOffset = Vector2Int.zero;
                        wasSwapped = false;
                    }
                }

                // In keyboard mode the point stays at selectedPoint, even if the pointer rests
                // over a grid.
                if (usingCursor)
                    point = cursorPoint;
            }

            // Defers clearing the highlight on the grid the pointer just left until after the mode
            // switch, so the clear can use the selection state from this frame.
            bool removeCursorGrid = false;

            switch (controlMode)
            {
                case ControlMode.Hover:

                    // Hover reselects only when the cell changed or an update is forced. A forced
                    // update with the pointer off every grid marks the last grid for clearing
                    // instead.
                    if (usingCursor)
                    {
                        if (cursorPanel)
                        {
                            if (cursorGrid)
                            {
                                if (forceUpdate || point != selectedPoint)
                                    SelectPoint(cursorGrid, point);
                            }
                            else if (forceUpdate && lastCursorGrid)
                            {
                                removeCursorGrid = true;
                            }
                        }
                        else if (forceUpdate && lastCursorGrid)
                        {
                            removeCursorGrid = true;
                        }
                    }

                    break;

                case ControlMode.Place:

                    if (usingCursor)
                    {
                        // With a panel in focus, the carried item floats over it while the pointer
                        // is inside. Leaving the focus panel turns the item into a world pickup.
                        if (inFocus)
                        {
                            if (focusPanel.ContainsCursor && selectedItem)
                                HoverItemOnPanel(selectedItem, focusPanel);
                            else if (selectedItem)
                                ConvertItemToPickup(selectedItem, PlaceOptions.Place);
                        }
                        else
                        {
                            // Pointer over a grid hovers the item on that grid. Pointer over a
                            // panel with no grid floats the item over the panel. Pointer outside
                            // every panel converts the item into a world pickup.
                            if (cursorPanel)
                            {
                                if (cursorGrid)
                                {
                                    if (forceUpdate || point != selectedPoint)
                                        SelectPoint(cursorGrid, point);
                                }
                                else
                                {
                                    if (forceUpdate && lastCursorGrid)
                                        removeCursorGrid = true;

                                    if (selectedItem)
                                        HoverItemOnPanel(selectedItem, cursorPanel);
                                }
                            }
                            else if (selectedItem != null)
                            {
                                ConvertItemToPickup(selectedItem, PlaceOptions.Place);
                            }
                        }
                    }
                    else
                    {
                        // In keyboard mode with a focused panel, the item floats at the panel's
                        // centre.
                        if (inFocus && selectedItem)
                            HoverItemOnPanel(selectedItem, focusPanel);
                    }

                    break;

                case ControlMode.Pickup:

                    // Reads as (focused and pointer inside the focus panel) or (not focused and
                    // over some panel): a world pickup being placed is pulled back into the
                    // inventory once the pointer returns to a panel.
                    if (inFocus && focusPanel.ContainsCursor || !inFocus && cursorPanel)
                    {
                        if (owner.Interact.TryGetPlacingPickup(out var pickup))
                            ConvertPickupToItem(pickup);
                    }

                    break;
            }

            // For a carried item the whole footprint is cleared and its model highlight is
            // switched off. Otherwise only the single cell at the point is cleared.
            if (removeCursorGrid)
            {
                if (selectedItem)
                {
                    SetHighlight(selectedItem, false);
                    lastCursorGrid.ClearCellState(selectedItem);
                }
                else
                    lastCursorGrid.ClearCellState(point);
            }
            
            // Writes activeGrid every frame. In cursor mode this gives the grid under the pointer,
            // or the active panel's first grid, so keys still act when the pointer is off the
            // grids.
            if (TryFindActiveGrid(out activeGrid) && !inFocus)
            {
                
                // Bind next item to shortcut
                if (controlMode == ControlMode.Hover &&
                    selectedItem && selectedItem.CanBindShortcut &&
                    selectedItem.CanBindInGrid(activeGrid.GridType))
                {
                    // Checks all ten shortcut keys each frame in Hover, so several keys pressed in
                    // one frame each toggle their own slot.
                    for (int i = 0; i < WeaponInputOrder.Length; i++)
                    {
                        if (InputManager.WasPressed(WeaponInputOrder[i]))
                        {
                            if (inventory.IsShortcutBoundToItem(selectedItem, i))
                            {
                                inventory.ClearShortcut(i);
                            }
                            else
                            {
                                inventory.BindShortcut(selectedItem, i);
                            }
                        }
                    }
                }
                
                //Move cursor
                if (controlMode == ControlMode.Hover ||
                    controlMode == ControlMode.Pickup ||
                    controlMode == ControlMode.Place ||
                    controlMode == ControlMode.Interact)
                {
                    // Only one move is taken per repeat period: after a move, moveTimer is
                    // positive and the remaining directions fall to the release check. Releasing
                    // any direction zeroes the timer and stops checking further directions this
                    // frame.
                    for (int i = 0; i < DirectionInput.Length; i++)
                    {
                        if (moveTimer <= 0.0f)
                        {
                            if (InputManager.WasPressed(DirectionInput[i]))
                            {
                                // With the action window open, only left and right do anything,
                                // and only while luggage is open. They close the window and return
                                // to Hover before moving. Other directions are ignored.
                                if (controlMode == ControlMode.Interact)
                                {
                                    if (owner.Equipment.IsLuggageOpen &&
                                        (DirectionInput[i] == InputActions.MoveLeft ||
                                         DirectionInput[i] == InputActions.MoveRight))
                                    {
                                        CloseWindow(actionWindow);
                                        SetControlMode(ControlMode.Hover);
                                    }
                                    else continue;
                                }
                                
                                MoveDirection(point, activeGrid, Directions[i]);
                            }
                        }
                        else
                        {
                            if (InputManager.WasReleased(DirectionInput[i]))
                            {
                                moveTimer = 0.0f;
                                break;
                            }
                        }
                    }
                }
            
                //Place item/Select item
                if (!usingCursor && !owner.Interact.HasSelection || cursorGrid)
                {
                    // The enclosing gate reads as (keyboard mode and the owner has no world
                    // selection) or (pointer over a grid). Inside it, primary fire counts only
                    // with an item selected, while Reload acts on its own.
                    if ((selectedItem && primaryFireDelta.WasPressed) ||
                        InputManager.WasPressed(InputActions.ReloadWeapon))
                    {
                        switch (controlMode)
                        {
                            // Items with a Drop action are lifted into Place mode. Items without
                            // it cannot be moved, but an equipped weapon that supports Use is used
                            // instead.
                            case ControlMode.Hover:
                                if (activeGrid.TryGetItemAtPoint(point, out var firstItem))
                                {
                                    if (firstItem.HasAction(ItemActionFlags.Drop))
                                    {
                                        PickItemToPlace(firstItem, activeGrid);
                                    }
                                    else if (firstItem.ItemGroup== ItemGroups.Weapons &&
                                        firstItem.IsEquipped && firstItem.HasAction(ItemActionFlags.Use))
                                    {
                                        inventory.UseItem(firstItem);
                                    }
                                }

                                break;
                            
                            case ControlMode.Place:
                                TryPlaceItemOnGrid(selectedItem, activeGrid, point);
                                break;
                            
                            // Confirming in Interact closes the action window. It then lifts the
                            // item at the point if it can be dropped, or otherwise returns to
                            // Hover at the last selection.
                            case ControlMode.Interact:
                                CloseWindow(actionWindow);

                                if (activeGrid.TryGetItemAtPoint(point,out var interactItem) &&
                                    interactItem.HasAction(ItemActionFlags.Drop))
                                {
                                    if (interactItem != selectedItem)
                                        SelectPoint(activeGrid, point);
                                    
                                    PickItemToPlace(interactItem, activeGrid);
                                }
                                else
                                {
                                    SetControlMode(ControlMode.Hover);
                                    SelectPoint(selectedPoint);
                                }

                                break;
                        }
                    }

                    //Open item action window or close window
                    if (InputManager.WasPressed(InputActions.AlternateFire))
                    {
                        // In Place mode there is no case here; the same AlternateFire press
                        // rotates the carried item in the block further down.
                        SetCursorMode(true);

                        switch (controlMode)
                        {
                            case ControlMode.Hover:
                                if (selectedItem)
                                    OpenActionWindow(selectedItem);
                                break;
                            
                            // Acts as a toggle. Another item moves the action window to it, the
                            // same item closes the window, and an empty cell closes it and returns
                            // to Hover.
                            case ControlMode.Interact:
                                if (activeGrid.TryGetItemAtPoint(point, out var interactItem))
                                {
                                    if (interactItem != selectedItem)
                                    {
                                        SelectPoint(activeGrid, point);
                                        OpenActionWindow(interactItem);
                                    }
                                    else
                                    {
                                        CloseWindow(actionWindow);
                                        SetControlMode(ControlMode.Hover);
                                        SelectPoint(activeGrid, point);
                                    }
                                }
                                else
                                {
                                    CloseWindow(actionWindow);
                                    UsingActionWindow = false;
                                    SetControlMode(ControlMode.Hover);
                                    SelectPoint(activeGrid, point);
                                }
                            
                                break;
                        }
                    }
                    
                    if (InputManager.WasPressed(InputActions.Interact))
                    {
                        switch (controlMode)
                        {
                            case ControlMode.Hover:

                                // In cursor mode with the pointer off the grids nothing opens,
                                // even though activeGrid may be the panel's fallback grid.
                                if (usingCursor && !cursorGrid ||
                                    !activeGrid.TryGetItemAtPoint<InventoryItem>(point, out var item))
                                    break;
                                
                                OpenActionWindow(item);
                                break;

                            case ControlMode.Place:
                                TryPlaceItemOnGrid(selectedItem, activeGrid, point);
                                break;
                        }
                    }

                    // In Hover, Jump applies the first supported action from AutoUseActions. In
                    // Place it confirms placement like Interact does.
                    if (InputManager.WasPressed(InputActions.Jump))
                    {
                        switch (controlMode)
                        {
                            case ControlMode.Hover:
                                if (activeGrid.TryGetItemAtPoint(point, out var item))
                                {
                                    int len = AutoUseActions.Length;
                                    for (int i = 0; i < len; i++)
                                    {
                                        if (item.HasAction(AutoUseActions[i]))
                                        {
                                            ApplyAction(item, AutoUseActions[i]);
                                            break;
                                        }
                                    }
                                }
                                    
                                break;
                            
                            case ControlMode.Place:
                                TryPlaceItemOnGrid(selectedItem, activeGrid, point);
                                break;
                        }
                    }

                    // Examine shortcut, acting only in Hover mode on items that support the
                    // Examine action.
                    if (InputManager.WasPressed(InputActions.LastWeapon))
                    {
                        if (controlMode == ControlMode.Hover &&
                            activeGrid.TryGetItemAtPoint(point, out var item) &&
                            item.HasAction(ItemActionFlags.Examine))
                        {
                            ApplyAction(item, ItemActionFlags.Examine);
                        }
                    }
                }

                // This block sits outside the input gate above, so rotation also works while the
                // pointer is over a panel but not over a grid.
                if (selectedItem && controlMode == ControlMode.Place)
                {
                    //Rotation controlled by mouse
                    if (InputManager.WasPressed(InputActions.AlternateFire) ||
                        InputManager.WasPressed(InputActions.LeanRight))
                    {
                        RotateItem(selectedItem, activeGrid, RotationDirection.Clockwise);
                    }
                    else if (InputManager.WasPressed(InputActions.LeanLeft))
                    {
                        RotateItem(selectedItem, activeGrid, RotationDirection.Counterclockwise);
                    }
                }
            
                // Zoom drops an item. In Hover it drops the item under the point. In Interact it
                // closes every window first and then drops the selected item.
                if (InputManager.WasPressed(InputActions.Zoom))
                {
                    switch (controlMode)
                    {
                        case ControlMode.Hover:
                            
                            if (activeGrid.TryGetItemAtPoint(point, out var item) &&
                                item.HasAction(ItemActionFlags.Drop))
                            {
                                ApplyAction(item, ItemActionFlags.Drop);
                            }
                            
                            break;
                        
                        case ControlMode.Interact:
                            
                            if (selectedItem && selectedItem.HasAction(ItemActionFlags.Drop))
                            {
                                CloseWindows();
                                ApplyAction(selectedItem, ItemActionFlags.Drop);
                            }
                            
                            break;
                    }
                }
            }

            //Move selected item model towards its target
            if (itemLerp && selectedItem && itemMoveTimer < 1.0f)
            {
                // With itemMoveSpeed 5 and a deltaTime of 0.02 the timer grows by 0.1 a frame, so
                // the blend takes ten frames. The last step snaps exactly onto the target and ends
                // the blend.
                itemMoveTimer += (deltaTime * config.itemMoveSpeed);

                Vector3 position;
                Quaternion rotation;

                if (itemMoveTimer < 1)
                {
                    position = Vector3.Lerp(lastItemPosition, targetItemPosition, itemMoveTimer);
                    rotation = Quaternion.Lerp(lastItemRotation, targetItemRotation, itemMoveTimer);
                }
                else
                {
                    position = targetItemPosition;
                    rotation = targetItemRotation;
                    itemLerp = false;
                }
                
                selectedItem.SetModelPositionAndRotation(position, rotation);
            }

            if (forceUpdate)
                forceUpdate = false;
            
            // Stored only on updates that got this far, so pointer motion is measured since the
            // last handled update.
            lastCursorPosition = cursorPosition;
        }

        protected override bool ShouldSleep()
        {
            return false;
        }
        
        /// <summary>
        /// Showing enables only the canvas. Hiding also deactivates every panel, which FocusPanel
        /// later activates one at a time.
        /// </summary>
        public void SetRendering(bool rendered)
        {
            mainCanvas.gameObject.SetActive(rendered);

            if (!rendered)
            {
                foreach (var panel in panels)
                {
                    panel.gameObject.SetActive(rendered);
                }
            }
            
            enabled = rendered;
        }

        /// <summary>
        /// Refreshes cell opacity on every grid of every panel. It does nothing when no panels are
        /// assigned.
        /// </summary>
        public void UpdateGridOpacity()
        {
            if (PanelCount > 0)
            {
                foreach (var panel in panels)
                for (int j = 0; j < panel.Grids.Length; j++)
                {
                    panel.Grids[j].UpdateCellOpacity();
                }
            }
        }
        
        /// <summary>
        /// Returns the first panel of the requested type in array order.
        /// </summary>
        public bool TryFindPanel(InventoryPanelTypes panelType, out InventoryPanel panel)
        {
            if (panels.Length != 0)
            {
                for (int i = 0; i < panels.Length; i++)
                {
                    if (panels[i].PanelType == panelType)
                    {
                        panel = panels[i];
                        return true;
                    }
                }
            }

            panel = null;
            return false;
        }
        
        /// <summary>
        /// Duplicate entries are ignored. In keyboard mode the current activeGrid is remembered as
        /// lastCursorGrid, so the forced hover update can clear its keyboard highlight.
        /// </summary>
        public void AddCursorPanel(InventoryPanel panel, bool usingPointer)
        {
            if (!cursorPanels.Contains(panel))
            {
                cursorPanels.Add(panel);
                cursorPanel = panel;
                forceUpdate = true;
                
                if (!usingCursor && activeGrid)
                    lastCursorGrid = activeGrid;
            }
        }

        /// <summary>
        /// When an active panel exists, the focus panel is placed config.itemPanelHeight in front
        /// of it (negative local z) with the same rotation. The focus panel is then opened and made
        /// raycastable.
        /// </summary>
        public void FocusPanel(InventoryPanel panel)
        {
            if (activePanel)
            {
                Transform panelTr= activePanel.RectTransform;
                Vector3 position = panelTr.TransformPoint(new Vector3
                    (0, 0, -config.itemPanelHeight));
                Quaternion rotation = panelTr.rotation;
                panel.RectTransform.SetPositionAndRotation(position, rotation);
            }
            
            panel.gameObject.SetActive(true);
            panel.OpenWindow();
            panel.SetRaycasting(true);
            focusPanel = panel;
            inFocus = true;
            cursorOffset = Vector2Int.zero;

            // A carried item has its model detached in place and starts a blend whose target is
            // its current pose. Later hover calls move only the target, so the item glides onto
            // the focus panel. Without a carried item the selection is dropped.
            if (controlMode == ControlMode.Place && selectedItem)
            {
                selectedItem.SetModelParent(null);
                lastItemPosition = selectedItem.Model.Pivot.position;
                lastItemRotation = selectedItem.Model.Pivot.rotation;
                targetItemPosition = lastItemPosition;
                targetItemRotation = lastItemRotation;
                itemLerp = true;
                itemMoveTimer = 0.0f;
            }
            else ClearSelect();
            
            // Skips the next update entirely and forces a reselect after it.
            delayFrameCount = 1;
            forceUpdate = true;
        }

        /// <summary>
        /// Does nothing without a focused panel. activeGrid is cleared first, so any
        /// TryFindActiveGrid call below falls back to the pointer grid or the active panel's first
        /// grid.
        /// </summary>
        public void StopFocus()
        {
            if (focusPanel)
            {
                activeGrid = null;
                
                switch (controlMode)
                {
                    case ControlMode.Place:
                        
                        // The carried model is unparented but keeps its world pose, and that pose
                        // becomes the blend start. With the pointer still inside the focus panel
                        // the blend continues; outside it the item becomes a world pickup; in
                        // keyboard mode it hovers on the found grid at NextPoint.
                        if (selectedItem)
                        {
                            selectedItem.Model.Pivot.SetParent(null, true);
                            lastItemPosition = selectedItem.Model.Pivot.position;
                            lastItemRotation = selectedItem.Model.Pivot.rotation;
                            
                            if (usingCursor)
                            {
                                if (focusPanel.ContainsCursor)
                                    itemLerp = true;
                                else
                                    ConvertItemToPickup(selectedItem, PlaceOptions.Place);
                            }
                            else if (TryFindActiveGrid(out activeGrid))
                            {
                                itemLerp = true;
                                HoverItem(selectedItem, activeGrid, NextPoint);
                            }
                        }
                        
                        break;

                    case ControlMode.Pickup:
                        // Pulls a pending world pickup back into the grid only when the pointer is
                        // still inside the focus panel and a grid can be found.
                        if (usingCursor && focusPanel.ContainsCursor &&
                            TryFindActiveGrid(out activeGrid))
                        {
                            if (owner.Interact.TryGetPlacingPickup(out var pickup))
                            {
                                ConvertPickupToItem(pickup);
                                HoverItem(selectedItem, activeGrid, NextPoint);
                                SetControlMode(ControlMode.Place);
                            }
                        }   
                        
                        itemLerp = false;
                        break;
                    
                    default:
                        SetControlMode(ControlMode.Hover);

                        if (!usingCursor)
                        {
                            if (TryFindActiveGrid(out activeGrid))
                                SelectPoint(NextPoint);
                        }

                        itemLerp = false;   
                        
                        break;
                }

                // Also pops the focus panel's grids from the cursor stacks. The blend timer
                // restarts at 0, and the next update is skipped.
                RemoveCursorPanel(focusPanel, false);
                focusPanel.CloseWindow();
                focusPanel.SetRaycasting(false);
                focusPanel = null;
                inFocus = false;
                itemMoveTimer = 0.0f;
                delayFrameCount = 1;
            }
        }
        
        /// <summary>
        /// Every grid of the removed panel is also removed from the grid stack, so cursorGrid
        /// cannot outlive its panel. cursorPanel falls back to the newest remaining panel.
        /// </summary>
        public void RemoveCursorPanel(InventoryPanel panel, bool usingPointer)
        {
            if (cursorPanels.Contains(panel))
            {
                cursorPanels.Remove(panel);

                var grids = panel.Grids;

                for (int i = 0; i < grids.Length; i++)
                {
                    RemoveCursorGrid(panel.Grids[i], usingPointer);
                }
                
                bool hasPanels = cursorPanels.Count > 0;
                
                if (hasPanels)
                {
                    cursorPanel = cursorPanels[^1];
                }
                else
                {
                    cursorPanel = null;
                }

                forceUpdate = true;
            }
        }

        /// <summary>
        /// Duplicates are ignored. Pointer entry, or a keyboard-driven placement reaching a grid,
        /// switches to cursor mode and clears the keyboard highlight on activeGrid.
        /// </summary>
        public void AddCursorGrid(InventoryGrid grid, bool usingPointer)
        {
            if (!cursorGrids.Contains(grid))
            {
                bool clearHighlights = IsPaused || controlMode == ControlMode.Examine;
                cursorGrids.Add(grid);
                cursorGrid = grid;
                forceUpdate = true;

                if (usingPointer || (!usingCursor && controlMode == ControlMode.Place))
                {
                    if (activeGrid)
                        activeGrid.ClearCellState();
                    
                    SetCursorMode(true);
                }
            }
        }

        /// <summary>
        /// Highlights on the grid are kept while paused or in Examine mode, so the selection stays
        /// visible behind an examine window. cursorGrid falls back to the newest remaining grid,
        /// and the removed grid becomes lastCursorGrid.
        /// </summary>
        public void RemoveCursorGrid(InventoryGrid grid, bool usingPointer)
        {
            if (cursorGrids.Contains(grid))
            {
                bool clearHighlights = IsPaused || controlMode == ControlMode.Examine;
                
                if (!clearHighlights)
                    grid.ClearCellState();

                cursorGrids.Remove(grid);
                
                if (cursorGrids.Count > 0)
                    cursorGrid = cursorGrids[^1];
                else
                    cursorGrid = null;

                lastCursorGrid = grid;
                forceUpdate = true;
                
                if (usingPointer ||
                    (!usingCursor && controlMode == ControlMode.Place))
                {
                    if (activeGrid)
                        activeGrid.ClearCellState();

                    SetCursorMode(true);
                }
            }
        }
        
        /// <summary>
        /// Priority: the grid under the pointer in cursor mode, the current activeGrid in keyboard
        /// mode, then in both modes the active panel's first grid.
        /// </summary>
        private bool TryFindActiveGrid(out InventoryGrid grid)
        {
            if (usingCursor)
            {
                if (cursorGrid)
                {
                    grid = cursorGrid;
                    return true;
                }
            }
            else if (activeGrid)
            {
                grid = activeGrid;
                return true;
            }
            
            if (activePanel && activePanel.TryGetFirstGrid(out grid))
                return true;
            
            grid = null;
            return false;
        }

        public void ClearActiveGrid()
        {
            activeGrid = null;
        }
        
        public void SetCursorMode(bool allowCursor)
        {
            if (usingCursor != allowCursor)
            {
                usingCursor = allowCursor;
            }
        }
        
        /// <summary>
        /// Setting the current mode again does nothing. Hover and Place request the Inventory
        /// player mode, Interact requests it only with a selected item, and Examine requests
        /// InventoryExamine. Pickup and an Interact without an item send nothing to the owner.
        /// </summary>
        public void SetControlMode(ControlMode mode)
        {
            if (controlMode != mode)
            {
                controlMode = mode;

                PlayerControlModes playerControlMode = PlayerControlModes.FirstPerson;
                
                switch (mode)
                {
                    case ControlMode.Hover:
                        // Re-highlights the selection when returning to Hover, for example after
                        // closing an action window.
                        if (selectedItem)
                        {
                            SetHighlight(selectedItem, true);
                        }
                        
                        playerControlMode = PlayerControlModes.Inventory;
                        break;

                    case ControlMode.Place:
                        playerControlMode = PlayerControlModes.Inventory;
                        break;
                    
                    case ControlMode.Interact:

                        if (selectedItem)
                        {
                            playerControlMode = PlayerControlModes.Inventory;
                        }

                        break;
                   
                    case ControlMode.Examine:
                        playerControlMode = PlayerControlModes.InventoryExamine;
                        break;
                }

                if (playerControlMode != PlayerControlModes.FirstPerson)
                    owner.Control.SetControlMode(playerControlMode);
            }
        }

        public void ClearControlMode()
        {
            SetControlMode(ControlMode.Hover);
        }

        public void SetHoverMode()
        {
            SetControlMode(ControlMode.Hover);
        }

        public void SetPickupMode()
        {
            SetControlMode(ControlMode.Pickup);
        }
        
        /// <summary>
        /// cameraTr is used when ConvertItemToPickup turns a dropped pickup toward the camera. A
        /// null camera leaves the previous transform in place.
        /// </summary>
        public void SetTargetCamera(Camera camera)
        {
            targetCamera = camera;
            mainCanvas.worldCamera = camera;

            if (camera)
            {
                cameraTr = camera.GetComponent<Transform>();
            }
        }

        /// <summary>
        /// Prefers the grid under the pointer in cursor mode. Otherwise it resolves and stores
        /// activeGrid before selecting on it.
        /// </summary>
        public void SelectPoint(Vector2Int point)
        {
            if (usingCursor && cursorGrid)
            {
                SelectPoint(cursorGrid, point);
            }
            else if (TryFindActiveGrid(out activeGrid))
            {
                SelectPoint(activeGrid, point);
            }
        }

        /// <summary>
        /// Clears the previous highlight (the carried item's footprint or the old cell), stores the
        /// raw point, then adds the grab offset in cursor mode. What happens at the final point
        /// depends on the mode.
        /// </summary>
        private void SelectPoint(InventoryGrid grid, Vector2Int point)
        {
            if (selectedItem)
            {
                grid.ClearCellState(selectedItem);
            }
            else
            {
                grid.ClearCellState(selectedPoint);
            }

            lastSelectedPoint = selectedPoint;
            selectedPoint = point;
            
            if (usingCursor)
                point += cursorOffset;

            switch (controlMode)
            {
                case ControlMode.Hover:
                    
                    // Hover swaps the highlight to the item found at the point, or marks the empty
                    // cell as hovered after dropping the selection.
                    if (grid.TryGetItemAtPoint(point, out InventoryItem item))
                    {
                        SetHighlight(selectedItem, false);
                        selectedItem = item;
                        grid.SetCellState(selectedItem, InventoryCellState.Select);
                        SetHighlight(selectedItem, true);
                    }
                    else
                    {
                        ClearSelect();
                        grid.SetCellState(point, InventoryCellState.Hover);
                    }
                    
                    // In keyboard mode, landing on an empty cell while the owner is placing a
                    // world pickup pulls that pickup into this grid at this point and switches to
                    // Place.
                    if (!usingCursor && !selectedItem &&
                        owner.Interact.TryGetPlacingPickup(out var pickup))
                    {
                        var pickedItem = pickup.ItemLink;
                        ConvertPickupToItem(pickup);
                        HoverItem(pickedItem, grid, point);
                        SetControlMode(ControlMode.Place);
                    }
                    break;

                case ControlMode.Place:

                    if (selectedItem)
                    {
                        SetHighlight(selectedItem, true);
                        grid.ClearCellState(selectedItem);

                        // The point is clamped by the grid using the item's width and height
                        // before hovering.
                        point = grid.GetClampedPoint(
                            point, new Vector2Int(selectedItem.Width, selectedItem.Height));
                        
                        HoverItem(selectedItem, grid, point);
                    }
                    
                    break;

                case ControlMode.Interact:
                
                    // Interact mode overwrites selectedItem with whatever TryGetItemAtPoint
                    // returns, without touching model highlights.
                    if (grid.TryGetItemAtPoint(point, out selectedItem))
                    {
                        grid.SetCellState(selectedItem, InventoryCellState.Select);
                    }
                    else
                    {
                        grid.SetCellState(point, InventoryCellState.Hover);
                    }
                    
                    break;
            }
        }

        /// <summary>
        /// Offset from the pointer's cell to the given point. For an item origin at (2,1) with the
        /// pointer on (3,2), it returns (-1,-1).
        /// </summary>
        private Vector2Int GetCursorOffset(InventoryGrid grid, Vector2Int point)
        {
            Vector2Int itemPoint = grid.ScreenPositionToGrid(InputManager.MousePosition);
            Vector2Int offset = point - itemPoint;
            return offset;
        }

        /// <summary>
        /// Computes the grab offset only in cursor mode and only for a non-null item. Otherwise it
        /// passes zero.
        /// </summary>
        private void SelectItem(InventoryGrid grid, InventoryItem item, Vector2Int point)
        {
            Vector2Int offset = Vector2Int.zero;
            
            if (usingCursor && item)
            {
                Vector2Int itemPoint = grid.ScreenPositionToGrid(InputManager.MousePosition);
                offset = point - itemPoint;
            }

            SelectItem(grid, item, point, offset);
        }
        
        /// <summary>
        /// SelectPoint runs afterwards and may replace selectedItem. In Hover it becomes whatever
        /// lies at the offset point, which is how passing null after a placement ends up selecting
        /// the item just placed.
        /// </summary>
        private void SelectItem(InventoryGrid grid, InventoryItem item, Vector2Int point, Vector2Int offset)
        {
            if (selectedItem)
            {
                grid.ClearCellState(selectedItem);
            }

            selectedItem = item;
            cursorOffset = usingCursor ? offset : Vector2Int.zero;
            
            SelectPoint(grid, point);
        }

        /// <summary>
        /// Chooses the cell colouring for a hovered item. Hover always shows Select. Otherwise the
        /// default is Place, and overlaps or an invalid spot change it.
        /// </summary>
        private void UpdateSelectionCellState(InventoryGrid grid, InventoryItem item, Vector2Int point)
        {
            if (controlMode == ControlMode.Hover)
            {
                grid.SetCellState(item, InventoryCellState.Select);
                return;
            }
            
            InventoryCellState cellState = InventoryCellState.Place;
            
            bool allowItem = grid.AllowItem(item);
            int itemCount = grid.FindOverlapItems(
                point, item, out InventoryItem[] itemBuffer);

            if (itemCount > 0)
            {
                for (int i = 0; i < itemCount; i++)
                {
                    InventoryItem itemAtPoint = itemBuffer[i];

                    // A stack, combine or load match sets Combine, and later overlaps cannot lower
                    // it because Blocked is only set while the state is not Combine. A single
                    // overlapping item that can be swapped gives Swap. Anything else gives
                    // Blocked.
                    if (itemAtPoint.CanStack(item) || itemAtPoint.CanCombine(item) || CanLoadItem(item, itemAtPoint))
                    {
                        cellState = InventoryCellState.Combine;
                    }
                    else if (itemCount == 1 && allowItem && grid.CanFitShape(item.GridShape))
                    {
                        cellState = InventoryCellState.Swap;
                    }
                    else if (cellState != InventoryCellState.Combine)
                    {
                        cellState = InventoryCellState.Blocked;
                    }
                }
            }
            else if (!allowItem || !grid.CanAddItemAt(item, point))
            {
                cellState = InventoryCellState.Blocked;
            }
                
            grid.SetCellState(item, cellState);
        }
        
        /// <summary>
        /// Clears highlights on activeGrid only. A highlight left on another grid stays until that
        /// grid is cleared.
        /// </summary>
        public void ClearSelect()
        {
            if (activeGrid)
            {
                if (selectedItem)
                {
                    activeGrid.ClearCellState(selectedItem);
                }
                else
                {
                    activeGrid.ClearCellState(selectedPoint);
                }
            }

            if (selectedItem)
                SetHighlight(selectedItem, false);
            
            selectedItem = null;
            cursorOffset = Vector2Int.zero;
        }
        
        /// <summary>
        /// Ignores a null item and items without a model.
        /// </summary>
        public void SetHighlight(InventoryItem item, bool value)
        {
            if (item && item.Model)
            {
                item.Model.SetHighlight(value);
            }
        }

        /// <summary>
        /// Starts from the current point plus any grab offset, stepped once in the pressed
        /// direction. Interact and Examine are closed back to Hover first, so navigation always
        /// begins from Hover or a carrying mode.
        /// </summary>
        private void MoveDirection(Vector2Int point, InventoryGrid grid, CardinalDirection direction)
        {
            Vector2Int moveDir = MoveDirections[(int) direction];
            Vector2Int movePoint = point + cursorOffset;
            
            movePoint += moveDir;
            InventoryGrid nextGrid = grid;

            if (controlMode == ControlMode.Interact ||
                controlMode == ControlMode.Examine)
            {
                CloseWindows();
                SetControlMode(ControlMode.Hover);
            }
            
            switch (controlMode)
            {
                case ControlMode.Hover:

                    if (selectedItem != null)
                    {
                        // Skips cells still covered by the selected item, so one press leaves a
                        // multi-cell item. A 2-wide item at (1,0) moving right tests (2,0), still
                        // itself, then (3,0). Reaching another item jumps to that item's origin
                        // cell.
                        while (nextGrid.IsWithinGrid(movePoint) &&
                               nextGrid.TryGetItemAtPoint(movePoint,
                                   out InventoryItem itemAtPoint))
                        {
                            if (itemAtPoint != selectedItem)
                            {
                                cursorOffset = Vector2Int.zero;
                                movePoint = itemAtPoint.GridPosition;
                                break;
                            }

                            movePoint += moveDir;
                        }
                    }

                    // The grid may hand navigation to a neighbouring grid when the point leaves
                    // its edge, using a one-cell extent.
                    nextGrid = nextGrid.GetNavigationGrid(
                        movePoint, point, direction, Vector2Int.one, out movePoint);
                        
                    break;

                case ControlMode.Pickup:
                    
                    // Navigating while the owner places a world pickup converts it into the
                    // carried item and switches to Place.
                    if (owner.Interact.TryGetPlacingPickup(out var pickup))
                    {
                        ConvertPickupToItem(pickup);
                        selectedItem = pickup.ItemLink;
                        SetControlMode(ControlMode.Place);
                    }
                    
                    break;
                
                case ControlMode.Place:
                    
                    break;
            }

            if (controlMode != ControlMode.Hover && selectedItem)
            {
                // While carrying, the item's size is passed only along the axis of motion:
                // (0,height) for up and down, (width,0) for left and right. The grid can then
                // decide on a neighbour switch by the item's far edge.
                Vector2Int extendsDir = new Vector2Int(selectedItem.Width, selectedItem.Height);

                if (direction == CardinalDirection.Up || direction == CardinalDirection.Down)
                {
                    extendsDir.x = 0;
                }
                else if (direction == CardinalDirection.Left || direction == CardinalDirection.Right)
                {
                    extendsDir.y = 0;
                }
               
                nextGrid = nextGrid.GetNavigationGrid(movePoint, point, direction, extendsDir, out movePoint);
            }
            
            // Crossing into another grid clears every highlight on the old one and makes the new
            // grid active.
            if (nextGrid != grid)
            {
                grid.ClearCellState();
                activeGrid = nextGrid;
            }

            // Navigation always leaves cursor mode first, so SelectPoint does not add the grab
            // offset. The offset is then cleared and the repeat delay restarts.
            SetCursorMode(false);
            SelectPoint(nextGrid, movePoint);
            cursorOffset = Vector2Int.zero;
            moveTimer = config.itemMoveDelay;
            
            if (config.sounds.rotateSound)
                soundSource.Play(config.sounds.rotateSound);
        }

        /// <summary>
        /// Clamps the point, computes a world pose config.itemHoverHeight in front of the grid,
        /// turned 180 degrees about y with the item's rotation angle about z. The pivot snaps to
        /// that pose and SetItemTarget runs with it. The method also shows the model and quantity
        /// icons and colours the cells for the potential placement.
        /// </summary>
        public void HoverItem(InventoryItem item, InventoryGrid grid, Vector2Int point)
        {
            Vector2Int range = new Vector2Int(item.Width, item.Height);
            point = grid.GetClampedPoint(point, range);
            grid.ClearCellState(item);
            
            Vector2 localPosition = grid.GetPlacementPosition(point, range);
            Vector3 position = new Vector3(localPosition.x, localPosition.y, -config.itemHoverHeight);
            position = grid.RectTransform.TransformPoint(position);
            Quaternion rotation = grid.RectTransform.rotation * Quaternion.Euler(0, 180.0f, item.RotationAngle);
            
            // Records the grid and point on the item for later placement checks and icon updates.
            item.SetGridPlacement(grid, point);

            if (item.Model)
            {
                item.Model.Pivot.SetPositionAndRotation(position, rotation);
            }

            SetItemTarget(item, position, rotation);
            item.UpdateIconOrientation(config.itemHoverHeight);

            item.SetIconShowFlags(InventoryIconFlags.Quantity);
            item.SetShowFlags(InventoryShowFlags.Model | InventoryShowFlags.Icons);
            item.ApplyShowFlags();

            UpdateSelectionCellState(grid, item, point);
        }

        /// <summary>
        /// Cells are cleared and reselected only when a grid is being targeted: keyboard mode, or
        /// the pointer over a grid. Over a bare panel only the item and its model turn.
        /// </summary>
        private void RotateItem(InventoryItem item, InventoryGrid grid, RotationDirection direction)
        {
            if (!usingCursor || cursorGrid)
                grid.ClearCellState(item);

            item.Rotate(direction, grid);
            
            if (item.Model)
            {
                Transform pivot = item.Model.Pivot;
                // The pivot's local rotation is combined with the item type's grid rotation offset
                // after item.Rotate.
                Quaternion rotationOffset = Quaternion.Euler(item.ItemType.GridModelOffsets.rotationOffset);
                Quaternion rotation = pivot.localRotation * rotationOffset;
                item.Model.SetPivotLocalRotation(rotation);
            }

            Vector2Int point = grid.GetClampedPoint(
                item.GridPosition, new Vector2Int(item.Width, item.Height));

            // With the pointer over a grid the rotated item re-anchors on the pointer cell and the
            // grab offset is dropped, since the old offset no longer matches the new shape.
            if (usingCursor && cursorGrid)
            {
                cursorOffset = Vector2Int.zero;
                point = grid.ScreenPositionToGrid(InputManager.MousePosition);
            }

            item.UpdateIconOrientation(config.itemHoverHeight);
            
            if (config.sounds.rotateSound)
                soundSource.Play(config.sounds.rotateSound);
            
            if (!usingCursor || cursorGrid)
                SelectPoint(grid, point);
        }

        /// <summary>
        /// While a blend is running only the target moves, and OnUpdate carries the model there.
        /// Otherwise the model is placed immediately.
        /// </summary>
        private void SetItemTarget(InventoryItem item, Vector3 position, Quaternion rotation)
        {
            if (itemLerp)
            {
                targetItemPosition = position;
                targetItemRotation = rotation;
            }
            else if (!itemLerp)
            {
                item.SetModelPositionAndRotation(position, rotation);
            }
        }

        /// <summary>
        /// Stops the owner's world placement and closes the action window. It then turns the pickup
        /// into the carried item, or returns if no item link can be made. The item is reparented
        /// under the inventory's cache with its world pose kept, and the pickup object is hidden.
        /// </summary>
        public void ConvertPickupToItem(ItemPickup pickup)
        {
            owner.Interact.CancelPlacement();
            CloseWindow(actionWindow);
            
            if (pickup.TryGetOrCreateItemLink(out InventoryItem item))
            {
                selectedItem = item;
            }
            else
            {
                return;
            }

            selectedItem.SetModelParent(null);
            selectedItem.Transform.SetParent(inventory.ItemCache, true);
            
            pickup.gameObject.SetActive(false);
            // Place is set before hovering, so UpdateSelectionCellState colours the cells for
            // placement instead of a plain selection.
            SetControlMode(ControlMode.Place);

            if (activeGrid)
            {
                selectedItem.SetShowFlags(InventoryShowFlags.Model | InventoryShowFlags.Icons);
                selectedItem.ApplyShowFlags();
            }

            // CreateModel reuses an existing model and builds one only when the item has none.
            EntityModel model = CreateModel(selectedItem);
            selectedItem.SetModel(model);
            selectedItem.ShowModel(true);
            selectedItem.Model.SetHighlight(true);
            
            // Hover target: the clamped pointer cell on a grid, the active panel under a pointer
            // off the grids, cell (0,0) of the found grid in keyboard mode, or else the active
            // panel.
            if (usingCursor)
            {
                Vector2 cursorPosition = InputManager.MousePosition;
      
                if (cursorGrid)
                {
                    
                    Vector2Int point = cursorGrid.ScreenPositionToGrid(cursorPosition);
                    point = cursorGrid.GetClampedPoint(point);
                    HoverItem(selectedItem, cursorGrid, point);
                }
                else if (activePanel && selectedItem)
                    HoverItemOnPanel(selectedItem, activePanel);
            }
            else if (TryFindActiveGrid(out activeGrid))
            {
                Vector2Int point = Vector2Int.zero;
                HoverItem(selectedItem, activeGrid, point);
            }
            else if (selectedItem)
                HoverItemOnPanel(selectedItem, activePanel);
            
            // The new item snaps into place rather than blending. placingNewItem enables shortcut
            // auto-binding when it is finally placed or swapped in.
            itemLerp = false;
            placingNewItem = true;
        }

        /// <summary>
        /// Currency goes straight into the owner through the pickup's own Pickup call. Any other
        /// item is queued for ApplyNextSelectedItem. The pickup object is hidden in both cases.
        /// </summary>
        public void SetNextSelectedItem(ItemPickup pickup)
        {
            pickup.TryGetOrCreateItemLink(out var item);
            
            if (pickup.ItemLink.ItemGroup == ItemGroups.Currency)
                pickup.Pickup(owner.gameObject, true);
            else
            {
               
                nextSelectedItem = pickup.ItemLink;
            }
            
            pickup.gameObject.SetActive(false);
        }

        /// <summary>
        /// Consumes the queued item once. Pointer over a panel makes it the carried item, hovered
        /// on the pointer grid or the panel. Pointer elsewhere sends it back out as a world
        /// placement in Pickup mode. Keyboard mode carries it on the active grid at (0,0).
        /// </summary>
        public void ApplyNextSelectedItem()
        {
            if (nextSelectedItem)
            {
                selectedItem = nextSelectedItem;
                nextSelectedItem = null;

                if (usingCursor)
                {
                    if (cursorPanel)
                    {
                        selectedItem.TryGetOrCreatePickupLink(out var pickup);
                        ConvertPickupToItem(pickup);
                        
                        if (cursorGrid)
                        {
                            Vector2Int point = cursorGrid.ScreenPositionToGrid(InputManager.MousePosition);
                            point = cursorGrid.GetClampedPoint(point);
                            HoverItem(selectedItem, cursorGrid, point);
                            // Reselects after hovering, so the grab offset is measured from the
                            // pointer to the hovered origin.
                            SelectItem(cursorGrid, selectedItem, point);
                        }
                        else if (selectedItem)
                            HoverItemOnPanel(selectedItem, cursorPanel);

                        SetControlMode(ControlMode.Place);
                    }
                    else
                    {
                        ConvertItemToPickup(selectedItem, PlaceOptions.Place);
                        SetControlMode(ControlMode.Pickup);
                    }
                }
                else if (TryFindActiveGrid(out activeGrid))
                {
                    ConvertPickupToItem(selectedItem.PickupLink);
                    SelectPoint(activeGrid, Vector2Int.zero);
                    SetControlMode(ControlMode.Place);
                }
            }
        }

        /// <summary>
        /// Only a carried item in Place mode is handed to the carry system.
        /// </summary>
        public void SetPlacingItemToHold()
        {
            if (controlMode == ControlMode.Place && selectedItem)
            {
                ConvertItemToPickup(selectedItem, PlaceOptions.Hold);
            }
        }
        
        /// <summary>
        /// Takes the item's world pose before anything changes. Its shortcuts and grid cells are
        /// cleared and its icons hidden. The pickup is detached to the scene root keeping its world
        /// pose before the chosen PlaceOptions branch runs.
        /// </summary>
        public ItemPickup ConvertItemToPickup(InventoryItem item, PlaceOptions placeType)
        {
            ItemPickup pickup = item.ConvertToPickup();
            Vector3 pickupPosition = item.transform.position;
            Quaternion pickupRotation = item.transform.rotation;
            bool hasPhysics = pickup.PhysicsBehaviour;

            item.SetPickupLink(pickup);

            if (item.CanBindShortcut)
            {
                inventory.ClearShortcuts(item);
            }

            InventoryGrid grid = item.ItemGrid;

            if (grid)
            {
                grid.ClearGridPoints(item);
                grid.ClearCellState(item);
            }

            item.HideIcons();

            if (wasEquipped)
            {
                wasEquipped = false;
            }

            pickup.Transform.SetParent(null, true);

            
            switch (placeType)
            {
                case PlaceOptions.Place:

                    // The drop start point lies config.drop.height above the inventory transform.
                    // A found place point counts only when the straight path from there is
                    // unobstructed, and it then gets the pickup's placement offset.
                    PickupConfig.PlacementSettings placement = pickup.Config.Placement;
                    pickupPosition = Vector3.zero;
                    Vector3 dropPoint = inventory.Transform.TransformPoint(new Vector3(0, config.drop.height));
                    bool foundPlacePoint = false;
                    
                    if (pickup.Model)
                    {
                        pickup.Model.SetRendered(false);
                    }

                    if (owner.Interact.TryFindPlacePoint(out pickupPosition) &&
                        IsValidPlacePoint(dropPoint, pickupPosition))
                    {
                        pickupPosition += placement.positionOffset;
                        foundPlacePoint = true;
                    }

                    // The pickup is turned to face the camera horizontally, since the look target
                    // shares the pickup's height, and then by the configured rotation offset. It
                    // starts at the drop point and OnPlaceItemInWorld is subscribed to the owner's
                    // OnPlace.
                    if (hasPhysics && owner.Interact.CanPickup(pickup))
                    {
                        pickupRotation = Quaternion.LookRotation(
                            (new Vector3(cameraTr.position.x, pickupPosition.y,
                                cameraTr.position.z) - pickupPosition).normalized);
                        pickupRotation *= Quaternion.Euler(placement.rotationOffset);

                        pickup.Transform.SetPositionAndRotation(dropPoint, pickupRotation);
                        owner.Interact.OnPlace += OnPlaceItemInWorld;

                        // With a valid point the pickup glides kinematically to it, and the
                        // owner's interact applies the placement on arrival. Without one, the
                        // owner's manual placement starts instead.
                        if (foundPlacePoint)
                        {
                            owner.Interact.SetNextPlacePickup(pickup);
                            pickup.PhysicsBehaviour.NoPhysicsPush = true;
                            pickup.PhysicsBehaviour.SetKinematic(true);
                            pickup.PhysicsBehaviour.SetCollidable(true);
                            pickup.PhysicsBehaviour.SetInterpolation(RigidbodyInterpolation.None);
                            pickup.PhysicsBehaviour.SetPhysicsState(PhysicsStateFlags.Awake);
                            pickup.PhysicsBehaviour.MoveToPoint(pickupPosition,owner.Interact.ApplyNextPlacePickup);
                            pickup.ShowModel(false);
                        }
                        else
                        {
                            owner.Interact.StartPlacing(pickup, false);
                        }
                        
                        SetControlMode(ControlMode.Pickup);
                    }
                    
                    break;
                
                case PlaceOptions.Hold:
                    
                    // Items whose physics has a carry setup are carried after
                    // config.itemHoldDelay. All others are dropped.
                    if (hasPhysics && pickup.PhysicsBehaviour.CarryConfig)
                    {
                        owner.Interact.SetNextCarry(pickup.PhysicsBehaviour, config.itemHoldDelay);
                    }
                    else
                    {
                        inventory.DropItem(item);
                    }
                    
                    break;
                
                case PlaceOptions.Drop:
                    inventory.DropItem(item);
                    break;
            }

            if (pickup.Model)
            {
                pickup.Model.UpdateSoundRoom();
            }

            // The completion call gets the item owner's GameObject when there is one, otherwise
            // the pickup's own.
            pickup.OnConvertFromItemComplete(item.Owner ? item.Owner.gameObject : pickup.gameObject);

            // Every branch ends with no selection, no blend and no pending new-item binding.
            ClearSelect();
            itemLerp = false;
            placingNewItem = false;
            return pickup;
        }
        
        /// <summary>
        /// Spawns a new item at the pointer cell in cursor mode, or at selectedPoint in keyboard
        /// mode. It sits config.itemHoverHeight in front of the grid with the grid's rotation, and
        /// its quantity is then set by the full overload.
        /// </summary>
        private InventoryItem CreateItem(InventoryItemConfig itemConfig, InventoryGrid grid, int quantity)
        {
            RectTransform panelTransform= grid.Panel.RectTransform;
            
            Vector2Int range = itemConfig.GridShape;
            Vector2Int point;

            if (usingCursor)
            {
                Vector2 cursorPosition = InputManager.MousePosition;
                point = grid.ScreenPositionToGrid(cursorPosition);
            }
            else
            {
                point = selectedPoint;
            }
            
            Vector2 localPosition = grid.GetPlacementPosition(point, range);
            Vector3 position = new Vector3(localPosition.x, localPosition.y, -config.itemHoverHeight);
            position = grid.RectTransform.TransformPoint(position);
            Quaternion rotation = grid.RectTransform.rotation;

            return CreateItem(itemConfig, grid, point, position, rotation, quantity);
        }

        /// <summary>
        /// Instantiates the item entity under the grid's panel and records its grid point before a
        /// model exists. It builds the model, reparents the pivot under the panel keeping its world
        /// pose, and sets the quantity last.
        /// </summary>
        public InventoryItem CreateItem(InventoryItemConfig itemConfig, InventoryGrid grid,
            Vector2Int point, Vector3 position, Quaternion rotation, int quantity)
        {
            RectTransform gridPanelTransform = grid.Panel.RectTransform;
            
            EntityBehaviour entity = itemConfig.CreateEntity<EntityBehaviour>(
                position, rotation, gridPanelTransform);

            InventoryItem item = entity.GetComponent<InventoryItem>();

            item.SetGridPlacement(grid, point);
            
            EntityModel model = CreateModel(item);
            item.SetModel(model);
            item.Model.Pivot.SetParent(gridPanelTransform, true);
            item.SetQuantity(quantity);
            return item;
        }

        /// <summary>
        /// An existing model is returned unchanged, and null is returned when the item type has no
        /// model. Otherwise a pivot is created at the item's pose and the model is built on it.
        /// </summary>
        public EntityModel CreateModel(InventoryItem item)
        {
            var model = item.Model;
            
            if (model == null)
            {
                InventoryItemConfig itemConfig = item.ItemType;
                Transform itemTransform = item.transform;
                
                if (!itemConfig.Model)
                {
                    return null;
                }
                
                Transform pivot= new GameObject(
                    item.name + pivotSuffix).transform;
                pivot.SetPositionAndRotation(itemTransform.position, itemTransform.rotation);
                
                Vector3 offset = itemConfig.GridModelOffsets.positionOffset;
                // The x part of the position offset is negated before it is transformed by the
                // pivot.
                Vector3 position = pivot.TransformPoint(new Vector3(
                    -offset.x, offset.y, offset.z));
                
                Quaternion rotationOffset = Quaternion.Euler(itemConfig.GridModelOffsets.rotationOffset);
                Quaternion rotation = pivot.rotation * rotationOffset;

                Vector3 scaleOffset = itemConfig.GridModelOffsets.scaleOffset;
                float scaleModifier = itemConfig.GridModelOffsets.scaleModifier;
                
                model = itemConfig.CreateModel(position, rotation, scaleModifier, pivot);
                model.Transform.localScale = Vector3.Scale(model.Transform.localScale, scaleOffset);
                model.SetPivotLocalRotation(rotationOffset);
                // The model takes the canvas's layer and sorting layer, so it renders with the
                // inventory UI.
                model.SetLayer(mainCanvas.gameObject.layer);
                model.SetSortLayer(mainCanvas.sortingLayerID, 0);
                model.SetLightProbeConfig(config.itemLightConfig);
                item.SetModel(model);
                
                item.Model.Pivot = pivot;
                // Recentres the model so the centre of its bounds lands on the offset position. If
                // the centre sits 0.1 above that spot, the model moves down by 0.1.
                Vector3 currentDist = item.Model.GetBounds().center;
                item.Model.transform.position += position - currentDist;
            }

            return model;
        }

        public TextIcon CreateCounter(TextIcon prefab)
        {
            var counter = Instantiate(prefab);
            counter.RectTransform.localScale = Vector3.one * config.counterScale;
            return counter;
        }
        
        /// <summary>
        /// Locked items in an equip slot cannot be lifted. Equipped items are unequipped, their
        /// owner selection is cleared, and wasEquipped is set so a later placement can re-equip
        /// them.
        /// </summary>
        public void PickItemToPlace(InventoryItem item, InventoryGrid grid)
        {
            if (item.EquipType == InventoryItemEquipFlags.Locked &&
                inventory.InEquipSlot(item))
            {
                return;
            }

            if (item.IsEquipped)
            {
                inventory.UnequipItem(item);

                if (HasOwner)
                {
                    owner.Equipment.ClearItemSelect(item);
                }

                wasEquipped = true;
            }

            // The cursor keeps the grab offset from the pointer to the item's origin. Keyboard
            // mode instead moves the selection to the origin itself.
            if (usingCursor)
            {
                cursorOffset = GetCursorOffset(grid, item.GridPosition);
            }
            else
            {
                selectedPoint = item.GridPosition;
                cursorOffset = Vector2Int.zero;
            }
            
            item.OnGridPickup();

            // The item leaves both the grid and the inventory, so until it is placed it is held
            // only through selectedItem.
            if (grid.ContainsItem(item))
            {
                grid.ClearGridPoints(item);
                grid.RemoveItem(item);
            }

            inventory.RemoveItem(item);
            selectedItem = item;
            SetControlMode(ControlMode.Place);
            
            if (config.sounds.pickupSound)
                soundSource.Play(config.sounds.pickupSound);
            
            // Place mode is already active, so this hovers the item at the (offset) point. A
            // pointer at (3,2) with offset (-1,-1) keeps an item from (2,1) where it was.
            SelectPoint(grid, selectedPoint);
        }
        
        /// <summary>
        /// Floats an item over a panel with no grid under it. Quantity icons are hidden in every
        /// case.
        /// </summary>
        private void HoverItemOnPanel(InventoryItem item, InventoryPanel panel)
        {
            Vector3 nextModelPosition = Vector3.zero;
            Quaternion nextModelRotation = Quaternion.identity;
            RectTransform panelTransform = panel.RectTransform;
            bool hasPosition = false;
            RaycastResult result;
            
            // The pointer ray's hit on the panel gives a pose config.itemHoverHeight along the
            // surface normal, facing along it. If the ray misses, the pose stays unchanged.
            if (usingCursor && panel.TryGetScreenPointToWorld(
                    InputManager.MousePosition, out result))
            {
                nextModelPosition = result.worldPosition + 
                    result.worldNormal * config.itemHoverHeight;
                nextModelRotation = Quaternion.LookRotation(result.worldNormal);
                cursorOffset = Vector2Int.zero;
                hasPosition = true;
            }
            else if (!usingCursor)
            {
                // In keyboard mode the item floats in front of the panel's centre, turned 180
                // degrees like HoverItem does on grids.
                nextModelPosition = panelTransform.position- panelTransform.forward* config.itemHoverHeight;
                nextModelRotation = panelTransform.rotation * Quaternion.Euler(0, 180.0f, 0);
                hasPosition = true;
            }
            
            nextModelRotation *= Quaternion.Euler(0, 0, item.RotationAngle);
            item.SetIconShowFlags(InventoryIconFlags.None);
            item.ApplyShowFlags();

            if (hasPosition)
            {
                SetItemTarget(item, nextModelPosition, nextModelRotation);
            }
        }

        /// <summary>
        /// The drop cell is the point plus the grab offset in cursor mode, clamped to the item's
        /// size. The outcome then depends on how many items the footprint overlaps.
        /// </summary>
        public ItemTransferResult TryPlaceItemOnGrid(InventoryItem item, InventoryGrid grid, Vector2Int point)
        {
            ItemTransferResult result = ItemTransferResult.None;
            Vector2Int placePoint = point;

            if (usingCursor)
            {
                placePoint += cursorOffset;
            }
            
            Vector2Int itemMetrics = new Vector2Int(item.Width, item.Height);
            placePoint = grid.GetClampedPoint(placePoint, itemMetrics);
            
            bool allowItem = grid.AllowItem(item);
            InventoryItem oldItem;
            bool updateCells = false;
            bool doneCell = false;
            int itemCount = grid.FindOverlapItems(placePoint, item,
                out InventoryItem[] itemBuffer);

            if (itemCount > 0)
            {
                for (int i = 0; i < itemCount; i++)
                {
                    oldItem = itemBuffer[i];
                    
                    // With several overlapped items, only stacking is attempted. Each stackable
                    // one is merged into the carried item, and the carried item stays in Place.
                    if (itemCount > 1)
                    {
                        if (item.CanStack(oldItem))
                        {
                            result = StackItem(grid, oldItem, item, out _);
                            updateCells = true;
                        }
                    }
                    else
                    {
                        // StackItem destroys its second argument's source, the item passed first,
                        // when the transfer completes. Here the carried item goes into the grid
                        // item: partial keeps carrying the remainder or its variant, complete
                        // returns to Hover on the grid item.
                        if (oldItem.CanStack(item))
                        {
                            result = StackItem(grid, item, oldItem, out var stackItem);
                            
                            switch (result)
                            {
                                case ItemTransferResult.Partial:
                                    
                                    if (stackItem)
                                    {
                                        SelectItem(grid, stackItem, selectedPoint);
                                    }
                                    
                                    break;
                                
                                case ItemTransferResult.Complete:
                                    SetControlMode(ControlMode.Hover);
                                    SelectItem(grid, oldItem, selectedPoint);
                                    break;
                            }
                        }
                        else if (item.CanStack(oldItem))
                        {
                            // The reverse direction absorbs the grid item into the carried one,
                            // which stays selected in Place.
                            result = StackItem(grid, oldItem, item, out var stackItem);
                            SetControlMode(ControlMode.Place);
                            selectedItem = item;
                            updateCells = true;
                        }
                        else if (oldItem.CanCombine(item))
                        {
                            result = CombineItem(grid, item, oldItem, out var combinedItem);

                            switch (result)
                            {
                                case ItemTransferResult.Partial:
                                    break;
                                
                                case ItemTransferResult.Complete:
                                    SetControlMode(ControlMode.Hover);
                                    SelectItem(grid, combinedItem, selectedPoint);
                                    break;
                            }
                        }
                        else if (CanLoadItem(item, oldItem))
                        {
                            result = LoadItem(grid, item, oldItem);
                            updateCells = true;
                        }
                        else if (allowItem && grid.CanFitShape(item.GridShape))
                        {
                            // The grid item is unequipped and swapped with the carried one, which
                            // becomes the carried item in turn. If the new item lands in an equip
                            // slot it is equipped and selected, and the swapped-out item is kept
                            // at the pointer's grab offset in cursor mode.
                            inventory.UnequipItem(oldItem);

                            //Swap to interchange items
                            SwapItem(grid, item, oldItem);
                            SetHighlight(item, false);
                            SetHighlight(oldItem, true);

                            if (inventory.InEquipSlot(item))
                            {
                                inventory.EquipItem(item);
                                inventory.SelectItem(item);
                            }
                            
                            if (usingCursor)
                            {
                                SelectItem(grid, oldItem, selectedPoint,
                                    GetCursorOffset(grid, oldItem.GridPosition));
                            }
                            else
                            {
                                SelectItem(grid, oldItem, oldItem.GridPosition, Vector2Int.zero);
                            }

                            wasSwapped = true;
                            doneCell = true;
                            result = ItemTransferResult.Complete;
                        }
                    }
                }
            }
            else if (allowItem && grid.CanAddItemAt(item, placePoint))
            {
                PlaceItem(grid, item, placePoint);
                SetControlMode(ControlMode.Hover);
                // Passing null lets SelectPoint in Hover pick up the item just placed under the
                // point.
                SelectItem(grid, null, selectedPoint);
                doneCell = true;
                result = ItemTransferResult.Complete;
            }

            if (result != ItemTransferResult.None)
            {
                // After stacking or loading, the cells are recoloured for whatever is still
                // carried.
                if (updateCells && selectedItem)
                {
                    UpdateSelectionCellState(grid, selectedItem, selectedItem.GridPosition);
                }

                if (config.sounds.placeSound)
                    soundSource.Play(config.sounds.placeSound);

                itemLerp = false;
            }
            
            // Re-equipping follows only a swap or plain placement, and only into an equip grid or
            // for an item unequipped by the pick-up. An item whose last equip grid was an equip
            // grid does not re-equip when dropped into another grid type.
            if ((wasEquipped || grid.GridType == InventoryGridTypeFlags.Equip) && doneCell)
            {
                if (item.LastEquipGridType == InventoryGridTypeFlags.Equip &&
                    grid.GridType != item.LastEquipGridType)
                {
                    wasEquipped = false;
                    return result;
                }

                if (owner.Equipment.ShouldEquip(item))
                {
                    inventory.TryEquipItem(item, true, false);
                    inventory.SelectItem(item);
                }
            }

            wasEquipped = false;
            return result;
        }
        
        /// <summary>
        /// Auto-binding runs first, while placingNewItem still marks the item as new.
        /// </summary>
        private void PlaceItem(InventoryGrid grid, InventoryItem item, Vector2Int point)
        {
            TryAutoBindNewItem(item);
            
            grid.ClearCellState(item);
            grid.PlaceItem(item, point, config.itemPlaceHeight);
            inventory.AddItem(item);
            placingNewItem = false;
        }

        private void SwapItem(InventoryGrid grid, InventoryItem newItem, InventoryItem oldItem)
        {
            TryAutoBindNewItem(newItem);
            
            grid.SwapItem(newItem, oldItem);
            inventory.RemoveItem(oldItem);
            inventory.AddItem(newItem);
            placingNewItem = false;
        }

        /// <summary>
        /// The first item is the source. A complete transfer destroys it. A partial one may replace
        /// the leftover with a variant of its new quantity, which is returned as newItem; otherwise
        /// newItem is null.
        /// </summary>
        private ItemTransferResult StackItem(InventoryGrid grid,
            InventoryItem item, InventoryItem targetItem, out InventoryItem newItem)
        {
            ItemTransferResult result = inventory.TransferQuantity(item, targetItem);

            switch (result)
            {
                case ItemTransferResult.Partial:
                    
                    if (TryCreateVariantItem(grid, item, out newItem))
                    {
                        DestroyItem(grid, item);
                        return result;
                    }
                    
                    break;
                case ItemTransferResult.Complete:
                    DestroyItem(grid, item);
                    break;
            }

            newItem = null;
            return result;
        }

        /// <summary>
        /// Builds the combination result at the target's pose and cell with the summed quantity,
        /// then destroys the target. If the new item kept less than the sum, the rest stays on the
        /// dragged item: 30 plus 20 with 40 kept leaves 10 and a Partial result.
        /// </summary>
        public ItemTransferResult CombineItem(InventoryGrid grid,
            InventoryItem item, InventoryItem targetItem, out InventoryItem combinedItem)
        {
            ItemTransferResult result = ItemTransferResult.None;

            if (item.TryGetCombineItem(targetItem, out var itemTo))
            {
                Vector3 newPosition = targetItem.Transform.position;
                Quaternion newRotation = targetItem.Transform.rotation;
                int newQuantity = item.Quantity + targetItem.Quantity;
                Vector2Int newPoint = targetItem.GridPosition;
                
                combinedItem = CreateItem(itemTo, grid, newPoint, newPosition, newRotation, newQuantity);
                DestroyItem(grid, targetItem);
                int delta = newQuantity - combinedItem.Quantity;

                if (delta > 0)
                {
                    item.SetQuantity(delta);
                    result = ItemTransferResult.Partial;
                }
                else
                {
                    DestroyItem(grid, item);
                    result = ItemTransferResult.Complete;
                }

                // The target's cells were already freed, so the result normally fits where the
                // target was. Otherwise the inventory fits it elsewhere with a message, and a
                // fitted weapon that should be equipped is selected.
                if (grid.CanAddItemAt(combinedItem, newPoint))
                {
                    grid.PlaceItem(combinedItem, newPoint, config.itemPlaceHeight);
                    inventory.AddItem(combinedItem);
                }
                else
                {
                    InventoryOperationFlags operations = InventoryOperationFlags.Message |
                                                         InventoryOperationFlags.Select;
                    
                    inventory.TryAddItem(combinedItem, operations, out var fittedItem);

                    if (fittedItem && fittedItem.Weapon && owner.Equipment.ShouldEquip(fittedItem))
                    {
                        owner.Equipment.SelectWeapon(combinedItem.Weapon as PlayerWeapon);
                    }
                }

                return result;
            }

            combinedItem = null;
            return result;
        }

        /// <summary>
        /// Splits off one item of the type's split type. The amount is capped by SplitCountMax and
        /// the split type's stack size, or by the stack size alone when SplitCountMax is -1. With
        /// 25 held, a max of 10 and a stack of 20, 10 split off and 15 remain.
        /// </summary>
        public ItemTransferResult SplitItem(InventoryGrid grid, InventoryItem item, out InventoryItem splitItem)
        {
            ItemTransferResult result = ItemTransferResult.None;
            Vector2Int point = item.GridPosition;
            int rotation = item.GridVector.rotation;
            
            InventoryItemConfig splitItemType = item.ItemType.SplitItem;
            InventoryItemConfig overrideVariant = null;

            if (splitItemType == null)
            {
                splitItem = null;
                return result;
            }

            int splitMax = item.ItemType.SplitCountMax;
            int stackMax = splitItemType.StackCountMax;
            int cap = splitMax != -1 ? Mathf.Min(splitMax, stackMax) : stackMax;
            int splitQuantity = Mathf.Min(item.Quantity, cap);

            if (item.HasVariants)
            {
                if (splitItemType.TryGetVariant(splitQuantity, out overrideVariant))
                    splitItemType = overrideVariant;
            }
            
            // The new item is placed at the pointer cell or selectedPoint, not beside the source.
            splitItem = CreateItem(splitItemType, grid, splitQuantity);
            
            if (splitQuantity >= item.Quantity)
            {
                DestroyItem(grid, item);
                result = ItemTransferResult.Complete;
            }
            else 
            {
                item.ModifyQuantity(-splitQuantity);

                // A remainder whose quantity calls for another variant is rebuilt as that variant
                // at the same cell and rotation and re-added to the inventory.
                if (TryCreateVariantItem(grid, item, out var variantItem))
                {
                    variantItem.SetQuantity(item.Quantity);
                    DestroyItem(grid, item);
                    grid.PlaceItem(variantItem, point, rotation, config.itemPlaceHeight);
                    inventory.AddItem(variantItem);
                }

                result = ItemTransferResult.Partial;
            }
            
            return result;
        }

        /// <summary>
        /// True only for a weapon whose type accepts this ammo and which holds less of it than its
        /// maximum.
        /// </summary>
        private bool CanLoadItem(InventoryItem item, InventoryItem targetItem)
        {
            return targetItem.ItemGroup == ItemGroups.Weapons &&
                   targetItem.ItemType.Weapon &&
                   targetItem.ItemType.Weapon.IsValidAmmoType(item) &&
                   targetItem.GetLoadedQuantityOfType(item) < targetItem.LoadedCountMax;
        }

        public ItemTransferResult LoadItem(
            InventoryGrid grid, InventoryItem item, InventoryItem targetItem)
        {
            ItemTransferResult result = ItemTransferResult.None;
            InventoryItem droppedMagazine = null;
            int amount = 0;
            InventoryItemConfig loadedType = targetItem.LoadedItemType;
            bool weaponEquipped = targetItem.IsEquipped;
            bool topUpLoaded = false;
            
            // Ammo that stacks with, or is a variant of, the loaded type tops up the free space.
            // With a max of 12, 8 loaded and 10 carried, 4 are loaded and 6 remain.
            if (targetItem.LoadedQuantity > 0 && loadedType)
            {
               if (loadedType.CanStack(item) || loadedType.IsVariant(item))
               {
                  amount = Mathf.Min(item.Quantity, targetItem.LoadedCountSpace);
                  topUpLoaded = true;
               }
            }

            if (!topUpLoaded)
            {
                // Otherwise the weapon is refilled up to its maximum. Different loaded ammo is
                // ejected first as a new item, using the variant that matches the ejected count.
                amount = Mathf.Min(item.Quantity, targetItem.LoadedCountMax);
            
                if (targetItem.LoadedQuantity > 0 && loadedType && loadedType != item.ItemType)
                {
                    InventoryItemConfig overrideVariant = null;
                    
                    if (loadedType.HasVariants &&
                        loadedType.TryGetVariant(targetItem.LoadedQuantity, out overrideVariant))
                    {
                        loadedType = overrideVariant;
                    }

                    // The ejected item gets the old loaded count as its quantity, and that count
                    // is taken out of the weapon.
                    droppedMagazine = CreateItem(loadedType, grid, targetItem.LoadedQuantity);
                    targetItem.ModifyLoadedQuantity(-droppedMagazine.Quantity);
                }

                targetItem.SetLoadedType(item.ItemType);

            }
            
            result = amount >= item.Quantity ? 
                ItemTransferResult.Complete : ItemTransferResult.Partial;

            // An equipped weapon entity is synced to the new ammo type and count.
            targetItem.ModifyLoadedQuantity(amount);

            if (weaponEquipped && targetItem.ItemGroup == ItemGroups.Weapons)
            {
                WeaponEntity weapon = targetItem.Weapon;

                if (weapon)
                {
                    if (weapon.LoadedAmmoType != item)
                    {
                        weapon.SetLoadedAmmoType(item.ItemType, true, false);
                    }

                    weapon.SetLoadedAmmoCount(targetItem.LoadedQuantity, true, false);
                }
            }
            
            switch (result)
            {
                case ItemTransferResult.Partial:
                    
                    // The partially used ammo may become the variant for its new quantity and
                    // remains carried. An ejected item is fitted into the inventory automatically.
                    item.ModifyQuantity(-amount);

                    if (TryCreateVariantItem(grid, item, out var variantItem))
                    {
                        DestroyItem(grid, item);
                        SetControlMode(ControlMode.Place);
                        SelectItem(grid, variantItem, selectedPoint);
                    }

                    if (droppedMagazine)
                    {
                        inventory.TryAddItem(droppedMagazine, InventoryOperationFlags.Fit |
                                                              InventoryOperationFlags.Select);
                    }
                    
                    break;
                
                case ItemTransferResult.Complete:
                    
                    DestroyItem(grid, item);

                    // When all ammo went in and something was ejected, the ejected item becomes
                    // the carried item. Otherwise control returns to Hover on the weapon.
                    if (droppedMagazine)
                    {
                        droppedMagazine.SetShowFlags(grid.ShowFlags);
                        droppedMagazine.ApplyShowFlags();
                        SetControlMode(ControlMode.Place);
                        SelectItem(grid, droppedMagazine, selectedPoint);
                        return result;
                    }

                    SetControlMode(ControlMode.Hover);
                    SelectItem(grid, targetItem, selectedPoint);
                    
                    break;
            }

            return result;
        }

        /// <summary>
        /// Empties a weapon into a new ammo item of the loaded type, using the variant for the
        /// count. The new item is placed at the pointer cell or selectedPoint. An equipped player
        /// weapon linked to this item loses the same count, and the item's counter is refreshed.
        /// </summary>
        private ItemTransferResult UnloadItem(InventoryGrid grid,
            InventoryItem item, out InventoryItem unloadedItem)
        {
            ItemTransferResult result = ItemTransferResult.None;
            int loadedQuantity = item.LoadedQuantity;

            if (loadedQuantity == 0)
            {
                unloadedItem = null;
                return result;
            }
            
            InventoryItemConfig ammoItemType = item.LoadedItemType;

            if (ammoItemType)
            {
                SoundAsset magazineSound = item.ItemType.UnloadSound;
                InventoryItemConfig overrideVariant = null;
                
                if (ammoItemType.HasVariants &&
                    ammoItemType.TryGetVariant(loadedQuantity, out overrideVariant))
                {
                    ammoItemType = overrideVariant;
                }

                unloadedItem = CreateItem(
                    ammoItemType, grid, loadedQuantity);

                item.ModifyLoadedQuantity(-unloadedItem.Quantity);

                if (item.Weapon)
                {
                    PlayerWeapon ownerWeapon = item.Weapon as PlayerWeapon;

                    if (ownerWeapon.IsEquipped && ownerWeapon.LinkedItem == item)
                    {
                        ownerWeapon.ModifyLoadedAmmo( -unloadedItem.Quantity);
                    }
                }
                
                if (item.Counter)
                {
                    item.Counter.SetValue(item.LoadedQuantity);
                }
                
                result = ItemTransferResult.Complete;
                return result;
            }

            unloadedItem = null;
            return result;
        }

        /// <summary>
        /// Turns an item straight into a carried world object. It is removed from the inventory,
        /// the owner's selection and its grid. The inventory then closes.
        /// </summary>
        public void CarryItem(InventoryItem item)
        {
            var pickup = item.ConvertToPickup();
            inventory.RemoveItem(item);

            if (HasOwner)
            {
                owner.Equipment.ClearItemSelect(item);
            }
                
            InventoryGrid grid = item.ItemGrid;
                
            if (grid)
            {
                grid.RemoveItem(item);
                grid.ClearGridPoints(item);
                grid.ClearCellState(item);
            }
                
            if (pickup.TryGetComponent<PhysicsBehaviour>(out var physics))
            {
                owner.Interact.SetNextCarry(physics, config.itemHoldDelay);
            }

            CloseWindows();
            owner.Equipment.CloseInventory();
        }

        /// <summary>
        /// Casts from the drop point toward the goal and a bit beyond: a 2 m gap with
        /// config.drop.checkRadius 0.25 casts 2.25 m. Any hit on config.drop.blockLayer makes the
        /// point invalid, including obstacles just past it.
        /// </summary>
        private bool IsValidPlacePoint(Vector3 origin, Vector3 goal)
        {
            float radius = config.drop.checkRadius;
            Vector3 dir = (goal - origin).normalized;
            float dist = Vector3.Distance(origin, goal) + radius;

            if (!UnityEngine.Physics.Raycast(origin, dir, out placementHit,
                    dist, (int) config.drop.blockLayer))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a replacement when the quantity now calls for a different variant type. It copies
        /// the item's pose, cell and quantity. The caller destroys the old item.
        /// </summary>
        private bool TryCreateVariantItem(InventoryGrid grid,
            InventoryItem item, out InventoryItem variantItem)
        {
            bool result = false;

            if (item.HasVariants &&
                item.ItemType.TryGetVariant(item.Quantity, out var variant) &&
                variant != item.ItemType)
            {
                Vector3 position = item.Transform.position;
                Quaternion rotation = item.Transform.rotation;
                Vector2Int point = item.GridPosition;
                int quantity = item.Quantity;

                variantItem = CreateItem(variant, grid, point, position, rotation, quantity);
                result = true;
            }
            else
            {
                variantItem = null;
            }

            return result;
        }
        
        /// <summary>
        /// Unsubscribes itself, so one drop triggers it once, and returns to Hover.
        /// </summary>
        private void OnPlaceItemInWorld()
        {
            if (owner)
                owner.Interact.OnPlace -= OnPlaceItemInWorld;
                
            SetControlMode(ControlMode.Hover);
        }

        /// <summary>
        /// Only items entering the inventory are auto-bound. Items with AutoBind take any free
        /// shortcut; the others are bound by matching item type.
        /// </summary>
        private void TryAutoBindNewItem(InventoryItem item)
        {
            if (item.CanBindShortcut && placingNewItem)
            {
                if (item.AutoBind)
                {
                    inventory.TryBindToAvailableShortcut(item);
                }
                else
                {
                    inventory.TryBindItemByItemType(item);
                }
            }
        }
        
        /// <summary>
        /// Takes the item off the grid and clears its cells when a grid is given. It then removes
        /// its shortcuts and owner selection before the inventory destroys it.
        /// </summary>
        public void DestroyItem(InventoryGrid grid, InventoryItem item)
        {
            if (grid)
            {
                if (grid.ContainsItem(item))
                {
                    grid.ClearGridPoints(item);
                    grid.RemoveItem(item);
                }
                
                grid.ClearCellState(item);
            }

            if (item.CanBindShortcut)
            {
                inventory.ClearShortcuts(item);
            }

            if (HasOwner)
            {
                owner.Equipment.ClearItemSelect(item);
            }

            inventory.DestroyItem(item);
        }

        /// <summary>
        /// Creates each window type once from its config prefab and caches it. Examine windows get
        /// the owner's UI camera. Opening an examine or journal window switches to Examine mode.
        /// </summary>
        public InventoryWindow OpenWindow(WindowTypes windowType, InventoryItem item)
        {
            InventoryWindow window = null;
            InventoryWindow windowPrefab = null;
            Vector3 offset = Vector3.zero;
            Camera camera = targetCamera;
            ControlMode nextMode = controlMode;

            if (!windows.TryGetValue(windowType, out window))
            {
                switch (windowType)
                {
                    case WindowTypes.Action:
                        windowPrefab = config.actionWindowPrefab;
                        offset = config.actionWindowOffset;
                        break;

                    case WindowTypes.Examine:
                        windowPrefab = config.examineWindowPrefab;
                        offset = config.examineWindowOffset;
                        camera = owner.Camera.cameras.uiCamera;
                        break;
                }

                window = UIManager.CreateWindow<InventoryWindow>(windowPrefab);
                window.Inventory = inventory;
                window.Controller = this;
                window.SetTargetCamera(camera);
                windowList.Add(window);
                windows[windowType] = window;
            }

            window.OpenWindow();

            switch (windowType)
            {
                case WindowTypes.Examine:
                    nextMode = ControlMode.Examine;

                    if (window is ItemExamineWindow examineWindow)
                    {
                        // The examined item is set as the target only when its examine group is
                        // None or the filter matched no items.
                        examineWindow.SetItemFilter(item.ItemType.ExamineGroup);
                        if (examineWindow.ItemFilter == ItemGroups.None ||
                            examineWindow.ItemCount <= 0)
                            window.SetTargetItem(item);
                    }

                    break;

                case WindowTypes.Journal:
                    nextMode = ControlMode.Examine;
                    break;
            }

            if (controlMode != nextMode)
                SetControlMode(nextMode);

            return window;
        }
        
        /// <summary>
        /// Places the action window next to the item's centre cell. On grids with a dynamic anchor,
        /// the corner is chosen by the quadrant of that cell so the window opens toward the grid
        /// centre.
        /// </summary>
        public ItemActionWindow OpenActionWindow(InventoryItem item)
        {
            InventoryGrid grid = item.ItemGrid;

            OrdinalDirection anchor = OrdinalDirection.BottomRight;
            CardinalDirection verticalAnchor = CardinalDirection.Up;
            // On a 6x4 grid the centre is (3,2). A 1x1 item at (4,0) has x at least 3 and y below
            // 2, so the anchor becomes UpperLeft and the window shifts left by its width.
            Vector2Int point = item.GridPosition + new Vector2Int(
                item.Width / 2, item.Height / 2);
            Vector2 gridCenter = new Vector2(
                grid.Width / 2, grid.Height / 2);
            Vector2Int cell = Vector2Int.zero;
            InventoryCell inventoryCell = null;
            Vector3 position = Vector3.zero;
            Vector3 offset = new Vector3(
                config.actionWindowOffset.x, config.actionWindowOffset.y, 0);
            Quaternion rotation = activePanel.RectTransform.rotation;
            bool isLargeItem = false;

            if (actionWindow == null)
            {
                actionWindow = UIManager.CreateWindow<ItemActionWindow>(
                    config.actionWindowPrefab, position, rotation, activePanel.RectTransform);
                actionWindow.Canvas.worldCamera = grid.Canvas.worldCamera;
                actionWindow.Inventory = inventory;
                actionWindow.Controller = this;
            }
            else
            {
                actionWindow.RectTransform.SetParent(activePanel.RectTransform);
            }

            if (grid.DynamicWindowAnchor)
            {
                // Items as wide or as tall as the grid use a single side instead. Full width
                // chooses by the cell's row, full height chooses by its column.
                if (item.Width >= grid.Width || item.Height >= grid.Height)
                {
                    isLargeItem = true;

                    if (item.Width >= grid.Width)
                    {
                        if(point.y >= gridCenter.y)
                        {
                            verticalAnchor = CardinalDirection.Up;
                        }
                        else
                        {
                            verticalAnchor = CardinalDirection.Down;
                        }
                    }
                    else
                    {
                        if (point.x >= gridCenter.x)
                        {
                            verticalAnchor = CardinalDirection.Left;
                        }
                        else
                        {
                            verticalAnchor = CardinalDirection.Right;
                        }
                    }
                }
                else if (point.x >= gridCenter.x && point.y >= gridCenter.y)
                {
                    anchor = OrdinalDirection.BottomLeft;
                }
                else if (point.x < gridCenter.x && point.y >= gridCenter.y)
                {
                    anchor = OrdinalDirection.BottomRight;
                }
                else if (point.x < gridCenter.x && point.y < gridCenter.y)
                {
                    anchor = OrdinalDirection.UpperRight;
                }
                else if (point.x >= gridCenter.x && point.y < gridCenter.y)
                {
                    anchor = OrdinalDirection.UpperLeft;
                }
            }
            else
            {
                anchor = grid.WindowAnchor;
            }
            
            if (isLargeItem)
            {
                switch (verticalAnchor)
                {
                    case CardinalDirection.Up:
                        offset = new Vector3(0, 0, 0);
                        break;
                    
                    case CardinalDirection.Down:
                        offset = new Vector3(0, -actionWindow.RectTransform.sizeDelta.y, 0);
                        break;
                    
                    case CardinalDirection.Right:
                        offset = new Vector3(config.actionWindowOffset.x, 0, 0);
                        break;
                    
                    case CardinalDirection.Left:
                        offset = new Vector3(-actionWindow.Size.x - config.actionWindowOffset.x, 0, 0);
                        break;
                    
                    default:
                        offset = new Vector3(0, 0, 0);
                        break;
                }
            }
            else
            {
                switch (anchor)
                {
                    case OrdinalDirection.UpperRight:
                        offset = new Vector3(
                            config.actionWindowOffset.x, -actionWindow.RectTransform.sizeDelta.y, 0);
                        break;

                    case OrdinalDirection.BottomRight:
                        offset = new Vector3(config.actionWindowOffset.x, 0, 0);
                        break;

                    case OrdinalDirection.BottomLeft:
                        offset = new Vector3(-actionWindow.Size.x - config.actionWindowOffset.x, 0, 0);
                        break;

                    case OrdinalDirection.UpperLeft:
                        offset = new Vector3(-actionWindow.Size.x - config.actionWindowOffset.x,
                            -actionWindow.RectTransform.sizeDelta.y, 0);
                        break;

                    default:
                        offset = new Vector3(0, 0, -config.actionWindowOffset.z);
                        break;
                }
            }

            // The depth offset is applied after the switch, so every case ends at the same
            // distance in front of the panel.
            offset.z = -config.actionWindowOffset.z;

            // Equip grids always anchor at cell (0,0). Other grids use the item's coordinate for
            // the chosen corner or side.
            if (grid.GridType == InventoryGridTypeFlags.Equip)
            {
                cell = Vector2Int.zero;
            }
            else
            {
                cell = isLargeItem ? item.GetCoordinate(verticalAnchor) : item.GetCoordinate(anchor);
            }
            
            inventoryCell = grid.GetCell(cell);
            position = isLargeItem ?
                inventoryCell.GetPoint(verticalAnchor, offset) : inventoryCell.GetCorner(anchor, offset);
                
            actionWindow.RectTransform.SetPositionAndRotation(position, rotation);
            
            if (!actionWindow.IsOpen)
            {
                actionWindow.OpenWindow();
            }

            // Reopening on the same item only refreshes the button list.
            if (actionWindow.TargetItem != item)
            {
                actionWindow.SetTargetItem(item);
            }
            else
            {
                actionWindow.UpdateButtonList();
            }

            soundSource.Play(config.sounds.windowSound);
            SetControlMode(ControlMode.Interact);
            UsingActionWindow = true;
            return actionWindow;
        }
        
        /// <summary>
        /// Applies one action to an item. Equip, Use, Unload, Split and Drop first close the action
        /// window, while Examine replaces it with the examine window. Unload and Split leave a new
        /// item that becomes the carried one.
        /// </summary>
        public void ApplyAction(
            InventoryItem item, ItemActionFlags action)
        {
            ItemTransferResult result = ItemTransferResult.None;
            InventoryItem newItem = null;
            InventoryItemConfig itemConfig = item.ItemType;
            InventoryGrid itemGrid = item.ItemGrid;
            Vector2Int point = item.GridPosition;
            Vector2 cursorPoint = InputManager.MousePosition;
            bool playSelectSound = true;
            
            switch (action)
            {
                case ItemActionFlags.Equip:

                    CloseWindow(actionWindow);
                    UsingActionWindow = false;
                    
                    // Equipped items are unequipped unless they are Required. Otherwise an equip
                    // is attempted with a message, weapon handling and selection.
                    if (item.IsEquipped)
                    {
                        if (item.EquipType != InventoryItemEquipFlags.Required)
                        {
                            inventory.UnequipItem(item, InventoryOperationFlags.Select, false);
                        }
                    }
                    else
                    {
                        inventory.TryEquipItem(item, true,
                            InventoryOperationFlags.Message | InventoryOperationFlags.Weapon |
                            InventoryOperationFlags.Select);
                    }

                    SetControlMode(ControlMode.Hover);
                    
                    if (usingCursor)
                    {
                        if (cursorPanel && cursorGrid)
                            SelectPoint(selectedPoint);
                    }
                    else
                    {
                        SelectPoint(itemGrid, point);
                    }
                    
                    soundSource.Play(item.ItemType.EquipSound);
                    
                    playSelectSound = false;
                    break;

                case ItemActionFlags.Draw:
                    inventory.DrawItem(item);
                    break;
                
                case ItemActionFlags.Use:
                   
                    inventory.UseItem(item);

                    // A used-up item is destroyed. With luggage open, the same cell is reselected
                    // and input pauses for the item type's UseInputCooldown.
                    if (item.Quantity <= 0)
                    {
                        CloseWindow(actionWindow);
                        UsingActionWindow = false;
                        DestroyItem(itemGrid, item);
                        ClearSelect();
                        
                        if (owner.Equipment.IsLuggageOpen)
                        {
                            SetControlMode(ControlMode.Hover);
                            SelectPoint(itemGrid, selectedPoint);
                            
                            delayTimer = itemConfig.UseInputCooldown;
                        }
                    }

                    playSelectSound = false;
                    break;

                case ItemActionFlags.Examine:

                    CloseWindow(actionWindow);
                    OpenWindow(WindowTypes.Examine, item);
                    
                    break;
                
                case ItemActionFlags.Unload:
                    
                    CloseWindow(actionWindow);
                    UsingActionWindow = false;
                    itemGrid.ClearCellState();
                    result = UnloadItem(itemGrid, item, out newItem);
                    soundSource.Play(itemConfig.UnloadSound);
                    placingNewItem = true;
                    playSelectSound = false;
                    break;
                
                case ItemActionFlags.Split:
                    
                    CloseWindow(actionWindow);
                    UsingActionWindow = false;
                    itemGrid.ClearCellState();
                    result = SplitItem(itemGrid, item, out newItem);
                    soundSource.Play(itemConfig.SplitSound);
                    placingNewItem = true;
                    playSelectSound = false;
                    break;

                case ItemActionFlags.Drop:
                    
                    CloseWindow(actionWindow);
                    UsingActionWindow = false;
                    ConvertItemToPickup(item, PlaceOptions.Drop);
                    
                    // After dropping, the cell under the pointer, or the item's old cell in
                    // keyboard mode, is reselected.
                    if (usingCursor)
                    {
                        if (cursorGrid)
                        {
                            Vector2Int cursorPoint2 = cursorGrid.ScreenPositionToGrid(cursorPoint);
                            cursorOffset = Vector2Int.zero;
                            SelectPoint(cursorPoint2);
                        }
                    }
                    else if (TryFindActiveGrid(out activeGrid))
                    {
                        SelectPoint(activeGrid, point);
                    }

                    SetControlMode(ControlMode.Hover);
                    
                    break;
            }

            // The new item from Unload or Split is carried in Place mode. With the pointer off
            // every panel it goes straight into the world.
            if (newItem != null)
            {
                switch (result)
                {
                    case ItemTransferResult.Partial:
                    case ItemTransferResult.Complete:
                        SetHighlight(item, false);
                        SetControlMode(ControlMode.Place);
                        selectedItem = newItem;

                        if (usingCursor)
                        {
                            if (cursorPanel)
                            {
                                cursorOffset = Vector2Int.zero;
                                SelectPoint(itemGrid, selectedPoint);
                            }
                            else
                            {
                                ConvertItemToPickup(newItem, PlaceOptions.Place);
                            }
                        }
                        else
                        {
                            SelectPoint(itemGrid, point);
                        }
                        
                        break;

                    case ItemTransferResult.None:
                        SetControlMode(ControlMode.Hover);
                        break;
                }
            }
            
            // Only Draw, Examine and Drop keep the generic select sound; the other actions play
            // their own sound or none.
            if (playSelectSound)
                soundSource.Play(config.sounds.selectSound);
        }

        public void CloseWindow(WindowTypes windowType)
        {
            if (windows.TryGetValue(windowType, out var window))
            {
                CloseWindow(window);
            }
        }
        
        /// <summary>
        /// Closed or missing windows are ignored. In cursor mode every grid highlight is cleared
        /// and the cell under the pointer is reselected before the window closes and ClosedWindow
        /// fires.
        /// </summary>
        public void CloseWindow(InventoryWindow window)
        {
            if (window == null || !window.IsOpen)
                return;

            if (owner.Equipment.IsLuggageOpen)
            {
                SetControlMode(ControlMode.Hover);
            }

            if (usingCursor)
            {
                inventory.ClearGridCellState();

                if (TryFindActiveGrid(out activeGrid))
                {
                    Vector2 cursorPosition = InputManager.MousePosition;
                    Vector2Int point = activeGrid.ScreenPositionToGrid(cursorPosition);
                    cursorOffset = Vector2Int.zero;
                    SelectPoint(activeGrid, point);
                }
            }
            
            window.CloseWindow();
            ClosedWindow?.Invoke();
        }

        public void CloseWindows()
        {
            // The action window is closed directly, so it skips the reselect and the ClosedWindow
            // event. The cached windows go through CloseWindow.
            if (actionWindow && actionWindow.IsOpen)
            {
                actionWindow.CloseWindow();
                UsingActionWindow = false;
            }

            int len = windowList.Count;
            for (int i = 0; i < len; i++)
            {
                if(windowList[i].IsOpen)
                    CloseWindow(windowList[i]);
            }
        }
    }
}
