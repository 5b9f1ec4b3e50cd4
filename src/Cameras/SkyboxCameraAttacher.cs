using UnityEngine;
using Elnevel;

namespace Elnevel.Cameras
{
	/// <summary>
	/// Used for attaching the main skybox camera to main camera
	/// </summary>
	[DefaultExecutionOrder(500)]
	[RequireComponent(typeof(Camera))]
	public class SkyboxCameraAttacher : MonoBehaviour
	{
		/// <summary>
		/// This runs just before this camera culls, so the pose is copied every frame before
		/// rendering.
		/// </summary>
		void OnPreCull()
		{
			// Until a skybox camera has registered itself, nothing happens.
			if (GameManager.RenderManager.SkyboxCamera == null)
				return;

			// Attach skybox camera to main camera transform
			Vector3 position;
			Quaternion rotation;
			transform.GetPositionAndRotation(out position, out rotation);
			// The pose is copied from this object onto the skybox camera.
			GameManager.RenderManager.SkyboxCamera.transform.SetPositionAndRotation(position, rotation);
		}
	}
}
