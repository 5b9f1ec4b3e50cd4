/*
 * Base for menu controls. It initializes once from Awake through TryInitialize, with OnInitialize
 * as the hook that subclasses fill in. It applies the serialized start lock in Start and turns the
 * lock state into an image opacity. Presses end in OnElementClick, which raises OnClick.
 */
using System;

using UnityEngine;
using UnityEngine.UI;

namespace Elnevel.UI
{
    public class MenuElement : MonoBehaviour
    {
        //---------------------------------------------------------------------
        // MenuElement - Variables
        //---------------------------------------------------------------------
        #region MenuElement - Variables

        protected const float defaultColorOpacity = 0.95f;
        /// <summary>
        /// Opacities for unlocked and locked elements, returned by GetTargetOpacity.
        /// </summary>
        protected const float lockedColorOpacity = 0.5f;
        protected const string percentageFormat = "{0}%";

        [SerializeField] private bool startLocked;

        public Action OnValueChanged;
        public Action OnClick;

        protected bool isLocked = false;
        #endregion MenuElement - Variables

        //---------------------------------------------------------------------
        // MenuElement - Properties
        //---------------------------------------------------------------------
        #region MenuElement - Properties

        public bool IsLocked => isLocked;

        protected bool HasInitialized { get; set; }
        #endregion MenuElement - Properties

        //---------------------------------------------------------------------
        // MenuElement - MonoBehaviours
        //---------------------------------------------------------------------
        #region MenuElement - MonoBehaviours

        private void Awake()
        {
            TryInitialize();
        }

        private void Start()
        {
            // Done in Start, after every Awake has run, so the element is initialized before its
            // SetLocked override runs.
            if (startLocked)
            {
                SetLocked(true);
            }
        }
        #endregion MenuElement - MonoBehaviours

        //---------------------------------------------------------------------
        // MenuElement - Initialization
        //---------------------------------------------------------------------
        #region MenuElement - Initialization

        public virtual void Initialize()
        {
            // Marked before OnInitialize so that a TryInitialize call made during it returns at
            // once instead of running again.
            HasInitialized = true;

            OnInitialize();
        }

        protected virtual void OnInitialize()
        {

        }

        public void TryInitialize()
        {
            if (HasInitialized == false)
            {
                Initialize();
            }
        }
        #endregion MenuElement - Initialization

        //---------------------------------------------------------------------
        // MenuElement - Functions
        //---------------------------------------------------------------------
        #region MenuElement - Functions

        public virtual void SetLocked(bool isLocked)
        {
            this.isLocked = isLocked;
        }

        public virtual void SetOpacity(float opacity)
        {

        }

        protected float GetTargetOpacity()
        {
            // 0.5 when locked, 0.95 otherwise.
            return isLocked ? lockedColorOpacity : defaultColorOpacity;
        }

        protected void SetImageOpacity(Image image, float opacity)
        {
            // Only alpha is replaced; the image's RGB stays as it is.
            if (image)
            {
                Color opacityColor = image.color;
                opacityColor.a = opacity;
                image.color = opacityColor;
            }
        }

        /// <summary>
        /// Subclasses may override this; the default only raises OnClick.
        /// </summary>
        public virtual void OnPressElement()
        {
            OnElementClick();
        }

        public void OnElementClick()
        {
            // Nothing happens when no listener is set.
            OnClick?.Invoke();
        }

        public virtual void Refresh()
        {

        }
        #endregion MenuElement - Functions
    }
}
