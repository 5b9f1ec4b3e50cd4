/*
 * Hosts the note and map panels for a readable and runs a fade-and-slide transition when it opens
 * and closes. SetReadableTarget hides both panels and enables the one that matches the readable
 * type. It sizes the background to the widest rect inside that panel and parks both panels below
 * their resting spot, so the entry transition slides the active panel up to y = 0. Close does not
 * close directly; it asks the player's Interact component to stop examining. CloseWindow then
 * either starts the exit transition, which Update finishes, or closes at once. The transition
 * state is shared by these paths and blocks a second close while the window is exiting.
 */
using Elnevel.Entity;
using Elnevel.Players;
using Elnevel.Sound;
using UnityEngine;
using UnityEngine.UI;
namespace Elnevel.UI
{
    public class ReadableWindow : UIWindow
    {
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private CanvasScaler canvasScaler;
        [SerializeField] private RectTransform background;
        [SerializeField] private GraphicRaycaster graphicRaycaster;

        [Header("UIs")]
        [SerializeField] private ReadableNoteUI readableNote;

        [SerializeField] private ReadableMapUI readableMap;

        [Header("Sound")]
        [SerializeField] private SoundSource soundSource;

        [Header("Animation")]
        [SerializeField] private bool useTransitionAnimation = true;

        [SerializeField] private AnimationCurve transitionCurve;
        [SerializeField] private float transitionTime = .25f;
        [SerializeField] private float transitionStartPositionalOffset = 32f;

        /// <summary>
        /// The panel RectTransform that the transitions move; it is set only when the transition
        /// animation is enabled.
        /// </summary>
        private RectTransform rectToAnimate;

        private TransitionState transitionState;
        /// <summary>
        /// Anchored y of the panel at the start and at the end of the running transition.
        /// </summary>
        private float transitionStartY;
        private float transitionEndY;
        private float transitionTimer;

        public ReadableUI CurrentlyActiveUI { get; private set; }

        private Languages.LanguageManager LanguageManager => GameManager.LanguageManager;
        private UIManager UIManager => GameManager.UIManager;

        public void SetReadableTarget(ReadableConfig readable, string contentId)
        {
            readableNote.gameObject.SetActive(false);
            readableMap.gameObject.SetActive(false);

            CurrentlyActiveUI = null;

            // Document, Book and Research share the note panel. A type not listed here leaves no
            // panel active.
            switch (readable.ReadableType)
            {
                case ReadableTypes.Document:
                case ReadableTypes.Book:
                case ReadableTypes.Research:
                    CurrentlyActiveUI = readableNote;
                    break;
                case ReadableTypes.Map:
                    CurrentlyActiveUI = readableMap;
                    break;
            }

            if (CurrentlyActiveUI)
            {
                CurrentlyActiveUI.SetReadableWindow(this);
                CurrentlyActiveUI.SetReadableTarget(contentId, readable);

                float maxWidth = 0f;

                // The widest RectTransform in the active panel, including the panel itself,
                // decides the background width.
                foreach (RectTransform rectTransform in CurrentlyActiveUI.GetComponentsInChildren<RectTransform>())
                {
                    maxWidth = Mathf.Max(rectTransform.rect.size.x, maxWidth);
                }

                // Rect sizes and the background's size are both in canvas units, so the canvas
                // scale factor does not enter here.
                background.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, maxWidth);

                if (useTransitionAnimation)
                {
                    rectToAnimate = CurrentlyActiveUI.GetComponent<RectTransform>();
                }
            }

            // Both panels are reset, not only the active one, so a later readable of the other
            // type starts from the parked spot.
            if (readableNote.TryGetComponent(out RectTransform readableNoteRect))
            {
                ResetUIRectPosition(readableNoteRect);
            }

            if (readableMap.TryGetComponent(out RectTransform readableMapRect))
            {
                ResetUIRectPosition(readableMapRect);
            }

