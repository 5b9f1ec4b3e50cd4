/*
 * Coordinates per-frame rendering work for a scene. It keeps registries of lights, probe readers,
 * light effects and area portal windows, and steps each one from OnUpdate on its own fixed timer.
 * OnSceneSetup picks the camera, level config and lightmap compositor, then builds the light
 * visibility tree that dynamic lights and probes register into; OnSceneClear drops the camera and
 * the tree so the next setup rebuilds them. Visibility requests go into a fixed buffer, and each
 * light-jobs step turns them into a batch of raycasts whose hits go back to the probe reader named
 * by each request. Camera and override positions are static, so RenderPosition can be read without
 * an instance.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using AlpacaIT.DynamicLighting;
using Elnevel.Cameras;
using Elnevel.Levels;
using Elnevel.Players;
using Elnevel.Utility;
using Elnevel.World.Lighting;
using Elnevel.World.Rooms;
using NewBlood;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Elnevel.Rendering
{
    /// <summary>
    /// Most add methods call TryInitialize or Initialize before touching the collections. Remove
    /// methods instead return early when HasInitialized is false, so removing before setup does
    /// nothing.
    /// </summary>
    public class RenderManager : GameBaseManager
    {
        [SerializeField] private EditorSettings editor;
        
        [SerializeField] private SourceProjectorShadow sourceShadowProjectorPrefab;
        
        
        /// <summary>
        /// Scratch list filled by GetComponentsInChildren in TryAddSourceProjectorShadow and
        /// cleared after each use, so repeated calls reuse one buffer. Because it is static, every
        /// instance shares it.
        /// </summary>
        private static readonly List<RendererGroup> reusableRendererGroups = new();

        /// <summary>
        /// Set in OnSceneSetup and nulled in OnSceneClear; it is static so the static position
        /// properties work without an instance.
        /// </summary>
        private static Camera mainCamera;
        
        private static Transform cameraTr;

        /// <summary>
        /// Used in place of the camera position while HasOverrideRenderPosition is set.
        /// </summary>
        private static Vector3 overrideRenderPosition;

        /// <summary>
        /// Fixed-capacity buffer of pending raycast requests. Only the first lightVisRequestsCount
        /// entries are live, and the count is reset after each light-jobs step, so the 8193rd
        /// submission within one step is refused.
        /// </summary>
        private readonly LightVisibilityRequest[] lightVisRequests = new LightVisibilityRequest[8192];

        private const float portalUpdateTime = 0.25f;

        /// <summary>
        /// Light-jobs step length. At 60 fps (deltaTime about 0.0167) the step runs on two of every
        /// three frames, because the remainder carries over: 0.0167, then 0.0333 runs and leaves
        /// 0.0083, then 0.025 runs and leaves 0.
        /// </summary>
        private const float lightJobsUpdateTime = 0.025f;

        private const float lightFXUpdateTime = 0.1f;

        /// <summary>
        /// The camera must move at least this far from the last applied position, compared squared
        /// as 6.25, before portals are reapplied.
        /// </summary>
        private const float portalUpdateDistance = 2.5f;

        private const float portalUpdateDistanceSq = portalUpdateDistance * portalUpdateDistance;
        
        /// <summary>
        /// Portal distance used when no level config is present; it is squared to 10000 so
        /// comparisons need no square root.
        /// </summary>
        private const float defaultPortalDistance = 100.0f;

        private const float defaultPortalDistanceSq = defaultPortalDistance * defaultPortalDistance;
        
        public GIManager GIManager => lightmapCompositor;

        public static Vector3 RenderCameraPosition => !HasRenderingCamera ? Vector3.zero : cameraTr.position;

        /// <summary>
        /// A set override wins over the camera; with neither, this is the origin.
        /// </summary>
        public static Vector3 RenderPosition => !HasOverrideRenderPosition ? RenderCameraPosition : overrideRenderPosition;
        
        public SkyboxCamera SkyboxCamera => skyboxCamera;

        /// <summary>
        /// Zero before initialization, because directionalLights is created in OnInitialize.
        /// </summary>
        public int DirectionalLightCount => !HasInitialized ? 0 : directionalLights.Count;
        
        public int LightVisibilityTreeCellCount => !HasBuiltLightVisibilityTree ? 0 : lightVisibilityTree.CellCount;

        private bool HasLevelConfig { get; set; }

        public bool IsFullbright { get; set; }
        
        private bool HasLightmapCompositor { get; set; }

        private bool hasWarmedShaders;

        public bool HasBuiltLightVisibilityTree { get; private set; }

        private bool switchingDisplays;

        public bool HasDirectionalLightUpdated { get; set; }

        private bool HasRoomListener { get; set; }

        private static bool HasRenderingCamera { get; set; }

        private static bool HasOverrideRenderPosition { get; set; }
        
        /// <summary>
        /// Mirrors areaPortalList.Count and is kept in step by the add and remove methods;
        /// lightFXCount does the same for lightFXList.
        /// </summary>
        private int areaPortalCount;

        private int lightFXCount;

        private float portalUpdateTimer;

        private float lightFXUpdateTimer;

        private float lightJobsUpdateTimer;

        /// <summary>
        /// Position at which portals last had their view reapplied, not the previous frame's
        /// position, so small moves add up until they pass portalUpdateDistance.
        /// </summary>
        private Vector3 lastCameraPosition;
        
        private Quaternion lastCameraRotation;

        private GlobalKeyword fullbrightKeyword;
        
        private GIManager lightmapCompositor;

        private LightVisibilityTree lightVisibilityTree;

        private SkyboxCamera skyboxCamera;

        private RoomListener roomListener;

        /// <summary>
        /// Each hash set gives the duplicate check for registration, and its parallel list gives
        /// indexed iteration in the update loops. Each pair must be changed together.
        /// </summary>
        private HashSet<AreaPortalWindow> areaPortalHash;

        private HashSet<LightFXRenderer> lightFXHash;

        private List<AreaPortalWindow> areaPortalList;

        private List<LightFXRenderer> lightFXList;

        /// <summary>
        /// Every registered light. dynamicLights and directionalLights are subsets of it, and one
        /// light can be in both.
        /// </summary>
        private List<LightSource> activeLights;

        private List<LightSource> dynamicLights;

        private List<LightSource> directionalLights;

        private List<DynamicProbeLighting> probeLights;

        private LevelSetupConfig levelConfig;

        private int lightVisRequestsCount;

        private SettingsManager SettingsManager => GameManager.SettingsManager;

        /// <summary>
        /// Creates the registries; methods that index them check HasInitialized first.
        /// </summary>
        protected override void OnInitialize()
        {
            activeLights = new List<LightSource>();
            dynamicLights = new List<LightSource>();
            directionalLights = new List<LightSource>();

            lightFXHash = new HashSet<LightFXRenderer>();
            lightFXList = new List<LightFXRenderer>();
            
            probeLights = new List<DynamicProbeLighting>();
            
            areaPortalHash = new HashSet<AreaPortalWindow>();
            areaPortalList = new List<AreaPortalWindow>();
        }

        /// <summary>
        /// Runs three independent timed tasks in order: light jobs (only once the tree exists),
        /// area portals, then light effects. Each timer subtracts its step instead of resetting, so
        /// leftover time carries to the next frame, and at most one step runs per frame even if
        /// several have elapsed.
        /// </summary>
        public override void OnUpdate(float deltaTime)
        {
            if (!HasInitialized) return;
            
            // Read once so every task in this frame uses the same position, including any
            // override.
            var renderPosition = RenderPosition;
            if (HasBuiltLightVisibilityTree) OnUpdateLightJobs(renderPosition, deltaTime);

            if (areaPortalCount > 0)
            {
                portalUpdateTimer += deltaTime;
                if (portalUpdateTimer >= portalUpdateTime)
                {
                    // Squared distance from the last applied position. Moving 2 units gives 4,
                    // under the 6.25 threshold, so nothing is reapplied; moving 3 units gives 9
                    // and reapplies.
                    var distance = Vector3.SqrMagnitude(renderPosition - lastCameraPosition);
                    // Without a room listener, portals get NoSky flags.
                    var layerFlags = HasRoomListener ? roomListener.GetRoomLayerFlags() : RoomLayerFlags.NoSky;
                    if (distance >= portalUpdateDistanceSq)
                    {
                        for (var i = 0; i < areaPortalCount; i++)
                        {
                            areaPortalList[i].ApplyViewPosition(renderPosition, GetPortalDistanceSq(), layerFlags);
                        }
                     
                        // Updated only when reapplying, so the threshold is measured from the last
                        // applied point.
                        lastCameraPosition = renderPosition;
                    }

                    // With deltaTime 0.1 the timer reaches 0.3 on the third frame, the check runs,
                    // and 0.05 carries over.
                    portalUpdateTimer -= portalUpdateTime;
                }
                
                // Per-frame portal updates ignore the timer and run every frame, but only for
                // portals whose ShouldUpdate returns true.
                for (var i = 0; i < areaPortalCount; i++)
                {
                    var portal = areaPortalList[i];
                    if (!portal.ShouldUpdate()) continue;

                    portal.OnUpdate(deltaTime);
                }
            }
            
            // Effects are skipped entirely when scene setup found no camera.
            if (lightFXCount > 0 && HasRenderingCamera)
            {
                lightFXUpdateTimer += deltaTime;
                if (lightFXUpdateTimer >= lightFXUpdateTime)
                {
                    for (var i = 0; i < lightFXCount; i++)
                    {
                        // Passes the accumulated timer, not the fixed step, so an effect gets the
                        // real elapsed time, such as 0.12 after uneven frames.
                        lightFXList[i].OnUpdate(renderPosition, lightFXUpdateTimer);
                    }
                    
                    lightFXUpdateTimer -= lightFXUpdateTime;
                }
            }
        }

        /// <summary>
        /// Screen.GetDisplayLayout fills the supplied list, which is returned as an array.
        /// </summary>
        public DisplayInfo[] GetScreenDisplays()
        {
            var displays = new List<DisplayInfo>();
            Screen.GetDisplayLayout(displays);
            
            return displays.ToArray();
        }
        
        /// <summary>
        /// Coroutine that moves the main window to position zero on the given display. A second
        /// call made while a move is in progress ends at once without moving.
        /// </summary>
        public IEnumerator SetDisplay(DisplayInfo display)
        {
            if (switchingDisplays) yield break;
            
            switchingDisplays = true;
            yield return Screen.MoveMainWindowTo(ref display, Vector2Int.zero);
            // The flag clears only after the move operation finishes.
            switchingDisplays = false;
        }

        /// <summary>
        /// Copies only width and height, so entries that differ only in refresh rate become equal
        /// and Distinct keeps one of them. Reverse then flips the platform's order, and an empty
        /// list is returned as is.
        /// </summary>
        public Resolution[] GetScreenResolutions()
        {
            var resolutions = Screen.resolutions;
            var count = resolutions.Length;
            if (count == 0) return resolutions;
            
            // Convert unique list
            return resolutions.Select(resolution => new Resolution
            {
                width = resolution.width,
                height = resolution.height
            }).Distinct().Reverse().ToArray();
        }

        public void SetSkyboxCamera(SkyboxCamera camera)
        {
            skyboxCamera = camera;
        }

        public static void SetOverrideRenderPosition(Vector3 position)
        {
            overrideRenderPosition = position;
            HasOverrideRenderPosition = true;
        }

        public static void ResetOverrideRenderPosition()
        {
            overrideRenderPosition = Vector3.zero;
            HasOverrideRenderPosition = false;
        }
        
        /// <summary>
        /// Warms each collection in the game setup's list once per manager. A null list counts as
        /// zero entries and still marks the work done, so later calls return at once.
        /// </summary>
        public void PrewarmShaders()
        {
            if (hasWarmedShaders) return;
            
            var collections = GameManager.GameSetup.PrecompileShaderCollection;
            var count = collections != null ? collections.Length : 0;
            if (count > 0) for (var i = 0; i < count; i++) collections[i].WarmUp();
            
            hasWarmedShaders = true;
        }
        
        /// <summary>
        /// Records the flag and toggles the global shader keyword held in fullbrightKeyword, so the
        /// change reaches every shader that checks that keyword.
        /// </summary>
        public void SetFullbrightMode(bool fullbright)
        {
            IsFullbright = fullbright;
            if (fullbright) Shader.EnableKeyword(ref fullbrightKeyword);
            else Shader.DisableKeyword(ref fullbrightKeyword);
        }
        
        /// <summary>
        /// Only LightFlareFX entries are touched. A flare tied to a light source is switched
        /// through that light's FlareUpdate; a flare without one is switched directly.
        /// </summary>
        public void SetLightFlareRendering(bool value)
        {
            if (!HasInitialized || lightFXCount <= 0) return;

            for (var i = 0; i < lightFXCount; i++)
            {
                if (lightFXList[i] is not LightFlareFX fx) continue;
                if (fx.LightSource)
                {
                    fx.LightSource.FlareUpdate = value;
                }
                else
                {
                    fx.SetRendered(value);
                }
            }
        }

        /// <summary>
        /// Maps the settings index to a compositor resolution: 0 Quarter, 1 Half, 2 Full, 3 Double,
        /// and any other value such as -1 or 7 falls back to Full. Does nothing when the scene has
        /// no compositor.
        /// </summary>
        public void SetLightmapResolution(int index)
        {
            if (!lightmapCompositor) return;
            var resolution = index switch
            {
                0 => CompositeLightmapResolutions.Quarter,
                1 => CompositeLightmapResolutions.Half,
                2 => CompositeLightmapResolutions.Full,
                3 => CompositeLightmapResolutions.Double,
                _ => CompositeLightmapResolutions.Full
            };
            
            lightmapCompositor.SetResolution(resolution);
        }

        /// <summary>
        /// Builds the tree lazily, at most once until ClearLightVisibilityTree resets the flag.
        /// </summary>
        private LightVisibilityTree GetOrCreateLightVisibilityTree()
        {
            if (HasBuiltLightVisibilityTree) return lightVisibilityTree;

            // Reads HasLevelConfig, so the level config must be assigned before the first build;
            // OnSceneSetup does this before it builds the tree.
            var treeData = HasLevelConfig ? levelConfig.lightVisibilityTree : LightVisibilityTreeParams.Default;
            
            var tree = new LightVisibilityTree(treeData);
            // A light that wakes while the cells are generated registers into a tree built for
            // it meanwhile; that tree, holding the light, is kept.
            if (HasBuiltLightVisibilityTree) return lightVisibilityTree;
            lightVisibilityTree = tree;
            HasBuiltLightVisibilityTree = true;
            
            return lightVisibilityTree;
        }
        
        /// <summary>
        /// The getter builds a missing tree and sets the flag on every path, so this returns true
        /// whenever it returns.
        /// </summary>
        public bool TryGetLightVisibilityTree(out LightVisibilityTree tree)
        {
            tree = GetOrCreateLightVisibilityTree();
            return HasBuiltLightVisibilityTree;
        }
        
        /// <summary>
        /// One light-jobs step. Probes run TryUpdate and receive their list index first. Pending
        /// requests then become raycast commands that run on worker threads while the main thread
        /// updates lights and the tree. The hits finish each probe's calculation before updated
        /// probes apply lighting.
        /// </summary>
        private void OnUpdateLightJobs(Vector3 renderPosition, float deltaTime)
        {
            lightJobsUpdateTimer += deltaTime;
            if (lightJobsUpdateTimer < lightJobsUpdateTime) return;
            
            // Reset each step, so it is true only when some directional light reports HasUpdated
            // during this step; the loop stops at the first such light.
            HasDirectionalLightUpdated = false;

            var directionalCount = directionalLights.Count;
            for (var i = 0; i < directionalCount; i++)
            {
                if (!directionalLights[i].HasUpdated) continue;
                HasDirectionalLightUpdated = true;
                break;
            }

            var probeCount = probeLights.Count;
            for (var i = 0; i < probeCount; i++)
            {
                var probe = probeLights[i];
                // Stores each probe's position in probeLights so the results loop can map a
                // request's ProbeLightIndex back to it. The index is refreshed each step because
                // removals shift later entries.
                probe.ProbeLightIndex = i;
                probe.JustUpdated = probe.TryUpdate();
            }

            // Read after the probe loop, so any request submitted during the TryUpdate calls is
            // part of this batch.
            var visRequestCount = lightVisRequestsCount;
            // TempJob arrays sized to exactly the live requests; both are disposed at the end of
            // the step.
            var commands = new NativeArray<RaycastCommand>(visRequestCount, Allocator.TempJob);
            var hitResults = new NativeArray<RaycastHit>(visRequestCount, Allocator.TempJob);

            for (var i = 0; i < visRequestCount; i++)
            {
                var distance = lightVisRequests[i].Distance;
                commands[i] = new RaycastCommand(
                    lightVisRequests[i].Origin,
                    lightVisRequests[i].DirectionNormalized, distance,
                    (int)lightVisRequests[i].BlockMask);
            }

            // Uses 32 commands per job batch. ScheduleBatchedJobs starts the workers now instead
            // of waiting for Complete.
            var raycastJobHandle = RaycastCommand.ScheduleBatch(commands, hitResults, 32);
            JobHandle.ScheduleBatchedJobs();
            
            var lightCount = activeLights.Count;
            for (var i = 0; i < lightCount; i++)
            {
                // Lights receive the fixed step length, not the accumulated timer.
                activeLights[i].OnUpdateRenderPosition(renderPosition, lightJobsUpdateTime);
            }
            
            lightVisibilityTree.Update();

            // Must finish before hitResults is read or the arrays are disposed.
            raycastJobHandle.Complete();
            
            for (var i = 0; i < visRequestCount; i++)
            {
                var index = lightVisRequests[i].ProbeLightIndex;
                // A request naming a probe outside the current list, such as -1 or an index left
                // over after a removal, is dropped without a result.
                if (index < 0 || index >= probeLights.Count) continue;
                var probe = probeLights[index];
                var infoCollider = hitResults[i].collider;
                // No collider hit means the ray reached its full distance without obstruction,
                // stored as 1 in Attenuation.z; any hit stores 0.
                lightVisRequests[i].Attenuation.z = infoCollider == null ? 1 : 0;
                // Passed by ref so the probe reads the array entry with the visibility just
                // written into it.
                probe.FinalizeLightCalculation(ref lightVisRequests[i]);
            }

            for (var i = 0; i < probeCount; i++)
            {
                var probe = probeLights[i];
                // Only probes whose TryUpdate returned true this step apply their lighting.
                if (!probe.JustUpdated) continue;
                probe.ApplyLighting();
            }

            commands.Dispose();
            hitResults.Dispose();

            // Empties the buffer for the next step, so each request is handled once.
            lightVisRequestsCount = 0;
            lightJobsUpdateTimer -= lightJobsUpdateTime;
        }

        /// <summary>
        /// When the tree exists, the coordinate is always computed, even outside the bounds, where
        /// it comes back with false. Without a tree the coordinate is default and the result is
        /// false.
        /// </summary>
        public bool TryGetLightCellCoordinate(Vector3 position, out Vector3Int coordinate)
        {
            TryInitialize();

            if (HasBuiltLightVisibilityTree)
            {
                coordinate = lightVisibilityTree.GetCoordinate(position);
                return lightVisibilityTree.IsWithinBounds(coordinate);
            }
            
            coordinate = default;
            return false;
        }

        /// <summary>
        /// Clears the tree and its flag, so the next GetOrCreateLightVisibilityTree builds a new
        /// tree from the level config current at that time.
        /// </summary>
        private void ClearLightVisibilityTree()
        {
            if (!HasBuiltLightVisibilityTree) return;
            
            lightVisibilityTree.Clear();
            HasBuiltLightVisibilityTree = false;
        }

        /// <summary>
        /// Copies the request by value into the next free slot. Returns false and drops the request
        /// when all 8192 slots are used before the next light-jobs step empties the buffer.
        /// </summary>
        public bool TrySubmitLightVisibilityRequest(LightVisibilityRequest request)
        {
            if (lightVisRequestsCount >= lightVisRequests.Length) return false;
            
            lightVisRequests[lightVisRequestsCount] = request;
            lightVisRequestsCount++;
            
            return true;
        }
        
        /// <summary>
        /// InLightList guards against double registration. Only dynamic, non-directional lights go
        /// into the visibility tree, which is built here on demand if missing; a dynamic
        /// directional light lands in both dynamicLights and directionalLights.
        /// </summary>
        public void AddLight(LightSource light)
        {
            TryInitialize();
            
            if (light.InLightList) return;
            light.InLightList = true;

            activeLights.Add(light);
            
            if (light.IsDynamic && !light.IsDirectional && TryGetLightVisibilityTree(out var tree))
            {
                tree.AddLight(light);
            }

            if (light.IsDynamic) dynamicLights.Add(light);
            if (light.IsDirectional) directionalLights.Add(light);
        }

        /// <summary>
        /// HasInitialized is the only check, so index must lie between 0 and DirectionalLightCount
        /// minus one.
        /// </summary>
        public bool TryGetDirectionalLight(int index, out LightSource lightSource)
        {
            if (HasInitialized)
            {
                lightSource = directionalLights[index];
                return true;
            }

            lightSource = null;
            return false;
        }

        public void UpdateLightVisibility(LightSource lightSource)
        {
            if (!HasBuiltLightVisibilityTree) return;
            
            lightVisibilityTree.UpdateLight(lightSource);
        }

        /// <summary>
        /// For each Light in the source that also has a DynamicLight component, copies the light's
        /// data onto that component and marks the Light's baking output as mixed and baked. Lights
        /// without the component are skipped.
        /// </summary>
        public void SetLightDirty(LightSource lightSource)
        {
            TryInitialize();
            
            foreach (var light in lightSource.Lights)
            {
                if (!light.TryGetComponent<DynamicLight>(out var dynamicLight)) continue;
                
                // Clone data
                light.CopyTo(dynamicLight);
                light.bakingOutput = new LightBakingOutput
                {
                    lightmapBakeType = LightmapBakeType.Mixed,
                    isBaked = true
                };
            }
        }
        
        /// <summary>
        /// Clearing InLightList lets the same light be added again later.
        /// </summary>
        public void RemoveLight(LightSource light)
        {
            if (!HasInitialized) return;
            if (!light.InLightList) return;
            
            light.InLightList = false;
            
            activeLights.Remove(light);

            if (!light.IsDirectional && HasBuiltLightVisibilityTree) lightVisibilityTree.RemoveLight(light);
            if (light.IsDynamic) dynamicLights.Remove(light);
            if (light.IsDirectional) directionalLights.Remove(light);
        }
        
        public void AddLightProbe(DynamicLightProbe probe)
        {
            TryInitialize();
            
            lightVisibilityTree.AddProbe(probe);
        }

        public void RemoveLightProbe(DynamicLightProbe probe)
        {
            if (!HasBuiltLightVisibilityTree) return;
            
            lightVisibilityTree.RemoveProbe(probe);
        }
        
        /// <summary>
        /// Probe readers are kept in a plain list with no duplicate check; each reader's position
        /// in it becomes its ProbeLightIndex on every light-jobs step.
        /// </summary>
        public void AddLightProbeReader(DynamicProbeLighting probeLight)
        {
            TryInitialize();
            
            probeLights.Add(probeLight);
        }

        public void RemoveLightProbeReader(DynamicProbeLighting probeLight)
        {
            if (!HasInitialized) return;
            probeLights.Remove(probeLight);
        }
        
        /// <summary>
        /// A new effect is pointed at the current main camera if one exists. Effects added before a
        /// camera is found get one from VerifyLightFXList during scene setup.
        /// </summary>
        public void AddLightFXRenderer(LightFXRenderer lightFXRenderer)
        {
            if (!HasInitialized) Initialize();
            
            if (!lightFXHash.Contains(lightFXRenderer))
            {
                lightFXHash.Add(lightFXRenderer);
                lightFXList.Add(lightFXRenderer);

                if (mainCamera) lightFXRenderer.SetTargetCamera(mainCamera);
                
                lightFXCount++;
            }
        }
        
        public void RemoveLightFXRenderer(LightFXRenderer lightFXRenderer)
        {
            if (!HasInitialized) return;

            if (lightFXHash.Contains(lightFXRenderer))
            {
                lightFXHash.Remove(lightFXRenderer);
                lightFXList.Remove(lightFXRenderer);

                lightFXCount--;
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift entries still to be visited. Entries that
        /// compare equal to null are dropped from both collections, the rest are retargeted to the
        /// camera, and the count is recomputed from the list.
        /// </summary>
        private void VerifyLightFXList(Camera camera)
        {
            if (!HasInitialized) return;
            
            for (var i = lightFXList.Count - 1; i >= 0; i--)
            {
                var fx = lightFXList[i];
                if (fx != null) fx.SetTargetCamera(camera);
                else
                {
                    lightFXHash.Remove(fx);
                    lightFXList.RemoveAt(i);
                }
            }
            
            lightFXCount = lightFXList.Count;
        }
        
        /// <summary>
        /// Spawns a shadow only if some RendererGroup under parent, inactive ones included, has no
        /// SourceProjectorShadowModifier or has one with EnableShadows set; with no groups at all,
        /// nothing spawns. An existing SourceProjectorShadow under parent is reused before a new
        /// one is instantiated from the prefab as a child.
        /// </summary>
        public bool TryAddSourceProjectorShadow(Transform parent, out SourceProjectorShadow shadow)
        {
            parent.GetComponentsInChildren(true, reusableRendererGroups);

            var shouldSpawn = false;
            var count = reusableRendererGroups.Count;
            for (var i = 0; i < count; i++)
            {
                if (!reusableRendererGroups[i].TryGetComponent<SourceProjectorShadowModifier>(out var modifier) || modifier.EnableShadows)
                {
                    shouldSpawn = true;
                    break;
                }
            }
         
            // Clears the shared static buffer so no component references are held between calls.
            reusableRendererGroups.Clear();
            
            if (!shouldSpawn)
            {
                shadow = null;
                return false;
            }

            shadow = parent.GetComponentInChildren<SourceProjectorShadow>(true);
            if (shadow) return true;
            
            shadow = Instantiate(sourceShadowProjectorPrefab, parent);
            return true;
        }
        
        /// <summary>
        /// Squared distance handed to portals: the level config's value when present, otherwise
        /// 10000.
        /// </summary>
        private float GetPortalDistanceSq()
        {
            return !HasLevelConfig ? defaultPortalDistanceSq : levelConfig.PortalDistanceSq;
        }
        
        /// <summary>
        /// The hash set rejects duplicates, and areaPortalCount tracks the list.
        /// </summary>
        public void AddAreaPortalWindow(AreaPortalWindow portal)
        {
            if (!HasInitialized) Initialize();

            if (!areaPortalHash.Contains(portal))
            {
                areaPortalHash.Add(portal);
                areaPortalList.Add(portal);
                areaPortalCount++;
            }
        }

        public void RemoveAreaPortalWindow(AreaPortalWindow portal)
        {
            if (!HasInitialized) return;
            
            if (areaPortalHash.Contains(portal))
            {
                areaPortalHash.Remove(portal);
                areaPortalList.Remove(portal);
                areaPortalCount--;
            }
        }
        
        /// <summary>
        /// Subscribing here and unsubscribing in OnDisable ties the pre-cull callback to the
        /// component's enabled state.
        /// </summary>
        private void OnEnable()
        {
            Camera.onPreCull += OnCameraPreCull;
        }
        
        private void OnDisable()
        {
            Camera.onPreCull -= OnCameraPreCull;
        }
        
        /// <summary>
        /// Called before culling for every camera, not only the main one, and each effect receives
        /// that camera's culling mask.
        /// </summary>
        private void OnCameraPreCull(Camera camera)
        {
            if (!HasInitialized) return;

            if (lightFXCount > 0 && HasRenderingCamera)
            {
                var cullingMask = camera.cullingMask;
                for (var i = 0; i < lightFXCount; i++)
                {
                    lightFXList[i].OnCameraPreCull(cullingMask);
                }
            }
        }

        /// <summary>
        /// The level config is assigned before the tree is built, because the build reads it. The
        /// camera is found before VerifyLightFXList so effects are retargeted to it. Camera choice
        /// goes in this order: the player's main camera, then Camera.main, then the TitleCamera
        /// during the title state, otherwise none.
        /// </summary>
        public override void OnSceneSetup()
        {
            // Also records whether a compositor was found, which SetLightmapResolution relies on.
            HasLightmapCompositor = GIManager.TryGetForScene(SceneManager.GetActiveScene(), ref lightmapCompositor);
            SetLightmapResolution(SettingsManager.LightmapResolution);

            if (GameManager.StartBehaviour && GameManager.StartBehaviour.levelSetupConfig)
            {
                levelConfig = GameManager.StartBehaviour.levelSetupConfig;
                HasLevelConfig = true;
            }
            else HasLevelConfig = false;
            
            if (GameManager.Player)
            {
                var player = GameManager.Player;
                
                mainCamera = player.Camera.GetCamera(CameraTypes.Main);
                cameraTr = mainCamera.transform;
                roomListener = player.Model.RoomListener;
                HasRenderingCamera = true;
                HasRoomListener = roomListener != null;
            }
            else if (Camera.main)
            {
                mainCamera = Camera.main;
                cameraTr = mainCamera.transform;
                HasRenderingCamera = true;
            }
            else if (GameStateManager.CurrentState == GameStates.Title)
            {
                mainCamera = FindObjectOfType<TitleCamera>().GetComponent<Camera>();
                cameraTr = mainCamera.transform;
                // Uses the camera's implicit bool conversion.
                HasRenderingCamera = mainCamera;
            }
            else
            {
                HasRenderingCamera = false;
            }

            // Seeds the portal distance check, so the first reapply waits until the render
            // position is 2.5 units from the camera's starting point.
            if (HasRenderingCamera) lastCameraPosition = cameraTr.position;
                 
            VerifyLightFXList(mainCamera);
            if (!HasBuiltLightVisibilityTree) GetOrCreateLightVisibilityTree();
        }
        
        /// <summary>
        /// Clearing the tree lets the next OnSceneSetup build a fresh one with that scene's level
        /// config; the registered lights stay in activeLights.
        /// </summary>
        public void OnSceneClear()
        {
            mainCamera = null;
            cameraTr = null;
            HasRenderingCamera = false;
            lastCameraPosition = Vector3.zero;
            
            ClearLightVisibilityTree();
            
            HasRoomListener = false;
        }
        
        [Serializable]
        public class EditorSettings
        {
            [SerializeField] private bool drawLightVisibilityTree;

            public bool DrawLightVisibilityTree => drawLightVisibilityTree;
        }

        /// <summary>
        /// One pending shadow-test ray plus the light data a probe reader needs to finish its
        /// calculation. Origin, DirectionNormalized, Distance and BlockMask form the raycast, and
        /// the result is written into Attenuation.z.
        /// </summary>
        public struct LightVisibilityRequest
        {
            public Vector3 Origin;
            public Vector3 DirectionNormalized;
            public Vector3 Attenuation;

            public int LightIndex;
            public LightType LightType;
            public Color LightColor;
            public float LightIntensity;
            public float LightVisibility;
            public LayerMask BlockMask;
            public LightAttenuationFlags AttenFlags;
            public float Distance;

            /// <summary>
            /// Index into probeLights naming the reader that receives this result; out-of-range
            /// values are ignored.
            /// </summary>
            public int ProbeLightIndex;
            
            public bool IsDynamic;
            public bool Ambient;
        }
    }
}
