/*
 * Serializable inspector pair of a tab index and a text id, each exposed read-only.
 */
using System;
using UnityEngine;

namespace Elnevel.UI.Journal
{
	[Serializable]
	public class JournalTabProperty
	{
		public int TabIndex => tabIndex;

		[SerializeField]
		private int tabIndex;

		public string TextId => textId;

		[SerializeField]
		private string textId;
	}
}
