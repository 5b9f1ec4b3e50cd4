/*
 * Each LateUpdate decides whether the mirror should render: scripts must allow it, the surface
 * must be visible, and the player camera must be close enough. When it renders, a render texture
 * sized from the screen is created or reused, and the mirror camera is placed in one of two ways.
 * In the reflection path it is the player camera reflected across the mirror plane. In the portal
 * path the player's pose relative to the mirror is copied onto the portal transform. Both paths
 * clip at the surface with an oblique near plane, and the texture is bound to a per-mirror
 * material clone made in Awake. The high execution order runs this LateUpdate after scripts with a
 * lower order.
 */
using UnityEngine;

namespace Elnevel.Rendering
{
    [DefaultExecutionOrder(1000)]
	public class Mirror : MonoBehaviour
	{
        [Header("Rendering")]
		[Tooltip("Factor applied to the mirror's resolution, as a percentage of the screen's resolution.")]
		[SerializeField]
		[Range(0.1f, 1f)]
		private float resolutionFactor = 0.75f;
        [SerializeField]
        private int maxHorizontalResolution = 3840;
        [SerializeField]
        private float nearClipPlane = 0.01f;
        [SerializeField]
        private float farClipPlane = 150f;
        [SerializeField]
        private float maxRenderDistance = 150f;
		[SerializeField]
		private bool allowAntiAliasing = true;

		[SerializeField]
		private Transform mirrorTransform;
		[SerializeField]
		private MeshRenderer mirrorSurface;
		[SerializeField]
		private Camera mirrorCam;
        [Header("Portal (Optional)")]
		[Tooltip("Assigning a portal transform makes the mirror a viewport into another area.")]
		[SerializeField]
		private Transform portalTransform;

		public bool AllowCameraToRender { get; set; } = true;

		public Camera MirrorCamera { get { return mirrorCam; } }
		public Material MirrorMaterial { get { return mirrorMatClone; } }
		public Transform MirrorTransform { get { return mirrorTransform; } }

        private CameraInvertCulling cameraInvertCulling;

		private RenderTexture rt;

		private Material mirrorMatClone;

		private static int shaderReflectionTexId = Shader.PropertyToID("_MirrorReflectBlendMap");

		/// <summary>
		/// Builds the matrix for p' = p - 2(n·p + d)n, which needs a unit normal, as Unity's Plane
		/// constructor gives. For example, normal (0,1,0) with distance 0 maps (1,2,3) to (1,-2,3).
		/// </summary>
		public static Matrix4x4 CalculateReflectionMatrix(Plane plane)
		{
			float a = plane.normal.x;
			float b = plane.normal.y;
			float c = plane.normal.z;
			float d = plane.distance;

			// First 3 rows/columns are the rotation components.
			var result = Matrix4x4.identity;
			result.m00 = (1F - 2F * a * a);
			result.m01 = (-2F * a * b);
			result.m02 = (-2F * a * c);
			result.m03 = (-2F * d * a);
			result.m10 = (-2F * b * a);
			result.m11 = (1F - 2F * b * b);
			result.m12 = (-2F * b * c);
			result.m13 = (-2F * d * b);
			result.m20 = (-2F * c * a);
			result.m21 = (-2F * c * b);
			result.m22 = (1F - 2F * c * c);
			result.m23 = (-2F * d * c);
			// Last bottom row is constant.
			result.m30 = 0F;
			result.m31 = 0F;
			result.m32 = 0F;
			result.m33 = 1F;
			return result;
		}

		public void SetResolutionFactor(float factor)
		{
			resolutionFactor = Mathf.Clamp01(factor);
		}

		/// <summary>
		/// Renderer.isVisible is true when any camera sees the surface, not only the player camera.
		/// </summary>
		public bool IsVisible()
		{
			return mirrorSurface.isVisible;
		}

