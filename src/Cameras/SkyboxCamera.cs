using UnityEngine;
using Elnevel.Rendering;
using Elnevel.World.Weather;

namespace Elnevel.Cameras
{
	/// <summary>
	/// Camera used for rendering skyboxes. Good ol' 3D skyboxes.
	/// </summary>
	[RequireComponent(typeof(Camera))]
	public class SkyboxCamera : MonoBehaviour
	{
		// Properties
		public Camera Camera
		{
			get { return camera; }
			set { camera = value; }
		}
		public MoonRenderer MoonRenderer
		{
			get { return moonRenderer; }
		}
		public RendererGroup CloudPlaneRenderer
		{
			get { return cloudPlaneRenderer; }
		}
		public Quaternion Rotation
		{
			get { return tr.rotation; }
			set { tr.rotation = value; }
		}
		public float FOV
		{
			get { return camera.fieldOfView; }
			set { camera.fieldOfView = value; }
		}
		public Color BackgroundColor
		{
			get { return camera.backgroundColor; }
			set { camera.backgroundColor = value; }
		}
		public Vector3 SkyboxOrigin
		{
			get { return skyboxOrigin; }
		}

		#region Private members

		// Parameters 
		[Header("3D Skybox")]
		[SerializeField]
		private MoonRenderer moonRenderer;
		[SerializeField]
		private RendererGroup cloudPlaneRenderer;
		[SerializeField]
		private RendererGroup fogPlaneRenderer;
		[SerializeField]
		private MeshRenderer fogSphere;
		[SerializeField]
		private Vector3 skyboxOrigin = new Vector3(-10000, -10000, -10000);
		private Vector3 startPosition;

		// Internal
		private Camera camera;
		private Transform tr;
		private MaterialPropertyBlock block;
		private static int tintColorId = Shader.PropertyToID("_MainColor");
		private static int fogPlaneColorId = Shader.PropertyToID("_Color");

		#endregion

		#region Methods

		private void Awake()
		{
			tr = GetComponent<Transform>();
			camera = GetComponent<Camera>();
			// The position at Awake is the base for every later move; positions passed in later
			// are offsets from it.
			startPosition = tr.position;

			if (fogSphere)
				fogSphere.enabled = false;

			// The camera registers itself with the render manager on Awake, which lets the
			// attacher find it.
			GameManager.RenderManager.SetSkyboxCamera(this);
		}		
		/// <summary>
		/// Toggle rendering camera
		/// </summary>
		/// <param name="isRendering">Render camera contents?</param>
		public void SetRendering(bool isRendering)
		{
			camera.enabled = isRendering;
		}
		/// <summary>
		/// Set position and rotation together in one function
		/// </summary>
		/// <param name="position"></param>
		/// <param name="rotation"></param>
		public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
		{
			// The position is added to the start position, while the rotation is absolute.
			tr.SetPositionAndRotation(startPosition + position, rotation);
		}
		/// <summary>
		/// Set color of cloud color overlay
		/// </summary>
		/// <param name="color">Overlay color</param>
		public void SetCloudPlaneColor(Color color)
		{
			if (cloudPlaneRenderer)
				cloudPlaneRenderer.SetMaterialColor(fogPlaneColorId, color);
		}
		/// <summary>
		/// Set color of fog plane
		/// </summary>
		/// <param name="color"></param>
		public void SetFogPlaneColor(Color color)
		{
			if (fogPlaneRenderer)
				fogPlaneRenderer.SetMaterialColor(fogPlaneColorId, color);
		}
		/// <summary>
		/// Set moon configuration
		/// </summary>
		/// <param name="moonConfig">New moon configuration</param>
		public void SetMoonConfiguration(MoonConfig moonConfig)
		{
			if (moonRenderer)
				moonRenderer.SetConfiguration(moonConfig);
		}
		/// <summary>
		/// Set fog render enabled/disabled
		/// </summary>
		/// <param name="enabled">Enable fog render?</param>
		public void SetFogSphere(bool enabled)
		{
			if (fogSphere)
				fogSphere.enabled = enabled;
		}


		#endregion
	}
}
