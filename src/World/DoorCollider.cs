/*
 * Marks a door as blocked when its collider touches something on the block layers, and stops the
 * door if it is moving. Collisions with any of the excluded colliders are ignored. With angle
 * checking on, only contacts whose normal the owning door accepts as blockable count. Leaving a
 * block-layer collision clears the flag again.
 */
using UnityEngine;

namespace Elnevel.World
{
	public class DoorCollider : MonoBehaviour
	{
		[SerializeField] private new Collider collider;
		[SerializeField] private LayerMask blockLayer;
		[SerializeField] private bool checkAngle;
		[SerializeField] private Door ownerDoor;
		[SerializeField] private Collider[] excludeColliders;

		private bool isBlocked;

		public bool IsBlocked => isBlocked;
		public Door Owner => ownerDoor;

		public void SetOwner(Door door) => ownerDoor = door;

		/// <summary>
		/// Only a MeshCollider has a convex setting, so any other collider type is left as it is.
		/// </summary>
		public void SetColliderConvex(bool convex)
		{
			if (collider)
			{
				if (collider is MeshCollider meshCollider)
					meshCollider.convex = convex;
			}
		}

		private void OnCollisionEnter(Collision collision)
		{
			if (ownerDoor && LayerHelper.Contains(blockLayer, collision.gameObject))
			{
				// exclude any colliders from blocking check
				if (excludeColliders.Length > 0)
				{
					for (int i = 0, len = excludeColliders.Length; i < len; ++i)
					{
						if (collision.collider == excludeColliders[i])
							return;
					}
				}

				// Only the first contact's normal is tested, so the angle check judges the whole
				// collision by that one point.
				ContactPoint contact = collision.GetContact(0);
				if (!checkAngle || ownerDoor.IsBlockableDirection(contact.normal))
				{
					if (ownerDoor.InMotion)
						ownerDoor.Stop();

					isBlocked = true;
				}
			}
		}

		private void OnCollisionExit(Collision collision)
		{
			if (ownerDoor && LayerHelper.Contains(blockLayer, collision.gameObject))
			{
				// exclude any colliders from blocking check
				if (excludeColliders.Length > 0)
				{
					for (int i = 0, len = excludeColliders.Length; i < len; ++i)
					{
						if (collision.collider == excludeColliders[i])
							return;
					}
				}

				isBlocked = false;
			}
		}
	}
}
