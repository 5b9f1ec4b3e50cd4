/*
 * Forwards animation-event calls to a PlayerJournal assigned in the inspector, and does nothing
 * when none is set.
 */
using UnityEngine;

namespace Elnevel.Entity.Items
{
	public class PlayerJournalAnimEventListener : MonoBehaviour
	{
		[SerializeField] private PlayerJournal journal;

		public void SetWindowOpen()
		{
			if (journal)
			{
				journal.OnOpenWindowApplyEvent();
			}
		}

		public void OnTurnPageApplyEvent()
		{
			if (journal)
			{
				journal.OnTurnPageApplyEvent();
			}
		}

		/// <summary>
		/// The journal method called here is named OnTurnPageMotionCompleteEvent, which differs
		/// from this method's own name.
		/// </summary>
		public void OnTurnPageCompleteEvent()
		{
			if (journal)
			{
				journal.OnTurnPageMotionCompleteEvent();
			}
		}
	}
}
