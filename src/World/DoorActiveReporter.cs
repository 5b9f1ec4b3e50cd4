/*
 * Notifies its Door when this component is disabled, and removes itself on Awake if no Door sits
 * on the same object.
 */
using UnityEngine;

namespace Elnevel.World
{
	public class DoorActiveReporter : MonoBehaviour
	{
		private Door door;

		private void Awake()
		{
			if (!TryGetComponent<Door>(out door))
			{
				Destroy(this);
				return;
			}
		}

		public void SetDoor(Door door) => this.door = door;

		private void OnDisable()
		{
			if (door)
			{
				door.OnDoorDisabled();
			}
		}
	}
}
