/*
 * A single scene-wide instance owns five shadow atlases, one per ProjectorShadowResolution index.
 * Each atlas is an 8 by 8 grid of square tiles, with tile sizes running 16, 32, 64, 128 and 256
 * pixels. SourceProjectorShadow instances rent tiles and register themselves per atlas. Each
 * LateUpdate, for every atlas that has shadows, the manager re-records one command buffer: it
 * renders into a temporary target, lets each shadow Draw into its tile, then blurs and pads the
 * result into the persistent atlas texture. The buffer runs on the player's main camera before
 * forward opaque rendering, and atlas textures are created or destroyed as the quality setting
 * moves above or down to 0.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Elnevel.Rendering
{
    /// <summary>
    /// Order 10 makes this LateUpdate run after components with the default order, so shadows have
    /// already chosen their tiles and bounds before Draw is called here.
    /// </summary>
    [DefaultExecutionOrder(10)]
    public class SourceProjectorShadowManager : MonoBehaviour
    {
        private const int ShaderPassBlurHorizontal = 0;
        private const int ShaderPassBlurVertical = 1;
        private const int ShaderPassPadDepth = 2;

        public static readonly Color ClearColor = new(1f, -99999f, 0f, 0f);

        private static readonly int shaderShadowBlurTexID = Shader.PropertyToID("_ShadowBlurTex");
        /// <summary>
        /// One temporary target ID per atlas index; the same ID also serves as the depth target in
        /// the blur blits.
        /// </summary>
        private static readonly int[] shaderShadowTexIds = new[]
        {
            Shader.PropertyToID("_ProjectorShadow0"),
            Shader.PropertyToID("_ProjectorShadow1"),
            Shader.PropertyToID("_ProjectorShadow2"),
            Shader.PropertyToID("_ProjectorShadow3"),
            Shader.PropertyToID("_ProjectorShadow4"),
        };

        [SerializeField] private Material shadowProcessMat;

        /// <summary>
        /// These three arrays run in parallel and are indexed by the integer value of
        /// ProjectorShadowResolution.
        /// </summary>
        private readonly RenderTexture[] shadowRtAtlases = new RenderTexture[5];
        private readonly RenderTargetIdentifier[] shadowRtAtlasIds = new RenderTargetIdentifier[5];
        private readonly ProjectorShadowAtlasInfo[] shadowAtlasInfos = new ProjectorShadowAtlasInfo[5];

        private Camera lastMainCam;
        private CommandBuffer buffer;
        private Mesh fullscreenMesh;

        public static SourceProjectorShadowManager Instance { get; private set; }

        public CommandBuffer Buffer => buffer;
        public Mesh FullscreenMesh => fullscreenMesh;
        /// <summary>
        /// False when no settings manager exists or the quality is 0. Shadows themselves already
        /// switch off at 1, while the atlases still stay allocated at that level.
        /// </summary>
        private bool AllowShadows => GameManager.SettingsManager && GameManager.SettingsManager.ProjectedShadowQuality > 0;

        /// <summary>
        /// Indexes directly by enum value, so a value outside 0 to 4 throws.
        /// </summary>
        public RenderTargetIdentifier GetAtlasId(ProjectorShadowResolution res) => shadowRtAtlasIds[(int)res];
        public RenderTexture GetAtlasRT(ProjectorShadowResolution res) => shadowRtAtlases[(int)res];
        public Rect GetRect(ProjectorShadowResolution res, int slot) => shadowAtlasInfos[(int)res].GetRect(slot);
        public Vector4 GetViewport(ProjectorShadowResolution res, int slot) => shadowAtlasInfos[(int)res].GetViewport(slot);

        /// <summary>
        /// Delegates to the atlas for that resolution, which hands out its lowest free tile.
        /// </summary>
        public bool TryRentSlot(ProjectorShadowResolution res, out ProjectorShadowAtlasSlot slot)
            => shadowAtlasInfos[(int)res].TryReserveSlot(out slot);

        public void ReturnSlot(ProjectorShadowResolution res, int slot)
            => shadowAtlasInfos[(int)res].ReturnSlot(slot);

        public void AddShadow(SourceProjectorShadow shadow, ProjectorShadowResolution res)
            => shadowAtlasInfos[(int)res].AddShadow(shadow);

        public void RemoveShadow(SourceProjectorShadow shadow, ProjectorShadowResolution res)
            => shadowAtlasInfos[(int)res].RemoveShadow(shadow);

        private RenderTexture CreateTexture(int size)
        {
            // A square texture with a 24-bit depth buffer and two half-float colour channels.
            var rt = new RenderTexture(size, size, 24, RenderTextureFormat.RGHalf)
            {
                name = $"Projector Shadowmap x{size / 8}",
                wrapMode = TextureWrapMode.Clamp,
                antiAliasing = 1,
            };

            return rt;
        }

        private void Update()
        {
            if (!AllowShadows)
            {
                FreeResources();
                return;
            }

            TryCreateResources();

            // Moves the buffer when the main camera changes, first removing it from the previous
            // camera so no camera runs it twice.
            if (GameManager.Player && GameManager.Player.mainCamera && GameManager.Player.mainCamera != lastMainCam)
            {
                if (lastMainCam)
                {
                    lastMainCam.RemoveCommandBuffer(CameraEvent.BeforeForwardOpaque, buffer);
                }

                GameManager.Player.mainCamera.AddCommandBuffer(CameraEvent.BeforeForwardOpaque, buffer);
                lastMainCam = GameManager.Player.mainCamera;
            }
        }

        private void LateUpdate()
        {
            // The buffer stays attached to the camera, so clearing and re-recording it each frame
            // is what refreshes every shadow tile.
            buffer.Clear();

            for (int i = 0; i < shadowRtAtlases.Length; i++)
            {
                var atlasInfo = shadowAtlasInfos[i];
                var atlasId = shadowRtAtlasIds[i];

                int activeShadowCount = atlasInfo.Shadows.Count;
                if (activeShadowCount == 0)
                {
                    continue;
                }

                // Matches the atlas size, for example 8 tiles of 32 pixels gives 256 by 256.
                buffer.GetTemporaryRT(shaderShadowTexIds[i], atlasInfo.TextureWidth, atlasInfo.TextureHeight, 24, FilterMode.Bilinear, RenderTextureFormat.RGHalf);
                buffer.SetRenderTarget(shaderShadowTexIds[i]);
                // Clears colour and depth of the whole temporary atlas before any tile is drawn.
                buffer.ClearRenderTarget(true, true, ClearColor);
                for (int j = 0; j < activeShadowCount; j++)
                {
                    atlasInfo.Shadows[j].Draw();
                }

                int blurTempId = shaderShadowTexIds[i];
                // Resets the viewport to the full atlas, since the last Draw left it set to a
                // single tile.
                buffer.SetViewport(new Rect(0f, 0f, atlasInfo.TextureWidth, atlasInfo.TextureHeight));
                // Temporary to atlas horizontally, atlas back to temporary vertically, then
                // temporary to atlas for padding. The final result therefore ends up in the
                // persistent atlas that the projector materials sample.
                Blit(shaderShadowTexIds[i], atlasId, blurTempId, shadowProcessMat, ShaderPassBlurHorizontal);
                Blit(atlasId, shaderShadowTexIds[i], blurTempId, shadowProcessMat, ShaderPassBlurVertical);
                Blit(shaderShadowTexIds[i], atlasId, blurTempId, shadowProcessMat, ShaderPassPadDepth);
                // Released within the same buffer, so the next frame's GetTemporaryRT starts
                // fresh.
                buffer.ReleaseTemporaryRT(shaderShadowTexIds[i]);
            }
        }

        /// <summary>
        /// Binds dest as colour and depth as depth, exposes src globally as _ShadowBlurTex, and
        /// draws the fullscreen triangle with the chosen pass.
        /// </summary>
        private void Blit(RenderTargetIdentifier src, RenderTargetIdentifier dest, RenderTargetIdentifier depth, Material material, int pass = 0)
        {
            buffer.SetRenderTarget(dest, depth);
            buffer.SetGlobalTexture(shaderShadowBlurTexID, src);
            buffer.DrawMesh(fullscreenMesh, Matrix4x4.identity, material, 0, pass);
        }

        private void Awake()
        {
            // A second manager destroys its own GameObject and returns before it subscribes to
            // settings or creates a buffer.
            if (Instance != null)
            {
                Debug.LogError("Multiple SourceProjectorShadowManager instances may not exist simultaneously.");
                Destroy(gameObject);
                return;
            }
            else
            {
                Instance = this;
            }

            if (GameManager.SettingsManager)
            {
                GameManager.SettingsManager.SettingsChanged.AddListener(OnSettingsChanged);
            }

            buffer = new CommandBuffer
            {
                name = "Projected Shadows",
            };

            // Atlas i gets tile size 16 shifted left by i: 16, 32, 64, 128, 256.
            int shadowTileSize = 16;
            for (int i = 0; i < shadowAtlasInfos.Length; i++)
            {
                shadowAtlasInfos[i] = new ProjectorShadowAtlasInfo((ProjectorShadowResolution)i, shadowTileSize);
                shadowTileSize *= 2;
            }

            CreateFullscreenMesh();
        }

        private void CreateFullscreenMesh()
        {
            // One oversized triangle whose corners (-1, 1), (3, 1) and (-1, -3) cover the square
            // from -1 to 1 in x and y. Its UVs run from 0 to 1 across that square.
            List<Vector3> vertices = new()
            {
                new Vector3(-1, 1, 0.1f),
                new Vector3(3, 1, 0.1f),
                new Vector3(-1, -3, 0.1f),
            };

            List<Vector2> uvs = new()
            {
                new Vector2(0, 0),
                new Vector2(2, 0),
                new Vector2(0, 2),
            };

            int[] indices = new[]
            {
                0, 1, 2,
            };

            Mesh mesh = new();
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetIndices(indices, MeshTopology.Triangles, 0);
            mesh.Optimize();
            // Passing false keeps the mesh data readable on the CPU after upload.
            mesh.UploadMeshData(false);

            fullscreenMesh = mesh;
        }

        private void TryCreateResources()
        {
            int tileSize = 16;

            // Only empty entries are filled, so repeated calls are cheap; atlas sizes are tile
            // size times 8, from 128 up to 2048 pixels.
            for (int i = 0; i < shadowRtAtlases.Length; i++)
            {
                if (shadowRtAtlases[i] == null)
                {
                    shadowRtAtlases[i] = CreateTexture(tileSize * 8);
                    // The RenderTexture converts implicitly to the identifier that GetAtlasId
                    // returns.
                    shadowRtAtlasIds[i] = shadowRtAtlases[i];
                }

                tileSize *= 2;
            }
        }

        private void FreeResources()
        {
            if (GameManager.Player && GameManager.Player.mainCamera)
            {
                GameManager.Player.mainCamera.RemoveCommandBuffer(CameraEvent.BeforeForwardOpaque, buffer);
            }

            // Clearing the camera reference makes the next allowed Update attach the buffer again.
            lastMainCam = null;

            // Only the textures are destroyed; the slot flags and shadow lists in each atlas info
            // keep their state.
            for (int i = 0; i < shadowRtAtlases.Length; i++)
            {
                DestroyRenderTexture(shadowRtAtlases[i]);
                shadowRtAtlases[i] = null;
            }
        }

        private void DestroyRenderTexture(RenderTexture rt)
        {
            if (rt == null)
            {
                return;
            }

            rt.Release();
            Destroy(rt);
        }

        private void OnSettingsChanged()
        {
            if (!AllowShadows)
            {
                FreeResources();
            }
            else
            {
                TryCreateResources();
            }
        }

        private void OnDestroy()
        {
            FreeResources();

            Destroy(fullscreenMesh);

            if (GameManager.Player && GameManager.Player.mainCamera)
            {
                GameManager.Player.mainCamera.RemoveCommandBuffer(CameraEvent.BeforeForwardOpaque, buffer);
            }

            // Disposed last, after it has been detached from the camera.
            buffer.Dispose();

            if (GameManager.SettingsManager)
            {
                GameManager.SettingsManager.SettingsChanged.RemoveListener(OnSettingsChanged);
            }
        }

        /// <summary>
        /// Tracks one atlas: which of its 64 tiles are rented and which shadows draw into it.
        /// </summary>
        private class ProjectorShadowAtlasInfo
        {
            private const int Width = 8;
            private const int Height = 8;
            private const int Capacity = Width * Height;

            public readonly ProjectorShadowResolution Resolution;
            public readonly int TileSize;
            public readonly int TextureWidth;
            public readonly int TextureHeight;
            public readonly List<SourceProjectorShadow> Shadows = new();
            /// <summary>
            /// True marks a rented tile; tile i sits at column i mod 8 and row i divided by 8.
            /// </summary>
            public readonly bool[] Slots = new bool[Capacity];

            public ProjectorShadowAtlasInfo(ProjectorShadowResolution resolution, int tileSize)
            {
                this.Resolution = resolution;
                this.TileSize = tileSize;
                this.TextureWidth = Width * tileSize;
                this.TextureHeight = Height * tileSize;
            }

            public void AddShadow(SourceProjectorShadow shadow)
            {
                Shadows.Add(shadow);
            }

            public void RemoveShadow(SourceProjectorShadow shadow)
            {
                Shadows.Remove(shadow);
            }

            /// <summary>
            /// Returns the tile's UV rectangle as min x, min y, max x, max y. For example, slot 10
            /// is column 2, row 1, giving (0.25, 0.125, 0.375, 0.25).
            /// </summary>
            public Vector4 GetViewport(int slot)
            {
                if (slot < 0 || slot >= Capacity)
                {
                    Debug.LogError($"SourceProjectorShadowManager: Attempted to get atlas viewport at invalid index {slot}. Atlas capacity: {Capacity}.");
                    return default;
                }

                int x = slot % Width;
                int y = slot / Width;
                return new Vector4(x / (float)Width, y / (float)Height, (x + 1) / (float)Width, (y + 1) / (float)Height);
            }

            /// <summary>
            /// Returns the tile's rectangle in pixels. With TileSize 32, slot 10 spans from (64,
            /// 32) to (96, 64).
            /// </summary>
            public Rect GetRect(int slot)
            {
                if (slot < 0 || slot >= Capacity)
                {
                    Debug.LogError($"SourceProjectorShadowManager: Attempted to get atlas rect at invalid index {slot}. Atlas capacity: {Capacity}.");
                    return default;
                }

                int x = slot % Width;
                int y = slot / Width;

                int left = x * TileSize;
                int bottom = y * TileSize;
                return Rect.MinMaxRect(left, bottom, left + TileSize, bottom + TileSize);
            }

            /// <summary>
            /// Linear scan for the lowest free tile; a full atlas returns false with Slot -1.
            /// </summary>
            public bool TryReserveSlot(out ProjectorShadowAtlasSlot slot)
            {
                for (int i = 0; i < Capacity; i++)
                {
                    if (!Slots[i])
                    {
                        slot = new ProjectorShadowAtlasSlot(i, Resolution);
                        Slots[i] = true;
                        return true;
                    }
                }

                slot = new ProjectorShadowAtlasSlot(-1, ProjectorShadowResolution.x16);
                return false;
            }

            public void ReturnSlot(int slot)
            {
                // Out-of-range indices, including the -1 that means no tile, are ignored.
                if (slot < 0 || slot >= Capacity)
                {
                    return;
                }

                Slots[slot] = false;
            }
        }
    }

    /// <summary>
    /// Pairs a tile index with the atlas resolution it belongs to; Slot -1 means no tile.
    /// </summary>
    public struct ProjectorShadowAtlasSlot
    {
        public readonly int Slot;
        public readonly ProjectorShadowResolution Resolution;

        public ProjectorShadowAtlasSlot(int slot, ProjectorShadowResolution resolution)
        {
            this.Slot = slot;
            this.Resolution = resolution;
        }
    }
}
