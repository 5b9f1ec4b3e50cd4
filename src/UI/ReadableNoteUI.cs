/*
 * Shows text readables as pages of text and can animate page turns with a second "ghost" page that
 * slides, scales and fades over the real one. SetReadableTarget fills in the title and body, gives
 * the paginator its page count and selects page 0. Buttons wired in Awake and left/right input
 * read in Update reach GoToPage through GoToPreviousPage and GoToNextPage. With animation on,
 * GoToPage starts the ghost and moves the paginator at once, but the real page's info is refreshed
 * only when TryUpdatePageAnimation, ticked from Update, finishes the flip. The paginator's
 * selected page is the state that every method reads.
 */
using Elnevel.Entity;
using Elnevel.Input;
using Elnevel.Languages;
using UnityEngine;
using UnityEngine.UI;

namespace Elnevel.UI
{
    public class ReadableNoteUI : ReadableUI
    {
        [SerializeField] private Paginator paginator;
        [SerializeField] private ReadableWindowPage pageWindow;

        [Header("Animation (Optional)")]
        [SerializeField] private AnimationOptions animationOptions;

        /// <summary>
        /// None while no flip is running. GoToPage refuses to start a new animated flip until
        /// TryUpdatePageAnimation sets the state back to None.
        /// </summary>
        private PageAnimationState pageAnimationState;

        /// <summary>
        /// World-space start and end positions of the ghost for the current flip, filled in by
        /// StartAnimatingPageGhost.
        /// </summary>
        private Vector3 pageAnimationLerpStartPos;
        private Vector3 pageAnimationLerpEndPos;

        /// <summary>
        /// Uniform scale of the ghost at t = 0 and at t = 1 of the flip.
        /// </summary>
        private float pageAnimationStartScale;
        private float pageAnimationEndScale;

        /// <summary>
        /// Seconds since the current flip began; it is compared against
        /// AnimationOptions.PageAnimationTime.
        /// </summary>
        private float pageAnimationTimer;

        private readonly TextTagParser parser = new TextTagParser();

        public override void SetReadableTarget(string contentId, ReadableConfig readable)
        {
            base.SetReadableTarget(contentId, readable);

            // Clear any flip left over from the previous readable: restore the page's scale, drop
            // the animation state and hide the ghost.
            pageWindow.transform.localScale = Vector3.one;

            pageAnimationTimer = 0;
            pageAnimationState = PageAnimationState.None;

            if (animationOptions.GhostGroup)
            {
                animationOptions.GhostGroup.alpha = 0;
            }

            // Localised lookups use the upper-cased id, so "note_01" is looked up as "NOTE_01".
            contentId = contentId.ToUpper();

            // The title shows only when the readable asks for one and a localised title exists.
            // Otherwise ShowTitle is cleared, so later SetPageInfo calls leave the hidden title
            // alone.
            if (readable.ShowTitle &&
                GameManager.LanguageManager.TryGetLocalizedContent(LanguageDataTypes.Documents, LanguageElementTypes.Title, contentId, out string title))
            {
                pageWindow.ShowTitle = true;
                pageWindow.TitleText.SetString(title);
                pageWindow.TitleText.Show();
            }
            else
            {
                pageWindow.ShowTitle = false;
                pageWindow.TitleText.Hide();
            }

            // Nothing below runs when neither a localised body nor a text asset exists, so the
            // page keeps whatever text and page count it had before.
            if (GameManager.LanguageManager.TryGetLocalizedContent(LanguageDataTypes.Documents, LanguageElementTypes.Body, contentId, out string contents) || readable.TextAsset != null)
            {
                if (readable.TextAsset != null)
                {
                    // A text asset on the readable replaces the localised body, whether or not a
                    // localised body entry exists for the id.
                    contents = parser.BuildContents(readable.TextAsset);
                }

                // Set content text
                pageWindow.ContentText.SetString(contents);
                // Refresh the TextMesh to make sure the string is properly formatted
                pageWindow.ContentText.RefreshTextMesh();

                // The page count is read after RefreshTextMesh so that it reflects the newly
                // laid-out text.
                int pageCount = pageWindow.ContentText.PageCount;

                // Initialize pagination options
                if (paginator != null)
                {
                    paginator.SetTotalPages(pageCount);
                }

                // Jumps to the first page without animation. If the paginator already has page 0
                // selected, GoToPage returns early, and the UpdatePageInfo call below is then what
                // refreshes the display.
                GoToPage(0, false);

                // Show page number and navigation buttons if there is more than 1 page
                if (pageCount > 1)
                {
                    pageWindow.PageNumberText.SetAlpha(1f);
                }
                else
                {
                    // Reset the text to remove any tags that might have been parsed
                    pageWindow.ContentText.SetString(contents);
                    pageWindow.PageNumberText.SetAlpha(0f);
                }

                UpdatePageInfo(pageWindow);
            }
        }

