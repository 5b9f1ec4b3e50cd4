/*
 * Keeps an ordered set of category ids, each with a label looked up through the localizer, and a
 * row of buttons that match categories by position. Buttons passed in with AddCategory(id, button)
 * are counted as locked and stay first. Categories added by id get a button from the prefab and
 * are then sorted by label behind the locked ones, with the selected id kept selected. Every
 * selection, whether from a category button, an arrow button or SelectNextCategory(direction),
 * goes through SetCategory. SetCategory clamps the index, raises OnSelectCategory, toggles and
 * locks the matching button, shows the label and may play a sound.
 */
using System;
using System.Collections.Generic;

using Elnevel.Languages;
using Elnevel.Sound;

using TMPro;

using UnityEngine;

namespace Elnevel.UI
{
    using SoundSource = Elnevel.Sound.SoundSource;

    public class MenuCategorySelector : UIWindow
    {
        //---------------------------------------------------------------------
        // MenuCategorySelector - Properties
        //---------------------------------------------------------------------
        #region MenuCategorySelector - Properties

        public int CategoryIndex => categoryIndex;
        /// <summary>
        /// Reports 0 before initialization, since categoryList is created in OnInitialize.
        /// </summary>
        public int CategoryCount => HasInitialized == false ? 0 : categoryList.Count;
        #endregion MenuCategorySelector - Properties

        //---------------------------------------------------------------------
        // MenuCategorySelector - Variables
        //---------------------------------------------------------------------
        #region MenuCategorySelector - Variables

        [SerializeField] private TextBehaviour categoryLabel;
        /// <summary>
        /// Instantiated under categoryButtonLayout for each category added by id alone.
        /// </summary>
        [SerializeField] private MenuButton categoryButtonPrefab;
        [SerializeField] private RectTransform categoryButtonLayout;
        [SerializeField] private MenuButton previousCategoryButton;
        [SerializeField] private MenuButton nextCategoryButton;
        /// <summary>
        /// When set, supplies button labels looked up with the upper-cased category id; otherwise
        /// the id itself becomes the label.
        /// </summary>
        [SerializeField] private LocalizedText localizer;
        [SerializeField] private SoundAsset selectSound;
        [SerializeField] private SoundSource soundSource;

        /// <summary>
        /// Counts the fixed buttons added with their own MenuButton; sorting starts after these.
        /// </summary>
        private int lockButtonCount = 0;
        /// <summary>
        /// Index into categoryList; SetCategory clamps it into range and ClearCategories sets it
        /// back to 0.
        /// </summary>
        private int categoryIndex = 0;

        /// <summary>
        /// Receives the clamped index on every SetCategory call that finds at least one category;
        /// MenuButtonList assigns it.
        /// </summary>
        public System.Action<int> OnSelectCategory;

        /// <summary>
        /// Mirrors the ids in categoryList so AddCategory can reject a duplicate id before creating
        /// a button.
        /// </summary>
        private HashSet<string> categoryHash;
        /// <summary>
        /// Display order of the categories; the first lockButtonCount entries stay in place and the
        /// rest are kept sorted by label.
        /// </summary>
        private List<string> categoryList;
        private Dictionary<string, CategoryData> categoryDict;
        /// <summary>
        /// Button i belongs to categoryList[i]: SetCategory toggles the button at the chosen index,
        /// and created buttons store their position as ButtonIndex.
        /// </summary>
        private List<MenuButton> buttonList;
        /// <summary>
        /// Scratch list for SortCategories, emptied after each sort.
        /// </summary>
        private List<string> sortList;
        #endregion MenuCategorySelector - Variables

        //---------------------------------------------------------------------
        // MenuCategorySelector - Initialization
        //---------------------------------------------------------------------
        #region MenuCategorySelector - Initialization

        protected override void OnInitialize()
        {
            categoryHash = new HashSet<string>();
            categoryList = new List<string>();
            categoryDict = new Dictionary<string, CategoryData>();
            buttonList = new List<MenuButton>();
            sortList = new List<string>();

            // The arrow buttons step through the categories with wrap-around.
            if (previousCategoryButton)
            {
                // Arrow buttons are not categories, so they are not counted as locked
                RegisterButton(previousCategoryButton, SelectPreviousCategory);
            }

            if (nextCategoryButton)
            {
                // Arrow buttons are not categories, so they are not counted as locked
                RegisterButton(nextCategoryButton, SelectNextCategory);
            }
        }

        /// <summary>
        /// Shows the button in its normal color at once and makes a press call the given action.
        /// </summary>
        private void RegisterButton(MenuButton button, System.Action OnPress)
        {
            button.CrossFadeColorNormal(0f, ignoreTimeScale: false, useAlpha: true);
            button.SetPressEvent(OnPress);
        }
        #endregion MenuCategorySelector - Initialization

