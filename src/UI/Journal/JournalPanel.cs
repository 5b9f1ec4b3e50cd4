/*
 * Base journal window carrying a panel id, an optional category button list and a background
 * element, plus the PlayerJournal given through SetJournal. The category list follows the panel,
 * opening once the panel has finished opening and closing once it has finished closing.
 */
using System;
using Elnevel.Entity.Items;
using UnityEngine;

namespace Elnevel.UI.Journal
{
    /// <summary>
    ///     A journal <see cref="UIWindow" /> that has a category button list.
    /// </summary>
    public class JournalPanel : UIWindow
    {
        [Header("Panel")]
        [SerializeField] private string panelId;
        [SerializeField] private MenuButtonList categoryButtonList;
        [SerializeField] private ScreenElement backgroundImage;

        protected PlayerJournal journal;

        public string PanelId => panelId;
        public MenuButtonList CategoryButtonList => categoryButtonList;
        public ScreenElement BackgroundImage => backgroundImage;

        public void SetJournal(PlayerJournal journal)
        {
            this.journal = journal;
        }

        /// <summary>
        /// Empty here; subclasses override it to redraw their content for the given journal mode.
        /// </summary>
        public virtual void ApplyMode(JournalModes mode)
        {
        }

        public void AddCategoryListElement(string labelId, string categoryId, Action OnPress)
        {
            if (categoryButtonList)
            {
                categoryButtonList.AddListElement(labelId, categoryId, OnPress);
            }
        }

        protected override void OnWindowOpenComplete()
        {
            if (categoryButtonList)
            {
                categoryButtonList.OpenWindow();
            }
        }

        protected override void OnWindowCloseComplete()
        {
            if (categoryButtonList)
            {
                categoryButtonList.CloseWindow();
            }
        }
    }
}
