/*
 * A UI window that holds the inventory grids found under it. It sends camera and show-flag changes
 * on to each grid and tells the owning inventory's controller when the pointer enters or leaves.
 * It can also raycast a screen position against its background image. Awake caches the raycaster,
 * the event system and the grid list, and the raycast and targeting members depend on them. The
 * cursor flag is cleared both on close and when raycasting is turned off, so it does not stay true
 * once the panel stops taking pointer hits.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections.Generic;
using Elnevel.UI;

namespace Elnevel.Entity.Items
{
    /// <summary>
    /// Awake fetches this raycaster, and IsTargetable and TryGetScreenPointToWorld use it without a
    /// null check, so the attribute keeps one on the object.
    /// </summary>
    [RequireComponent(typeof(GraphicRaycaster))]
    public class InventoryPanel : UIWindow, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField]
        private PlayerInventory inventory;

        [SerializeField]
        private InventoryPanelTypes panelType;

        [SerializeField]
        private Image panel;

        [SerializeField]
        private float fadeTransition = 1.0f;

        /// <summary>
        /// Set true by OnPointerEnter and false by OnPointerExit, CloseWindow and
        /// SetRaycasting(false).
        /// </summary>
        private bool cursorWithinWindow = false;

        private GraphicRaycaster raycaster;

        /// <summary>
        /// Filled once in Awake from active children only, so grids added or activated later are
        /// not included; the array is empty, not null, when there are none.
        /// </summary>
        private InventoryGrid[] grids;

        private EventSystem eventSystem;

        private PointerEventData pointerEventData;

        /// <summary>
        /// Reused across raycasts and cleared before each one, so results from an earlier call
        /// never mix in.
        /// </summary>
        private List<RaycastResult> raycastResults;

        private InventoryShowFlags showFlags; 

        public bool IsTargetable => isOpen && raycaster.enabled;

        public bool ContainsCursor => cursorWithinWindow;

        public InventoryPanelTypes PanelType => panelType;

        public InventoryGrid[] Grids => grids;

        /// <summary>
        /// The event system comes from GameManager.UIManager, so that manager must be set up before
        /// this Awake runs.
        /// </summary>
        protected override void Awake()
        {
            canvas = GetComponent<Canvas>();
            rectTransform = GetComponent<RectTransform>();
            grids = GetComponentsInChildren<InventoryGrid>();
            raycaster = GetComponent<GraphicRaycaster>();
            eventSystem = GameManager.UIManager.eventSystem;
            raycastResults = new List<RaycastResult>();
            isOpen = false;
        }

        public override void CloseWindow()
        {
            // Ensure cursor is out.
            cursorWithinWindow = false;
            // Call base.
            base.CloseWindow();
        }

        public void SetTargetCamera(Camera camera)
        {
            canvas.worldCamera = camera;
            foreach (var grid in grids)
            {
                grid.SetTargetCamera(camera);
            }
        }

        public bool TryGetFirstGrid(out InventoryGrid grid)
        {
            if (grids.Length > 0)
            {
                grid = grids[0];
                return true;
            }
            else
            {
                grid = null;
                return false;
            }
        }

        public bool ContainsGrid(InventoryGrid grid)
        {
            foreach (var item in grids)
            {
                if (item == grid)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Each grid is shown only when the Grid flag is set, and instant turns the fade into a
        /// zero-length one. For example, Model alone with instant false hides every grid over
        /// fadeTransition seconds, then passes Model down to the grid.
        /// </summary>
        public void SetShowFlags(InventoryShowFlags flags, bool instant)
        {
            showFlags = flags;
            if (grids.Length > 0)
            {
                foreach (var item in grids)
                {
                    item.Show(flags.HasFlag(InventoryShowFlags.Grid), instant ? 0.0f : fadeTransition);
                    item.SetShowFlags(flags, instant);
                }
            }
        }

        public void SetRaycasting(bool enabled)
        {
            raycaster.enabled = enabled;
            if (!enabled)
            {
                cursorWithinWindow = false;
            }
        }

        /// <summary>
        /// A hit on any other graphic of this canvas is skipped; only a result on the panel image's
        /// own GameObject counts, and hit is default when none is found.
        /// </summary>
        public bool TryGetScreenPointToWorld(Vector2 screenPosition, out RaycastResult hit)
        {
            pointerEventData = new PointerEventData(eventSystem);
            pointerEventData.position = screenPosition;
            raycastResults.Clear();

            raycaster.Raycast(pointerEventData, raycastResults);

            if (raycastResults.Count > 0)
            {
                foreach (var result in raycastResults)
                {
                    if (result.gameObject == panel.gameObject)
                    {
                        hit = result;
                        return true;
                    }

                }
            }

            hit = default;
            return false;
        }

        /// <summary>
        /// The inventory reference is optional; with none set, only the local flag changes.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            cursorWithinWindow = true;
            if (inventory)
            {
                inventory.Controller.AddCursorPanel(this, true);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            cursorWithinWindow = false;
            if (inventory)
            {
                inventory.Controller.RemoveCursorPanel(this, true);
            }
        }
    }
}
