/*
 * Passes a disabled collider to every ColliderDisabled listener, then removes all listeners, so
 * each subscription fires at most once.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel
{
	public class ColliderDisabledEventInvoker : MonoBehaviour
	{
		public UnityEvent<Collider> ColliderDisabled = new UnityEvent<Collider>();

		private void OnColliderDisable(Collider collider)
		{
			ColliderDisabled?.Invoke(collider);
			ColliderDisabled?.RemoveAllListeners();
		}
	}
}
