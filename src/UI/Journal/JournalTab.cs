/*
 * A journal tab window that carries a section id, section flags and a tab index assigned at
 * runtime, forwards its label and press action to its menu button, and can pop out by shifting its
 * position. When a ParentConstraint is assigned, initialization records source 0's transform and
 * translation offset. ResetParentConstraintTransform uses these to restore the constraint after
 * SetParentConstraintTransform or SetPoppedOut have changed it.
 */
using UnityEngine;
using UnityEngine.Animations;

namespace Elnevel.UI.Journal
{
	public class JournalTab : UIWindow
	{
		public string TabId => tabId;

		[SerializeField]
		private string tabId;

		public int TabIndex => tabIndex;

		/// <summary>
		/// Index, section id and section flags are not serialized; they are filled only through the
		/// setters below.
		/// </summary>
		private int tabIndex;

		public string SectionId => sectionId;

		private string sectionId;

		public JournalSectionFlags SectionFlags => sectionFlags;
		private JournalSectionFlags sectionFlags;

		[SerializeField]
		private ParentConstraint parentConstraint;

		[SerializeField]
		private MenuButton button;

		public MenuButton Button => button;

		[SerializeField]
		private TextBehaviour labelText;

		[SerializeField]
		private bool autoSetHeaderText = true;

		[SerializeField]
		private Vector3 poppedPositionOffset;

		[SerializeField]
		private Transform[] sections;

		[SerializeField]
		private string customHeader;

		[SerializeField]
		private bool showLeftHeader;

		[SerializeField]
		private bool showRightHeader;

		[SerializeField]
		private bool showPageNumbers;

		private JournalTab parentTab;

		private Transform startParentConstraintTr;
		private Vector3 startParentConstraintPositionOffset;

		private bool isPoppedOut;

		protected override void OnInitialize()
		{
			base.OnInitialize();

			// Only source 0 is captured; with no sources nothing is recorded and the reset below
			// does nothing.
			if (parentConstraint && parentConstraint.sourceCount > 0)
			{
				var parentConstraintSource =  parentConstraint.GetSource(0);
				startParentConstraintTr = parentConstraintSource.sourceTransform;
				startParentConstraintPositionOffset = parentConstraint.GetTranslationOffset(0);
			}
		}

		public bool HasSectionFlags(JournalSectionFlags flags)
		{
			// True when any bit is shared, not all: a tab with A|B matches a query for B.
			return ((sectionFlags & flags) != 0);
		}

		public void AddSectionFlags(JournalSectionFlags flags)
		{
			sectionFlags |= flags;
		}

		public void SetSectionFlags(JournalSectionFlags flags)
		{
			sectionFlags = flags;
		}

		public void ClearSectionFlags()
		{
			sectionFlags = JournalSectionFlags.None;
		}

		public void SetSectionId(string id)
		{
			sectionId = id;
		}

		public void SetTabIndex(int index)
		{
			tabIndex = index;
		}

		/// <summary>
		/// Calls TryInitialize first so the starting constraint values are captured before any
		/// offset change. With a constraint, the pop offset is added to the current translation
		/// offset rather than replacing it, and unpopping adds zero, so only
		/// ResetParentConstraintTransform brings back the start offset. Without a constraint the
		/// UIWindow position offset is set directly to the pop offset or to zero.
		/// </summary>
		public void SetPoppedOut(bool popped)
		{
			TryInitialize();

			Vector3 targetOffset = positionOffset;

			isPoppedOut = popped;

			if (popped)
			{
				targetOffset = poppedPositionOffset;
			}
			else
			{
				targetOffset = new Vector3(0f, 0f, 0f);
			}

			if (parentConstraint)
			{
				var childOffset = parentConstraint.GetTranslationOffset(0);
				parentConstraint.SetTranslationOffset(0, childOffset + targetOffset);
			}
			else
			{
				SetPositionOffset(targetOffset);
			}
		}

		/// <summary>
		/// Retargets source 0 and activates the constraint, keeping the current translation offset.
		/// </summary>
		public void SetParentConstraintTransform(Transform transform)
		{
			if (parentConstraint && parentConstraint.sourceCount > 0)
			{
				var parentConstraintSource =  parentConstraint.GetSource(0);
				parentConstraintSource.sourceTransform = transform;
				parentConstraint.SetSource(0, parentConstraintSource);
				parentConstraint.constraintActive = true;
			}
		}

		public void ResetParentConstraintTransform()
		{
			if (parentConstraint && parentConstraint.sourceCount > 0)
			{
				var parentConstraintSource =  parentConstraint.GetSource(0);
				parentConstraintSource.sourceTransform = startParentConstraintTr;
				parentConstraint.SetSource(0, parentConstraintSource);
				parentConstraint.SetTranslationOffset(0, startParentConstraintPositionOffset);
				parentConstraint.constraintActive = true;
			}
		}

		/// <summary>
		/// Toggles the whole GameObject rather than the window open state.
		/// </summary>
		public void SetTabVisibility(bool visible)
		{
			gameObject.SetActive(visible);
		}

		public void SetParentTab(JournalTab parent)
		{
			parentTab = parent;
		}
		
		public void SetTextLabelId(string id)
		{
			if (button && button.Label)
			{
				button.Label.SetLocalizedID(id, true);
			}
		}

		public void SetPressEvent(System.Action OnPress)
		{
			if (button)
			{
				button.SetPressEvent(OnPress);
			}
		}
	}
}
