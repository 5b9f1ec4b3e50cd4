/*
 * Window base that holds the references an inventory view needs: the inventory, its controller, a
 * target camera and the item in focus. Setting the camera also points the window's canvas at it
 * and caches the camera transform. The item and the other references are only stored, for derived
 * windows to read.
 */
namespace Elnevel.UI
{
    using Elnevel.Entity.Items;
    using UnityEngine;

    public class InventoryWindow : UIWindow
    {
        protected PlayerInventory inventory;
        protected InventoryController controller;
        protected Camera targetCamera;
        protected Transform cameraTr;
        protected InventoryItem targetItem;

        public PlayerInventory Inventory
        {
            get
            {
                return inventory;
            }
            set
            {
                this.inventory = value;
            }
        }

        public InventoryController Controller
        {
            get
            {
                return controller;
            }
            set
            {
                this.controller = value;
            }
        }

        public Camera TargetCamera
        {
            get
            {
                return targetCamera;
            }
            set
            {
                SetTargetCamera(value);
            }
        }

        public Transform TargetCameraTransform
        {
            get
            {
                return cameraTr;
            }
        }

        /// <summary>
        /// A null camera is still stored, but the canvas camera and the cached transform keep their
        /// previous values.
        /// </summary>
        public virtual void SetTargetCamera(Camera camera)
        {
            this.targetCamera = camera;

            if (targetCamera)
            {
                canvas.worldCamera = camera;
                this.cameraTr = camera.transform;
            }
        }

        public virtual void SetTargetItem(InventoryItem item)
        {
            targetItem = item;
        }
    }
}
