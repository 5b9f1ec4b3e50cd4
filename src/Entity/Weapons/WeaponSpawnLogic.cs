/*
 * Component whose Play fires every listener assigned to its OnSpawn UnityEvent.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel.Entity.Weapons
{
	public class WeaponSpawnLogic : MonoBehaviour
	{
		public UnityEvent OnSpawn;

		public void Play()
		{
			OnSpawn.Invoke();
		}
	}
}
