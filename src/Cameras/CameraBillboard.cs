/*
 * Turns this object to face a camera, either once at startup or every frame. Awake records the
 * starting rotation, and Start uses the serialized camera or falls back to the player's main
 * camera. ApplyRotation then aims at that camera, optionally zeroing axes of the direction or
 * flipping the facing.
 */
using UnityEngine;

namespace Elnevel.Cameras
{
	public class CameraBillboard : MonoBehaviour
	{
		[SerializeField] private Camera targetCamera;

		[SerializeField] private bool applyOnce = false, useLookAt;

		[SerializeField] private bool lockX = false, lockY = false,
									  lockZ = false;

		[SerializeField] private bool invertZ = false;

		private Transform tr;
		private Transform camTr;

		private Quaternion startRotation;

		private void Awake()
		{
			tr = GetComponent<Transform>();
			startRotation = tr.rotation;
		}

		private void Start()
		{
			if (targetCamera)
			{
				camTr = targetCamera.transform;
			}
			else
			{
				camTr = GameManager.Player.mainCameraTr;
			}

			if (applyOnce)
				ApplyRotation();
		}

		private void Update()
		{
			if (!applyOnce)
				ApplyRotation();
		}

		private void ApplyRotation()
		{
			Vector3 dir = (camTr.position - tr.position).normalized;
			if (lockX)
				dir.x = 0;
			if (lockY)
				dir.y = 0;
			if (lockZ)
				dir.z = 0;

			if (invertZ)
				dir = -dir;

			// The LookAt path ignores the locked axes and startRotation; only invertZ still
			// applies, by flipping forward afterwards.
			if (useLookAt)
			{
				tr.LookAt(camTr.position);

				if (invertZ)
					tr.forward = -tr.forward;

				return;
			}

			// Using the world up keeps each new rotation independent of the previous one, even though
			// the result is applied on top of startRotation.
			Quaternion rot = Quaternion.LookRotation(dir, Vector3.up);

			tr.rotation = startRotation * rot;
		}
	}
}