        //---------------------------------------------------------------------
        // MenuCategorySelector - Add Category Buttons
        //---------------------------------------------------------------------
        #region MenuCategorySelector - Add Category Buttons

        public void AddCategory(string categoryId)
        {
            // The HasInitialized test comes first because categoryHash is null until OnInitialize
            // runs; TryGetOrCreateCategory then initializes. An id already present is skipped, so
            // no second button is made.
            if ((HasInitialized == false || categoryHash.Contains(categoryId) == false) && TryGetOrCreateCategory(categoryId, out CategoryData categoryData))
            {
                if (TryGetOrCreateButton(out MenuButton button))
                {
                    button.SetPressEvent(
                        delegate ()
                        {
                            // The press reads ButtonIndex when it happens, so the button selects
                            // the category at its own position.
                            OnButtonPress(button.ButtonIndex);
                        }
                    );
                }

                // Sorting after every add keeps the unlocked part ordered and keeps the selected
                // category selected if its index moves.
                SortCategories();
            }
        }

        /// <summary>
        /// Adds a caller-owned button as a fixed category. It is appended to buttonList and counted
        /// in lockButtonCount, so sorting leaves its position alone. This holds only while fixed
        /// buttons are added before any category by id, as MenuButtonList.OnInitialize does with
        /// "ALL".
        /// </summary>
        public void AddCategory(string categoryId, MenuButton button)
        {
            if (TryGetOrCreateCategory(categoryId, out CategoryData categoryData))
            {
                buttonList.Add(button);

                button.SetPressEvent(
                    delegate ()
                    {
                        OnButtonPress(button.ButtonIndex);
                    }
                );
                lockButtonCount++;
            }
        }

        private void OnButtonPress(int buttonIndex)
        {
            SetCategory(buttonIndex, playSound: true);
        }

        /// <summary>
        /// Positive steps forward and negative steps back, both with wrap-around; 0 does nothing.
        /// </summary>
        public void SelectNextCategory(int direction)
        {
            if (direction > 0)
            {
                SelectNextCategory();
            }
            else if (direction < 0)
            {
                SelectPreviousCategory();
            }
        }

        public void SelectFirstCategory()
        {
            if (HasInitialized && categoryList.Count > 0)
            {
                int newIndex = 0;

                // No call is made when the first category is already selected, so no callback
                // fires.
                if (newIndex != categoryIndex)
                {
                    SetCategory(newIndex);
                }
            }
        }

        public void SelectNextCategory()
        {
            if (HasInitialized)
            {
                int count = categoryList.Count;

                // With one category there is nowhere to move, so nothing happens.
                if (count > 1)
                {
                    int newIndex = categoryIndex + 1;

                    // Wraps past the end: with 3 categories, index 2 moves to 0.
                    if (newIndex >= count)
                    {
                        newIndex = 0;
                    }

                    if (newIndex != categoryIndex)
                    {
                        SetCategory(newIndex, playSound: true);
                    }
                }
            }
        }

        public void SelectPreviousCategory()
        {
            if (HasInitialized)
            {
                int count = categoryList.Count;

                if (count > 1)
                {
                    int newIndex = categoryIndex - 1;

                    if (newIndex < 0)
                    {
                        // Wraps before the start: index 0 moves to count - 1.
                        newIndex = count - 1;
                    }

                    if (newIndex != categoryIndex)
                    {
                        SetCategory(newIndex, playSound: true);
                    }
                }
            }
        }