		protected virtual void LateUpdate()
		{
			// Returning here leaves the mirror camera's enabled state as it was.
			if (GameManager.Player == null) return;

			Camera viewCam = GameManager.Player.mainCamera;
			if (viewCam == null) return;

			Vector3 camPos = viewCam.transform.position;

			bool render = AllowCameraToRender && mirrorSurface.isVisible && Vector3.Distance(camPos, mirrorTransform.position) <= maxRenderDistance;
			if (render)
			{
				// The texture is only allocated or resized once the mirror is worth rendering, so
				// hidden or distant mirrors cost no memory.
				CreateRenderTextureIfNecessary();
			}

			// This is checked again so that a texture which failed to create also turns the camera
			// off.
			render &= rt != null && rt.IsCreated();

			if (mirrorCam.enabled != render)
			{
				mirrorCam.enabled = render;
			}

			if (!render)
				return;

			// Match main camera setup
			mirrorCam.fieldOfView = viewCam.fieldOfView;
			mirrorCam.aspect = viewCam.aspect;
			mirrorCam.farClipPlane = farClipPlane;
			// Resetting first means the oblique matrix below is built from a fresh projection with
			// this frame's field of view, not on top of last frame's oblique one.
			mirrorCam.ResetProjectionMatrix();

			// This uses Unity's implicit object-to-bool conversion, so an unassigned or destroyed
			// portal falls back to reflection.
			bool usePortalMethod = portalTransform;
			if (usePortalMethod)
			{
				// Clone view position onto the area in front of the mirror, then clone it onto the portal
				Vector3 mirrorLocalPos = mirrorTransform.InverseTransformPointUnscaled(camPos);
				Vector3 portalWorldPos = portalTransform.TransformPointUnscaled(mirrorLocalPos);

				// Clone the look and up direction onto the portal
				Vector3 viewUp = viewCam.transform.up;
				Vector3 viewAt = viewCam.transform.forward;
				Vector3 mirrorLocalUp = mirrorTransform.InverseTransformDirection(viewUp);
				Vector3 mirrorLocalAt = mirrorTransform.InverseTransformDirection(viewAt);
				Vector3 portalWorldUp = portalTransform.TransformDirection(mirrorLocalUp);
				Vector3 portalWorldAt = portalTransform.TransformDirection(mirrorLocalAt);

				// Apply clone onto camera
				Quaternion portalWorldRot = Quaternion.LookRotation(portalWorldAt, portalWorldUp);
				mirrorCam.transform.SetPositionAndRotation(portalWorldPos, portalWorldRot);

				// Apply oblique and cull transparency flip (since we're basically viewing through a zero width surface)
				mirrorCam.ResetWorldToCameraMatrix();
				mirrorCam.projectionMatrix = mirrorCam.CalculateObliqueMatrix(GetMirrorPlane(mirrorCam, portalTransform, true));

				// Disable
				if (cameraInvertCulling != null && cameraInvertCulling.enabled)
				{
					cameraInvertCulling.enabled = false;
				}
			}
			else
			{
				Vector3 mirrorPosFinal = mirrorTransform.position;
				Vector3 mirrorNormalFinal = mirrorTransform.forward.normalized;
				var mirrorPlaneFinal = new Plane(mirrorNormalFinal, mirrorPosFinal);
				// The reflection plane passes through the mirror's position with its forward axis
				// as the normal.
				Matrix4x4 mirrorMatrix = CalculateReflectionMatrix(mirrorPlaneFinal);

				mirrorCam.projectionMatrix = mirrorCam.CalculateObliqueMatrix(GetMirrorPlane(viewCam, mirrorTransform, true));
				// World points are first reflected across the mirror plane, then viewed by the
				// player camera. The reflection reverses triangle winding.
				mirrorCam.worldToCameraMatrix = viewCam.worldToCameraMatrix * mirrorMatrix;
				mirrorCam.transform.rotation = viewCam.transform.rotation;

				// Enable
				if (cameraInvertCulling != null && !cameraInvertCulling.enabled)
				{
					cameraInvertCulling.enabled = true;
				}
			}

			// The texture is rebound every rendered frame because CreateRenderTextureIfNecessary
			// may have replaced it.
			mirrorMatClone.SetTexture(shaderReflectionTexId, rt);
		}

