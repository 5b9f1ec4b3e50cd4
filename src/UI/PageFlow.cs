/*
 * Keeps a flat list of menu buttons and can also group them under string category keys, so that
 * only one category's buttons are active at a time. A button added with a key goes into both its
 * category list and the flat list. Keys are kept in a sorted list, and CategoryIndex picks a
 * position in it. The next and previous buttons cycle CategoryIndex with wrap-around and call
 * UpdateListVisibility. On first display, UpdateListVisibility chooses the category that matches
 * the current level, sets the localized heading and turns each button's GameObject on or off.
 * ClearListElements destroys the buttons, unsubscribes the handlers and empties all three
 * collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elnevel.Languages;
using Elnevel.UI.Journal;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Elnevel.UI
{
    [Serializable]
    public class PageFlow
    {
        /// <summary>
        /// Holds every added button once, including the categorized ones, so that visibility can be
        /// toggled across all of them.
        /// </summary>
        [NonSerialized]
        [HideInInspector]
        public readonly List<MenuButton> listButtons = new List<MenuButton>();

        /// <summary>
        /// A button added twice under the same key appears twice in that key's list, because only
        /// the flat list checks for repeats.
        /// </summary>
        [NonSerialized]
        [HideInInspector]
        public readonly Dictionary<string, List<MenuButton>> categoryDict = new Dictionary<string, List<MenuButton>>();

        /// <summary>
        /// Holds the keys in sorted order, and CategoryIndex indexes into this list.
        /// </summary>
        [NonSerialized]
        [HideInInspector]
        public readonly List<string> categoryList = new List<string>();

        public MenuButton listElementPrefab;

        public CategoryKeyMapper categoryMap;

        public MenuButton listSelectNextCategory;

        public MenuButton listSelectPreviousCategory;

        public TextMeshProUGUI listCategoryText;

        public RectTransform leftPanel;

        public VerticalLayoutGroup leftVertLayout;

        public RectTransform rightPanel; 
        
        public VerticalLayoutGroup rightVertLayout;

        private JournalUI parentWindow;

        /// <summary>
        /// Stays false until UpdateListVisibility gets past its guards; while it is false, the
        /// category is picked from the current level name.
        /// </summary>
        private bool hasDisplayed;

        /// <summary>
        /// For a level named "forest" this produces the key "LEVEL_FOREST", since the name is
        /// upper-cased before formatting.
        /// </summary>
        private const string levelFormat = @"LEVEL_{0}";

        public int CategoryIndex { get; set; }

        /// <summary>
        /// When this is false, AddListElement with a key adds nothing at all, not even to the flat
        /// list, and the category methods return early.
        /// </summary>
        public bool HasCategories
        {
            get
            {
                return categoryMap != null && listSelectNextCategory != null && listSelectPreviousCategory != null &&
                       listCategoryText != null;
            }
        }

        public bool HasDisplayed
        {
            get { return hasDisplayed; }
        }

        public int LastSelectedButtonIndex { get; set; } = -1;

        public void SetParent(JournalUI journalWindow)
        {
            parentWindow = journalWindow;
        }

        public void AddListElement(MenuButton listElement)
        {
            if (!listButtons.Contains(listElement))
            {
                listButtons.Add(listElement);
            }
        }

        public void AddListElement(MenuButton listElement, string categoryKey)
        {
            if (!HasCategories)
            {
                return;
            }

            // The handlers are attached only when the first category is added, so they subscribe
            // once per fill; ClearListElements unsubscribes them and empties categoryDict, so the
            // next fill subscribes again.
            if (categoryDict.Count == 0)
            {
                listSelectNextCategory.OnClick += OnSelectNext;
                listSelectPreviousCategory.OnClick += OnSelectPrevious;
            }

            if (categoryDict.ContainsKey(categoryKey))
            {
                List<MenuButton> buttonList = categoryDict[categoryKey];
                buttonList.Add(listElement);
                categoryDict[categoryKey] = buttonList;
            }
            else
            {
                List<MenuButton> buttonList = new List<MenuButton>();
                buttonList.Add(listElement);
                categoryDict.Add(categoryKey, buttonList);
                categoryList.Add(categoryKey);
                // The list is re-sorted after each new key but CategoryIndex is not adjusted, so
                // adding a key can change which category the current index points at.
                categoryList.Sort(); // sort alphabetically
            }

            // The button also goes into the flat list, and a button already there is not added
            // again.
            AddListElement(listElement);
        }

        /// <summary>
        /// The button's GameObject is destroyed even when it was not in the list, and it is also
        /// taken out of any category list it was added to.
        /// </summary>
        public bool RemoveListElement(MenuButton listElement)
        {
            // The returned flag reflects only the flat list, not the category lists.
            bool result = listButtons.Remove(listElement);
            foreach (List<MenuButton> categoryButtons in categoryDict.Values)
            {
                categoryButtons.Remove(listElement);
            }
            UnityEngine.Object.Destroy(listElement.gameObject);
            return result;
        }

        public void ClearListElements()
        {
            for (int i = listButtons.Count - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(listButtons[i].gameObject);
            }

            // Unsubscribing skips any category button that is not assigned.
            if (listSelectNextCategory != null)
            {
                listSelectNextCategory.OnClick -= OnSelectNext;
            }
            if (listSelectPreviousCategory != null)
            {
                listSelectPreviousCategory.OnClick -= OnSelectPrevious;
            }

            listButtons.Clear();
            categoryDict.Clear();
            categoryList.Clear();
        }

        public void OnSelectNext()
        {
            if (!HasCategories)
            {
                return;
            }

            // With three categories, an index of 2 goes to 3 and wraps to 0; with a single
            // category the index stays 0, so no refresh happens.
            int prevCategory = CategoryIndex;
            CategoryIndex += 1;
            if (CategoryIndex >= categoryList.Count)
            {
                CategoryIndex = 0;
            }

            if (prevCategory != CategoryIndex)
            {
                UpdateListVisibility(true);
            }
        }

        public void OnSelectPrevious()
        {
            if (!HasCategories)
            {
                return;
            }

            int prevCategory = CategoryIndex;
            CategoryIndex -= 1;
            // Stepping back from 0 wraps to the last category, for example to 2 when there are
            // three.
            if (CategoryIndex < 0)
            {
                CategoryIndex = categoryList.Count - 1;
            }

            if (prevCategory != CategoryIndex)
            {
                UpdateListVisibility(true);
            }
        }

        public void UpdateListVisibility(bool sortPageFlow)
        {
            if (!HasCategories)
            {
                return;
            }

            if (categoryList.Count == 0)
            {
                return;
            }

            // An out-of-range index or a first display resets the category to the level's key, or
            // to 0 if that key is absent; setting hasDisplayed afterwards lets later calls keep
            // the user's choice.
            if (CategoryIndex >= categoryList.Count || CategoryIndex < 0 || !hasDisplayed)
            {
                string levelKey = String.Format(levelFormat, GameManager.LevelManager.CurrentLevelName.ToUpper());
                int index = categoryList.IndexOf(levelKey);
                if (index != -1)
                {
                    CategoryIndex = index;
                }
                else
                {
                    CategoryIndex = 0;
                }

                hasDisplayed = true;
            }

            string key = categoryList[CategoryIndex];

            // The heading comes from the Areas localization data for this key, with a fixed
            // fallback text when no entry is found.
            if (GameManager.LanguageManager.TryGetLocalizedContent(LanguageDataTypes.Areas, key, out string category))
            {
                listCategoryText.text = category;
            }
            else
            {
                listCategoryText.text = "No Category";
            }


            // Buttons missing from the current key's list are hidden, including any that were
            // added without a category.
            List<MenuButton> buttons = categoryDict[key];
            for (int i = 0; i < listButtons.Count; i++)
            {
                if (buttons.Contains(listButtons[i]))
                {
                    listButtons[i].gameObject.SetActive(true);
                }
                else
                {
                    listButtons[i].gameObject.SetActive(false);
                }
            }
        }

        public List<MenuButton> GetActiveListElements()
        {
            // categoryList is indexed before the key check, so this relies on CategoryIndex
            // already being within range.
            if (HasCategories && categoryList.Count > 0 && categoryDict.ContainsKey(categoryList[CategoryIndex]))
            {
                return categoryDict[categoryList[CategoryIndex]];
            }
            else
            {
                return listButtons;
            }
        }
        
        /// <summary>
        /// Only the index changes here; a later UpdateListVisibility is needed to refresh the view,
        /// and before the first display that call replaces the index with the level's category.
        /// </summary>
        public void ForceFocusCategory ( string categoryKey )
        {
            int index = categoryList.IndexOf(categoryKey);
            if (index != -1)
                CategoryIndex = index;
        }
    }
}
