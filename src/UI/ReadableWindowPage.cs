/*
 * Holds the widgets of one text page (title, content, page number and arrow buttons) and applies a
 * page selection to them in SetPageInfo. ReadableNoteUI uses it both for the real page and for the
 * animation ghost.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Elnevel.UI
{
    public class ReadableWindowPage : MonoBehaviour
    {
        [SerializeField] private bool showTitle = true;
        [SerializeField] private bool showTitleOnAllPages = true;
        [SerializeField] private TextBehaviour titleText;
        [SerializeField] private TextBehaviour contentText;
        [SerializeField] private TextBehaviour pageNumberText;
        [SerializeField] private Button previousPageButton;
        [SerializeField] private Button nextPageButton;

        /// <summary>
        /// Cleared by ReadableNoteUI when no title is available, so that SetPageInfo then leaves
        /// the title text untouched.
        /// </summary>
        public bool ShowTitle
        {
            get => showTitle;
            set => showTitle = value;
        }

        public TextBehaviour TitleText => titleText;
        public TextBehaviour ContentText => contentText;
        public TextBehaviour PageNumberText => pageNumberText;

        public Button PreviousPageButton => previousPageButton;
        public Button NextPageButton => nextPageButton;

        /// <summary>
        /// pageIndex is one-based as callers pass it. When the title appears only on the first
        /// page, it shows for an index of 1 or less, and the same number is passed to the content
        /// and written to the page-number text. With one page or fewer, the number text keeps its
        /// old string.
        /// </summary>
        public void SetPageInfo(int pageIndex, int totalPages, bool showPreviousButton = false, bool showNextButton = false)
        {
            if (previousPageButton)
            {
                previousPageButton.gameObject.SetActive(showPreviousButton);
            }

            if (nextPageButton)
            {
                nextPageButton.gameObject.SetActive(showNextButton);
            }

            if (showTitle)
            {
                if (showTitleOnAllPages)
                {
                    titleText.Show();
                }
                else
                {
                    if (pageIndex <= 1)
                    {
                        titleText.Show();
                    }
                    else
                    {
                        titleText.Hide();
                    }
                }
            }

            contentText.SetDisplayPage(pageIndex);

            if (totalPages <= 1)
            {
                return;
            }

            pageNumberText.SetString(pageIndex.ToString());
        }
    }
}