		protected virtual void Awake()
		{
			cameraInvertCulling = mirrorCam.GetComponent<CameraInvertCulling>();

			// The shared material is cloned so this mirror's texture does not leak into other
			// renderers using the same material. DontSave keeps the clone out of saved data.
			mirrorMatClone = new(mirrorSurface.sharedMaterial)
			{
				name = "Mirror (Clone)",
				hideFlags = HideFlags.DontSave
			};
			mirrorSurface.sharedMaterial = mirrorMatClone;
		}

		protected virtual void OnEnable()
		{
			mirrorCam.enabled = true;
		}

		protected virtual void OnDisable()
		{
			// The camera may already be destroyed during teardown, so this checks Unity's null.
			if (mirrorCam)
			{
				mirrorCam.enabled = false;
			}
		}

		protected virtual void OnDestroy()
		{
			Cleanup();
		}

		private void Cleanup()
		{
			if (rt != null)
			{
				// Release frees the GPU memory before the texture object itself is destroyed.
				rt.Release();
				Destroy(rt);
			}

			Destroy(mirrorMatClone);
		}

		private Vector4 GetMirrorPlane(Camera cam, Transform mirrorOrPortal, bool flipZ = false)
		{
			Vector3 normal = mirrorOrPortal.forward;
			Vector3 origin = mirrorOrPortal.position + Vector3.forward * nearClipPlane;

			// Convert space and set origin
			Vector3 cameraSpaceOrigin = cam.worldToCameraMatrix.MultiplyPoint(origin);
			Vector3 cameraSpaceNormal = cam.worldToCameraMatrix.MultiplyVector(normal).normalized;
			if (flipZ)
			{
				cameraSpaceNormal = -cameraSpaceNormal;
			}

			// A zero normal stays zero after normalization, so a fallback is used to keep the
			// plane valid.
			if (cameraSpaceNormal.sqrMagnitude < 0.00001f)
			{
				cameraSpaceNormal = Vector3.forward;
			}

			// The w term places the plane through the origin: an origin at (0,0,5) with normal
			// (0,0,-1) gives w = 5.
			return new Vector4(cameraSpaceNormal.x, cameraSpaceNormal.y, cameraSpaceNormal.z, -Vector3.Dot(cameraSpaceOrigin, cameraSpaceNormal));
		}

		private void CreateRenderTextureIfNecessary()
		{
			// The square root scales both sides, so the pixel count is about resolutionFactor
			// times the screen's. At 0.75 on 1920x1080 this gives 1663x935, about 75% of the
			// pixels.
			float factorSqrt = Mathf.Sqrt(resolutionFactor);
			int width = Mathf.Min(Mathf.CeilToInt(Screen.width * factorSqrt), maxHorizontalResolution);
			// Height follows the screen aspect from the possibly clamped width.
			int height = Mathf.RoundToInt(width * ((float)Screen.height / Screen.width));

			int antiAliasing = QualitySettings.antiAliasing;
			if (!allowAntiAliasing)
			{
				antiAliasing = 1;
			}

			if (rt != null)
			{
				// A matching texture is reused as is; any size or antialiasing change releases it
				// and builds a new one.
				if (rt.width != width || rt.height != height || rt.antiAliasing != antiAliasing)
				{
					rt.Release();
					Destroy(rt);
				}
				else
				{
					return;
				}
			}

			rt = new(width, height, 32, RenderTextureFormat.DefaultHDR)
			{
				name = "Mirror RT"
			};

			// Antialiasing is only assigned above 1, since 1 means none.
			if (antiAliasing > 1)
			{
				rt.antiAliasing = antiAliasing;
			}

			rt.Create();
			mirrorCam.targetTexture = rt;
		}
	}
}