        /// <summary>
        /// Returns when there is no paginator or the first page is already shown. Otherwise it asks
        /// for the page before the selected one and plays the readable's page-turn sound if one is
        /// set.
        /// </summary>
        private void GoToPreviousPage(bool allowAnimation)
        {
            if (!paginator || paginator.OnFirstPage)
            {
                return;
            }

            GoToPage(paginator.SelectedPage - 1, allowAnimation);

            if (Readable.PageTurnBackSound)
            {
                Window.PlaySound(Readable.PageTurnBackSound);
            }
        }

        /// <summary>
        /// Mirrors GoToPreviousPage for the page after the selected one, with the same sound check.
        /// </summary>
        private void GoToNextPage(bool allowAnimation)
        {
            if (!paginator || paginator.OnLastPage)
            {
                return;
            }

            GoToPage(paginator.SelectedPage + 1, allowAnimation);

            if (Readable.PageTurnBackSound)
            {
                Window.PlaySound(Readable.PageTurnBackSound);
            }
        }

        /// <summary>
        /// Ignores a missing paginator or page, the page already selected, and any index outside
        /// 0..TotalPages-1. With 3 pages, for example, -1 and 3 are both rejected.
        /// </summary>
        private void GoToPage(int pageNumber, bool allowAnimation)
        {
            if (!paginator || !pageWindow || paginator.SelectedPage == pageNumber || pageNumber < 0 || pageNumber >= paginator.TotalPages)
            {
                return;
            }

            // Play note page turning animation
            if (animationOptions.UseAnimation && allowAnimation)
            {
                // Don't play page-flip animation if one is already in progess
                if (pageAnimationState != PageAnimationState.None)
                {
                    return;
                }

                // The ghost must be set up before the page is selected, because
                // StartAnimatingPageGhost compares the still-current page with the target to pick
                // the flip direction. Selecting first would make the two equal and always choose
                // the backward branch.
                StartAnimatingPageGhost(pageNumber);
                paginator.SetSelectedPage(pageNumber);
            }
            // No animation; skip this portion
            else
            {
                paginator.SetSelectedPage(pageNumber);
                UpdatePageInfo(pageWindow);
            }
        }

        /// <summary>
        /// Turns the paginator's zero-based selection into the one-based number the page shows, and
        /// enables an arrow only where another page exists in that direction. For example, page 0
        /// of 3 shows "1" with only the next button.
        /// </summary>
        private void UpdatePageInfo(ReadableWindowPage page)
        {
            if (!page || !paginator)
            {
                return;
            }

            page.SetPageInfo(paginator.SelectedPage + 1, paginator.TotalPages, !paginator.OnFirstPage, !paginator.OnLastPage);
        }

