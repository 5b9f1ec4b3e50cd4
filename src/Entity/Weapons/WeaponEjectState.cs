/*
 * Weapon-state asset for ejection. It holds the eject config, minimum and maximum eject counts
 * both defaulting to 1, and a casing lifetime defaulting to 5. The config and counts are exposed
 * read-only.
 */
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
	[CreateAssetMenu(fileName = "WeaponEjectState", menuName = "Entity/Weapon/States/Eject")]
	public class WeaponEjectState : WeaponState
	{
		[Header("Eject")]
		[SerializeField]
		private WeaponEjectConfig ejectConfig = default;
		[SerializeField]
		private int ejectCountMin = 1;
		[SerializeField]
		private int ejectCountMax = 1;
		[SerializeField]
		private float casingLifetime = 5f;


		public int EjectCountMin => ejectCountMin;
		public int EjectCountMax => ejectCountMax;
		public WeaponEjectConfig EjectType => ejectConfig;
	}
}
