/*
 * Read-only recoil settings: a duration defaulting to 1 and minimum and maximum Vector2 ranges
 * defaulting to zero.
 */
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
	[System.Serializable]
	public class WeaponRecoilConfig
	{
		[SerializeField]
		private float duration = 1f;
		[SerializeField]
		private Vector2 rangeMin = Vector2.zero;
		[SerializeField]
		private Vector2 rangeMax = Vector2.zero;


		public float Duration => duration;
		public Vector2 RangeMin => rangeMin;
		public Vector2 RangeMax => rangeMax;
	}
}