        /// <summary>
        /// Sets up one flip. A forward flip swaps the positions, so the ghost is a copy of the
        /// current page that starts on top of it and moves to the offset point while shrinking and
        /// fading out; the real page already shows the new page underneath. A backward flip starts
        /// the ghost invisible and small at the offset point, carrying the target page, and brings
        /// it onto the real page.
        /// </summary>
        private void StartAnimatingPageGhost(int pageNumber)
        {
            if (!animationOptions.UseAnimation || !animationOptions.Ghost || !animationOptions.GhostGroup || !pageWindow || !paginator)
            {
                return;
            }

            pageAnimationTimer = 0f;

            pageAnimationLerpStartPos = transform.position;
            // The offset is multiplied by the canvas scale factor so it stays proportional to the
            // scaled canvas. For example, -500 at a factor of 2 shifts x by -1000.
            pageAnimationLerpStartPos.x += animationOptions.PositionalOffset * animationOptions.CanvasScaler.scaleFactor;
            pageAnimationLerpEndPos = pageWindow.transform.position;

            // The ghost gets the full title and content strings; the SetPageInfo calls below
            // decide which page of that content it displays.
            animationOptions.Ghost.TitleText.SetString(pageWindow.TitleText.GetString());
            animationOptions.Ghost.ContentText.SetString(pageWindow.ContentText.GetString());

            if (paginator.SelectedPage < pageNumber)
            {
                Vector3 swapPos = pageAnimationLerpStartPos;
                pageAnimationLerpStartPos = pageAnimationLerpEndPos;
                pageAnimationLerpEndPos = swapPos;

                pageAnimationState = PageAnimationState.FadingOut;

                animationOptions.GhostGroup.alpha = 1f;

                pageAnimationStartScale = 1f;
                pageAnimationEndScale = animationOptions.PageMinScale;

                // The real page switches to the new page at once while the ghost keeps the old
                // one, so the old page appears to peel away.
                pageWindow.SetPageInfo(pageNumber + 1, paginator.TotalPages, pageNumber > 0, pageNumber < paginator.TotalPages - 1);
                animationOptions.Ghost.SetPageInfo(paginator.SelectedPage + 1, paginator.TotalPages, paginator.SelectedPage > 0, paginator.SelectedPage < paginator.TotalPages - 1);

            }
            else
            {
                pageAnimationState = PageAnimationState.FadingIn;

                animationOptions.GhostGroup.alpha = 0f;

                pageAnimationStartScale = animationOptions.PageMinScale;
                pageAnimationEndScale = 1f;

                // The ghost carries the target page, while the real page keeps the old one until
                // the final UpdatePageInfo in TryUpdatePageAnimation.
                animationOptions.Ghost.SetPageInfo(pageNumber + 1, paginator.TotalPages, pageNumber > 0, pageNumber < paginator.TotalPages - 1);
            }

            pageWindow.transform.localScale = Vector3.one;

            animationOptions.Ghost.transform.position = pageAnimationLerpStartPos;
            animationOptions.Ghost.transform.localScale = new Vector3(pageAnimationStartScale, pageAnimationStartScale, pageAnimationStartScale);
        }

