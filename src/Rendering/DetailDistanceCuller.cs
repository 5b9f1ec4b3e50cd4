/*
 * Hides renderers that would look too small on screen, and projectors that are too far away, by
 * switching their forced-off rendering flags. Renderers and projectors register in shared static
 * lists. Every updateDelay seconds LateUpdate copies their bounds or positions into native arrays,
 * runs parallel Burst jobs, and writes each result back on the main thread. Static renderers keep
 * persistent bounds and visibility arrays that are index-aligned with StaticRenderers, while
 * dynamic renderers and projectors get fresh temporary arrays each pass. Disabling or destroying
 * the component turns everything back on, and destroying it also removes every tracked component.
 */
using System;
using System.Collections.Generic;
using NewBlood.Rendering;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Rendering;

namespace Elnevel.Rendering
{
    public class DetailDistanceCuller : MonoBehaviour
    {
        /// <summary>
        /// TryInitialize compares this against the largest bounds axis. An object of size 4 x 6 x 1
        /// has largest axis 6 and is skipped, and an axis exactly equal to this value is skipped
        /// too.
        /// </summary>
        [Tooltip("Renderers with a maximum per-axis bounds size above this value will not be considered for detail culling.")]
        [SerializeField]
        private float maxCulledObjectSize = 5f;
        
        [Tooltip("Renderers with screen-space bounds (in pixels) smaller than this value, on any axis, will not be rendered.")]
        [SerializeField] 
        private float boundsPixelCutoff = 4f;
        
        /// <summary>
        /// This applies on the vertical axis as given. The horizontal threshold is this value
        /// divided by the screen aspect, so both axes demand the same number of pixels.
        /// </summary>
        [Tooltip("[0-1] Renderers with viewport-space bounds smaller than this value, on any axis, will not be rendered.")]
        [SerializeField]
        private float boundsViewportCutoff = .0055f;
        
        /// <summary>
        /// LateUpdate adds up frame time and runs a pass only once this much has built up. At
        /// 0.33333 that is about three passes a second.
        /// </summary>
        [Tooltip("How often the detail culler should update (in seconds).")]
        [SerializeField]
        private float updateDelay = 0.33333f;
        
        /// <summary>
        /// GetProjectorCullRange chooses one of these two distances from the shadow distance
        /// setting, before adding any quality bonus.
        /// </summary>
        [Tooltip("The far distance at which culled projectors will no longer be rendered.")]
        [SerializeField]
        private float projectorCullDistanceFar = 40f;
        
        [Tooltip("The near distance at which culled projectors will no longer be rendered.")]
        [SerializeField]
        private float projectorCullDistanceNear = 15f;

        /// <summary>
        /// Slot i holds the bounds of StaticRenderers[i]. The array is static, so it is shared by
        /// all instances and outlives any one of them.
        /// </summary>
        private static NativeArray<Bounds> staticBounds;
        /// <summary>
        /// The static cull job writes here, using the same indexing, and each pass copies the
        /// values into ForceRenderingOff.
        /// </summary>
        private static NativeArray<bool> staticVisibilities;
        /// <summary>
        /// Set whenever StaticRenderers gains or loses an entry, because the two arrays must stay
        /// index-aligned with that list.
        /// </summary>
        private static bool needsUpdateStaticBounds;
        
        /// <summary>
        /// Registries shared by all instances. AddCulledRenderer splits renderers by IsStatic, and
        /// projectors add themselves when they are enabled.
        /// </summary>
        public static readonly List<DetailCulledRenderer> DynamicRenderers = new List<DetailCulledRenderer>(1024);
        public static readonly List<DetailCulledRenderer> StaticRenderers = new List<DetailCulledRenderer>(2048);
        public static readonly List<DistanceCulledProjector> Projectors = new List<DistanceCulledProjector>(512);

        /// <summary>
        /// Only TryInitialize reads this. Changing it later has no effect until ResetInitialized
        /// forces another scan.
        /// </summary>
        [SerializeField] 
        [Tooltip("Defines the layers that should be detail culled. Should not be changed after the DetailDistanceCuller has initialized.")]
        private LayerMask allowedLayers;
        
        /// <summary>
        /// Seconds built up since the last culling pass.
        /// </summary>
        private float updateTimer;
        /// <summary>
        /// ResetInitialized and OnDestroy clear this, so the next pass scans the scene again.
        /// </summary>
        private bool initialized;

        private SettingsManager SettingsManager => GameManager.SettingsManager;

