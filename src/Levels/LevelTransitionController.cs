/*
 * Holds inspector references to a camera, two target transforms and a set of doors, with private
 * fields for direction, door type and a timer; Update returns early while inTransition is false.
 */
using UnityEngine;
using Elnevel.World;

namespace Elnevel.Levels
{
	public class LevelTransitionController : MonoBehaviour
	{
		[SerializeField]
		private Camera targetCamera;
		[SerializeField]
		private Transform target1;
		[SerializeField]
		private Transform target2;

		[SerializeField]
		private Door[] doors;

		private bool inTransition;
		private int direction;
		private int doorType;

		private float transitionTimer;

		private void Update()
		{
			if (!inTransition)
				return;
		}

		public void StartTransition(int direction)
		{
			
		}
	}
}
