/*
 * Tracks a readable's selected page and page count. Each time the selection changes it refreshes
 * the page image and, for books, the two text pages and their number labels. The Turn methods step
 * by pageIncrement and play a turn sound, while SetSelectedPage does the refresh and picks the
 * curl image from the selection and the total. Start applies the serialized starting total, then
 * shows page 0.
 */
using Elnevel.Entity;
using Elnevel.Sound;
using UnityEngine;
using UnityEngine.UI;

namespace Elnevel.UI
{
    public class Paginator : MonoBehaviour
    {
        [SerializeField] private PageSpriteConfig spriteConfig;
        [SerializeField] private ReadableTypes pageType;
        [SerializeField] private int pageSubType;
        [SerializeField] private Image pageImage;
        [SerializeField] private TextBehaviour leftText;
        [SerializeField] private TextBehaviour rightText;
        [SerializeField] private TextBehaviour pageLeftNumberText;
        [SerializeField] private TextBehaviour pageRightNumberText;
        [SerializeField] private SoundAsset pageTurnSound;
        [SerializeField] private int startTotal = 1;
        /// <summary>
        /// Pages moved per turn. With 2, a book shows a spread, and with total 10 the selection 8
        /// is the last page because 8 + 2 &gt;= 10.
        /// </summary>
        [SerializeField] private int pageIncrement = 1;
        private int previous;
        private int selected;
        private int total;
        private Sprite sprite;
        private SoundSource soundSource;

        public bool OnFirstPage => selected == 0;
        /// <summary>
        /// Last page means selected + pageIncrement reaches total; with a total of 0 this is never true.
        /// </summary>
        public bool OnLastPage => total > 0 && selected + pageIncrement >= total;
        public int SelectedPage => selected;
        public int TotalPages => total;

        private void Awake() {
            soundSource = GetComponent<SoundSource>();
        }
        
        private void Start() {
            // A negative startTotal leaves total unchanged.
            if (startTotal >= 0)
                SetTotalPages(startTotal);
            
            SetSelectedPage(0);
        }

        public void TurnFirst() {
            SetSelectedPage(0);
        }

        public void TurnLast() {
            SetSelectedPage(total - 1);
        }

        public void TurnPrevious() {
            if (OnFirstPage) return;
            SetSelectedPage(selected - pageIncrement);
            if (soundSource && pageTurnSound)
                soundSource.Play(pageTurnSound);
        }

        public void TurnNext() {
            if (OnLastPage) return;
            SetSelectedPage(selected + pageIncrement);
            if (soundSource && pageTurnSound)
                soundSource.Play(pageTurnSound);
        }

        /// <summary>
        /// The selection is stored first so that the curl choice below sees the new page. Labels
        /// are 1-based, so selected 4 shows pages 5 and 6.
        /// </summary>
        public void SetSelectedPage(int selected) {
            this.previous = this.selected;
            this.selected = selected;
            
            //update the page image
            if (spriteConfig && spriteConfig.TryGetSprite(pageType, pageSubType, GetCurlType(), out sprite)) {
                pageImage.sprite = sprite;
            }

            if (pageType == ReadableTypes.Book) {
                var pageLeft = selected + 1;
                var pageRight = selected + 2;
                
                if (leftText)
                    leftText.SetDisplayPage(pageLeft);
                
                if (rightText)
                    rightText.SetDisplayPage(pageRight);
                
                if (pageLeftNumberText)
                    pageLeftNumberText.SetString(pageLeft.ToString());
                
                if (pageRightNumberText)
                    pageRightNumberText.SetString(pageRight.ToString());
            }
        }

        private PageCurlTypes GetCurlType() {
            // A book of more than one page curls right on the first page, left on the last and
            // both ways in between; every other case lies flat.
            if (pageType == ReadableTypes.Book && total > 1) {
                if (OnFirstPage)
                    return PageCurlTypes.Right;

                return OnLastPage ? PageCurlTypes.Left : PageCurlTypes.Both;
            }

            return PageCurlTypes.None;
        }

        /// <summary>
        /// Does not refresh the display; the image only changes on the next SetSelectedPage.
        /// </summary>
        public void SetTotalPages(int total) {
            this.total = total;
        }
    }
}
