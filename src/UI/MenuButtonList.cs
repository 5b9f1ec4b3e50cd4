/*
 * Builds a menu of buttons drawn from a pool, files each one under a category id, and shows one
 * category's list at a time. Every button handed out is also kept in buttonList, which doubles as
 * the "ALL" category, while activeButtonList points at whichever category list is shown. Choosing
 * a category in the linked MenuCategorySelector calls back into OnSelectCategory, which hides
 * everything, shows the chosen list, sorts it and lays it out. SortOverflow then splits that list
 * by measured height across a main panel and an overflow panel, shows one paginator page of two
 * panels, and links explicit up, down, left and right navigation between the visible buttons.
 */
using System.Collections.Generic;

using TMPro;

using UnityEngine;
using UnityEngine.UI;

namespace Elnevel.UI
{
    public class MenuButtonList : UIWindow
    {
        //---------------------------------------------------------------------
        // MenuButtonList - Properties
        //---------------------------------------------------------------------
        #region MenuButtonList - Properties

        public int ActiveButtonCount
        {
            get
            {
                // activeButtonList is only assigned in OnInitialize, so before that the count is
                // reported as 0 instead of reading a null list.
                return HasInitialized == false ? 0 : activeButtonList.Count;
            }
        }
        public int SelectedButtonIndex => selectedButtonIndex;

        private UIManager UIManager => GameManager.UIManager;
        #endregion MenuButtonList - Properties

        //---------------------------------------------------------------------
        // MenuButtonList - Variables
        //---------------------------------------------------------------------
        #region MenuButtonList - Variables

        private const string categoryIdAll = "ALL";
        /// <summary>
        /// Category for content ids the mapper has no entry for; TryGetOrCreateCategoryList also
        /// files null or empty ids here.
        /// </summary>
        private const string categoryIdNone = "NONE";

        /// <summary>
        /// Instantiated under layoutPanel only when inactiveButtonQueue has no button to reuse.
        /// </summary>
        [SerializeField] private MenuButton buttonPrefab;
        [SerializeField] private ButtonType buttonType;
        [SerializeField] private SortOptions sortOption;
        [SerializeField] private RectTransform layoutPanel;
        [SerializeField] private RectTransform overflowLayoutPanel;
        [SerializeField] private VerticalLayoutGroup layoutGroup;
        [SerializeField] private VerticalLayoutGroup overflowLayoutGroup;
        [SerializeField] private Paginator paginator;
        /// <summary>
        /// -1 means no limit. Otherwise AddListElement ignores new elements once their category
        /// list holds this many, and SelectCategoryList turns on at most this many.
        /// </summary>
        [SerializeField] private int maxCapacity = -1;
        [SerializeField] private int layoutCapacity = -1;
        /// <summary>
        /// Optional fixed button that the category selector uses for the "ALL" category; it is
        /// registered ahead of every generated category.
        /// </summary>
        [SerializeField] private MenuButton allCategoryButton;
        [SerializeField] private MenuCategorySelector categorySelector;
        [SerializeField] private CategoryKeyMapper categoryKeyMapper;

        /// <summary>
        /// Index into activeButtonList; ClearListElements resets it to -1.
        /// </summary>
        private int selectedButtonIndex = -1;
        /// <summary>
        /// Points at buttonList or at a list taken from categoryDict, not a copy, so adding to a
        /// list that is shown changes what is laid out.
        /// </summary>
        private List<MenuButton> activeButtonList;
        /// <summary>
        /// Holds every button currently handed out of the pool, whatever its category, and is also
        /// the list stored under "ALL".
        /// </summary>
        private List<MenuButton> buttonList;
        /// <summary>
        /// Scratch list that SortOverflow fills with the buttons on the current page pair, links for
        /// navigation and then empties.
        /// </summary>
        private List<MenuButton> nextButtonList;
        private List<MenuButton> overflowButtonList;
        /// <summary>
        /// Buttons returned by ClearListElements wait here and are reused before any new prefab
        /// instance is made.
        /// </summary>
        private Queue<MenuButton> inactiveButtonQueue;
        /// <summary>
        /// Maps a category id to the buttons filed under it; "ALL" maps to buttonList itself.
        /// </summary>
        private Dictionary<string, List<MenuButton>> categoryDict;
        #endregion MenuButtonList - Variables

        //---------------------------------------------------------------------
        // MenuButtonList - Initialization
        //---------------------------------------------------------------------
        #region MenuButtonList - Initialization

