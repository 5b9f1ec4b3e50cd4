/*
 * Drives a set of doors as one unit. On Awake it gives each door a reference to this group. After
 * that, every open, close or open-amount call is passed to each door in array order, with the same
 * arguments.
 */
using UnityEngine;

namespace Elnevel.World
{
	public class DoorGroup : MonoBehaviour
	{
		[SerializeField] private Door[] doors;

		private bool HasInitialized { get; set; }

		private void Awake()
		{
			// The flag keeps the doors from being registered with the group twice.
			if (!HasInitialized)
				Initialize();
		}

		private void Initialize()
		{
			for (int i = 0, len = doors.Length; i < len; ++i)
			{
				doors[i].SetDoorGroup(this);
			}

			HasInitialized = true;
		}

		public void Open(GameObject instigator)
		{
			for (int i = 0, len = doors.Length; i < len; ++i)
			{
				doors[i].Open(instigator);
			}
		}

		public void Close(GameObject instigator)
		{
			for (int i = 0, len = doors.Length; i < len; ++i)
			{
				doors[i].Close(instigator);
			}
		}

		public void SetOpenAmount(float percentage)
		{
			for (int i = 0, len = doors.Length; i < len; ++i)
			{
				doors[i].SetOpenAmount(percentage);
			}
		}

		public void SetTargetOpenAmount(float percentage)
		{
			for (int i = 0, len = doors.Length; i < len; ++i)
			{
				doors[i].SetTargetOpenAmount(percentage);
			}
		}
	}
}
