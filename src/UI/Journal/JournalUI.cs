/*
 * Drives the journal book. Initialization registers the left and right page windows, wired to
 * previous and next page turns, along with the section and subsection tab windows. All their tabs
 * go into one indexed list and an id lookup, and that index is what each tab button reports when
 * pressed. SetSectionList assigns tab flags and labels, while SetSection and SetSubSection pop the
 * matching tab, lay out the configured pages and panels, and open or close subsection tabs.
 * Category entries for readables, items and research go to the panels of each configured page, and
 * their press callbacks route to the player journal.
 */
using System.Collections.Generic;
using UnityEngine;
using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.Languages;
using Elnevel.Research;
using Elnevel.Sound;

namespace Elnevel.UI.Journal
{
	public class JournalUI : UIWindow
	{
		/// <summary>
		/// These turn ids into localization keys: tab id "notes" becomes "TAB_NOTES", and item key
		/// 3 becomes "key_3" after lower-casing.
		/// </summary>
		const string keyFormat = "KEY_{0}";
		const string levelFormat = "LEVEL_{0}";
		const string tabLabelFormat = "TAB_{0}";
		const string headerFormat = "HEADER_{0}";

		#region Objects/Links

		[HeaderAttribute("Bones")]
		[SerializeField]
		private Transform backingPageLeft;
		[SerializeField]
		private Transform backingPageRight;
		[SerializeField]
		private Transform backingPageCenter;

		[HeaderAttribute("Windows")]
		[SerializeField]
		private JournalWindow tabsSectionWindow;
		[SerializeField]
		private JournalWindow tabsSubSectionWindow;
		[SerializeField]
		private JournalWindow pageWindowLeft;
		[SerializeField]
		private JournalWindow pageWindowRight;

		[HeaderAttribute("Resources")]
		[SerializeField]
		private Paginator paginator;

		[HeaderAttribute("Sound")]
		[SerializeField]
		private SoundSource soundSource;

		#endregion

		/// <summary>
		/// Null until SetJournal; windows registered during initialization get whatever value this
		/// has then, so SetJournal pushes it to them again.
		/// </summary>
		private PlayerJournal journal;

		/// <summary>
		/// The first research data added becomes current; a press on a different research entry
		/// replaces it, and SetPageUI hands it to research panels.
		/// </summary>
		private ResearchData researchData;

		private List<JournalWindow> windowList;
		private List<JournalWindow> pageList;
		private List<JournalTab> tabList;
		private Dictionary<string, JournalTab> tabDict;

		/// <summary>
		/// Set by SetPageUI to the last listed panel that has a category button list; category
		/// navigation steps through it.
		/// </summary>
		private MenuButtonList focusedButtonList;

		public int TabCount
		{
			get
			{
				// tabList does not exist before initialization, so no tabs are reported.
				if (!HasInitialized)
				{
					return 0;
				}

				return tabList.Count;
			}
		}

		LanguageManager LanguageManager => GameManager.LanguageManager;

		protected override void OnInitialize()
		{
			base.OnInitialize();

			windowList = new List<JournalWindow>();
			pageList = new List<JournalWindow>();
			tabList = new List<JournalTab>();
			tabDict = new Dictionary<string, JournalTab>();

			// Windows register in this order, so global tab indices run left page, right page,
			// section tabs, subsection tabs. With 2 left tabs, none on the right and 3 section
			// tabs, the section tabs get 2 to 4.
			if (pageWindowLeft)
			{
				AddWindow(pageWindowLeft);
				pageList.Add(pageWindowLeft);

				pageWindowLeft.AddTurnPageEvent(TurnPagePrevious);
			}

			if (pageWindowRight)
			{
				AddWindow(pageWindowRight);
				pageList.Add(pageWindowRight);

				pageWindowRight.AddTurnPageEvent(TurnPageNext);
			}

			if (tabsSectionWindow)
			{
				AddWindow(tabsSectionWindow);
			}

			if (tabsSubSectionWindow)
			{
				AddWindow(tabsSubSectionWindow);
			}
		}

		/// <summary>
		/// Registers a window's tabs, gives it the current journal and resets it through
		/// CloseSubElements, which clears tab flags, unpops and closes tabs, hides the header and
		/// closes panels.
		/// </summary>
		private void AddWindow(JournalWindow window)
		{
			int tabCount = window.Tabs.Length;
			if (tabCount > 0)
			{
				for (int i = 0; i < tabCount; i++)
				{
					JournalTab tab = window.Tabs[i];
					AddTab(tab);
				}
			}

			window.SetJournal(journal);
			window.CloseSubElements();

			windowList.Add(window);
		}

