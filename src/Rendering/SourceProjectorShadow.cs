/*
 * Each instance casts a projected shadow for a set of renderer groups. In LateUpdate it fits an
 * orthographic top-down view around the currently visible renderers and picks a resolution from
 * the view's size. It then rents a tile of that resolution in the manager's shared atlases and
 * points its own material copy at that tile. Draw, which the manager calls from its own later
 * LateUpdate, records commands into the manager's shared command buffer that render those
 * renderers into the tile. A projected shadow quality of 1 or lower deactivates the GameObject,
 * and the settings listener reactivates it when the quality rises.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Elnevel.Rendering
{
    public class SourceProjectorShadow : MonoBehaviour
    {
        [SerializeField] private Material projMat;
        [SerializeField] private Material shadowMat;
        [SerializeField] private Projector projector;
        [SerializeField] private RendererGroup[] rendererGroups;

        /// <summary>
        /// Scratch list shared by every instance; it is filled and emptied within a single
        /// Initialize call, so it holds nothing between calls.
        /// </summary>
        private static readonly List<RendererGroup> reusableGroupsArray = new();
        /// <summary>
        /// A fixed -90 degree tilt about X, used both to orient this transform and to build the
        /// shadow view matrix in Draw.
        /// </summary>
        private static readonly Quaternion viewRotation = Quaternion.Euler(-90, 0, 0);
        private static readonly int shaderShadowTexID = Shader.PropertyToID("_ShadowTex");
        private static readonly int shaderShadowViewportID = Shader.PropertyToID("_ShadowViewport");

        /// <summary>
        /// When false, LateUpdate disables the projector and gives back its atlas tile every frame.
        /// </summary>
        private bool shouldRender = true;
        private CommandBuffer buffer;
        private DistanceCulledProjector distanceCulledProjector;
        private Material matClone;
        /// <summary>
        /// A Slot below zero means no tile is held; Draw, NeedsSlotUpdate and ReturnSlot all test
        /// for this.
        /// </summary>
        private ProjectorShadowAtlasSlot shadowAtlasSlot;
        /// <summary>
        /// The fields from here down are recomputed in LateUpdate and read back in Draw, so Draw
        /// depends on LateUpdate having run earlier in the same frame.
        /// </summary>
        private Bounds bounds;
        private Matrix4x4 ortho;
        private Vector3 extents;
        private Vector3 boundsTop;
        private float farClipPlane;
        private float orthoSize;
        private float padding;

        public bool ShouldRender
        {
            get => shouldRender;
            set => shouldRender = value;
        }

        private bool HasInitialized { get; set; }

        private void OnEnable()
        {
            if (projector)
            {
                projector.enabled = true;
            }
        }

        private void OnDisable()
        {
            if (projector)
            {
                projector.enabled = false;
            }
        }

        /// <summary>
        /// Initialize runs only once per instance, guarded by HasInitialized.
        /// </summary>
        private void Awake()
        {
            if (!HasInitialized)
            {
                Initialize();
            }
        }

        /// <summary>
        /// With an empty inspector array, collects every RendererGroup under the parent, inactive
        /// ones included, which requires the transform to have a parent. Groups without a modifier
        /// are kept; groups whose modifier has EnableShadows off are dropped.
        /// </summary>
        private void Initialize()
        {
            if (rendererGroups.Length == 0)
            {
                // Search through the children of the parent to find all of the renderer groups.
                transform.parent.GetComponentsInChildren(true, reusableGroupsArray);

                // Groups marked not to generate shadows will always be removed.
                for (int i = reusableGroupsArray.Count - 1; i >= 0; i--)
                {
                    if (reusableGroupsArray[i].TryGetComponent<SourceProjectorShadowModifier>(out var modifier) && !modifier.EnableShadows)
                    {
                        reusableGroupsArray.RemoveAt(i);
                    }
                }

                // Copies the results out so the shared scratch list can be cleared right after.
                rendererGroups = reusableGroupsArray.ToArray();
            }

            // Free up the searched RendererGroups
            reusableGroupsArray.Clear();

            // Create a material clone
            matClone = new Material(projMat);
            // Per-instance copy, so the atlas texture and tile viewport set in TryRentSlot do not
            // touch the shared projMat asset.
            projector.material = matClone;

            buffer = SourceProjectorShadowManager.Instance.Buffer;
            // Starts with no tile; the first LateUpdate with visible renderers rents one.
            shadowAtlasSlot = new ProjectorShadowAtlasSlot(-1, ProjectorShadowResolution.x16);

            // We might have missed an initial settings change event during startup, so directly subscribe to this event now
            GameManager.SettingsManager.SettingsChanged.AddListener(OnSettingsChanged);

            HasInitialized = true;
        }

        private void LateUpdate()
        {
            int shadowQuality = GameManager.SettingsManager.ProjectedShadowQuality;
            // Quality 0 or 1 means no shadows; quality 2 still draws them, but
            // GetDesiredRenderTextureSize lowers their resolution.
            bool noShadows = shadowQuality <= 1;

            if (noShadows || rendererGroups.Length == 0 || !shouldRender)
            {
                projector.enabled = false;
                // Gives the tile back so the manager stops calling Draw for this instance.
                ReturnSlot();

                if (noShadows)
                {
                    // Once deactivated, only OnSettingsChanged can turn the object back on,
                    // because LateUpdate no longer runs.
                    gameObject.SetActive(false);
                }

                return;
            }

            bool gotBounds = false;
            bounds = default;
            bool hasVisibleRenderers = false;

            // Grab fitting bounds for encapsulating all of the visible renderers
            int rendererGroupsLength = rendererGroups.Length;
            for (int i = 0; i < rendererGroupsLength; i++)
            {
                var group = rendererGroups[i];

                if (group && group.IsVisible)
                {
                    var renderers = group.Renderers;
                    int renderersLength = renderers.Count;
                    for (int j = 0; j < renderersLength; j++)
                    {
                        var renderer = renderers[j];

                        if (renderer && renderer.isVisible)
                        {
                            // The first visible renderer seeds the bounds; encapsulating a default
                            // box would wrongly pull the bounds toward the origin.
                            if (!gotBounds)
                            {
                                bounds = renderer.bounds;
                                gotBounds = true;
                            }
                            else
                            {
                                bounds.Encapsulate(renderer.bounds);
                            }
                        }
                    }

                    // Set for any visible group, even when none of its renderers passed the check,
                    // in which case the bounds stay at their default zero-size box.
                    hasVisibleRenderers = true;
                }
            }

            if (!hasVisibleRenderers)
            {
                projector.enabled = false;
                ReturnSlot();
                return;
            }

            projector.enabled = true;

            extents = bounds.extents;
            // The padding is a quarter of the smaller horizontal extent, capped at 0.5. For
            // example, extents (2, 1, 1.2) give padding 0.3, orthoSize 1.5 and farClipPlane 4.75.
            // Extents (4, 1, 3) would give 0.75, which the cap reduces to 0.5.
            padding = Mathf.Min(0.5f, Mathf.Min(extents.x, extents.z) * 0.25f);
            orthoSize = extents.z + padding;
            farClipPlane = 0.75f + (extents.y * 4f);
            // The box spans the padded extents on both sides horizontally and runs from the near
            // plane at 0 down to farClipPlane. The left argument is given as the positive value.
            ortho = Matrix4x4.Ortho(extents.x + padding, -extents.x - padding, -extents.z - padding, extents.z + padding, 0f, farClipPlane);

            var center = bounds.center;
            // The top centre of the bounds; Draw places both the view and the projector here, so
            // the near plane at 0 starts at the top of the shadow casters.
            boundsTop = new Vector3(center.x, bounds.max.y, center.z);

            ProjectorShadowResolution rtSize = GetDesiredRenderTextureSize(orthoSize);
            if (NeedsSlotUpdate(orthoSize))
            {
                // If the rental fails, the old tile, if any, is kept at its old resolution, and
                // the next frame tries again.
                TryRentSlot(rtSize);
            }
        }

        /// <summary>
        /// Records into the shared buffer while the manager has the tile's atlas bound as the
        /// temporary render target. The viewport confines every draw to this instance's tile.
        /// </summary>
        public void Draw()
        {
            if (shadowAtlasSlot.Slot < 0)
            {
                projector.enabled = false;
                return;
            }

            var manager = SourceProjectorShadowManager.Instance;
            manager.GetAtlasId(shadowAtlasSlot.Resolution);
            buffer.SetViewport(manager.GetRect(shadowAtlasSlot.Resolution, shadowAtlasSlot.Slot));

            // Pass 1 of shadowMat is drawn across the whole tile before the renderers are drawn.
            buffer.DrawMesh(manager.FullscreenMesh, Matrix4x4.identity, shadowMat, 0, 1);

            projector.orthographicSize = orthoSize;
            // Width over height of the padded box; in the LateUpdate example this is 2.3 / 1.5.
            projector.aspectRatio = (extents.x + padding) / (extents.z + padding);
            projector.farClipPlane = farClipPlane;

            // Moving the transform also moves the projector, so the projection on screen lines up
            // with the view the tile was rendered from.
            transform.SetPositionAndRotation(boundsTop, viewRotation);
            Matrix4x4 m = Matrix4x4.TRS(transform.position, viewRotation, Vector3.one);

            // The view matrix is the inverse of the view's placement in the world, paired with the
            // ortho box built in LateUpdate.
            buffer.SetViewProjectionMatrices(m.inverse, ortho);
            int rendererGroupsLength = rendererGroups.Length;
            for (int i = 0; i < rendererGroupsLength; i++)
            {
                var renderers = rendererGroups[i].Renderers;
                int renderersLength = renderers.Count;
                for (int j = 0; j < renderersLength; j++)
                {
                    var renderer = renderers[j];

                    if (renderer && renderer.isVisible)
                    {
                        int materialCount = renderer.GetMaterialCount();
                        for (int k = 0; k < materialCount; k++)
                        {
                            // One draw per material index, so each submesh is rendered with pass 0
                            // of shadowMat.
                            buffer.DrawRenderer(renderer, shadowMat, k, 0);
                        }
                    }
                }
            }
        }

        public void SetDistanceCulledProjector(DistanceCulledProjector dcp)
        {
            // Kept only so OnDestroy can tell it to drop its reference to this shadow.
            this.distanceCulledProjector = dcp;
        }

        /// <summary>
        /// True when no tile is held or the view's size now calls for a different resolution.
        /// </summary>
        private bool NeedsSlotUpdate(float orthoSize)
        {
            if (shadowAtlasSlot.Slot < 0)
            {
                return true;
            }

            ProjectorShadowResolution resolution = GetDesiredRenderTextureSize(orthoSize);
            if (shadowAtlasSlot.Resolution != resolution)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Rents the new tile before giving back the old one, so a full atlas leaves the current
        /// tile in place. On success, the instance moves into the new atlas's draw list and the
        /// material copy is pointed at that atlas and the tile's UV rectangle.
        /// </summary>
        private bool TryRentSlot(ProjectorShadowResolution res)
        {
            var manager = SourceProjectorShadowManager.Instance;
            if (!manager.TryRentSlot(res, out var rentedSlot))
            {
                return false;
            }

            ReturnSlot();

            shadowAtlasSlot = rentedSlot;
            manager.AddShadow(this, res);
            matClone.SetTexture(shaderShadowTexID, manager.GetAtlasRT(res));
            matClone.SetVector(shaderShadowViewportID, manager.GetViewport(res, rentedSlot.Slot));

            return true;
        }

        /// <summary>
        /// Frees the tile, removes the instance from the manager's per-atlas draw list, and resets
        /// the slot to none. It does nothing when no tile is held, so it can be called repeatedly.
        /// </summary>
        private void ReturnSlot()
        {
            if (shadowAtlasSlot.Slot < 0)
            {
                return;
            }

            var manager = SourceProjectorShadowManager.Instance;
            manager.ReturnSlot(shadowAtlasSlot.Resolution, shadowAtlasSlot.Slot);
            manager.RemoveShadow(this, shadowAtlasSlot.Resolution);
            shadowAtlasSlot = new ProjectorShadowAtlasSlot(-1, ProjectorShadowResolution.x16);
        }

        /// <summary>
        /// For example, orthoSize 1.5 is below 1.6 but at least 0.9, so it gives x128; 0.3 gives
        /// x32.
        /// </summary>
        private ProjectorShadowResolution GetDesiredRenderTextureSize(float orthoSize)
        {
            ProjectorShadowResolution resolution;
            if (orthoSize >= 1.6f)
            {
                resolution = ProjectorShadowResolution.x256;
            }
            else if (orthoSize >= 0.9f)
            {
                resolution = ProjectorShadowResolution.x128;
            }
            else if (orthoSize >= 0.4f)
            {
                resolution = ProjectorShadowResolution.x64;
            }
            else
            {
                resolution = ProjectorShadowResolution.x32;
            }

            int shadowQuality = GameManager.SettingsManager.ProjectedShadowQuality;
            if (shadowQuality <= 2)
            {
                // Halves the enum's underlying integer, which the manager also uses as its atlas
                // index, rather than halving a pixel size.
                resolution = (ProjectorShadowResolution)((int)resolution / 2);
            }
            
            return resolution;
        }

        private void OnSettingsChanged()
        {
            int shadowQuality = GameManager.SettingsManager.ProjectedShadowQuality;
            // The listener stays registered while the object is inactive, which is what lets a
            // higher quality setting turn it back on.
            if (shadowQuality <= 1)
            {
                gameObject.SetActive(false);
            }
            else
            {
                gameObject.SetActive(true);
            }
        }

        private void OnDestroy()
        {
            // The tile goes back first, so the manager never calls Draw on an instance that is
            // being destroyed.
            ReturnSlot();
            Destroy(matClone);

            if (distanceCulledProjector != null)
            {
                distanceCulledProjector.ClearShadowProjector();
            }

            distanceCulledProjector = null;

            if (GameManager.SettingsManager)
            {
                GameManager.SettingsManager.SettingsChanged.RemoveListener(OnSettingsChanged);
            }
        }
    }
}
