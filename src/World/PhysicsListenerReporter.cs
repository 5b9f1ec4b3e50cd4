/*
 * Passes collision callbacks from its object to a PhysicsListener according to the listener's
 * reporter mode. It removes itself at the first callback if no listener is set. Ignore mode drops
 * enter and exit events. Stay events are passed on, as enters, only in
 * IncludeChildCollisionsContinuous mode.
 */
using UnityEngine;

namespace Elnevel.World
{
	public class PhysicsListenerReporter : MonoBehaviour
	{
		private PhysicsListener listener;

		/// <summary>
		/// Must be called before the first collision, or the reporter destroys itself.
		/// </summary>
		public void SetPhysicsListener(PhysicsListener listener) => this.listener = listener;

		private void OnCollisionEnter(Collision collision)
		{
			if (!listener)
			{
				Destroy(this);
				return;
			}

			if (listener.ReporterMode == PhysicsListener.PhysicsReporterMode.Ignore)
				return;

			listener.OnCollisionEnter(collision);
		}

		private void OnCollisionStay(Collision collision)
		{
			if (!listener)
			{
				Destroy(this);
				return;
			}

			if (listener.ReporterMode != PhysicsListener.PhysicsReporterMode.IncludeChildCollisionsContinuous)
				return;

			listener.OnCollisionEnter(collision);
		}

		private void OnCollisionExit(Collision collision)
		{
			if (!listener)
			{
				Destroy(this);
				return;
			}

			if (listener.ReporterMode == PhysicsListener.PhysicsReporterMode.Ignore)
				return;

			listener.OnCollisionExit(collision);
		}

		private void Awake()
		{
			// If there's no rigidbody we can assume we don't need physics, so let's just create a kinematic rigidbody instead.
			if (!TryGetComponent<Rigidbody>(out var rb))
			{
				rb = gameObject.AddComponent<Rigidbody>();
				rb.useGravity = false;
				rb.isKinematic = true;
			}
		}
	}
}