		protected override void Awake()
		{
			base.Awake();

			// Subscribed here and removed in OnDestroy.
			OnOpenWindow += OnOpen;
		}

		public void SetJournal(PlayerJournal journal)
		{
			TryInitialize();

			this.journal = journal;

			int count = windowList.Count;
			if (count > 0)
			{
				for (int i = 0; i < count; i++)
				{
					windowList[i].SetJournal(journal);
				}
			}
		}

		/// <summary>
		/// Only open windows receive the mode, unlike OnOpenMotionComplete, which applies it to
		/// all.
		/// </summary>
		public void ApplyJournalMode(JournalModes mode)
		{
			TryInitialize();
			
			int panelCount = windowList.Count;
			if (panelCount > 0)
			{
				for (int i = 0; i < panelCount; i++)
				{
					if (windowList[i].IsOpen)
					{
						windowList[i].ApplyMode(mode);
					}
				}
			}
		}

		public void SetInteractive(bool enabled)
		{
			TryInitialize();

			int panelCount = windowList.Count;
			if (panelCount > 0)
			{
				for (int i = 0; i < panelCount; i++)
				{
					windowList[i].SetInteractive(enabled);
				}
			}
		}

		/// <summary>
		/// The index is the list size before insertion, so new tabs number 0, 1, 2 in registration
		/// order. A tab whose id is already known replaces the lookup entry but is not appended to
		/// the list.
		/// </summary>
		private void AddTab(JournalTab tab)
		{
			string tabId = tab.TabId;
			int index = tabList.Count;
			if (tabDict.ContainsKey(tabId))
			{
				tabDict[tab.TabId] = tab;
			}
			else
			{
				tabDict.Add(tab.TabId, tab);
				tabList.Add(tab);
			}

			tab.SetTabIndex(index);
			// The lambda captures the local index, so each button reports its own number to
			// OnTabPress. That handler turns the journal to the tab's flags as they stand at press
			// time.
			tab.SetPressEvent(() =>
			{
				OnTabPress(index);
			});
		}

		/// <summary>
		/// False for an out-of-range index or an empty slot.
		/// </summary>
		public bool TryGetTab(int index, out JournalTab tab)
		{
			TryInitialize();

			int tabCount = tabList.Count;
			if (tabCount > 0 && index >= 0 && index < tabCount)
			{
				tab = tabList[index];
				return tab != null;
			}

			tab = null;
			return false;
		}

		public bool TryGetTab(string id, out JournalTab tab)
		{
			TryInitialize();

			if (id != string.Empty)
			{
				return tabDict.TryGetValue(id, out tab);
			}

			tab = null;
			return false;
		}

		public void OnTabPress(int tabIndex)
		{
			if (TryGetTab(tabIndex, out JournalTab tab))
			{
				journal.TurnPageSection(tab.SectionFlags);
			}
		}

		private string GetFormattedTabLabelId(string id)
		{
			return string.Format(tabLabelFormat, id.ToUpper());
		}

		public bool TryGetPage(int index, out JournalWindow page)
		{
			TryInitialize();

			if (index >= 0 && index < pageList.Count)
			{
				page = pageList[index];
				return true;
			}

			page = null;
			return false;
		}

		public void TurnPageNext()
		{
			TurnPage(1);
		}

		public void TurnPagePrevious()
		{
			TurnPage(-1);
		}

		/// <summary>
		/// Forward is ignored on the last page and backward on the first; a direction of 0 changes
		/// nothing.
		/// </summary>
		public void TurnPage(int direction)
		{
			int pageNumber = paginator.SelectedPage;

			if (direction > 0)
			{
				if (paginator.OnLastPage)
				{
					return;
				}

				pageNumber++;
			}
			else if (direction < 0)
			{
				if (paginator.OnFirstPage)
				{
					return;
				}

				pageNumber--;
			}
		}

		public void ClearPageSubElements()
		{
			TryInitialize();

			int pageCount = pageList.Count;

			if (pageCount > 0)
			{
				for (int i = 0; i < pageCount; i++)
				{
					pageList[i].CloseSubElements();
				}
			}
		}

		private string GetFormattedHeaderLabelId(string id)
		{
			return string.Format(headerFormat, id.ToUpper());
		}