        /// <summary>
        /// Advances the active flip each frame. Position and scale both follow MoveCurve. FadingIn
        /// fades the ghost in with AlphaCurve while the real page shrinks toward PopMinScale.
        /// FadingOut runs the alpha curve backwards while the real page grows from PopMinScale to
        /// full size.
        /// </summary>
        private void TryUpdatePageAnimation()
        {
            if (!animationOptions.UseAnimation || pageAnimationState == PageAnimationState.None || !animationOptions.Ghost || !animationOptions.Ghost)
            {
                return;
            }

            pageAnimationTimer += Time.deltaTime;

            // t runs from 0 to 1 over PageAnimationTime; with 0.3 s set and 0.15 s elapsed, t is
            // 0.5.
            float t = Mathf.Clamp01(pageAnimationTimer / animationOptions.PageAnimationTime);

            // Animate position
            animationOptions.Ghost.transform.position = Vector3.Lerp(pageAnimationLerpStartPos, pageAnimationLerpEndPos, animationOptions.MoveCurve.Evaluate(t));

            // Animate scale
            float targetScale = Mathf.Lerp(pageAnimationStartScale, pageAnimationEndScale, animationOptions.MoveCurve.Evaluate(t));
            animationOptions.Ghost.transform.localScale = new Vector3(targetScale, targetScale, targetScale);

            switch (pageAnimationState)
            {
                case PageAnimationState.FadingIn:

                    // Animate fade-in
                    animationOptions.GhostGroup.alpha = animationOptions.AlphaCurve.Evaluate(t);

                    // Animate fade-out of permanent window
                    float curScale = Mathf.Lerp(1f, animationOptions.PopMinScale, animationOptions.PopCurve.Evaluate(t));
                    pageWindow.transform.localScale = new Vector3(curScale, curScale, curScale);

                    break;

                case PageAnimationState.FadingOut:

                    // Animate fade-out
                    animationOptions.GhostGroup.alpha = animationOptions.AlphaCurve.Evaluate(1f - t);

                    // Animate fade-in of permanent window
                    float tempCurScale = Mathf.Lerp(animationOptions.PopMinScale, 1f, animationOptions.PopCurve.Evaluate(t));
                    pageWindow.transform.localScale = new Vector3(tempCurScale, tempCurScale, tempCurScale);

                    break;
            }

            // At the end, the real page is set to the selected page at full scale and the ghost is
            // hidden. Resetting the state to None also allows the next flip to start.
            if (pageAnimationTimer >= animationOptions.PageAnimationTime)
            {
                if (pageWindow)
                {
                    UpdatePageInfo(pageWindow);

                    pageWindow.transform.localScale = Vector3.one;
                }

                pageAnimationTimer = 0f;

                pageAnimationState = PageAnimationState.None;

                animationOptions.GhostGroup.alpha = 0f;
            }
        }

        private void Awake()
        {
            if (!pageWindow)
            {
                return;
            }

            if (pageWindow.PreviousPageButton)
            {
                // Button clicks always ask for an animated turn; GoToPage still turns instantly
                // when UseAnimation is off.
                pageWindow.PreviousPageButton.onClick.AddListener(() => GoToPreviousPage(true));
            }

            if (pageWindow.NextPageButton)
            {
                pageWindow.NextPageButton.onClick.AddListener(() => GoToNextPage(true));
            }
        }

        private void Update()
        {
            TryUpdatePageAnimation();

            // Only bother reading user input if this UI uses pagination
            if (paginator == null || paginator.TotalPages <= 1)
            {
                return;
            }

            // Left is checked first and returns, so pressing left and right in the same frame only
            // turns back.
            if (InputManager.WasPressed(InputActions.LeanLeft) || InputManager.WasPressed(InputActions.MoveLeft))
            {
                GoToPreviousPage(true);
                return;
            }

            if (InputManager.WasPressed(InputActions.LeanRight) || InputManager.WasPressed(InputActions.MoveRight))
            {
                GoToNextPage(true);
            }
        }

        /// <summary>
        /// Inspector settings for the page flip. The flip runs only when UseAnimation is set and
        /// Ghost and GhostGroup are assigned.
        /// </summary>
        [System.Serializable]
        public class AnimationOptions
        {
            public bool UseAnimation;
            public ReadableWindowPage Ghost;
            public CanvasGroup GhostGroup;
            public CanvasScaler CanvasScaler;
            public AnimationCurve MoveCurve;
            public AnimationCurve PopCurve;
            public AnimationCurve AlphaCurve;
            public float PositionalOffset = -500f;
            [Range(0f, 1f)]
            public float PopMinScale = 0.9f;
            [Range(0f, 1f)]
            public float PageMinScale = 0.9f;
            public float PageAnimationTime = 0.3f;
        }

        private enum PageAnimationState
        {
            None,
            FadingIn,
            FadingOut
        }
    }
}