        /// <summary>
        /// Drops any DetailCulledRenderer on the object and adds at most one DetailCullIgnore
        /// marker, which TryInitialize checks before attaching a new one. Unity defers the Destroy
        /// until the end of the frame.
        /// </summary>
        public static void IgnoreRenderer(Renderer renderer)
        {
            if (renderer.gameObject.TryGetComponent(out DetailCulledRenderer existing))
                Destroy(existing);

            if (renderer.gameObject.TryGetComponent(out DetailCullIgnore ignore))
                return;
            
            renderer.gameObject.AddComponent<DetailCullIgnore>();
        }

        public static void AddShadowProjector(DistanceCulledProjector proj)
        {
            Projectors.Add(proj);
        }

        public static void RemoveShadowProjector(DistanceCulledProjector proj)
        {
            // A projector that is not in the list gives -1 and is left alone, so removing it twice
            // is harmless.
            int index = Projectors.IndexOf(proj);

            if (index >= 0)
                Projectors.RemoveAtSwapBack(index);
        }
        
        public static void AddCulledRenderer(DetailCulledRenderer renderer)
        {
            // For static renderers this only marks the cached arrays as stale; the next culling
            // pass rebuilds them.
            if (renderer.IsStatic)
            {
                StaticRenderers.Add(renderer);
                needsUpdateStaticBounds = true;
                return;
            }
            
            DynamicRenderers.Add(renderer);
        }
        
        public static void RemoveCulledRenderer(DetailCulledRenderer renderer)
        {
            if (renderer.IsStatic)
            {
                StaticRenderers.RemoveAtSwapBack(StaticRenderers.IndexOf(renderer));
                needsUpdateStaticBounds = true;
            }
            else
            {
                DynamicRenderers.RemoveAtSwapBack(DynamicRenderers.IndexOf(renderer));
            }

            // Cleared on the way out so that a renderer removed while culled does not stay hidden.
            renderer.ForceRenderingOff = false;
        }

        /// <summary>
        /// Reallocates the persistent arrays only when the renderer count has changed, then refills
        /// bounds from each renderer's CachedBounds. Visibilities need no refill because the job
        /// overwrites every slot.
        /// </summary>
        private static void UpdateStaticRendererBounds()
        {
            needsUpdateStaticBounds = false;
            int count = StaticRenderers.Count;

            if (!staticBounds.IsCreated || staticBounds.Length != count)
            {
                if (staticBounds.IsCreated)
                    staticBounds.Dispose();

                staticBounds = new NativeArray<Bounds>(count, Allocator.Persistent);
            }

            if (!staticVisibilities.IsCreated || staticVisibilities.Length != count)
            {
                if (staticVisibilities.IsCreated)
                    staticVisibilities.Dispose();

                staticVisibilities = new NativeArray<bool>(count, Allocator.Persistent);
            }

            for (int i = 0; i < count; i++)
            {
                staticBounds[i] = StaticRenderers[i].CachedBounds;
            }
        }

        public void ResetInitialized()
        {
            initialized = false;
        }