		// This is used to configure the journal UI after generating resources
		public void SetSectionList(List<JournalSection> sectionList)
		{
			// tabList is read here without TryInitialize, so initialization must already have run.
			// Sections sharing a tab index OR their flags together, and the last one sets the
			// label: sections A (tab 2, flag X) and B (tab 2, flag Y) leave tab 2 with X|Y,
			// labelled TAB_B.
			int tabCount = tabList.Count;

			if (tabCount > 0)
			{
				for (int i = 0; i < tabCount; i++)
				{
					// Clear data for all tabs first
					tabList[i].ClearSectionFlags();
				}
			}

			int sectionCount = sectionList.Count;
			if (sectionCount > 0)
			{
				for (int i = 0; i < sectionCount; i++)
				{
					JournalSection section = sectionList[i];

					if (TryGetTab(section.TabIndex, out JournalTab tab))
					{
						// Add section flags to tab
						tab.AddSectionFlags(section.SectionFlags);

						// Apply label id to tab button
						tab.SetTextLabelId(GetFormattedTabLabelId(section.SectionId));
					}
				}
			}
		}

		/// <summary>
		/// First resets page content, shows only section tabs whose flags overlap sectionFlags, and
		/// resets the subsection tab window; then lays out the section. With a null section only
		/// these resets happen.
		/// </summary>
		public void SetSection(JournalModes mode, JournalSection section, JournalSectionFlags sectionFlags)
		{
			bool hasSection = (section != null);

			ClearPageSubElements();

			if (tabsSectionWindow)
			{
				// Indices here are local to the section tab window, not the global indices used by
				// TryGetTab.
				int tabCount = tabsSectionWindow.TabCount;
				for (int tabIndex = 0; tabIndex < tabCount; tabIndex++)
				{
					var tab = tabsSectionWindow.Tabs[tabIndex];

					// Reset popped state first in case we pop it after.
					tab.SetPoppedOut(false);

					bool match = tab.HasSectionFlags(sectionFlags);
					tab.SetWindowOpen(match);
				}
			}

			if (tabsSubSectionWindow)
			{
				tabsSubSectionWindow.CloseSubElements();
			}

			if (hasSection)
			{
				// Set label for page tab button
				JournalSectionConfig sectionProperty = section.Config;

				if (TryGetTab(section.TabIndex, out JournalTab paginationButton))
				{
					// GetFormattedTabLabelId upper-cases again, so "notes" becomes "TAB_NOTES"
					// either way.
					paginationButton.SetTextLabelId(GetFormattedTabLabelId(sectionProperty.SectionId.ToUpper()));

					paginationButton.SetPoppedOut(true);
				}

				int pageCount = sectionProperty.PageCount;
				if (pageCount > 0)
				{
					for (int i = 0; i < pageCount; i++)
					{
						// PageIndex indexes pageList, so 0 is the left page and 1 the right when
						// both are assigned; indices with no page are skipped.
						JournalSectionConfig.PageSettings property = sectionProperty.Pages[i];
						if (TryGetPage(property.PageIndex, out JournalWindow window))
						{
							// Apply journal section properties to page layout
							SetPageUI(mode, window, section, property);
						}
					}
				}

				int subsectionCount = sectionProperty.SubSectionCount;
				if (subsectionCount > 0)
				{
					for (int subsectionIndex = 0; subsectionIndex < subsectionCount; subsectionIndex++)
					{
						JournalSectionConfig subsectionProperty = sectionProperty.SubSections[subsectionIndex];
						if (TryGetTab(subsectionProperty.TabIndex, out JournalTab subsectionTab))
						{
							subsectionTab.SetSectionId(subsectionProperty.SectionId);
							subsectionTab.SetSectionFlags(subsectionProperty.SectionFlags);

							// Both tests must pass. With sectionFlags Y, a subsection flagged X|Y
							// opens, while one flagged X alone stays closed. The id and flags are
							// stored on the tab either way, but only an open tab gets a label.
							bool open = section.HasSubSectionFlags(sectionFlags) && (sectionFlags & subsectionProperty.SectionFlags) != 0;// flags for this subsection match that of the passed in section flags.
							if (open)
							{
							// Apply label id to tab button
								subsectionTab.SetTextLabelId(GetFormattedTabLabelId(subsectionProperty.SectionId));
							}

							subsectionTab.SetWindowOpen(open);
						}
					}
				}
			}
		}