        protected override void OnInitialize()
        {
            buttonList = new List<MenuButton>();
            nextButtonList = new List<MenuButton>();
            overflowButtonList = new List<MenuButton>();
            inactiveButtonQueue = new Queue<MenuButton>();
            categoryDict = new Dictionary<string, List<MenuButton>>();

            // The "ALL" list is shown first, until a category is chosen.
            activeButtonList = buttonList;

            // "ALL" is stored as buttonList itself, so every button TryGetOrCreateButton appends
            // is in it without a second add. It is kept out of the selector here because
            // allCategoryButton, when set, registers it below.
            AddCategory(categoryIdAll, buttonList, addToCategorySelector: false);

            if (categorySelector)
            {
                // Each category change in the selector now swaps the shown list through
                // SelectCategoryList.
                categorySelector.OnSelectCategory = OnSelectCategory;

                if (allCategoryButton)
                {
                    // The selector counts this as a locked button, so "ALL" stays first when
                    // generated categories are sorted by label.
                    categorySelector.AddCategory(categoryIdAll, allCategoryButton);
                }
            }
        }
        #endregion MenuButtonList - Initialization

        //---------------------------------------------------------------------
        // MenuButtonList - Generation / Clearing
        //---------------------------------------------------------------------
        #region MenuButtonList - Generation / Clearing

