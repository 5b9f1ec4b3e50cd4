/*
 * Forwards trigger-collider enter and exit events to the linked trap, only for colliders that
 * resolve to an entity and only while the trap reference is set.
 */
using UnityEngine;

namespace Elnevel.Entity.Weapons
{
	public class TrapTrigger : MonoBehaviour
	{
		[SerializeField]
		private TrapEntity trap = default;

		private void OnTriggerEnter(Collider other)
		{
			if (trap && other.TryFindEntity(out EntityBehaviour entityBehaviour))
				trap.OnTargetTriggerEnter(entityBehaviour);
		}

		private void OnTriggerExit(Collider other)
		{
			if (trap && other.TryFindEntity(out EntityBehaviour entityBehaviour))
				trap.OnTargetTriggerExit(entityBehaviour);
		}
	}
}