        private void LateUpdate()
        {
            updateTimer += Time.deltaTime;

            if (updateTimer < updateDelay)
                return;

            // Scans the scene only on the first pass after start, or after ResetInitialized.
            TryInitialize();

            updateTimer = 0f;

            var cam = GameManager.Player.Camera.GetPrimaryCamera();
            // Width over height, for example 1920 / 1080 = 1.78, used to make the viewport cutoff
            // equal in pixels on both axes.
            float aspect = (float)Screen.width / Screen.height;

            int projCount = Projectors.Count;
            var projPositions = new NativeArray<Vector3>(projCount, Allocator.TempJob);
            var projVis = new NativeArray<bool>(projCount, Allocator.TempJob);
            var projOrthoSizes = new NativeArray<float>(projCount, Allocator.TempJob);

            for (int i = 0; i < projCount; i++)
            {
                var proj = Projectors[i];
                // A size of zero makes the projector job skip its apparent-size test and decide by
                // distance alone.
                projOrthoSizes[i] = proj.Orthographic ? proj.Projector.orthographicSize : 0f;
                projPositions[i] = proj.Transform.position;
            }

            // The job receives the tangent of half the vertical field of view, not the angle; a 60
            // degree camera gives tan 30 = 0.577.
            var projJob = new ProjectorCullJob
            {
                Visibilities = projVis,
                OrthoSizes = projOrthoSizes,
                CameraPosition = cam.transform.position,
                CameraFieldOfView = Mathf.Tan(cam.fieldOfView / 2f * Mathf.PI / 180f),
                RendererPositions = projPositions,
                CullDistance = GetProjectorCullRange()
            };

            // Scheduled first, so projector work overlaps the main thread's setup of the renderer
            // jobs.
            var projHandle = projJob.Schedule(projCount, 64);

            // Covers the first pass and the state after OnDestroy has disposed the arrays.
            if (!staticBounds.IsCreated || !staticVisibilities.IsCreated)
            {
                needsUpdateStaticBounds = true;
            }
            
            if (needsUpdateStaticBounds)
            {
                UpdateStaticRendererBounds();
            }
            
            var viewProjMatrix = cam.projectionMatrix * cam.worldToCameraMatrix;
            
            // At 1920x1080 the horizontal threshold is max(0.0055 / 1.78, 4 / 1920) = 0.0031,
            // about 5.9 px. The vertical threshold is max(0.0055, 4 / 1080) = 0.0055, also about
            // 5.9 px.
            var sharedCullJob = new RendererCullJob
            {
                Visibilities = staticVisibilities,
                Bounds = staticBounds,
                ViewProjMatrix = viewProjMatrix,
                BoundsViewportCutoff = new Vector2(boundsViewportCutoff / aspect, boundsViewportCutoff),
                BoundsPixelCutoff = new Vector2(boundsPixelCutoff / Screen.width, boundsPixelCutoff / Screen.height),
            };

            int staticCount = StaticRenderers.Count;
            var staticHandle = sharedCullJob.Schedule(staticCount, 128);
            
            // Starts the queued jobs on worker threads now, so they run while the dynamic bounds
            // are gathered below.
            JobHandle.ScheduleBatchedJobs();
            
            int dynamicCount = DynamicRenderers.Count;
            
            var dynamicBounds = new NativeArray<Bounds>(dynamicCount, Allocator.TempJob);
            var dynamicVis = new NativeArray<bool>(dynamicCount, Allocator.TempJob);

            // Bounds are read from the live renderer every pass, because dynamic objects may move.
            for (int i = 0; i < dynamicCount; i++)
            {
                var renderer = DynamicRenderers[i];
                var bounds = renderer.TargetRenderer.bounds;

                // Particle system bounds are tested at half their extents on every axis, so a
                // 4-unit box counts as 2 units.
                if (renderer.IsParticleSystem)
                {
                    var extents = bounds.extents;
                    extents.x *= .5f;
                    extents.y *= .5f;
                    extents.z *= .5f;
                    bounds.extents = extents;
                }

                dynamicBounds[i] = bounds;
            }
            
            var dynamicJob = new RendererCullJob
            {
                Visibilities = dynamicVis,
                Bounds = dynamicBounds,
                ViewProjMatrix = viewProjMatrix,
                BoundsViewportCutoff = new Vector2(boundsViewportCutoff / aspect, boundsViewportCutoff),
                BoundsPixelCutoff = new Vector2(boundsPixelCutoff / Screen.width, boundsPixelCutoff / Screen.height),
            };
            
            var dynamicHandle = dynamicJob.Schedule(dynamicCount, 128);
            
            // Each handle is completed just before its results are read. The results are applied
            // here on the main thread because they go through Unity component calls.
            staticHandle.Complete();

            for (int i = 0; i < staticCount; i++)
            {
                StaticRenderers[i].ForceRenderingOff = !staticVisibilities[i];
            }

            projHandle.Complete();
            
            for (int i = projCount - 1; i >= 0; i--)
            {
                Projectors[i].SetVisibility(projVis[i]);
            }
            
            dynamicHandle.Complete();

            for (int i = 0; i < dynamicCount; i++)
            {
                DynamicRenderers[i].ForceRenderingOff = !dynamicVis[i];
            }

            // All TempJob arrays are released in the same pass, after every job has completed.
            dynamicBounds.Dispose();
            dynamicVis.Dispose();
            projPositions.Dispose();
            projVis.Dispose();
            projOrthoSizes.Dispose();
        }