            if (useTransitionAnimation)
            {
                transitionState = TransitionState.Entering;
                transitionTimer = 0f;

                // Entry starts where ResetUIRectPosition just parked the panel, below its rest
                // position, and ends at y = 0.
                transitionStartY = rectToAnimate.anchoredPosition.y;
                transitionEndY = 0f;

                canvasGroup.alpha = 0f;
            }
            else
            {
                transitionState = TransitionState.None;
                canvasGroup.alpha = 1f;
            }
        }

        public void ToggleInteractable(bool enable)
        {
            graphicRaycaster.enabled = enable;
            canvasGroup.interactable = enable;
        }

        public void Close()
        {
            if (transitionState == TransitionState.Exiting)
            {
                return;
            }

            // Without a player there is nothing to stop examining, so the window stays open.
            PlayerEntity playerEntity = GameManager.Player;

            if (!playerEntity)
            {
                return;
            }

            // Stopping examining the readable inside the players Interact component will inevitably call CloseUI
            playerEntity.Interact.StopExamine();
        }

        public void PlaySound(SoundAsset sound)
        {
            if (soundSource)
            {
                soundSource.Play(sound);
            }
        }

        /// <summary>
        /// A close request during the exit transition is ignored; otherwise it would restart the
        /// exit from the panel's current position.
        /// </summary>
        public override void CloseWindow()
        {
            if (transitionState == TransitionState.Exiting)
            {
                return;
            }

            if (TryCloseWithTransition())
            {
                return;
            }

            base.CloseWindow();
        }

        private bool TryCloseWithTransition()
        {
            if (!useTransitionAnimation)
            {
                return false;
            }

            transitionState = TransitionState.Exiting;
            transitionTimer = 0f;

            transitionStartY = rectToAnimate.anchoredPosition.y;
            // Slides the panel down by its own height plus the offset. For example, a panel 600
            // units tall with an offset of 32 ends at y = -632.
            transitionEndY = -(rectToAnimate.rect.size.y + transitionStartPositionalOffset);

            return true;
        }

        private void Update()
        {
            if (GameStateManager.CurrentState != GameStates.Paused)
            {
                // Outside the paused state, the window accepts input only once the group is fully
                // opaque, so clicks are ignored during both transitions.
                canvasGroup.interactable = canvasGroup.alpha >= 1f;
            }

            if (transitionState == TransitionState.None || !rectToAnimate)
            {
                return;
            }

            transitionTimer += Time.deltaTime;

            float t = Mathf.Clamp01(transitionTimer / transitionTime);

            switch (transitionState)
            {
                case TransitionState.Entering:
                    // Alpha follows t linearly, while the position below follows transitionCurve.
                    canvasGroup.alpha = t;
                    break;
                case TransitionState.Exiting:
                    canvasGroup.alpha = 1f - t;
                    break;
            }

            Vector2 transitionPos = rectToAnimate.anchoredPosition;
            transitionPos.y = Mathf.Lerp(transitionStartY, transitionEndY, transitionCurve.Evaluate(t));
            rectToAnimate.anchoredPosition = transitionPos;

            // An exit ends by really closing through the base class; an entry simply stops
            // animating.
            if (transitionTimer >= transitionTime)
            {
                if (transitionState == TransitionState.Exiting)
                {
                    transitionState = TransitionState.None;
                    base.CloseWindow();
                    return;
                }

                transitionState = TransitionState.None;
            }
        }

        /// <summary>
        /// With transitions on, this parks the rect below y = 0 by its height plus the offset, the
        /// same point an exit ends at. Without transitions, the rect sits at zero.
        /// </summary>
        private void ResetUIRectPosition(RectTransform rectTransform)
        {
            Vector2 rectPos = Vector2.zero;

            if (useTransitionAnimation)
            {
                rectPos.y -= rectTransform.rect.size.y + transitionStartPositionalOffset;
            }

            rectTransform.anchoredPosition = rectPos;
        }

        private enum TransitionState
        {
            None,
            Entering,
            Exiting
        }
    }
}
