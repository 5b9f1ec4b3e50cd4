/*
 * Drives an openable luggage case whose shelf shows either the equipment or the storage inventory
 * panel. Open turns on controller rendering, shows the panel for the current mode as a model only
 * and starts the animator and the shelf. The shelf calls OnRotateComplete after opening and after
 * every flip. That callback marks the case open, hides the previous panel, fully shows and enables
 * the next one and restores the cursor point saved for that mode. Close hides the panel and closes
 * the shelf, and rendering is switched off only when the shelf reports it has closed.
 */
using Elnevel.Animation;
using Elnevel.FX;
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel.Entity.Items
{
    public class LuggageCase : GameLoopComponent
    {
        [SerializeField]
        private PlayerInventory inventory;

        [SerializeField]
        private InventoryController controller;

        [SerializeField]
        private Animator animator;

        [SerializeField]
        private GameObject model;

        [SerializeField]
        private LuggageCaseShelf shelf;

        [SerializeField]
        private WaterSettings water;

        [SerializeField]
        private SoundSource soundSource;

        [SerializeField]
        private SoundAsset openSound;

        [SerializeField]
        private SoundAsset closeSound;

        /// <summary>
        /// True from Open until the shelf's first completion callback; isOpen is set in that
        /// callback, not in Open.
        /// </summary>
        private bool isOpen;

        private bool isOpening;

        private float bobTimer;

        private float scrollTimer;

        /// <summary>
        /// Holds controller.SelectedPoint saved when leaving Equipment mode, handed back through
        /// controller.NextPoint when the shelf returns to it; zero until the first flip away.
        /// </summary>
        private Vector2Int equipmentPoint;

        private Vector2Int storagePoint;

        private const float rotateAmount = 180.0f;

        private TransformAnimation shelfAnimation; 

        /// <summary>
        /// Starts at Storage. Its integer value is also passed to the shelf as the face state,
        /// whose parity picks the flip: Equipment (0) is even and gives a 180 degree flip, Storage
        /// (1) gives 0.
        /// </summary>
        private ShelfMode shelfMode = ShelfMode.Storage;

        private ShelfMode shelfOpenState;

        /// <summary>
        /// Only its length is read, as the wrap point in FlipNextShelfMode.
        /// </summary>
        private ShelfMode[] ShelfModeOrder = new ShelfMode[] {
            ShelfMode.Equipment,
            ShelfMode.Storage   
        };

        /// <summary>
        /// Holds the panel hidden on the last flip; it is cleared to no flags when the rotation
        /// completes.
        /// </summary>
        private InventoryPanel lastPanel;
        /// <summary>
        /// Set by Open or TurnToShelfMode and fully shown once the shelf finishes moving.
        /// </summary>
        private InventoryPanel nextPanel;
        /// <summary>
        /// Looked up once in Start; stays null if the controller has no Placement panel, and every
        /// use checks for that.
        /// </summary>
        private InventoryPanel placementPanel;

        private Transform cameraTr;

        private Camera targetCamera;

        private static int openAnimId = Animator.StringToHash("Opened");

        private static int instantAnimId = Animator.StringToHash("Instant");

        public bool IsOpen => isOpen;

        public bool InWater { get; set; }

        /// <summary>
        /// Counts the shelf's own open, close and flip animations, so the case stays awake while
        /// any of them runs.
        /// </summary>
        public bool InAnimation => isOpening || shelf.IsRotating || shelf.IsAnimating;

        public bool CanFlipShelf => controller.CanControl && !controller.InDelay && !shelf.IsRotating;

        public ShelfMode ActiveShelfMode => shelfMode;

        public PlayerInventory Inventory => inventory;

        public GameObject Model => model;

        public Vector3 ViewCenterTarget => shelf.ViewTarget;

        public Transform Transform => tr;

        protected override void OnInitialize()
        {
            base.OnInitialize();
            animator = GetComponentInChildren<Animator>();
        }

        private void Start()
        {
            if (controller)
            {
                controller.TryFindPanel(InventoryPanelTypes.Placement, out placementPanel);
            }
        }

        /// <summary>
        /// The case bobs on local Y as bobHeight * sin(bobTimer), with X and Z pinned to zero. With
        /// bobHeight 0.25 the offset peaks at 0.25 when bobTimer reaches about 1.57 seconds, and
        /// one cycle takes about 6.28 seconds.
        /// </summary>
        protected override void OnUpdate(float deltaTime)
        {
            if (InWater && water.allowBob)
            {
                bobTimer += deltaTime;
                float offset = water.bobHeight * Mathf.Sin(bobTimer);
                Vector3 position = tr.localPosition;
                position.x = 0.0f;
                position.y = offset;
                position.z = 0.0f;
                tr.localPosition = position;
            }
        }

        /// <summary>
        /// The case sleeps only when it is not animating, not bobbing and not open.
        /// </summary>
        protected override bool ShouldSleep()
        {
            if (InAnimation)
                return false;
            if (InWater && water.allowBob)
                return false;
            if (isOpen)
                return false;
            return true;
        }

        public void SetTargetCamera(Camera camera)
        {
            this.targetCamera = camera;
            this.cameraTr = camera ? camera.GetComponent<Transform>() : null;
            if (controller)
            {
                controller.SetTargetCamera(camera);
            }
        }

        public void OnStartPlace()
        {
            if (soundSource && openSound)
            {
                soundSource.Play(openSound);
            }
        }

        public void OnPlacedOnFloor()
        {
            if (InWater && water.splashFX)
            {
                water.splashFX.Play();
            }
        }

        /// <summary>
        /// Set the target camera first, because its transform becomes the shelf's face target and
        /// the shelf reads that target's position every frame while opening.
        /// </summary>
        public void Open()
        {
            controller.SetRendering(true);
            // Show active panel.
            var activePanelType = shelfMode switch
            {
                ShelfMode.Equipment => InventoryPanelTypes.Equipment,
                ShelfMode.Storage => InventoryPanelTypes.Storage,
                _ => InventoryPanelTypes.Storage
            };
            if (controller.TryFindPanel(activePanelType, out nextPanel))
            {
                nextPanel.gameObject.SetActive(true);
                // Only Model is passed, so InventoryPanel hides the grids at once; they appear
                // with a fade when OnRotateComplete applies All.
                nextPanel.SetShowFlags(InventoryShowFlags.Model, true);
                controller.ActivePanel = nextPanel;
            }
            animator.SetBool(openAnimId, true);
            shelf.Open(cameraTr, (int)shelfMode, OnRotateComplete);
            isOpening = true;
            controller.SetHoverMode();
            // Wake up.
            Wake();
        }

        /// <summary>
        /// Serves both the first open and every later flip; isOpening tells the first case apart,
        /// so isOpen is set only once per Open.
        /// </summary>
        private void OnRotateComplete()
        {
            if (isOpening)
            {
                shelfOpenState = shelfMode;
                isOpening = false;
                isOpen = true;
            }

            // Determine point.
            Vector2Int nextPoint = Vector2Int.zero;
            switch (shelfMode)
            {
                case ShelfMode.Equipment:
                    nextPoint = equipmentPoint;
                    break;
                case ShelfMode.Storage:
                    nextPoint = storagePoint;
                    break;
                default:
                    break;
            }

            // Deactivate other inventories.
            if (lastPanel)
            {
                // The previous panel is cleared instantly, while the new one below fades in.
                lastPanel.SetShowFlags(InventoryShowFlags.None, true);
            }
            if (nextPanel)
            {
                nextPanel.gameObject.SetActive(true);
                if (!nextPanel.IsOpen)
                    nextPanel.OpenWindow();
                nextPanel.SetShowFlags(InventoryShowFlags.All, false);
                nextPanel.SetRaycasting(true);
                controller.ActivePanel = nextPanel;
                controller.NextPoint = nextPoint;
                // The point, focus and placement state are set up before ApplyNextSelectedItem
                // runs.
                controller.StopFocus();

                // Deactivate placement.
                if (placementPanel)
                {
                    placementPanel.CloseWindow();
                }

                // Activate next item.
                controller.ApplyNextSelectedItem();
            }
        }

        /// <summary>
        /// Steps to the next mode and wraps around. From Storage (1), 2 is past the last index 1,
        /// so the result is Equipment (0); from Equipment it goes to Storage. direction only sets
        /// which way the shelf spins.
        /// </summary>
        public void FlipNextShelfMode(int direction)
        {
            int order = (int)shelfMode;
            order++;
            if (order > ShelfModeOrder.Length - 1)
            {
                order = 0;
            }
            TurnToShelfMode((ShelfMode)order, direction);
        }
        
        /// <summary>
        /// When the mode is unchanged, nothing is hidden or rotated, and only the assignment at the
        /// end runs.
        /// </summary>
        private void TurnToShelfMode(ShelfMode mode, int direction)
        {
            if (shelfMode != mode)
            {
                // Close browsing.
                controller.CloseWindows();
                // Store cursor position.
                switch (shelfMode)
                {
                    case ShelfMode.Equipment:
                        equipmentPoint = controller.SelectedPoint;
                        break;
                    case ShelfMode.Storage:
                        storagePoint = controller.SelectedPoint;
                        break;
                    default:
                        break;
                }
                // Hide current inventory model.
                var activePanel = controller.ActivePanel;
                // The placement panel is focused before the active panel is taken out of
                // raycasting and cursor tracking.
                if (placementPanel)
                {
                    controller.FocusPanel(placementPanel);
                }
                if (activePanel)
                {
                    activePanel.SetShowFlags(InventoryShowFlags.Model, true);
                    activePanel.SetRaycasting(false);
                    // Kept so OnRotateComplete can clear it after the shelf has turned.
                    lastPanel = activePanel;
                    controller.RemoveCursorPanel(activePanel, false);
                    controller.ClearActiveGrid();
                }
                // Show next inventory model.
                var activePanelType = mode switch
                {
                    ShelfMode.Equipment => InventoryPanelTypes.Equipment,
                    ShelfMode.Storage => InventoryPanelTypes.Storage,
                    _ => InventoryPanelTypes.Storage
                };
                if (controller.TryFindPanel(activePanelType, out nextPanel))
                {
                    nextPanel.gameObject.SetActive(true);
                    nextPanel.SetShowFlags(InventoryShowFlags.Model, true);
                }
                // Rotate shelf.
                shelf.Rotate(direction, (int)mode, OnRotateComplete);
            }
            shelfMode = mode;
        }

        /// <summary>
        /// Sets the animator and flag directly, with no shelf motion, panel changes or sound.
        /// </summary>
        public void SetOpened(bool isOpen, bool instant)
        {
            animator.SetBool(openAnimId, isOpen);
            this.isOpen = isOpen;
        }

        /// <summary>
        /// isOpen turns false at once, but controller rendering stays on until the shelf calls
        /// OnClosed.
        /// </summary>
        public void Close()
        {
            animator.SetBool(openAnimId, false);
            if (controller.ActivePanel)
            {
                controller.ActivePanel.SetShowFlags(InventoryShowFlags.Model, true);
            }
            controller.ClearSelect();
            controller.CloseWindows();
            shelf.Close(OnClosed);
            if (soundSource && closeSound)
            {
                soundSource.Play(closeSound);
            }
            this.isOpen = false;
        }

        private void OnClosed()
        {
            controller.SetRendering(false);
        }

        /// <summary>
        /// Only splashFX, allowBob and bobHeight are read by this class.
        /// </summary>
        [System.Serializable]
        public class WaterSettings
        {
            public FXSystem splashFX;
            public bool allowBob = true;
            public float bobSpeed = 1.0f;
            public float bobHeight = 0.25f;
        }

        /// <summary>
        /// The integer values double as the wrap index in FlipNextShelfMode and as the shelf's face
        /// state.
        /// </summary>
        public enum ShelfMode
        {
            Equipment,
            Storage,
        }
    }
}
