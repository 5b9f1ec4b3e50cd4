/*
 * Serializable hitbox event data: the target hitbox index, a disable flag, and delay and duration
 * values.
 */
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
	[System.Serializable]
	public class WeaponHitboxEvent
	{
		public int HitboxIndex { get { return hitboxIndex; } }
		public bool Disable { get { return disable; } }
		public float Delay { get { return delay; } }
		public float Duration { get { return duration; } }

		[SerializeField] private int hitboxIndex;
		[SerializeField] private bool disable;
		[SerializeField] private float delay;
		[SerializeField] private float duration;
	}
}
