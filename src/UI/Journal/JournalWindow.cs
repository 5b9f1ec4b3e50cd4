/*
 * One journal page or tab strip: serialized tabs and panels, an optional header, a turn-page
 * button, and a raycaster switched for interactivity. Initialization builds a panel lookup by id,
 * and lookups by id call TryInitialize first. The other methods fan calls out to every tab or
 * panel, such as pushing the journal, applying a mode or section flags, or closing.
 */
using System;
using System.Collections.Generic;
using Elnevel.Entity.Items;
using Elnevel.Research;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.UI;

namespace Elnevel.UI.Journal
{
	public class JournalWindow : UIWindow
	{
		public int TabCount => tabs.Length;

		public JournalTab[] Tabs => tabs;
		
		public TextBehaviour Header => header;

		public int PanelCount => panels.Length;
		
		[SerializeField]
		private GraphicRaycaster raycaster;

		[SerializeField]
		private ParentConstraint parentConstraint;

		[SerializeField]
		private JournalTab[] tabs;

		[SerializeField]
		private TextBehaviour header;

		[SerializeField]
		private JournalPanel[] panels;

		[HeaderAttribute("Buttons")]

		[SerializeField]
		private MenuButton turnPageButton;

		public MenuButton TurnPageButton => turnPageButton;

		private PlayerJournal journal;

		private Dictionary<string, JournalPanel> panelDict;

		/// <summary>
		/// True only after initialization found at least one panel; panelDict is otherwise null, so
		/// id lookups test this first.
		/// </summary>
		private bool HasPanels { get; set; }

		protected override void OnInitialize()
		{
			base.OnInitialize();

			int count = panels.Length;
			if (count > 0)
			{
				panelDict = new Dictionary<string, JournalPanel>();
				
				for (int i = 0; i < count; i++)
				{
					// Cache panel reference
					JournalPanel panel = panels[i];
					
					// Indexer assignment lets a later panel with the same id replace an earlier
					// one without throwing.
					panelDict[panel.PanelId] = panel;
				}
				
				HasPanels = true;
			}
		}

		public void SetJournal(PlayerJournal journal)
		{
			this.journal = journal;

			int panelCount = panels.Length;
			if (panelCount > 0)
			{
				for (int i = 0; i < panelCount; i++)
				{
					panels[i].SetJournal(journal);
				}
			}
		}

		/// <summary>
		/// Indices are local to this window's tab array; false when out of range or empty.
		/// </summary>
		public bool TryGetTab(int index, out JournalTab tab)
		{
			int tabCount = tabs.Length;

			if (tabCount > 0 && index >= 0 && index < tabCount)
			{
				tab = tabs[index];
				return tab != null;
			}

			tab = null;
			return false;
		}

		/// <summary>
		/// Unpops every tab and restores the constraint source and offset recorded at its
		/// initialization.
		/// </summary>
		public void ResetTabState()
		{
			int tabCount = tabs.Length;

			if (tabCount > 0)
			{
				for (int i = 0; i < tabCount; i++)
				{
					tabs[i].SetPoppedOut(false);
					tabs[i].ResetParentConstraintTransform();
				}
			}
		}

		public bool TryGetPanel(int index, out JournalPanel panel)
		{
			if (index >= 0 && index < panels.Length)
			{
				panel = panels[index];
				return true;
			}

			panel = null;
			return false;
		}

		public bool TryGetPanel(string panelId, out JournalPanel panel)
		{
			TryInitialize();
			
			if (HasPanels)
			{
				return panelDict.TryGetValue(panelId, out panel);
			}

			panel = null;
			return false;
		}

		public void SetInteractive(bool enabled)
		{
			if (raycaster)
			{
				raycaster.enabled = enabled;
			}
		}

		/// <summary>
		/// Opens each tab sharing any bit with flags and closes the rest.
		/// </summary>
		public void ApplySectionFlags(JournalSectionFlags flags)
		{
			int tabCount = tabs.Length;
			if (tabCount > 0)
			{
				for (int tabIndex = 0; tabIndex < tabCount; tabIndex++)
				{
					var tab = tabs[tabIndex];
					bool open = tab.HasSectionFlags(flags);
					tab.SetWindowOpen(open);
				}
			}
		}

		public void ApplyMode(JournalModes mode)
		{
			int panelCount = panels.Length;
			if (panelCount > 0)
			{
				for (int i = 0; i < panelCount; i++)
				{
					panels[i].ApplyMode(mode);
				}
			}
		}

		/// <summary>
		/// With requireOpen false every research panel is updated; with true only open ones.
		/// </summary>
		public void SetResearchData(ResearchData researchData, bool requireOpen, bool applyData)
		{
			int panelCount = panels.Length;
			if (panelCount > 0)
			{
				for (int i = 0; i < panelCount; i++)
				{
					JournalPanel panel = panels[i];
					if (panel.IsOpen || !requireOpen)
					{
						if (panel is JournalResearchPanel researchPanel)
						{
							researchPanel.SetResearchData(researchData);
						}
					}
				}
			}
		}

		/// <summary>
		/// Resets the contents but not the window itself: tabs lose their flags, unpop and close,
		/// the header hides and every panel closes.
		/// </summary>
		public void CloseSubElements()
		{
			int tabCount = tabs.Length;

			if (tabCount > 0)
			{
				for (int i = 0; i < tabCount; i++)
				{
					var tab = tabs[i];
					tab.ClearSectionFlags();
					tab.SetPoppedOut(false);
					tab.CloseWindow();
				}
			}

			if (header)
			{
				header.Hide();
			}

			int panelCount = panels.Length;

			if (panelCount > 0)
			{
				for (int i = 0; i < panelCount; i++)
				{
					panels[i].CloseWindow();
				}
			}
		}

		public void AddTurnPageEvent(System.Action OnEvent)
		{
			if (turnPageButton)
			{
				turnPageButton.AddPressEvent(OnEvent);
			}
		}

		/// <summary>
		/// Removal needs the same delegate instance that was added.
		/// </summary>
		public void RemoveTurnPageEvent(System.Action OnEvent)
		{
			if (turnPageButton)
			{
				turnPageButton.RemovePressEvent(OnEvent);
			}
		}

		/// <summary>
		/// Closing the window closes its panels; tabs are left as they are.
		/// </summary>
		protected override void OnWindowCloseComplete()
		{
			int panelCount = panels.Length;

			if (panelCount > 0)
			{
				for (int i = 0; i < panelCount; i++)
				{
					panels[i].CloseWindow();
				}
			}
		}
	}
}
