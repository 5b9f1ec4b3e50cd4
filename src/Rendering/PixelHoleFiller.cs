using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Elnevel.Rendering
{
    /// <summary>
    /// A component that fills pixel holes in the camera image using a single command buffer.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    public class PixelHoleFiller : MonoBehaviour
    {
        private static readonly int shaderOtherTexID = Shader.PropertyToID("_OtherTex");
        private static readonly int shaderPixelHoleTexID = Shader.PropertyToID("_PixelHoleTex");

        [SerializeField] private Camera cam;
        [SerializeField] private Material holeFillerMat;

		private CommandBuffer buffer;
        private Mesh fullscreenMesh;
		private RenderTexture holeMaskRt, copyRt;

		/// <summary>
		/// Creates a triangle that covers the whole clip space by "bleeding" off the edges.
		/// </summary>
		private static Mesh MakeFullscreenMesh()
		{
			// Vertices at -1 and 3 give a triangle twice the clip-space size, so the [-1,1] square
			// is fully covered with no diagonal seam.
			List<Vector3> vertices = new List<Vector3>()
			{
				new Vector3(-1, 1, 0.1f),
				new Vector3(3f, 1, 0.1f),
				new Vector3(-1, -3f, 0.1f)
			};

			// UVs run 0..2 so they read 0..1 across the visible square; v grows downward because
			// the top vertex has v = 0.
			List<Vector2> uv = new List<Vector2>()
			{
				new Vector2(0, 0),
				new Vector2(2,0),
				new Vector2(0,2),
			};

			int[] indices = new int[]
			{
				0, 1, 2
			};

			Mesh mesh = new Mesh();
			mesh.SetVertices(vertices);
			mesh.SetUVs(0, uv);
			mesh.SetIndices(indices, MeshTopology.Triangles, 0);
			mesh.Optimize();
			// Passing true frees the CPU-side copy, so the mesh cannot be read or edited after
			// this.
			mesh.UploadMeshData(true);

			return mesh;
		}

		private bool ShouldCreateRenderTextures()
		{
			bool hasTexture = holeMaskRt != null;

			bool sameWidth = hasTexture && (holeMaskRt.width == Screen.width);
			bool sameHeight = hasTexture && (holeMaskRt.height == Screen.height);
			// QualitySettings.antiAliasing can be 0, while a render texture needs at least 1
			// sample, so both sides use Max(1, ...) to compare alike.
			bool sameAA = hasTexture && (holeMaskRt.antiAliasing == Mathf.Max(1, QualitySettings.antiAliasing));

			// Any change in screen size or MSAA level forces both textures to be rebuilt.
			return !hasTexture || !sameWidth || !sameHeight || !sameAA;
		}

		/// <summary>
		/// If the screen size doesn't match the render textures, create new ones.
		/// </summary>
		/// <returns>True if new render textures were created</returns>
		private bool TryCreateRenderTextures()
        {
			bool shouldCreateRenderTextures = ShouldCreateRenderTextures();
			if (!shouldCreateRenderTextures)
            {
				return false;
            }

			if (holeMaskRt)
            {
				holeMaskRt.Release();
            }
			// Object.Destroy accepts null, so this also runs on the first call when no texture
			// exists yet.
			Object.Destroy(holeMaskRt);

			// The mask shares the camera target's depth when drawn, so its MSAA sample count must
			// match the screen's.
			holeMaskRt = new RenderTexture(Screen.width, Screen.height, 32, RenderTextureFormat.R8)
			{
				name = "Pixel Hole Filler: Mask",
				antiAliasing = Mathf.Max(1, QualitySettings.antiAliasing),
			};


			if (copyRt)
            {
				copyRt.Release();
            }
			Object.Destroy(copyRt);

			// The copy has no antiAliasing set, so it stays single-sampled whatever the quality
			// setting.
			copyRt = new RenderTexture(Screen.width, Screen.height, 32)
			{
				name = "Pixel Hole Filler: Copy",
			};

			return true;
		}

        private void DestroyRenderTexture(RenderTexture rt)
        {
	        if (rt != null)
	        {
		        rt.Release();   
	        }
			Object.Destroy(rt);
        }
        
        private void LateUpdate()
		{
			// Runs before the buffer is re-recorded so the commands below bind the current
			// textures, never ones just destroyed.
			TryCreateRenderTextures();

			// Copy CameraTarget to CopyRT so that the hole filler can read it without it being a texture target at the same time
			buffer.Clear();
			// Reading the camera target while drawing to it is not allowed, hence this copy.
			buffer.Blit(BuiltinRenderTextureType.CameraTarget, copyRt);

			// Render the hole mask into the mask RT, using the camera target's depth
			buffer.SetRenderTarget(holeMaskRt.colorBuffer, BuiltinRenderTextureType.CameraTarget);
			// Only color is cleared to black; depth is kept, since it belongs to the camera target
			// and the mask pass tests against it.
			buffer.ClearRenderTarget(false, true, Color.black);
			// Pass 0 of holeFillerMat writes the hole mask.
			buffer.DrawMesh(fullscreenMesh, Matrix4x4.identity, holeFillerMat, 0, 0);

			// Final pass draws back onto the camera target using the copy and the mask
			buffer.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);

			buffer.SetGlobalTexture(shaderOtherTexID, copyRt);
			buffer.SetGlobalTexture(shaderPixelHoleTexID, holeMaskRt);
			// Pass 1 reads _OtherTex and _PixelHoleTex, so both globals must be set before this
			// draw.
			buffer.DrawMesh(fullscreenMesh, Matrix4x4.identity, holeFillerMat, 0, 1);
		}

		private void Awake()
        {
			// Created in Awake, before OnEnable adds it to the camera, so it is never null when
			// added.
			buffer = new CommandBuffer()
			{
				name = "Pixel Hole Filler CommandBuffer",
			};

			fullscreenMesh = MakeFullscreenMesh();
        }

		/// <summary>
		/// Hook in command buffer.
		/// </summary>
		private void OnEnable()
		{
			// Runs after forward opaque geometry, so the holes are filled before transparent
			// objects are drawn.
			cam.AddCommandBuffer(CameraEvent.AfterForwardOpaque, buffer);
		}

		/// <summary>
		/// Remove command buffer.
		/// </summary>
		private void OnDisable()
		{
			// Must use the same event as in OnEnable, or the buffer stays attached to the camera.
			cam.RemoveCommandBuffer(CameraEvent.AfterForwardOpaque, buffer);
		}
        
        private void OnDestroy()
        {
	        if (buffer != null)
	        {
		        buffer.Release();   
	        }

	        DestroyRenderTexture(copyRt);
	        DestroyRenderTexture(holeMaskRt);

	        Object.Destroy(fullscreenMesh);
        }
    }
}
