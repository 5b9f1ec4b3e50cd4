using System;
using UnityEngine;

namespace Elnevel.Saving
{
	/// <summary>
	/// Gives a scene object an id that survives moving it, so its SaveObject is found again on
	/// load. A generated GUID wins over a link id; a link id ties the object to another saved id.
	/// </summary>
	public class ObjectGUID : MonoBehaviour
	{
		[SerializeField]
		private SerializableGuid guid;

		[SerializeField]
		private string linkId = string.Empty;

		public bool HasGenerated => guid.Guid != Guid.Empty;
		public bool HasLinkId => !string.IsNullOrEmpty(linkId);

		/// <summary>
		/// Empty until a GUID has been generated or set.
		/// </summary>
		public string GUID => HasGenerated ? guid.ToString() : string.Empty;
		public string LinkId => linkId;

		public void GenerateGUID()
		{
			guid = Guid.NewGuid();
		}

		/// <summary>
		/// Text that does not parse as a GUID leaves the current one unchanged.
		/// </summary>
		public void SetGUID(string guidText)
		{
			if (Guid.TryParse(guidText, out Guid parsed))
			{
				guid = parsed;
			}
		}
	}
}
