/*
 * Serializable fire-event data holding a single spreadable flag.
 */
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
	[System.Serializable]
	public class WeaponFireEvent
	{
		public bool Spreadable { get { return spreadable; } }

		[SerializeField] private bool spreadable;
	}
}