		/// <summary>
		/// Acts only when both section and subsection are given. Unlike SetSection it resets no
		/// tabs or pages first, so its layout is applied over what SetSection opened.
		/// </summary>
		public void SetSubSection(JournalModes mode, JournalSection section, JournalSection subSection, JournalSectionFlags sectionFlags)
		{
			bool hasSection = (section != null);
			bool hasSubSection = (subSection != null);

			// For now there is no sub-sub section support for apply journal UI categorization.
			if (hasSection)
			{
				if (hasSubSection)
				{
					JournalSectionConfig sectionProperty = subSection.Config;

					if (TryGetTab(subSection.TabIndex, out JournalTab paginationButton))
					{
						paginationButton.SetTextLabelId(GetFormattedTabLabelId(sectionProperty.SectionId.ToUpper()));

						paginationButton.SetPoppedOut(true);
					}

					int pageCount = sectionProperty.PageCount;
					if (pageCount > 0)
					{
						for (int i = 0; i < pageCount; i++)
						{
							JournalSectionConfig.PageSettings property = sectionProperty.Pages[i];
							if (TryGetPage(property.PageIndex, out JournalWindow window))
							{
								// Apply journal subsection properties to page layout
								SetPageUI(mode, window, subSection, property);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Hides the header when the page has no header id and otherwise shows the localized
		/// HEADER_ key. Each listed panel is opened and given the mode, with research panels
		/// getting the current research data first. The last panel with a category list becomes the
		/// focused one. The window is then made interactive and opened.
		/// </summary>
		private void SetPageUI(JournalModes mode, JournalWindow window, JournalSection section, JournalSectionConfig.PageSettings property)
		{
			var sectionProperty = section.Config;

			TextBehaviour header = window.Header;

			if (header)
			{
				if (string.IsNullOrEmpty(property.Header.HeaderId))
				{
					header.Hide();
				}
				else
				{
					// Apply label id to tab button
					string headerIdText = GetFormattedHeaderLabelId(property.Header.HeaderId);

					header.SetLocalizedID(headerIdText);
					header.Show();
				}
			}

			int panelCount = property.PanelIds.Length;
			if (panelCount > 0)
			{
				for (int panelIdx = 0; panelIdx < panelCount; panelIdx++)
				{
					string panelId = property.PanelIds[panelIdx];
					if (window.TryGetPanel(panelId, out JournalPanel panel))
					{
						if (panel.CategoryButtonList)
						{
							focusedButtonList = panel.CategoryButtonList;
						}

						if (panel is JournalResearchPanel researchPanel)
						{
							researchPanel.SetResearchData(researchData);
						}

						panel.OpenWindow();
						panel.ApplyMode(mode);
					}
				}
			}

			window.SetInteractive(true);
			window.OpenWindow();
		}

		/// <summary>
		/// Pressing the entry asks the journal to open the readable by its content id.
		/// </summary>
		public void AddReadableListElement(JournalSection section, string titleId, ReadableData readableData)
		{
			string id = readableData.contentId;

			System.Action onReadablePress = () => OnReadableEntryPress(id);

			AddCategoryListElement(section, titleId, id, LanguageDataTypes.Documents, onReadablePress);
		}

		public void AddItemListElement(JournalSection section, InventoryItem item)
		{
			var sectionProperty = section.Config;

			var itemGroup = item.ItemGroup;

			string id = item.EntityId;

			System.Action onItemPress = () => OnItemEntryPress(item);

			// Since the title id is then non-empty, AddCategoryListElement looks up the Title
			// element for the key label, which also serves as the content id.
			if (itemGroup == ItemGroups.Keys)
			{
				// Keys don't use item names but key values so we need to generate the key label here.
				id = string.Format(keyFormat, item.KeyID).ToLower();
			}

			AddCategoryListElement(section, id, id, LanguageDataTypes.Items, onItemPress);
		}

		/// <summary>
		/// With no title id, the title is the localized content for the upper-cased content id,
		/// falling back to the raw id. Otherwise it is the localized Title for the upper-cased
		/// title id, falling back to the title id unchanged. The entry is added to every listed
		/// panel on every configured page.
		/// </summary>
		private void AddCategoryListElement(JournalSection section, string titleId, string contentId, LanguageDataTypes languageType, System.Action OnPress)
		{
			JournalSectionConfig sectionProperty = section.Config;

			// Load content display title
			string contentTitle = titleId;

			if (string.IsNullOrEmpty(titleId))
			{
				if (LanguageManager.TryGetLocalizedContent(languageType, contentId.ToUpper(), out string labelValue))
				{
					contentTitle = labelValue;
				}
				else
				{
					contentTitle = contentId;
				}
			}
			else
			{
				if (LanguageManager.TryGetLocalizedContent(languageType, LanguageElementTypes.Title, titleId.ToUpper(),  out string labelValue))
				{
					contentTitle = labelValue;
				}
			}

			int pageCount = sectionProperty.PageCount;
			if (pageCount > 0)
			{
				for (int i = 0; i < pageCount; i++)
				{
					JournalSectionConfig.PageSettings property = sectionProperty.Pages[i];
					if (TryGetPage(property.PageIndex, out JournalWindow window) == true)
					{
						// Generate category list
						int panelCount = property.PanelIds.Length;
						if (panelCount > 0)
						{
							for (int panelIdx = 0; panelIdx < panelCount; panelIdx++)
							{
								string panelId = property.PanelIds[panelIdx];
								if (window.TryGetPanel(panelId, out JournalPanel panel))
								{
									panel.AddCategoryListElement(contentTitle, contentId, OnPress);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Does nothing, and plays no sound, until SetPageUI has focused a category list.
		/// </summary>
		public void SelectNextCategoryList(int direction)
		{
			if (focusedButtonList)
			{
				focusedButtonList.SelectNextCategoryList(direction);

				if (soundSource)
				{
					soundSource.Play();
				}
			}
		}

		private void OnReadableEntryPress(string contentId)
		{
			if (journal)
			{
				journal.OpenReadable(contentId);
			}
		}

		private void OnItemEntryPress(InventoryItem item)
		{
			if (journal)
			{
				journal.ExamineItem(item);
			}
		}

		/// <summary>
		/// Keeps the first research data added as current unless a research entry press has already
		/// set one.
		/// </summary>
		public void AddResearchListElement(JournalSection section, ResearchData researchData)
		{
			TryInitialize();

			string id = researchData.researchId;

			System.Action onResearchPress = () => OnResearchEntryPress(id);

			AddCategoryListElement(section, string.Empty, id, LanguageDataTypes.Journal, onResearchPress);

			if (this.researchData == null)
			{
				this.researchData = researchData;
			}
		}

		/// <summary>
		/// A press on the already current research does nothing; a different one becomes current
		/// and plays the turn-page sequence.
		/// </summary>
		private void OnResearchEntryPress(string researchId)
		{
			if (journal && journal.TryGetResearchData(researchId, out ResearchData researchData))
			{
				if (researchData != this.researchData)
				{
					this.researchData = researchData;

					// Turn page sequence to update page 2 indirectly through journal.
					journal.PlayTurnPageAnimationSequence(1);
				}
			}
		}

		public void OnInputCategoryChange(int direction)
		{
			SelectNextCategoryList(direction);
		}

		/// <summary>
		/// Opens both tab windows each time the journal window opens.
		/// </summary>
		private void OnOpen()
		{
			TryInitialize();
			
			if (tabsSectionWindow)
			{
				tabsSectionWindow.SetWindowOpen(true);
			}

			if (tabsSubSectionWindow)
			{
				tabsSubSectionWindow.SetWindowOpen(true);
			}
		}

		/// <summary>
		/// Applies the mode to every window, open or not. windowList is read without TryInitialize,
		/// so initialization must already have run.
		/// </summary>
		public void OnOpenMotionComplete(JournalModes mode)
		{
			int panelCount = windowList.Count;

			if (panelCount > 0)
			{
				for (int i = 0; i < panelCount; i++)
				{
					windowList[i].ApplyMode(mode);
				}
			}
		}

		/// <summary>
		/// Refreshes only open windows, always with the Open mode.
		/// </summary>
		public void OnTurnPageApply()
		{
			int windowCount = windowList.Count;

			if (windowCount > 0)
			{
				for (int i = 0; i < windowCount; i++)
				{
					if (windowList[i].IsOpen)
					{
						windowList[i].ApplyMode(JournalModes.Open);
					}
				}
			}
		}

		/// <summary>
		/// Close can complete before initialization, when windowList does not exist yet; otherwise
		/// every registered window is closed.
		/// </summary>
		protected override void OnWindowCloseComplete()
		{
			if (!HasInitialized)
			{
				return;
			}

			int windowCount = windowList.Count;

			if (windowCount > 0)
			{
				for (int i = 0; i < windowCount; i++)
				{
					windowList[i].CloseWindow();
				}
			}
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			OnOpenWindow -= OnOpen;
		}
	}
}
