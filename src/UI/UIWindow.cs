/*
 * Base window that shows and hides itself by switching its canvas object on and off, or its own
 * game object when it has no canvas. It can also slide by a local position offset over time.
 * OnInitialize runs through TryInitialize from Awake, OpenWindow and SetPositionOffset; it caches
 * the rect transform and starting position and starts the window hidden. Update runs OnUpdate only
 * while the update mode matches the open state, and ShouldSleep reports the reverse. Opening and
 * closing fire the public callbacks first and then the overridable completion hooks.
 */
using System;
using UnityEngine;

namespace Elnevel.UI
{
    public class UIWindow : GameLoopComponent
    {
        /// <summary>
        /// Flags that choose whether the window updates while open, while closed, in both states,
        /// or never (zero).
        /// </summary>
        [SerializeField]
        [EnumMask]
        protected UIWindowUpdateMode updateMode = UIWindowUpdateMode.Open;

        /// <summary>
        /// Invoked on each open and close. Both are cleared before destroy.
        /// </summary>
        public Action OnOpenWindow;
        public Action OnCloseWindow;

        [SerializeField]
        protected Canvas canvas;
        protected bool isOpen;
        protected bool inAnimation;
        protected float updateTimer;
        protected float updateTime;
        protected Vector3 localPositionStart;
        protected Vector3 positionOffset;
        /// <summary>
        /// Start and end of the current offset animation.
        /// </summary>
        private Vector3 positionOffsetLast;
        private Vector3 positionOffsetTarget;

        protected RectTransform rectTransform;

        public bool IsOpen { get { return isOpen; } }
        /// <summary>
        /// Size scaled by local scale; for example, a sizeDelta of 200x100 at scale 0.5 gives
        /// 100x50.
        /// </summary>
        public Vector2 Size { get { return new Vector2(rectTransform.sizeDelta.x * rectTransform.localScale.x, rectTransform.sizeDelta.y * rectTransform.localScale.y); } }
        public Canvas Canvas { get { return canvas; } }
        public RectTransform RectTransform { get { return rectTransform; } }
        /// <summary>
        /// Layer of the canvas object when there is one, otherwise of this object.
        /// </summary>
        public int Layer { get { return HasCanvas ? canvas.gameObject.layer : gameObject.layer; } }
        private bool HasCanvas { get; set; }

        protected virtual void Awake()
        {
            TryInitialize();
        }

        protected override void OnInitialize()
        {
            // Falls back to a Canvas on this object. HasCanvas then decides which object opening
            // and closing switch on and off.
            if (canvas == null)
            {
                canvas = GetComponent<Canvas>();
            }

            HasCanvas = canvas != null;

            rectTransform = GetComponent<RectTransform>();
            // Captured once. Every offset is applied relative to this position.
            localPositionStart = rectTransform.localPosition;

            // Starts hidden, so the false isOpen below matches what is on screen.
            if (HasCanvas)
            {
                canvas.gameObject.SetActive(false);
            }
            else
            {
                gameObject.SetActive(false);
            }

            isOpen = false;
        }

        void Update()
        {
            if (ShouldUpdate())
            {
                OnUpdate(Time.deltaTime);
            }
        }

        protected override void OnUpdate(float deltaTime)
        {
            if (inAnimation)
            {
                updateTimer += deltaTime;
                // Fraction of the animation done. Vector3.Lerp clamps it, so once updateTime has
                // passed the offset stays at the target; 0.15 of 0.3 seconds gives the midpoint.
                float lerp = updateTimer / updateTime;
                positionOffset = Vector3.Lerp(positionOffsetLast, positionOffsetTarget, lerp);
                // The animated offset is turned into the window's orientation. The instant path in
                // SetPositionOffset adds the offset without turning it.
                rectTransform.localPosition = localPositionStart + rectTransform.TransformDirection(positionOffset);
            }
        }

        /// <summary>
        /// Lets the game loop put the component to sleep whenever no update is needed.
        /// </summary>
        protected override bool ShouldSleep()
        {
            if (ShouldUpdate())
            {
                return false;
            }

            return true;
        }

        protected virtual bool ShouldUpdate()
        {
            // A mode of zero means no update in any state.
            if (updateMode != 0)
            {
                if ((updateMode & UIWindowUpdateMode.Open) != 0 && isOpen)
                {
                    return true;
                }
                else if ((updateMode & UIWindowUpdateMode.Closed) != 0 && !isOpen)
                {
                    return true;
                }
            }

            return false;
        }

        public void SetWorldCamera(Camera camera)
        {
            if(HasCanvas)
            {
                canvas.worldCamera = camera;
            }
        }

        /// <summary>
        /// Calls TryInitialize so that a window opened before its Awake is still set up. Repeat
        /// calls while already open do nothing.
        /// </summary>
        public virtual void OpenWindow()
        {
            if (!isOpen)
            {
                TryInitialize();

                if (HasCanvas)
                {
                    canvas.gameObject.SetActive(true);
                    canvas.enabled = true;
                }
                else
                {
                    gameObject.SetActive(true);
                }

                isOpen = true;
                // Callbacks run before the completion hook.
                OnOpenWindow?.Invoke();
                OnWindowOpenComplete();

                Wake();

                if (ShouldUpdate())
                {
                    Wake();
                }
            }
        }

        public virtual void CloseWindow()
        {
            // Does nothing if the window is already closed.
            if (isOpen)
            {
                if (HasCanvas)
                {
                    canvas.gameObject.SetActive(false);
                    canvas.enabled = false;
                }
                else
                {
                    gameObject.SetActive(false);
                }

                isOpen = false;
                OnCloseWindow?.Invoke();
                OnWindowCloseComplete();

                // Windows that update while closed are woken so they keep updating.
                if (ShouldUpdate())
                {
                    Wake();
                }
            }
        }

        public virtual void SetWindowOpen(bool open)
        {
            if (open)
            {
                OpenWindow();
            }
            else
            {
                CloseWindow();
            }
        }

        public virtual void ToggleWindow()
        {
            if (isOpen)
            {
                CloseWindow();
            }
            else
            {
                OpenWindow();
            }
        }

        /// <summary>
        /// The base versions ignore the fade time and switch at once. Both methods are virtual for
        /// derived windows.
        /// </summary>
        public virtual void FadeIn(float fadeTime)
        {
            OpenWindow();
        }

        public virtual void FadeOut(float fadeTime)
        {
            CloseWindow();
        }

        public void SetPositionOffset(Vector3 offset)
        {
            SetPositionOffset(offset, 0f);
        }

        /// <summary>
        /// A positive time starts an animation from the current offset. Otherwise the offset is set
        /// at once and any running animation stops.
        /// </summary>
        public void SetPositionOffset(Vector3 offset, float time)
        {
            TryInitialize();

            if (time > 0f)
            {
                positionOffsetLast = positionOffset;
                positionOffsetTarget = offset;

                updateTimer = 0f;
                updateTime = time;
                inAnimation = true;
            }
            else
            {
                inAnimation = false;
                positionOffset = offset;
                rectTransform.localPosition = localPositionStart + offset;
            }
        }

        protected virtual void OnWindowOpenComplete()
        {
        }

        protected virtual void OnWindowCloseComplete()
        { 
        }

        /// <summary>
        /// Clears both callbacks so their subscribers are released when the window is destroyed.
        /// </summary>
        protected override void OnPreDestroy()
        {
            OnOpenWindow = null;
            OnCloseWindow = null;
        }
    }
}
