/*
 * Base for on-screen elements that show or hide one image plus an array of images by toggling
 * their GameObjects, and that read or tint their colors. Showing is gated by a flag set through
 * SetShowFlag: while that flag is false, Show leaves the element hidden. Subclasses run one-off
 * setup by overriding OnInitialize and calling TryInitialize.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Elnevel.UI
{
    public class ScreenElement : MonoBehaviour
    {
        public Image targetImage;
        [SerializeField] protected Image[] targetImages;
        protected bool showFlag;
        /// <summary>
        /// Starts true, so the first Show on a fresh element returns early without touching the
        /// images.
        /// </summary>
        protected bool isShowing = true;

        public bool IsShowing => isShowing;
        private bool HasInitialized { get; set; }

        //Called at first initialization
        private void Initialize() {
            OnInitialize();
            // Set only after OnInitialize returns, so calling TryInitialize from inside
            // OnInitialize would run it again.
            HasInitialized = true;
        }

        //Called first time this object is shown or hidden
        protected virtual void OnInitialize() {}
        
        //Call this to initialize object on-demand
        protected void TryInitialize() {
            if (HasInitialized) return;
            Initialize();
        }
        
        public void Show() {
            SetShow(true);
        }

        public void Hide() {
            SetShow(false);
        }

        /// <summary>
        /// Set a flag that determines whether this panel is initially shown or hidden when "Open" is called.
        /// </summary>
        /// <param name="flag"></param>
        public void SetShowFlag(bool flag) {
            showFlag = flag;
            SetShow(showFlag);
        }

        public virtual void SetShow(bool show) {
            // Compares the requested state, not the final one. With showFlag false and the element
            // hidden, Show still passes this check, is turned into a hide below, and deactivates
            // the images again.
            if (show == isShowing) 
                return;

            //if show flag is disabled, keep hidden
            if (show && !showFlag)
                show = false;
            
            if (targetImage)
                targetImage.gameObject.SetActive(show);

            var size = targetImages.Length;
        
            if (targetImages.Length > 0)
                for (var i = 0; i < size; i++)
                    targetImages[i].gameObject.SetActive(show);

            isShowing = show;
        }

        /// <summary>
        /// Reads targetImage if it is set, otherwise the first non-null array entry; with neither,
        /// it returns false and a clear color.
        /// </summary>
        public virtual bool TryGetColor(out Color color) {
            if (targetImage) {
                color = targetImage.color;
                return true;
            }
            
            var images = targetImages;
            foreach (var img in images) {
                if (!img) continue;
                color = img.color;
                return true;
            }
            
            color = Color.clear;
            return false;
        }

        /// <summary>
        /// Uses the same lookup order as TryGetColor, and returns alpha 0 when no image is found.
        /// </summary>
        public virtual bool TryGetAlpha(out float alpha) {
            if (targetImage) {
                alpha = targetImage.color.a;
                return true;
            }
            
            var images = targetImages;
            foreach (var img in images) {
                if (!img) continue;
                alpha = img.color.a;
                return true;
            }
            
            alpha = 0;
            return false;
        }

        /// <summary>
        /// Tints targetImage and every array entry, whereas the getters stop at the first image
        /// found.
        /// </summary>
        public virtual void SetColor(Color color) {
            if (targetImage)
                targetImage.color = color;
            
            var size = targetImages.Length;
        
            if (size > 0)
                for (var i = 0; i < size; i++)
                    targetImages[i].color = color;
        }

        /// <summary>
        /// Changes only the alpha and keeps each image's RGB.
        /// </summary>
        public virtual void SetAlpha(float alpha) {
            if (targetImage) {
                var imgColor = targetImage.color;
                imgColor.a = alpha;
                targetImage.color = imgColor;
            }
            
            var size = targetImages.Length;
        
            if (size <= 0) return;
            for (var i = 0; i < size; i++) {
                var img = targetImages[i];
                var imgColor = img.color;
                imgColor.a = alpha;
                img.color = imgColor;
            }
        }
    }
}