        /// <summary>
        /// Attaches DetailCulledRenderer to each active Renderer that is in allowedLayers and
        /// smaller than maxCulledObjectSize on every axis, unless it carries LightShaftFX,
        /// DetailCulledRenderer or DetailCullIgnore. The flag is set first, so the scan runs only
        /// once per reset.
        /// </summary>
        private void TryInitialize()
        {
            if (initialized)
                return;

            initialized = true;

            // Fetch any missed renderers
            var allRenderers = FindObjectsOfType<Renderer>();

            foreach (var renderer in allRenderers)
            {
                if (!LayerHelper.Contains(allowedLayers, renderer.gameObject.layer))
                    continue;

                var bounds = renderer.bounds;
                var size = bounds.size;

                float largestAxis = Mathf.Max(Mathf.Max(size.x, size.y), size.z);

                if (largestAxis >= maxCulledObjectSize)
                    continue;
                
                if (renderer.gameObject.TryGetComponent(out LightShaftFX _))
                    continue;

                if (renderer.gameObject.TryGetComponent(out DetailCulledRenderer detailCulledRenderer))
                    continue;

                if (renderer.gameObject.TryGetComponent(out DetailCullIgnore det))
                    continue;

                renderer.gameObject.AddComponent<DetailCulledRenderer>();
            }
        }

        /// <summary>
        /// Quality 0 returns 0, and the job then hides every projector. Otherwise Near gives the
        /// near distance, and Far or any other value gives the far distance. Quality above 1 adds
        /// 25, so with the defaults Far at quality 2 gives 65.
        /// </summary>
        private float GetProjectorCullRange()
        {
            if (SettingsManager.ProjectedShadowQuality == 0)
                return 0f;

            float cullRange = (SettingsManager.ShadowProjectorOptions)SettingsManager.ProjectedShadowDistance switch
            {
                SettingsManager.ShadowProjectorOptions.Near => projectorCullDistanceNear,
                SettingsManager.ShadowProjectorOptions.Far => projectorCullDistanceFar,
                _ => projectorCullDistanceFar,
            };

            if (SettingsManager.ProjectedShadowQuality > 1)
                cullRange += 25f;

            return cullRange;
        }

        /// <summary>
        /// Nothing stays hidden while the culler is inactive.
        /// </summary>
        private void OnDisable()
        {
            EnableTouchedRenderers();
        }

        /// <summary>
        /// Static state outlives this instance, so it is disposed and reset here to let a later
        /// culler start fresh. Destroy takes effect later, so the lists are cleared directly
        /// afterwards.
        /// </summary>
        private void OnDestroy()
        {
            if (staticBounds.IsCreated)
                staticBounds.Dispose();
            
            if (staticVisibilities.IsCreated)
                staticVisibilities.Dispose();

            initialized = false;
            needsUpdateStaticBounds = true;

            EnableTouchedRenderers();

            for (int i = DynamicRenderers.Count - 1; i >= 0; i--)
            {
                Destroy(DynamicRenderers[i]);
            }
            
            for (int i = StaticRenderers.Count - 1; i >= 0; i--)
            {
                Destroy(StaticRenderers[i]);
            }
            
            for (int i = Projectors.Count - 1; i >= 0; i--)
            {
                Destroy(Projectors[i]);
            }

            DynamicRenderers.Clear();
            StaticRenderers.Clear();
            Projectors.Clear();
        }

        /// <summary>
        /// Undoes every culling decision by clearing ForceRenderingOff and making each projector
        /// visible.
        /// </summary>
        private void EnableTouchedRenderers()
        {
            int dynamicCount = DynamicRenderers.Count;

            for (int i = 0; i < dynamicCount; i++)
            {
                DynamicRenderers[i].ForceRenderingOff = false;
            }
            
            int staticCount = StaticRenderers.Count;

            for (int i = 0; i < staticCount; i++)
            {
                StaticRenderers[i].ForceRenderingOff = false;
            }
            
            int projCount = Projectors.Count;
            
            for (int i = 0; i < projCount; i++)
            {
                Projectors[i].SetVisibility(true);
            }
        }

        /// <summary>
        /// Projects the eight corners of each box into viewport space. The box is visible only if
        /// the resulting rectangle is at least as wide and as tall as both cutoffs.
        /// </summary>
        [BurstCompile]
        private struct RendererCullJob : IJobParallelFor
        {
            [ReadOnly] public NativeArray<Bounds> Bounds;
            [ReadOnly] public Matrix4x4 ViewProjMatrix;
            [ReadOnly] public Vector2 BoundsViewportCutoff;
            [ReadOnly] public Vector2 BoundsPixelCutoff;

            public NativeArray<bool> Visibilities;