        /// <summary>
        /// Sorts the categories based on their labels starting after the number of locked buttons and keeps the currently selected category at the same index.
        /// </summary>
        private void SortCategories()
        {
            int count = categoryList.Count;

            if (count > 1)
            {
                // The selected id is saved before reordering so it can be found again afterwards.
                // Example: [ALL, b, a] with one locked button and index 1 sorts to [ALL, a, b],
                // and the search below selects index 2 for b.
                string categoryId = categoryList[categoryIndex];

                // Pull in all the categories to be sorted
                for (int i = lockButtonCount; i < count; i++)
                {
                    sortList.Add(categoryList[i]);
                }

                // Sort the categories and then push them back into the list
                int sortCount = sortList.Count;

                if (sortCount > 0)
                {
                    // Sort alphabetically
                    sortList.Sort(delegate (string a, string b)
                    {
                        return CompareLabel(a, b);
                    });

                    for (int i = 0; i < sortCount; i++)
                    {
                        categoryList[lockButtonCount + i] = sortList[i];
                    }

                    sortList.Clear();
                }

                // Set the category in case its index changed
                for (int i = 0; i < count; i++)
                {
                    if (String.Equals(categoryId, categoryList[i]))
                    {
                        // This goes through SetCategory, so OnSelectCategory fires even when the
                        // index did not change.
                        SetCategory(i);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Orders two ids by their stored labels with string.CompareTo; when either id has no data,
        /// the two count as equal.
        /// </summary>
        private int CompareLabel(string a, string b)
        {
            int result = 0;

            if (categoryDict != null && categoryDict.TryGetValue(a, out CategoryData dataA) == true && categoryDict.TryGetValue(b, out CategoryData dataB) == true)
            {
                result = dataA.label.CompareTo(dataB.label);
            }

            return result;
        }

        public void SetCategory(int index)
        {
            // Selections made this way play no sound.
            SetCategory(index, playSound: false);
        }

        public void SetCategory(int index, bool playSound)
        {
            // Every button starts untoggled and unlocked, so only the chosen one is left toggled
            // and locked below.
            int lockedButtonCount = buttonList.Count;

            if (lockedButtonCount > 0)
            {
                for (int i = 0; i < lockedButtonCount; i++)
                {
                    MenuButton lockedButton = buttonList[i];
                    lockedButton.SetToggled(false);
                    lockedButton.SetSelectionLock(false);
                }
            }

            int count = categoryList.Count;

            // With no categories, the index is left as it was and neither the callback nor the
            // sound fires.
            if (count > 0)
            {
                // The index is kept within the category list.
                categoryIndex = Mathf.Clamp(index, 0, count - 1);

                OnSelectCategory?.Invoke(categoryIndex);

                // A category past the end of buttonList, such as one added when no prefab was set,
                // has no button to highlight.
                MenuButton button = categoryIndex < buttonList.Count ? buttonList[categoryIndex] : null;

                if (button)
                {
                    button.Select();
                    button.SetToggled(true);
                    button.SetSelectionLock(true);
                }

                if (categoryLabel)
                {
                    // The upper-cased id is used as the label's localization key.
                    categoryLabel.SetLocalizedID(categoryList[categoryIndex].ToUpper(), true);
                }

                if (playSound && soundSource && selectSound)
                {
                    soundSource.Play(selectSound);
                }
            }
        }

        /// <summary>
        /// Returns false and null for an index outside categoryList.
        /// </summary>
        public bool TryGetCategoryId(int index, out string categoryId)
        {
            if (index >= 0 && index < categoryList.Count)
            {
                categoryId = categoryList[index];
                return true;
            }

            categoryId = null;
            return false;
        }
        #endregion MenuCategorySelector - Add Category Buttons

        //---------------------------------------------------------------------
        // MenuCategorySelector - Generation / Clearing
        //---------------------------------------------------------------------
        #region MenuCategorySelector - Generation / Clearing

        public bool TryGetOrCreateCategory(string categoryId, out CategoryData categoryData)
        {
            bool success = false;

            // The collections are created on initialization, so this may be called before the
            // window opens.
            TryInitialize();

            if (categoryDict.TryGetValue(categoryId, out categoryData))
            {
                success = true;
            }
            else
            {
                // Assumes using the categoryId key to localize for button labels
                string categoryLabel = categoryId;

                if (localizer)
                {
                    // The key is the upper-cased id, the same form SetCategory uses for
                    // categoryLabel.
                    localizer.TryGetLocalizedContent(categoryId.ToUpper(), out categoryLabel);
                }

                categoryData = new CategoryData()
                {
                    categoryId = categoryId,
                    label = categoryLabel
                };

                // The id goes into the set, the list and the dictionary together, and the new
                // category is appended at the end of categoryList; true is returned on every path.
                categoryHash.Add(categoryId);
                categoryList.Add(categoryId);
                categoryDict.Add(categoryId, categoryData);
                success = true;
            }

            return success;
        }

        public void ClearCategories()
        {
            if (HasInitialized)
            {
                // The id set, list and categoryDict are cleared and categoryIndex is reset; buttons
                // remain.
                categoryHash.Clear();
                categoryList.Clear();
                categoryDict.Clear();
                categoryIndex = 0;

                if (categoryLabel)
                {
                    // An empty id clears the shown label.
                    categoryLabel.SetLocalizedID(string.Empty, refreshText: true);
                }
            }
        }

        private bool TryGetOrCreateButton(out MenuButton button)
        {
            bool success = false;

            if (categoryButtonPrefab)
            {
                button = Instantiate(categoryButtonPrefab, categoryButtonLayout);

                button.TryInitialize();
                buttonList.Add(button);
                // ButtonIndex is the button's position in buttonList, fixed buttons included. For
                // example, after one fixed button the first created button gets 1, matching the
                // category appended at index 1.
                button.ButtonIndex = buttonList.Count - 1;
                success = true;
            }
            else
            {
                button = null;
            }

            return success;
        }
        #endregion MenuCategorySelector - Generation / Clearing

        //---------------------------------------------------------------------
        // MenuCategorySelector - Structs
        //---------------------------------------------------------------------
        #region CategorySelector - Structs
        public struct CategoryData
        {
            public string categoryId;
            public string label;
        }
        #endregion CategorySelector - Structs
    }
}