        public void AddListElement(string label, string contentId, System.Action OnPress)
        {
            // The lists used below are created in OnInitialize, so this runs before any of them is
            // touched, including when elements are added before the window opens.
            TryInitialize();

            // Without a categoryKeyMapper every element goes straight into "ALL"; with one, an id
            // the mapper doesn't know lands in "NONE".
            string categoryId = GetCategoryId(contentId);

            // TryGetOrCreateCategoryList returns true on every path, creating and registering an
            // unknown category on the spot.
            if (TryGetOrCreateCategoryList(categoryId, out List<MenuButton> elementList))
            {
                int elementCount = elementList.Count;

                // Capacity is counted per category list. For example, with maxCapacity 3 a fourth
                // element for the same category is dropped, while other categories still accept
                // elements.
                if (maxCapacity == -1 || elementCount < maxCapacity)
                {
                    // The returned button has already been appended to buttonList by
                    // TryGetOrCreateButton.
                    if (TryGetOrCreateButton(out MenuButton button))
                    {
                        if (button.Label)
                        {
                            button.Label.SetString(label);
                        }
                        // The index is the position within the category list, not within
                        // buttonList. For example, the second button filed under one category gets
                        // 1 even if it is the fifth button made; sorting by Index restores this
                        // adding order.
                        int buttonIndex = elementCount;

                        button.SetPressEvent(OnPress);
                        button.ButtonIndex = buttonIndex;
                        button.ButtonId = contentId;

                        // In the "ALL" case elementList is buttonList, which already got the
                        // button, so adding here would list it twice.
                        if (elementList != buttonList)
                        {
                            elementList.Add(button);
                        }

                        // Only buttons of the shown list become visible; the rest stay hidden
                        // until their category is chosen.
                        bool isActiveButton = activeButtonList == elementList;
                        button.gameObject.SetActive(isActiveButton);

                        // In toggle mode the first button added to the shown list becomes the
                        // selected and toggled one.
                        if (isActiveButton && buttonType == ButtonType.Toggle && selectedButtonIndex == -1)
                        {
                            SetSelectedButtonIndex(buttonIndex);
                            button.SetToggled(true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks the index against the shown list and returns false with null for anything out of
        /// range, including a negative index.
        /// </summary>
        public bool TryGetActiveButton(int index, out MenuButton button)
        {
            if (activeButtonList != null && index >= 0 && index < activeButtonList.Count)
            {
                button = activeButtonList[index];
                return true;
            }

            button = null;
            return false;
        }

        /// <summary>
        /// Lower-cases the content id before the mapper lookup, so ids that differ only in case
        /// share a category.
        /// </summary>
        private string GetCategoryId(string contentId)
        {
            string result = categoryIdNone;

            string categoryKey = contentId.ToLower();

            if (categoryKeyMapper)
            {
                if (categoryKeyMapper.TryGetCategoryId(categoryKey, out string categoryId))
                {
                    result = categoryId;
                }
            }
            else
            {
                result = categoryIdAll;
            }

            return result;
        }

        /// <summary>
        /// Sorts the passed list in place (the parameter shadows the buttonList field), then lays
        /// out activeButtonList again. Alphabetical order compares label strings with
        /// string.CompareTo. List.Sort is not stable, so buttons with equal keys may swap places.
        /// </summary>
        public void SortListElements(List<MenuButton> buttonList, SortOptions sort)
        {
            switch (sort)
            {
                case SortOptions.Index:
                {
                    buttonList.Sort(delegate (MenuButton a, MenuButton b)
                    {
                        return a.ButtonIndex.CompareTo(b.ButtonIndex);
                    }
                    );
                    break;
                }
                case SortOptions.Alphabetically:
                {
                    buttonList.Sort(delegate (MenuButton a, MenuButton b)
                    {
                        return a.Label.GetString().CompareTo(b.Label.GetString());
                    }
                    );
                    break;
                }
            }

            // Layout always runs on the shown list, whichever list was sorted.
            SortOverflow(direction: 1);
        }

        /// <summary>
        /// Besides returning the first shown button, this moves selectedButtonIndex to 0 without
        /// toggling the button.
        /// </summary>
        public bool TryGetFirstButton(out MenuButton button)
        {
            if (activeButtonList != null && activeButtonList.Count > 0)
            {
                selectedButtonIndex = 0;
                button = activeButtonList[0];
                return true;
            }

            button = null;
            return false;
        }

        public bool TryGetSelectedButton(out MenuButton button)
        {
            // -1 means nothing is selected yet.
            if (selectedButtonIndex != -1 && activeButtonList != null)
            {
                // selectedButtonIndex indexes activeButtonList, so it refers to the shown
                // category's list.
                button = activeButtonList[selectedButtonIndex];
                return true;
            }

            button = null;
            return false;
        }

        /// <summary>
        /// Stores the index and, in toggle mode, toggles that button on. Other buttons are not
        /// toggled off here; OnSelectButton does that. In toggle mode the index must lie within
        /// activeButtonList.
        /// </summary>
        public void SetSelectedButtonIndex(int index)
        {
            selectedButtonIndex = index;

            if (buttonType == ButtonType.Toggle && activeButtonList != null)
            {
                MenuButton button = activeButtonList[index];

                if (button)
                {
                    button.SetToggled(true);
                }
            }
        }

        /// <summary>
        /// Fires the press events of the selected toggle button, so a choice made by toggling can
        /// be carried out later; press-type lists do nothing.
        /// </summary>
        public void ApplyButtonSelection()
        {
            if (buttonType == ButtonType.Toggle && selectedButtonIndex != -1)
            {
                MenuButton button = activeButtonList[selectedButtonIndex];

                if (button)
                {
                    button.FirePressEvents();
                }
            }
        }

        /// <summary>
        /// Only forwards to the selector; the shown list changes when the selector calls back into
        /// OnSelectCategory.
        /// </summary>
        public void SelectNextCategoryList(int direction)
        {
            if (categorySelector)
            {
                categorySelector.SelectNextCategory(direction);
            }
        }

        /// <summary>
        /// First hides every button handed out, then shows up to maxCapacity buttons of the chosen
        /// list. The local buttonList declared below shadows the field, which is why the loop above
        /// uses this.buttonList.
        /// </summary>
        private void SelectCategoryList(string categoryId)
        {
            int count = this.buttonList.Count;

            for (int i = 0; i < count; i++)
            {
                this.buttonList[i].gameObject.SetActive(value: false);
            }

            if (TryGetOrCreateCategoryList(categoryId, out List<MenuButton> buttonList))
            {
                activeButtonList = buttonList;
                count = activeButtonList.Count;
                // For example, maxCapacity 5 and a list of 8 turns on 5; SortOverflow below sets
                // visibility again per page.
                int activeCount = maxCapacity != -1 ? Mathf.Min(count, maxCapacity) : count;

                if (count > 0)
                {
                    for (int i = 0; i < activeCount; i++)
                    {
                        activeButtonList[i].gameObject.SetActive(value: true);
                    }
                }

                // SortListElements already calls SortOverflow, so the layout pass runs twice here.
                SortListElements(buttonList, sortOption);
                SortOverflow(direction: 1);

                // The first button of the new list becomes selected.
                SetSelectedButtonIndex(0);
            }
        }

        /// <summary>
        /// Lays out the shown list in two passes over activeButtonList. The first pass puts every
        /// button back under layoutPanel in list order and counts panel breaks. The second pass
        /// finds each button's panel again, shows only the two panels of the paginator's page,
        /// moves buttons past the page's first panel to overflowLayoutPanel, and collects the
        /// visible ones in nextButtonList for navigation. A positive direction falls back to the
        /// first visible button and a negative one to the last.
        /// </summary>
        private void SortOverflow(int direction)
        {
            if (activeButtonList == null || overflowLayoutPanel == null)
            {
                return;
            }

            int count = activeButtonList.Count;

            if (count > 0)
            {
                // The first panel is bounded by layoutPanel's height, and every later panel by
                // overflowLayoutPanel's height.
                float layoutHeight = layoutPanel.rect.size.y;
                float overflowHeight = overflowLayoutPanel.rect.size.y;
                float elementHeight = 0f;
                float layoutFrameBuffer = 0f;
                float layoutElementBuffer = 0f;

                int pageCount = 0;

                if (layoutGroup)
                {
                    layoutFrameBuffer += (layoutGroup.padding.top + layoutGroup.padding.bottom);
                    // Layout spacing is added to each button's height, so a panel's measured
                    // height includes the gaps.
                    layoutElementBuffer += layoutGroup.spacing;
                }

                for (int i = 0; i < count; i++)
                {
                    RectTransform rectTransform = activeButtonList[i].RectTransform;
                    float rectHeight = rectTransform.rect.size.y + layoutElementBuffer;

                    rectTransform.SetParent(layoutPanel, false);
                    rectTransform.localPosition = new Vector3(0f, 0f, 0f);
                    rectTransform.localRotation = Quaternion.identity;
                    // Sibling order follows list order, so the layout group draws the sorted
                    // order.
                    rectTransform.SetSiblingIndex(i);

                    elementHeight += rectHeight;

                    float layoutBounds = pageCount > 0 ? overflowHeight : layoutHeight;

                    // A button that brings the running height to or past the bound starts the next
                    // panel. Example: a layout 300 high and buttons 100 high with no spacing give
                    // 100, 200, 300, so the third button starts panel 1 and panel 0 holds two.
                    if (elementHeight >= layoutBounds)
                    {
                        elementHeight = rectHeight;
                        pageCount++;
                    }
                }

                // Two panels make one page: for example 2 panel breaks make 3 panels, which gives
                // CeilToInt(1.5) = 2 pages.
                pageCount = Mathf.CeilToInt((pageCount + 1) * 0.5f);

                // Paginator page n covers panels 2n and 2n+1; for example, SelectedPage 1 shows
                // panels 2 and 3.
                int pageStart = paginator ? paginator.SelectedPage * 2 : 0;
                int pageEnd = pageStart + 2;

                int page = 0;
                int pageElementCount = 0;
                elementHeight = 0f;

                if (paginator)
                {
                    paginator.SetTotalPages(pageCount);
                }

                for (int i = 0; i < count; i++)
                {
                    MenuButton button = activeButtonList[i];
                    float rectHeight = button.RectTransform.rect.size.y + layoutElementBuffer;
                    elementHeight += rectHeight;

                    // Same break rule as the first pass, so page here is the panel index of the
                    // button.
                    float layoutBounds = page > 0 ? overflowHeight : layoutHeight;

                    if (elementHeight >= layoutBounds)
                    {
                        elementHeight = rectHeight;
                        page++;
                    }

                    // Buttons outside the current panel pair are made inactive but stay in the
                    // layout for later pages.
                    if (page < pageStart || page >= pageEnd)
                    {
                        button.gameObject.SetActive(value: false);
                    }
                    else
                    {
                        button.gameObject.SetActive(value: true);
                        nextButtonList.Add(button);

                        if (page == pageStart)
                        {
                            // pageElementCount counts the buttons on the pair's first panel, which
                            // sets the left/right jump distance below.
                            pageElementCount++;
                        }
                    }

                    // Every button past the pair's first panel, hidden ones included, is moved to
                    // the overflow panel.
                    if (page > pageStart)
                    {
                        overflowButtonList.Add(button);
                    }
                }

                int overflowCount = overflowButtonList.Count;

                if (overflowCount > 0)
                {
                    for (int i = 0; i < overflowCount; i++)
                    {
                        RectTransform rectTransform = overflowButtonList[i].RectTransform;

                        // The false argument keeps local values rather than world placement, and
                        // position and rotation are then zeroed so the layout group can place the
                        // button.
                        rectTransform.SetParent(overflowLayoutPanel, false);
                        rectTransform.localPosition = new Vector3(0f, 0f, 0f);
                        rectTransform.localRotation = Quaternion.identity;
                    }
                }

                // Emptied for the next call, since it only serves as scratch.
                overflowButtonList.Clear();

                // Navigation links the buttons shown on the selected page; activeButtonList keeps
                // every button of the shown list.
                count = nextButtonList.Count;

                if (count > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        MenuButton button = nextButtonList[i];
                        // Up and down wrap around the visible buttons: up from the first goes to
                        // the last, and down from the last goes to the first.
                        Button buttonUp = i > 0 ? nextButtonList[i - 1].Button : nextButtonList[count - 1].Button;
                        Button buttonDown = nextButtonList[(i + 1) % count].Button;
                        // Left and right jump by pageElementCount to the same row on the other
                        // panel. Example: with 5 visible and 3 on the first panel, button 0 goes
                        // right to 3, button 2 has no right because 5 is past the end, and button
                        // 3 goes left to 0.
                        Button buttonLeft = i - pageElementCount < 0 ? null : nextButtonList[i - pageElementCount].Button;
                        Button buttonRight = i + pageElementCount >= count ? null : nextButtonList[i + pageElementCount].Button;

                        Navigation navigation = button.Button.navigation;
                        navigation.mode = Navigation.Mode.Explicit;
                        navigation.selectOnUp = buttonUp;
                        navigation.selectOnDown = buttonDown;
                        navigation.selectOnLeft = buttonLeft;
                        navigation.selectOnRight = buttonRight;
                        // Explicit mode makes the Selectable follow only these links.
                        button.SetNavigation(navigation);
                    }
                }

                nextButtonList.Clear();

                if (layoutPanel)
                {
                    // Layouts are rebuilt at once so the moved and newly shown buttons have their
                    // positions this frame, before one is selected below.
                    LayoutRebuilder.ForceRebuildLayoutImmediate(layoutPanel);
                }

                if (overflowLayoutPanel)
                {
                    LayoutRebuilder.ForceRebuildLayoutImmediate(overflowLayoutPanel);
                }

                // count still holds the number of buttons linked above. A selection is kept only
                // while its button is active in the hierarchy, and with direction 0 and no valid
                // selection nothing changes.
                bool hasValidSelection = selectedButtonIndex >= 0 && selectedButtonIndex < count && activeButtonList[selectedButtonIndex].gameObject.activeInHierarchy;
                int newElementIndex = -1;

                if (hasValidSelection)
                {
                    newElementIndex = selectedButtonIndex;
                }
                else if (count > 0)
                {
                    if (direction > 0)
                    {
                        newElementIndex = 0;
                    }
                    else if (direction < 0)
                    {
                        newElementIndex = count - 1;
                    }
                }

                if (newElementIndex != -1)
                {
                    selectedButtonIndex = newElementIndex;
                    MenuButton menuButton = activeButtonList[selectedButtonIndex];

                    // The previously selected object's button is set back to its normal color at
                    // once, so the old highlight does not remain beside the new one.
                    if (this.UIManager.TryGetSelectedObject(out GameObject lastSelectedObject) && lastSelectedObject != menuButton.gameObject)
                    {
                        if (lastSelectedObject.TryGetComponent<Button>(out Button lastSelectedButtonObject))
                        {
                            lastSelectedButtonObject.targetGraphic.CrossFadeColor(lastSelectedButtonObject.colors.normalColor, 0f, ignoreTimeScale: true, useAlpha: true);
                        }
                    }

                    menuButton.Select();
                    // A duration of 0 shows the selected color at once.
                    menuButton.CrossFadeColorSelected(0f, true, true);
                }
            }
        }

        /// <summary>
        /// Null or empty ids fall back to "NONE". An unknown id gets a new empty list that is
        /// stored and also added to the selector, so a category appears as soon as an element needs
        /// it; true is returned on every path.
        /// </summary>
        private bool TryGetOrCreateCategoryList(string categoryId, out List<MenuButton> elementList)
        {
            bool success = false;

            if (string.IsNullOrEmpty(categoryId))
            {
                categoryId = categoryIdNone;
            }

            if (categoryDict.TryGetValue(categoryId, out elementList))
            {
                success = true;
            }
            else
            {
                elementList = new List<MenuButton>();

                categoryDict.Add(categoryId, elementList);

                if (categorySelector)
                {
                    categorySelector.AddCategory(categoryId);
                }

                success = true;
            }

            return success;
        }

        /// <summary>
        /// An id already present is pointed at the given list without touching the selector; this
        /// is how "ALL" is bound to buttonList again after a clear.
        /// </summary>
        private void AddCategory(string categoryId, List<MenuButton> buttonList, bool addToCategorySelector)
        {
            if (categoryDict.ContainsKey(categoryId))
            {
                categoryDict[categoryId] = buttonList;
            }
            else
            {
                categoryDict.Add(categoryId, buttonList);

                if (categorySelector && addToCategorySelector)
                {
                    categorySelector.AddCategory(categoryId);
                }
            }
        }

        /// <summary>
        /// Reuses a pooled button first and only instantiates buttonPrefab under layoutPanel when
        /// the queue is empty; either way the button is appended to buttonList. Returns false with
        /// null only when the queue is empty and no prefab is set.
        /// </summary>
        private bool TryGetOrCreateButton(out MenuButton button)
        {
            bool success = false;

            if (inactiveButtonQueue.Count > 0)
            {
                button = inactiveButtonQueue.Dequeue();
                buttonList.Add(button);
                success = true;
            }
            else if (buttonPrefab)
            {
                button = Instantiate(buttonPrefab, layoutPanel);
                button.TryInitialize();
                button.SetOwnerList(this);

                buttonList.Add(button);
                success = true;
            }
            else
            {
                button = null;
            }

            return success;
        }

        /// <summary>
        /// Does nothing before initialization, since the pool and lists don't exist yet.
        /// </summary>
        public void ClearListElements()
        {
            if (HasInitialized)
            {
                if (buttonList.Count > 0)
                {
                    // Walking backwards lets RemoveAt run without shifting the entries still to be
                    // visited.
                    for (int i = buttonList.Count - 1; i >= 0; i--)
                    {
                        MenuButton button = buttonList[i];

                        buttonList.RemoveAt(i);
                        button.gameObject.SetActive(value: false);
                        // Hidden buttons keep their objects and return to the pool for the next
                        // AddListElement.
                        inactiveButtonQueue.Enqueue(button);
                    }
                }

                // Every category mapping is removed, and "ALL" is registered again as buttonList,
                // as OnInitialize does; nothing is selected in the cleared list.
                categoryDict.Clear();
                AddCategory(categoryIdAll, buttonList, addToCategorySelector: false);
                selectedButtonIndex = -1;
            }
        }
        #endregion MenuButtonList - Generation / Clearing

        //---------------------------------------------------------------------
        // MenuButtonList - Events
        //---------------------------------------------------------------------
        #region MenuButtonList - Events

        public void OnSelectButton(MenuButton button)
        {
            if (buttonType == ButtonType.Toggle && activeButtonList != null)
            {
                int count = activeButtonList.Count;

                for (int i = 0; i < count; i++)
                {
                    activeButtonList[i].SetToggled(false);
                }

                button.SetToggled(true);
            }
        }

        /// <summary>
        /// An index the selector can't map to an id is ignored.
        /// </summary>
        private void OnSelectCategory(int index)
        {
            if (categorySelector.TryGetCategoryId(index, out string categoryId))
            {
                SelectCategoryList(categoryId);
            }
        }

        /// <summary>
        /// Setting the selector to its current index calls back into OnSelectCategory, so the shown
        /// list is rebuilt when the window opens.
        /// </summary>
        protected override void OnWindowOpenComplete()
        {
            TryInitialize();

            if (categorySelector)
            {
                categorySelector.SetCategory(categorySelector.CategoryIndex);
            }

            // In toggle mode, a list with buttons opens with the first one selected if nothing
            // else is.
            if (buttonType == ButtonType.Toggle && selectedButtonIndex == -1 && buttonList.Count > 0)
            {
                SetSelectedButtonIndex(0);
            }

            // Lays out once more so paging and navigation match the final selection.
            SortOverflow(direction: 1);
        }
        #endregion MenuButtonList - Events

        //---------------------------------------------------------------------
        // MenuButtonList - Enums
        //---------------------------------------------------------------------
        #region MenuButtonList - Enums

        public enum ButtonType
        {
            Press = 0,
            /// <summary>
            /// Toggle lists keep one toggled button tracked by selectedButtonIndex; Press lists
            /// skip all toggle handling.
            /// </summary>
            Toggle = 1
        }

        public enum SortOptions
        {
            /// <summary>
            /// Index restores the order in which elements were added within their category;
            /// Alphabetically orders by label text.
            /// </summary>
            Index = 0,
            Alphabetically = 1
        }
        #endregion MenuButtonList - Enums
    }
}