            public void Execute(int index)
            {
                var bounds = Bounds[index];

                var center = bounds.center;
                // The half-size is clamped to at least 0.25, so each box counts as at least 0.5
                // units per axis; a flat 2 x 0 x 2 box becomes 2 x 0.5 x 2.
                var size = bounds.size * .5f;

                size.x = Mathf.Max(size.x, .25f);
                size.y = Mathf.Max(size.y, .25f);
                size.z = Mathf.Max(size.z, .25f);
                
                var min = center - size;
                var max = center + size;

                var scrMin = GetViewportPos(min);
                
                var pVert1 = GetViewportPos(new Vector3(min.x, min.y, max.z));
                var pVert2 = GetViewportPos(new Vector3(min.x, max.y, min.z));
                var pVert3 = GetViewportPos(new Vector3(min.x, max.y, max.z));
                var pVert4 = GetViewportPos(new Vector3(max.x, min.y, min.z));
                var pVert5 = GetViewportPos(new Vector3(max.x, min.y, max.z));
                var pVert6 = GetViewportPos(new Vector3(max.x, max.y, min.z));
                var pVert7 = GetViewportPos(max);
                
                // Both start at the first corner and are widened by the other seven to form the
                // screen rectangle.
                var scrMax = scrMin;
                var bMin = scrMin;

                bMin = Vector2.Min(bMin, pVert1);
                bMin = Vector2.Min(bMin, pVert2);
                bMin = Vector2.Min(bMin, pVert3);
                bMin = Vector2.Min(bMin, pVert4);
                bMin = Vector2.Min(bMin, pVert5);
                bMin = Vector2.Min(bMin, pVert6);
                bMin = Vector2.Min(bMin, pVert7);
                
                scrMax = Vector2.Max(scrMax, pVert1);
                scrMax = Vector2.Max(scrMax, pVert2);
                scrMax = Vector2.Max(scrMax, pVert3);
                scrMax = Vector2.Max(scrMax, pVert4);
                scrMax = Vector2.Max(scrMax, pVert5);
                scrMax = Vector2.Max(scrMax, pVert6);
                scrMax = Vector2.Max(scrMax, pVert7);
                
                var check = new Vector2(Mathf.Abs(scrMax.x - bMin.x), Mathf.Abs(scrMax.y - bMin.y));

                Visibilities[index] = check.x >= BoundsViewportCutoff.x && check.y >= BoundsViewportCutoff.y
                                             && check.x >= BoundsPixelCutoff.x && check.y >= BoundsPixelCutoff.y;
            }

            /// <summary>
            /// Dividing by w gives device coordinates in -1..1, which are remapped to 0..1; the
            /// screen centre maps to (0.5, 0.5).
            /// </summary>
            private Vector2 GetViewportPos(Vector3 pos)
            {
                var pos4 = ViewProjMatrix * new Vector4(pos.x, pos.y, pos.z, 1f);
                return new Vector2(pos4.x / pos4.w * .5f + .5f, pos4.y / pos4.w * .5f + .5f);
            }
        }
        
        /// <summary>
        /// Marks a projector visible when it lies within CullDistance of the camera, after first
        /// hiding orthographic ones that look too small. A CullDistance of 0 or less hides every
        /// projector.
        /// </summary>
        [BurstCompile]
        private struct ProjectorCullJob : IJobParallelFor
        {
            [ReadOnly] public Vector3 CameraPosition;
            [ReadOnly] public float CameraFieldOfView;
            [ReadOnly] public NativeArray<Vector3> RendererPositions;
            [ReadOnly] public NativeArray<float> OrthoSizes;
            [ReadOnly] public float CullDistance;

            public NativeArray<bool> Visibilities;
            
            public void Execute(int index)
            {
                if (CullDistance > 0f)
                {
                    float t = Vector3.Distance(CameraPosition, RendererPositions[index]);
                    float orthoSize = OrthoSizes[index];

                    if (orthoSize > float.Epsilon)
                    {
                        orthoSize /= 2f;
                        // With size 2, distance 20 and a 60 degree camera this gives 1 / 19.97 /
                        // 0.577 = 0.087, above 0.0075. If the camera is nearer than the half-size,
                        // the square root is NaN, the test fails and distance decides.
                        float fov = 1f / CameraFieldOfView * orthoSize / Mathf.Sqrt(t * t - orthoSize * orthoSize);

                        if (fov <= .0075f)
                        {
                            Visibilities[index] = false;
                            return;
                        }
                    }

                    Visibilities[index] = t <= CullDistance;
                    return;
                }

                Visibilities[index] = false;
            }
        }
    }
}
