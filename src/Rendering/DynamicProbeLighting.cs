/*
 * Builds per-object lighting from the weather's ambient color, directional lights, the lights and
 * probes in the object's light-visibility-tree cell, and an optional priority light. The result is
 * one set of L2 spherical harmonics plus a scalar brightness. Initialize registers the component
 * with the render manager. TryUpdate runs ShouldUpdate and, when it passes, CalculateLighting,
 * which rebuilds the harmonics and lightResults from scratch. Lights that need occlusion testing
 * go to the render manager as visibility requests that carry every input of the ref
 * FinalizeLightCalculation overload; all other lights are finished at once. ApplyLighting then
 * stores the totals and pushes them to renderers, alpha targets and linked components.
 */
using NewBlood.Rendering;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Elnevel.Entity;
using Elnevel.VFX;
using Elnevel.World.Lighting;
using Elnevel.World.Weather;

namespace Elnevel.Rendering
{
    /// <summary>
    /// Takes input from global <see cref="LightSource"/>s, nearby <see cref="VFXSystem"/>s, and the current <see cref="Weather"/> to create lighting values based on probe artificial spherical harmonics.
    /// <br></br><br></br>
    /// Primarily used for giving characters, items, and campfires dynamic lighting without using Unity's built forward-path lighting and without baking lighting (as that would lead to light bleeding on the mass of smaller objects).
    /// </summary>
    public class DynamicProbeLighting : MonoBehaviour
    {
        #region INSPECTOR

        /// <summary>
        /// Required: Initialize logs an error and disables the component when it is null, and most
        /// update triggers, caps and factors below are read from it.
        /// </summary>
        [SerializeField]
        private DynamicProbeLightingConfig config;

        /// <summary>
        /// When true, ShouldUpdate always returns false, so lighting changes only through
        /// SetConfig, SetPriorityLight or ApplyLightData.
        /// </summary>
        [SerializeField]
        private bool applyOnce = false;

        /// <summary>
        /// A nonzero value is copied to Priority during Initialize; zero leaves Priority as it is.
        /// </summary>
        [SerializeField]
        private LightProbePriorityFlags forcePriority = 0;

        /// <summary>
        /// Selects the outputs: SphericalHarmonics lets harmonics reach the renderers, and Alpha
        /// drives fade targets from the final brightness in ApplyLightData.
        /// </summary>
        [SerializeField]
        [EnumMask]
        private ProbeRenderingFlags renderingFlags = ProbeRenderingFlags.SphericalHarmonics;

        /// <summary>
        /// Scales ambient brightness and each light's raw brightness; probe contributions from
        /// CalculateProbe are not multiplied by it.
        /// </summary>
        [SerializeField]
        private float brightnessMod = 1f;

        /// <summary>
        /// Also set by Initialize when neither a renderer group nor child renderers exist. It
        /// blocks harmonic output and makes IsRendered return false, so updates then need
        /// config.ignoreCulling.
        /// </summary>
        [SerializeField]
        private bool noRendering = false;

        [Header("Components")]

        [SerializeField]
        private RendererGroup rendererGroup;

        [SerializeField]
        private VFXSystem vfxSystem;

        [SerializeField]
        private TextBehaviour3D textBehaviour;

        [SerializeField]
        private LightBasedMesh lightBasedMesh;

        /// <summary>
        /// When set, its position replaces renderer bounds as the pivot for cell lookup, movement
        /// checks and all distance tests.
        /// </summary>
        [SerializeField]
        private Transform anchorOverride;

        /// <summary>
        /// A non-empty array replaces the cell's lights and probes in CalculateLighting, and any
        /// non-null entry makes ShouldUpdate return true on every call it reaches.
        /// </summary>
        [SerializeField]
        private DynamicLightProbe[] overrideProbes;

        /// <summary>
        /// Evaluated before other lights with distance attenuation only, and added to the harmonics
        /// as ambient; its HasUpdated flag alone triggers a recalculation.
        /// </summary>
        [SerializeField]
        private LightSource priorityLight;

        /// <summary>
        /// When non-empty, lights that would be occlusion-tested skip the visibility request and
        /// are finished immediately.
        /// </summary>
        [SerializeField]
        private Collider[] ignoreColliders;

        [SerializeField]
        private bool debug = false;

        #endregion

        #region CONSTANTS

        /// <summary>
        /// Bounds the loops over lightData.shs, which Initialize allocates with exactly one
        /// element.
        /// </summary>
        private const int maxProbeCount = 1; // only support SH for 1 probe for now.

        private const float subLightCoefficient = 0.1f;
        /// <summary>
        /// Cap on what one LightSource may add, summed over all of its Light entries through its
        /// single lightResults entry.
        /// </summary>
        private const float brightnessMaxPerLight = 0.5f;
        /// <summary>
        /// Cap on currentBrightness, counting ambient, lights and probes; the gathering loops stop
        /// once it is reached.
        /// </summary>
        private const float brightnessMax = 3f;

        private const float updateDistanceDelta = 0.1f;
        /// <summary>
        /// Squared so HasTransformMoved can compare against a squared length: 0.1 units becomes
        /// 0.01.
        /// </summary>
        private const float updateDistanceDeltaSq = updateDistanceDelta * updateDistanceDelta;
        /// <summary>
        /// Degrees, the unit Quaternion.Angle returns.
        /// </summary>
        private const float updateAngleDelta = 2.5f;

        /// <summary>
        /// Distance reported for directional lights, which skip the range test because they have no
        /// usable position.
        /// </summary>
        private const float directionalLightDistance = 1000f;

        #endregion

        #region STATE

        /// <summary>
        /// ShouldUpdate shifts isRendered into wasRendered and then refreshes isRendered from
        /// IsRendered on each call.
        /// </summary>
        private bool wasRendered = false;
        private bool isRendered = false;

        /// <summary>
        /// Records a change that could not be acted on yet, such as becoming hidden, moving while
        /// hidden or ForceUpdate; only ApplyLighting clears it.
        /// </summary>
        private bool isDirty = false;
        /// <summary>
        /// False until the first ApplyLighting, so ShouldUpdate treats the pose as changed on every
        /// call before that.
        /// </summary>
        private bool hasUpdated = false;
        public bool JustUpdated { get; set; }
        private bool hasAnchors = false;
        private bool hasPriorityLight = false;
        private bool hasOverrideProbes = false;

        /// <summary>
        /// True while linkedProbes holds at least one entry; ApplyLightData forwards its data to
        /// every one of them.
        /// </summary>
        private bool isLinked = false;
        /// <summary>
        /// Set by SetMasterProbe and cleared by ClearModifierProbe; while true, ShouldUpdate always
        /// returns false.
        /// </summary>
        private bool hasMasterProbe = false;
        private bool hasModifierProbe = false;

        /// <summary>
        /// This component's own modifier, applied as (raw + additive) * multiplier when no modifier
        /// probe is set; other components read it through LightAdditive and LightMultiplier.
        /// </summary>
        private float lightAdditive = 0f;
        private float lightMultiplier = 1f;

        /// <summary>
        /// Running total during CalculateLighting. FinalizeLightCalculation and the probe loops
        /// raise it, the gathering loops test it against brightnessMax, and ApplyLighting turns it
        /// into lightData.brightness.
        /// </summary>
        private float currentBrightness;
        private float currentVisibility;
        private Color lastAmbientColor;
        /// <summary>
        /// Brightness and Visibility sum lightResults rather than return currentBrightness, so
        /// ambient light and probe light are not part of them.
        /// </summary>
        public float Brightness => GetBrightness();
        public float LightAdditive => lightAdditive;
        public float LightMultiplier => lightMultiplier;
        public float Visibility => GetVisibility();

        private bool HasRendered { get; set; } = false;
        private bool HasInitialized { get; set; } = false;
        private bool HasRendererGroup { get; set; } = false;
        private bool HasCellSetup { get; set; } = false;
        private bool HasLightVisibilityTree { get; set; } = false;

        public ProbeLightData LightData => lightData;
        public LightProbePriorityFlags Priority { get; private set; }

        private float lastBlockFactor = 1f;
        private float blockFactor = 1f;

        #endregion

        #region COMPONENTS

        private List<DynamicProbeLighting> linkedProbes;
        private DynamicProbeLighting modifierProbe;

        private PropertyBlockGroup[] propertyBlocks;
        private LightAttenuationParams attenParams;

        // CPU only
        private Renderer[] renderers;

        // GPU only
        private Transform tr;

        private LightVisibilityTree currentTree;
        private LightVisibilityTreeCell currentCell;
        /// <summary>
        /// Tree coordinate of the cell last found; a different coordinate at the pivot after a move
        /// makes ShouldUpdate look up the cell again.
        /// </summary>
        private Vector3Int lastCoordinate;

        private RenderManager RenderManager => GameManager.RenderManager;
        private WeatherManager WeatherManager => GameManager.WeatherManager;

        #endregion
        #region DATA

        /// <summary>
        /// Sent in every visibility request this component submits; it stays -1 until something
        /// assigns it.
        /// </summary>
        public int ProbeLightIndex
        {
            get => probeLightIndex;
            set => probeLightIndex = value;
        }

        private Vector3 lastPosition;
        private Quaternion lastRotation;

        private LightSource.LightData lightSourceData;

        /// <summary>
        /// Reused across updates: CalculateLighting clears its harmonics in place, and
        /// ApplyLighting sets brightness and probeCount before applying it.
        /// </summary>
        private ProbeLightData lightData;

        private Light light;

        // shared data between linked probes
        public readonly List<LightResult> lightResults = new List<LightResult>();

        private int probeLightIndex = -1;

        #endregion

        #region DATA TYPES

        /// <summary>
        /// Totals for one evaluated LightSource: brightness stays within brightnessMaxPerLight, and
        /// visibility is that brightness times the source's VisibilityModifier.
        /// </summary>
        public struct LightResult
        {
            public float brightness;
            public float visibility;

            public LightResult(float brightness, float visibility)
            {
                this.brightness = brightness;
                this.visibility = visibility;
            }
        }

        [Serializable]
        public struct PropertyBlockData
        {
            public MaterialPropertyBlock block;
            public Renderer renderer;
            public int matIndex;
        }

        private enum RendererType
        {
            Material,
            Particle,
        }

        /// <summary>
        /// probeCount and shs travel together; this component fills only index 0 of shs and always
        /// reports a count of 1.
        /// </summary>
        public struct ProbeLightData
        {
            public float brightness;

            public int probeCount;
            public SphericalHarmonicsL2[] shs;
        }

        public struct ProbeLightJobData
        {
            public Vector3 position;
            public LightAttenuationFlags attenFlags;
        }

        /// <summary>
        /// Zeroed entry appended before a light's contributions are added into its slot.
        /// </summary>
        private static readonly LightResult baseLighting = new LightResult(0, 0);

        #endregion

        /// <summary>
        /// The public entry points also initialize lazily, so Awake skips the work when one of them
        /// already ran.
        /// </summary>
        private void Awake()
        {
            if (!HasInitialized) { Initialize(); }
        }

        private void Initialize()
        {
            // setup config
            if (config == null)
            {
                // HasInitialized stays false here, so each later TryInitialize call retries and
                // logs again until a config is set.
                Debug.LogError(name + " is missing a Dynamic Probe Lighting config.", gameObject);
                enabled = false;
                return;
            }

            // setup components
            tr = GetComponent<Transform>();
            // One instance is shared by every CalculateLight call; each call overwrites its
            // per-light fields before use.
            attenParams = new LightAttenuationParams();

            // setup light data array
            lightData = new ProbeLightData()
            {
                probeCount = 0,
                brightness = 0f,
                shs = new SphericalHarmonicsL2[1],
            };

            // setup attenuation params
            attenParams.blockLayer = config.blockLayer;
            // Block layer and ignored colliders ride along in the shared parameters to every
            // LightSource.CalculateAttenuation call.
            attenParams.ignoreColliders = ignoreColliders;

            // setup control conditions
            hasOverrideProbes = overrideProbes.Length > 0;
            // These flags are cached so the per-frame checks avoid Unity's overloaded null
            // comparison; setters below keep them in step.
            hasPriorityLight = priorityLight != null;
            hasAnchors = anchorOverride != null;

            // setup priority
            if (forcePriority != 0)
            {
                SetPriority(forcePriority);
            }

            // setup renderers
            if (!noRendering)
            {
                // try to get renderer group
                if (rendererGroup == null)
                {
                    // A RendererGroup on the same object is preferred over collecting child
                    // renderers.
                    rendererGroup = GetComponent<RendererGroup>();
                }

                if (rendererGroup)
                {
                    // CustomProvided makes the renderers use the harmonics this component supplies
                    // instead of Unity's light probes.
                    rendererGroup.SetLightProbeType(UnityEngine.Rendering.LightProbeUsage.CustomProvided);
                }
                // get renderers from transform
                else
                {
                    renderers = GetComponentsInChildren<Renderer>();

                    if (renderers != null && renderers.Length > 0)
                    {
                        propertyBlocks = new PropertyBlockGroup[renderers.Length];

                        for (int i = 0; i < renderers.Length; i++)
                        {
                            // One property block group per renderer; ApplyLightData copies the
                            // harmonics into each of them by index.
                            propertyBlocks[i] = PropertyBlockGroup.GetOrCreate(renderers[i]);
                            renderers[i].lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.CustomProvided;
                        }
                    }
                    // no renderers
                    else
                    {
                        // With nothing to draw, only alpha targets and linked components can still
                        // receive lighting.
                        noRendering = true;
                    }
                }
            }

            HasRendererGroup = rendererGroup != null;

            // register to culler
            RenderManager.AddLightProbeReader(this);

            // Without a tree no cell can ever be set up, and ShouldUpdate then always returns
            // false.
            if (RenderManager.TryGetLightVisibilityTree(out LightVisibilityTree tree))
            {
                currentTree = tree;
                HasLightVisibilityTree = true;
            }

            // Created last, so AddLinkedProbe depends on TryInitialize having run first.
            linkedProbes = new List<DynamicProbeLighting>();

            HasInitialized = true;
        }

        /// <summary>
        /// Initializes data after waking up for anything that is called before Awake.
        /// </summary>
        private void TryInitialize()
        {
            if (!HasInitialized) { Initialize(); }
        }

        /// <summary>
        /// Changes the <see cref="DynamicProbeLightingConfig"/>.
        /// </summary>
        public void SetConfig(DynamicProbeLightingConfig config)
        {
            // Only a different asset triggers work. After a successful initialization the lighting
            // is recalculated, but ApplyLighting still has to run before renderers see it.
            if (this.config != config)
            {
                this.config = config;
                TryInitialize();
                if (HasInitialized) { CalculateLighting(); }
            }
        }

        /// <summary>
        /// Changes the <see cref="RendererGroup"/> lighting target.
        /// </summary>
        public void SetRendererGroup(RendererGroup target)
        {
            rendererGroup = target;
            HasRendererGroup = target != null;
            // A null target turns rendering off, and isDirty requests a recalculation on the next
            // update.
            noRendering = !HasRendererGroup;
            isDirty = true;
        }

        /// <summary>
        /// Is one or more target renderers visible by any camera.
        /// </summary>
        private bool IsRendered()
        {
            // Returning false here means ShouldUpdate stops early unless config.ignoreCulling is
            // set.
            if (noRendering) { return false; }

            if (HasRendererGroup)
            {
                // A group reports visibility as a whole; separate renderers count as visible when
                // any one of them is.
                return rendererGroup.IsVisible;
            }
            else if (renderers != null && renderers.Length > 0)
            {
                for (int i = 0, c = renderers.Length; i < c; i++)
                {
                    if (renderers[i].isVisible)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Should we attempt to update lighting values?
        /// </summary>
        /// <returns></returns>
        private bool ShouldUpdate()
        {
            // A master-driven or apply-once component never recalculates itself.
            if (applyOnce || hasMasterProbe) { return false; }

            wasRendered = isRendered;
            isRendered = IsRendered();

            // dont update while renderer isnt visible by any camera
            if (!isRendered && !config.ignoreCulling)
            {
                // Kept so that the first visible frame recalculates even if nothing else changed.
                isDirty = true;
                return false;
            }

            // do we have a cell setup?
            bool cellFound = HasCellSetup;

            // try to setup cell data
            if (!HasCellSetup)
            {
                // The cell is found lazily. Outside the tree's bounds nothing further is checked
                // and no update happens.
                if (HasLightVisibilityTree && currentTree.IsWithinBounds(GetPivotPosition()))
                {
                    UpdateCell();
                }
                else { return false; } // renderer is not in bounds
            }

            // A cell found on this very call counts as a change.
            bool dirty = !cellFound;

            // check if the parent transform or combined bounds of the child renderers has changed
            Vector3 pos = GetPivotPosition();

            // The first call always takes this branch because hasUpdated is false until
            // ApplyLighting.
            if (!hasUpdated || HasTransformMoved(pos, tr.rotation))
            {
                // check if cell is still valid when we have moved
                if (HasLightVisibilityTree && currentTree.GetCoordinate(pos) != lastCoordinate)
                {
                    // Moving into another tree coordinate swaps in that cell; leaving the tree
                    // clears HasCellSetup, which the check below then sees.
                    UpdateCell();
                }

                // only set dirty when we actually were rendered last frame
                if (isRendered)
                {
                    // Reaching this branch while hidden is possible only with ignoreCulling; the
                    // change is then held in isDirty instead.
                    dirty = true;
                }
                else
                {
                    isDirty = true;
                }
            }

            // Without a cell only ignoreCulling lets the triggers below run; any of them returning
            // true leads TryUpdate into CalculateLighting.
            if (config.ignoreCulling || HasCellSetup)
            {
                if (config.alwaysUpdate || dirty || isDirty) { return true; }

                // priority light updated, lets update lighting
                if (hasPriorityLight && priorityLight.HasUpdated)
                {
                    return true;
                }
                // directional light in the scene updated, lets update lighting
                else if (!dirty && RenderManager.HasDirectionalLightUpdated)
                {
                    return true;
                }

                // override probes present, try update them
                if (hasOverrideProbes)
                {
                    int count = overrideProbes.Length;

                    if (count > 0)
                    {
                        for (int i = 0; i < count; i++)
                        {
                            // Unity's overloaded check, so destroyed probes do not count.
                            if (overrideProbes[i])
                            {
                                return true; // there is a valid probe, update lighting
                            }
                        }
                    }
                }
                else
                {
                    Vector3 delta = Vector3.zero;
                    int layer = gameObject.layer;

                    // update when a light source in cell changes
                    if (!dirty && HasCellSetup)
                    {
                        // check lights in cell
                        {
                            int count = currentCell.lights.Count;

                            for (int i = 0; i < count; i++)
                            {
                                LightSource source = currentCell.lights[i];

                                // Only lights flagged as updated this frame are candidates.
                                if (!source.HasUpdated) { continue; }

                                delta.x = source.LastLightPosition.x - pos.x;
                                delta.y = source.LastLightPosition.y - pos.y;
                                delta.z = source.LastLightPosition.z - pos.z;

                                // Squared distance from the light's last position to the pivot is
                                // compared with LightRangeSq to avoid a square root; a light out
                                // of range cannot affect this object.
                                if (delta.x * delta.x + delta.y * delta.y + delta.z * delta.z <= source.LightRangeSq)
                                {
                                    return true; // one of the lights updated, update lighting
                                }
                            }
                        }

                        // check probes in cell
                        {
                            int count = currentCell.probes.Count;

                            for (int i = 0; i < count; i++)
                            {
                                DynamicLightProbe probe = currentCell.probes[i];

                                // A probe counts only if it updated, lights this object's layer
                                // and has the pivot inside its range.
                                if (probe.HasUpdated
                                    && probe.ShouldLight(layer)
                                    && Vector3.SqrMagnitude(probe.Position - pos) <= probe.LightRangeSq)
                                {
                                    return true; // one of the lights updated, update lighting
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Example: a move of (0.05, 0.05, 0.05) has squared length 0.0075, under 0.01, so it does
        /// not count, while a 3 degree turn does. The position parameter is a copy and is reused to
        /// hold the offset.
        /// </summary>
        private bool HasTransformMoved(Vector3 position, Quaternion rotation)
        {
            // check matrix change

            if (Quaternion.Angle(rotation, lastRotation) >= updateAngleDelta)
            {
                return true;
            }

            position.x -= lastPosition.x;
            position.y -= lastPosition.y;
            position.z -= lastPosition.z;

            if (Vector3.SqrMagnitude(position) > updateDistanceDeltaSq)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Refreshes the cell now and marks the component dirty, but only when a cell was found;
        /// the recalculation itself waits for the next TryUpdate.
        /// </summary>
        public void ForceUpdate()
        {
            UpdateCell();

            if (HasCellSetup)
            {
                isDirty = true;
            }
        }

        /// <summary>
        /// Gathers lighting only; ApplyLighting must run afterwards to push the results out, clear
        /// isDirty and record the pose.
        /// </summary>
        public bool TryUpdate()
        {
            if (ShouldUpdate())
            {
                CalculateLighting();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sums the per-source brightness in lightResults. It is empty before the first
        /// CalculateLighting, so the result is then 0.
        /// </summary>
        public float GetBrightness()
        {
            TryInitialize();

            float result = 0;
            int count = lightResults.Count;

            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    result += lightResults[i].brightness;
                }
            }

            return result;
        }

        /// <summary>
        /// Same sum over the visibility field. Each entry is brightness times the source's
        /// VisibilityModifier, so a modifier of 0.5 on 0.4 brightness adds 0.2.
        /// </summary>
        public float GetVisibility()
        {
            TryInitialize();

            float result = 0;
            int count = lightResults.Count;

            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    result += lightResults[i].visibility;
                }
            }

            return result;
        }

        public void SetAnchorOverride(Transform transform)
        {
            anchorOverride = transform;
            // Unity's implicit bool conversion is false both for null and for a destroyed
            // transform.
            hasAnchors = anchorOverride;
        }

        public void SetPriority(LightProbePriorityFlags priority)
        {
            Priority = priority;
        }

        /// <summary>
        /// Recalculates at once when initialization succeeds; a null light turns the priority pass
        /// off.
        /// </summary>
        public void SetPriorityLight(LightSource light)
        {
            priorityLight = light;
            hasPriorityLight = light != null;
            TryInitialize();
            if (HasInitialized) { CalculateLighting(); }
        }

        /// <summary>
        /// Order of preference: anchor override, renderer group bounds center, child renderer
        /// bounds center, then the object's own position.
        /// </summary>
        private Vector3 GetPivotPosition()
        {
            if (hasAnchors)
            {
                return anchorOverride.position;
            }

            if (HasRendererGroup)
            {
                return rendererGroup.GetBounds().center;
            }
            else if (renderers != null && renderers.Length > 0)
            {
                return renderers.GetBoundsCenter();
            }

            return transform.position;
        }

        /// <summary>
        /// Looks up the cell at the current pivot and records its coordinate for the movement check
        /// in ShouldUpdate.
        /// </summary>
        private void UpdateCell()
        {
            Vector3 position = GetPivotPosition();

            // update cell data if valid
            if (HasLightVisibilityTree && currentTree.TryGetCell(position, out currentCell))
            {
                lastCoordinate = currentCell.coordinate;
                // A failed lookup or a null cell both leave HasCellSetup false.
                HasCellSetup = currentCell != null;
            }
            // no valid cell data left
            else
            {
                HasCellSetup = false;
            }
        }

        #region LINKED PROBES

        /// <summary>
        /// Only stops self-updates through hasMasterProbe; lighting then has to arrive through
        /// ApplyLightData, for example from a component that lists this one via AddLinkedProbe.
        /// </summary>
        public void SetMasterProbe(DynamicProbeLighting probeLighting)
        {
            hasMasterProbe = true;
        }

        public void AddLinkedProbe(DynamicProbeLighting probeLighting)
        {
            TryInitialize();

            // Duplicates are not filtered, so a component added twice receives each ApplyLightData
            // twice.
            linkedProbes.Add(probeLighting);
            isLinked = linkedProbes.Count > 0;
        }

        public void ClearLinkedProbe()
        {
            linkedProbes.Clear();
            isLinked = false;
        }

        public void SetModifierProbe(DynamicProbeLighting probeLighting)
        {
            // While set, the modifier probe's additive and multiplier are used in place of this
            // component's own in both FinalizeLightCalculation overloads.
            modifierProbe = probeLighting;
            hasModifierProbe = true;
        }

        #endregion

        /// <summary>
        /// Example: raw brightness 0.2 with additive 0.1 and multiplier 2 becomes (0.2 + 0.1) * 2 =
        /// 0.6 before the caps.
        /// </summary>
        public void SetLightingModifier(VisibilityModifier modifier)
        {
            lightAdditive = modifier.lightAdditive;
            lightMultiplier = modifier.lightMultiplier;
        }

        public void ClearLightingModifier()
        {
            lightAdditive = 0f;
            lightMultiplier = 1f;
        }

        /// <summary>
        /// Clears both the modifier link and the master flag, so this component resumes its own
        /// updates.
        /// </summary>
        public void ClearModifierProbe()
        {
            modifierProbe = null;
            hasModifierProbe = false;
            hasMasterProbe = false;
        }

        #region LIGHT DATA

        /// <summary>
        /// ApplyLighting passes false because data is already lightData; linked components are
        /// called with true and store the incoming data as their own.
        /// </summary>
        public void ApplyLightData(ProbeLightData data, bool replaceLightData = true)
        {
            // replace light data
            if (replaceLightData)
            {
                lightData = data;
            }

            // check if we have alpha-based visibility
            if ((renderingFlags & ProbeRenderingFlags.Alpha) != 0)
            {
                // Mathf.Lerp clamps its factor to 0..1. With config.brightnessMax 2 and brightness
                // 1, alpha is 0.5; InvertBrightness swaps the ends, so full brightness then gives
                // 0.
                float targetAlpha = 1f;

                // define lerp limits
                float min = config.InvertBrightness ? 1f : 0f;
                float max = config.InvertBrightness ? 0f : 1f;

                // just set alpha to max when max brightness is reached
                if (config.NoInterpolation)
                {
                    // Any brightness above zero snaps straight to the bright end.
                    targetAlpha = data.brightness > 0f ? max : min;
                }
                else
                {
                    targetAlpha = Mathf.Lerp(min, max, data.brightness / config.brightnessMax);
                }

                // apply predefined material control
                if (HasRendererGroup)
                {
                    rendererGroup.SetMaterialAlpha(targetAlpha);
                }

                // apply predefined text visibility
                if (textBehaviour)
                {
                    textBehaviour.SetAlpha(targetAlpha);
                }

                // apply predefined mesh visibility
                if (lightBasedMesh)
                {
                    lightBasedMesh.SetAlpha(targetAlpha);
                }
            }

            // check if we have spherical harmonics lighting applied
            if ((renderingFlags & ProbeRenderingFlags.SphericalHarmonics) != 0 && !noRendering)
            {
                if (HasRendererGroup)
                {
                    // Only the first harmonic set is handed over, matching maxProbeCount.
                    rendererGroup.SetSphericalHarmonicData(data.shs, 1);

                    if (config.ReflectionScale > 0f)
                    {
                        // A ReflectionScale of zero or below skips the reflection brightness
                        // rather than dividing by it.
                        rendererGroup.SetProbeBrightness(data.brightness / config.ReflectionScale);
                    }
                }
                else if (!noRendering)
                {
                    // apply spherical harmonic data received from global light source
                    for (int i = 0, c = propertyBlocks.Length; i < c; i++)
                    {
                        // Copies harmonic set 0 into slot 0 of each renderer's property blocks.
                        propertyBlocks[i].CopySHCoefficientArraysFrom(data.shs, 0, 0, 1);
                    }
                }
            }

            // if were linked to other probes, apply similar data to them
            if (isLinked)
            {
                // Each linked component stores the data, applies it with its own flags and
                // forwards it to its own links.
                for (int i = 0; i < linkedProbes.Count; i++)
                {
                    linkedProbes[i].ApplyLightData(data);
                }
            }
        }

        #endregion

        #region LIGHT CALCULATION

        /// <summary>
        /// Rebuilds the harmonics and lightResults from zero. Some light contributions may still be
        /// finished later through visibility requests, so ApplyLighting is a separate step.
        /// </summary>
        private void CalculateLighting()
        {
            // clear spherical harmonic data
            for (int i = 0; i < maxProbeCount; i++)
            {
                // Cleared in place, so the array from Initialize is reused.
                lightData.shs[i].Clear();
            }

            // Light indices restart at zero each run, and CalculateLight appends one entry per
            // source it evaluates.
            lightResults.Clear();

            int layer = gameObject.layer;

            LightAttenuationFlags attenFlags = config.attenuationFlags;

            // apply light blocking
            if ((attenFlags & LightAttenuationFlags.Block) != 0)
            {
                // blockFactor is reset to 1 at the start of each blocked run, keeping the previous
                // value in lastBlockFactor.
                lastBlockFactor = blockFactor;
                blockFactor = 1f;
            }

            currentBrightness = 0f;
            currentVisibility = 0f;

            float brightness = 0f;

            // collect ambient light
            Color ambientColor = WeatherManager.BaseAmbientColor;
            ambientColor += GetAmbientColor();
            lastAmbientColor = ambientColor;

            // Channel average times the weather's ambient brightness and brightnessMod: color
            // (0.3, 0.3, 0.3) with AmbientBrightness 2 and mod 1 gives 0.6, which already counts
            // against brightnessMax.
            float ambientBrightness = (ambientColor.r + ambientColor.g + ambientColor.b) * 0.333333f * WeatherManager.AmbientBrightness * brightnessMod;

            // calculate all light
            Vector3 pos = GetPivotPosition();
            int probeIndex = 0;
            int lightIndex = 0;

            currentBrightness += ambientBrightness;
            attenParams.position = pos;

            // AmbientOnly, no rendering or zero ambient brightness keep ambient out of the
            // harmonics, though it still counts toward currentBrightness.
            if (!noRendering && !config.AmbientOnly && ambientBrightness > 0f && probeIndex < maxProbeCount)
            {
                lightData.shs[probeIndex].AddAmbientLight(ambientColor * (WeatherManager.AmbientBrightness * brightnessMod));
            }

            // apply priority light
            if (hasPriorityLight && probeIndex < maxProbeCount)
            {
                // The Block flag is left out, so the priority light never becomes a visibility
                // request. Passing ambient as true adds it without direction and also bypasses the
                // dynamic-light filter.
                brightness = CalculateLight(priorityLight, LightAttenuationFlags.Distance, true);
            }

            if (config.AddAmbientFill)
            {
                lightData.shs[probeIndex].AddAmbientLight(config.ambientFill);
            }

            // do we want to apply additional light
            if (!config.AmbientOnly && !config.PriorityLightOnly)
            {
                int directionalLightCount = RenderManager.DirectionalLightCount;

                if (directionalLightCount > 0)
                {
                    // The loop ends early once currentBrightness, which FinalizeLightCalculation
                    // raises, reaches brightnessMax; lightIndex is reset before the cell lights
                    // reuse it.
                    for (; currentBrightness < brightnessMax && lightIndex < directionalLightCount; lightIndex++)
                    {
                        if (RenderManager.TryGetDirectionalLight(lightIndex, out LightSource directional))
                        {
                            brightness = CalculateLight(directional, attenFlags, false);
                        }
                    }
                }

                // Override probes replace the cell contents entirely. Their brightness is added
                // here because CalculateProbe does not touch currentBrightness.
                if (hasOverrideProbes)
                {
                    for (int i = 0; currentBrightness < brightnessMax && i < overrideProbes.Length; i++)
                    {
                        if (!overrideProbes[i]) { continue; }

                        brightness = CalculateProbe(overrideProbes[i], probeIndex);

                        if (brightness > 0f)
                        {
                            currentBrightness += brightness;
                        }
                    }
                }
                else if (RenderManager.LightVisibilityTreeCellCount > 0 && HasCellSetup)
                {
                    // apply all light from all valid lights
                    if (currentCell.hasLights)
                    {
                        int lightCount = currentCell.LightCount;
                        lightIndex = 0;

                        // Cell lights are visited in list order, so lights early in the cell list
                        // win the remaining brightness budget.
                        for (; currentBrightness < brightnessMax && probeIndex < maxProbeCount && lightIndex < lightCount; lightIndex++)
                        {
                            LightSource currentLight = currentCell.lights[lightIndex];
                            brightness = CalculateLight(currentLight, attenFlags, false);
                        }
                    }

                    // apply all light from all valid probes
                    if (currentCell.hasProbes)
                    {
                        for (int i = 0, c = currentCell.ProbeCount; currentBrightness < brightnessMax && probeIndex < maxProbeCount && i < c; i++)
                        {
                            DynamicLightProbe probe = currentCell.probes[i];

                            // check if probe doesn't light this layer
                            if (!probe.ShouldLight(layer)) { continue; }

                            // calculate light from probe
                            brightness = CalculateProbe(probe, probeIndex);

                            if (brightness > 0f)
                            {
                                currentBrightness += brightness;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Publishes the result of CalculateLighting and records the pose that HasTransformMoved
        /// compares against; until it runs, isDirty keeps forcing recalculation.
        /// </summary>
        public void ApplyLighting()
        {
            // normalize brightness objects using local lights
            if (config.normalizeBrightness)
            {
                // Example: with normalizeMax 2, a total of 1 becomes 0.5, and anything from 2 up
                // becomes 1 because Lerp clamps.
                currentBrightness = Mathf.Lerp(0f, 1f, currentBrightness / config.normalizeMax);
            }

            // set sample data
            lightData.brightness = currentBrightness;
            lightData.probeCount = 1;

            // reset properties
            isDirty = false;
            lastPosition = GetPivotPosition();
            lastRotation = tr.rotation;
            hasUpdated = true;
            HasRendered = true;

            // apply collected lighting
            ApplyLightData(lightData, false);
        }

        /// <summary>
        /// Evaluates every Light of one source into one lightResults slot. Contributions go through
        /// FinalizeLightCalculation, either directly or through a submitted visibility request.
        /// </summary>
        private float CalculateLight(LightSource lightSource, LightAttenuationFlags attenFlags, bool ambient)
        {
            float brightness = 0f;

            // we dont influence the light probe with this light source
            if (lightSource.CachedBrightness <= 0f) { return brightness; }

            attenParams.attenFlags = attenFlags;
            attenParams.debug = debug;

            // keep track of light id
            int lightId = lightResults.Count;

            // prepare base light result
            lightResults.Add(baseLighting);

            // evaluate each valid light
            int lightCount = lightSource.LightCount;
            // All Light entries of the source add into the same slot, which is why
            // brightnessMaxPerLight caps their sum.
            for (int i = 0; i < lightCount; i++)
            {
                LightSource.LightData lightSourceData = lightSource.LightDatas[i];

                Light light = lightSourceData.light;

                // data
                float range = light.range;
                float rangeSq = range * range;
                LightType type = lightSourceData.type;

                // caching light data locally
                // these parameters may differ in static lights
                float visibilityModifier = lightSource.VisibilityModifier;
                float distance = 0f;
                Vector3 difference;

                // prepare light attenParams
                if (type != LightType.Directional)
                {
                    difference = new Vector3(
                        lightSourceData.position.x - attenParams.position.x,
                        lightSourceData.position.y - attenParams.position.y,
                        lightSourceData.position.z - attenParams.position.z);

                    float differenceSqrMagnitude = difference.x * difference.x + difference.y * difference.y + difference.z * difference.z;

                    // Lights whose range does not reach the pivot are skipped before the square
                    // root.
                    if (differenceSqrMagnitude > rangeSq) { continue; }

                    // The offset points from the pivot to the light; dividing by the distance
                    // gives its unit direction.
                    distance = Mathf.Sqrt(differenceSqrMagnitude);

                    attenParams.distance = distance;
                    attenParams.distanceSq = differenceSqrMagnitude;
                    attenParams.direction = difference;
                    attenParams.directionNormalized.x = difference.x / distance;
                    attenParams.directionNormalized.y = difference.y / distance;
                    attenParams.directionNormalized.z = difference.z / distance;
                }
                else
                {
                    distance = directionalLightDistance;
                    // The direction points toward the light, opposite its forward vector, matching
                    // the pivot-to-light direction used for other types.
                    difference = -lightSourceData.forward;
                    attenParams.direction = difference;
                    attenParams.directionNormalized = difference;
                }

                Color lightColor = light.color;

                attenParams.lightPosition = lightSourceData.position;
                attenParams.range = range;
                attenParams.rangeSq = rangeSq;

                if (type == LightType.Spot)
                {
                    attenParams.spotlightFalloff = config.SpotlightFalloff;
                    // Spot settings come from the config; they are assigned only for spot lights.
                    attenParams.spotlightFalloffCurve = config.SpotlightFalloffCurve;
                }

                // do we want to attempt to apply light?
                Vector3 attenuation = lightSource.CalculateAttenuation(lightSourceData, attenParams);

                // block light if object is not visible via light source or light visibility tree manager is busy
                if ((attenFlags & LightAttenuationFlags.Block) != 0)
                {
                    // Only lights with some angle or distance attenuation left are
                    // occlusion-tested, and only when no colliders are to be ignored.
                    if (attenuation.x > float.Epsilon || attenuation.y > float.Epsilon)
                    {
                        if (ignoreColliders == null || ignoreColliders.Length == 0)
                        {
                            // An accepted request holds every input of the ref overload, including
                            // lightId, so the light is skipped here. A rejected request falls
                            // through and the light is finished without a blocking test.
                            if (RenderManager.TrySubmitLightVisibilityRequest(new RenderManager.LightVisibilityRequest()
                            {
                                Origin = attenParams.position,
                                DirectionNormalized = attenParams.directionNormalized,
                                Attenuation = attenuation,
                                LightIndex = lightId,
                                LightType = type,
                                LightColor = lightColor,
                                LightIntensity = light.intensity,
                                LightVisibility = visibilityModifier,
                                ProbeLightIndex = ProbeLightIndex,
                                BlockMask = attenParams.blockLayer,
                                AttenFlags = attenFlags,
                                Distance = distance,
                                Ambient = ambient,
                                IsDynamic = lightSource.IsDynamic,
                            }))
                            {
                                continue;
                            }
                        }
                    }
                }

                // block check is handled by the request before
                FinalizeLightCalculation(lightId, type, lightColor, light.intensity, visibilityModifier, attenFlags, attenuation, attenParams.directionNormalized, lightSource.IsDynamic, ambient);
            }

            return brightness;
        }

        public void FinalizeLightCalculation(ref RenderManager.LightVisibilityRequest request)
        {
            // Appends at most one zero entry, so the index may be at most Count; a larger index
            // makes the read further down throw.
            if (request.LightIndex >= lightResults.Count)
            {
                lightResults.Add(baseLighting);
            }

            // attenuation.z is the blocked amount: with config.blockFactor 1 and z 0.2,
            // blockingFactor is 0.8.
            float blockingFactor = 1f - Mathf.Clamp01(request.Attenuation.z * config.blockFactor);
            float rawBrightness;

            // calculate brightness blocking falloff
            float blockingFalloff = (request.AttenFlags & LightAttenuationFlags.Block) != 0 && blockingFactor > 0f ? Mathf.Clamp01(blockingFactor * config.blockFalloff) : 1f;

            // Average of the color channels: (1, 0.5, 0) gives 0.5.
            float lightBrightness = (request.LightColor.r + request.LightColor.g + request.LightColor.b) * 0.333333f;

            // Intensity 2 with that color, config.brightness 1 and brightnessMod 1 gives a raw
            // brightness of 1.
            rawBrightness = request.LightIntensity * lightBrightness * config.brightness * brightnessMod;

            // calculate brightness attenuation
            float finalBrightness = request.Attenuation.x * request.Attenuation.y * blockingFalloff;
            float remainder = 0f;

            // discard if beyond attenuation max
            if (finalBrightness > 1f)
            {
                // A product above 1 removes the light's contribution entirely instead of clamping
                // it.
                finalBrightness = 0f;
            }

            rawBrightness *= finalBrightness;

            // attempt to influence raw brightness with modifier probe (will only override if valid non-null data is given)
            if (hasModifierProbe)
            {
                // The additive is applied before the multiplier, so the additive is scaled too.
                rawBrightness += modifierProbe.LightAdditive;
                rawBrightness *= modifierProbe.LightMultiplier;
            }
            // use private modifier instead if defined
            else
            {
                rawBrightness += lightAdditive;
                rawBrightness *= lightMultiplier;
            }

            // clamp raw brightness
            if (rawBrightness > config.brightnessMax)
            {
                rawBrightness = config.brightnessMax;
            }

            // cache previous light result
            LightResult lastResult = lightResults[request.LightIndex];

            // clamp subtly due to having diminishing returns on spherical harmonics brightness
            float remainingBrightness = brightnessMaxPerLight - lastResult.brightness;
            // Example: with 0.3 already recorded for this source, at most 0.2 more is accepted.
            rawBrightness = Mathf.Min(rawBrightness, remainingBrightness);

            // clamp to max brightness, nothing we do after this will count towards brightness level
            float maxBrightnessRemaining = brightnessMax - currentBrightness;
            // Never lets the total pass brightnessMax; a negative result here means nothing is
            // added below.
            rawBrightness = Mathf.Min(rawBrightness, maxBrightnessRemaining);

            // apply visibility offset
            remainder = rawBrightness * request.LightVisibility;

            // apply remainder brightness to global lighting sample
            if (rawBrightness > 0f)
            {
                // add brightness
                if ((renderingFlags & ProbeRenderingFlags.SphericalHarmonics) != 0 && !noRendering)
                {
                    // if light is dynamic and not ambient light, do not add to probes.
                    // otherwise, its cheaper to let the probes decide
                    if (!request.IsDynamic || request.Ambient)
                    {
                        // Dynamic non-ambient lights add brightness but stay out of the harmonics.
                        CalculateSHLighting(request.LightType, request.DirectionNormalized, request.LightColor, rawBrightness, 0, request.Ambient);
                    }
                }

                // Brightness and visibility go both to the running totals and to this source's
                // slot, which is written back because LightResult is a struct.
                currentBrightness += rawBrightness;

                currentVisibility += remainder;
                lastResult.brightness += rawBrightness;
                lastResult.visibility += remainder;

                lightResults[request.LightIndex] = lastResult;
            }
        }

        /// <summary>
        /// Immediate path with the same math as the ref overload. Example: raw 1, attenuation (0.8,
        /// 0.5, 0.2) with the Block flag, blockFactor 1 and blockFalloff 0.25 gives falloff 0.8 *
        /// 0.25 = 0.2 and final 0.8 * 0.5 * 0.2 = 0.08.
        /// </summary>
        public void FinalizeLightCalculation(int lightIndex, LightType lightType, Color lightColor, float lightIntensity, float lightVisibility, LightAttenuationFlags attenFlags, Vector3 attenuation, Vector3 directionNormalized, bool isDynamic, bool ambient)
        {
            if (lightIndex >= lightResults.Count)
            {
                lightResults.Add(baseLighting);
            }

            // With the Block flag clear, blockingFalloff below is 1 and this factor has no effect.
            float blockingFactor = 1f - Mathf.Clamp01(attenuation.z * config.blockFactor);
            float rawBrightness;

            // calculate brightness blocking falloff
            float blockingFalloff = (attenFlags & LightAttenuationFlags.Block) != 0 && blockingFactor > 0f ? Mathf.Clamp01(blockingFactor * config.blockFalloff) : 1f;

            float lightBrightness = (lightColor.r + lightColor.g + lightColor.b) * 0.333333f;

            // brightnessMod applies here, before attenuation and the modifiers.
            rawBrightness = lightIntensity * lightBrightness * config.brightness * brightnessMod;

            // calculate brightness attenuation
            float finalBrightness = attenuation.x * attenuation.y * blockingFalloff;
            float remainder = 0f;

            // discard if beyond attenuation max
            if (finalBrightness > 1f)
            {
                // Same discard rule as the request path: an attenuation product above 1
                // contributes nothing.
                finalBrightness = 0f;
            }

            rawBrightness *= finalBrightness;

            // attempt to influence raw brightness with modifier probe (will only override if valid non-null data is given)
            if (hasModifierProbe)
            {
                rawBrightness += modifierProbe.LightAdditive;
                rawBrightness *= modifierProbe.LightMultiplier;
            }
            // use private modifier instead if defined
            else
            {
                rawBrightness += lightAdditive;
                rawBrightness *= lightMultiplier;
            }

            // clamp raw brightness
            if (rawBrightness > config.brightnessMax)
            {
                // config.brightnessMax limits a single light before the per-source and total caps.
                rawBrightness = config.brightnessMax;
            }

            // cache previous light result
            LightResult lastResult = lightResults[lightIndex];

            // clamp subtly due to having diminishing returns on spherical harmonics brightness
            float remainingBrightness = brightnessMaxPerLight - lastResult.brightness;
            // The per-source cap works across the source's Light entries because they all share
            // lightIndex.
            rawBrightness = Mathf.Min(rawBrightness, remainingBrightness);

            // clamp to max brightness, nothing we do after this will count towards brightness level
            float maxBrightnessRemaining = brightnessMax - currentBrightness;
            rawBrightness = Mathf.Min(rawBrightness, maxBrightnessRemaining);

            // apply visibility offset
            remainder = rawBrightness * lightVisibility;

            // apply remainder brightness to global lighting sample
            if (rawBrightness > 0f)
            {
                // add brightness
                if ((renderingFlags & ProbeRenderingFlags.SphericalHarmonics) != 0 && !noRendering)
                {
                    // if light is dynamic and not ambient light, do not add to probes.
                    // otherwise, its cheaper to let the probes decide
                    if (!isDynamic || ambient)
                    {
                        // Harmonics always go to slot 0 here.
                        CalculateSHLighting(lightType, directionNormalized, lightColor, rawBrightness, 0, ambient);
                    }
                }

                // This increase is what ends the gathering loops in CalculateLighting once
                // brightnessMax is reached.
                currentBrightness += rawBrightness;

                currentVisibility += remainder;
                lastResult.brightness += rawBrightness;
                lastResult.visibility += remainder;

                lightResults[lightIndex] = lastResult;
            }
        }

        /// <summary>
        /// Adds one probe as a point light. It returns the probe's brightness for the caller to add
        /// to currentBrightness, and it neither touches lightResults nor applies the per-source
        /// cap.
        /// </summary>
        private float CalculateProbe(DynamicLightProbe probe, int probeIndex)
        {
            float brightness = 0f;

            // Inactive probes are skipped even when they remain listed in the cell.
            if (!probe.gameObject.activeSelf) { return brightness; }

            Vector3 direction = probe.Position - attenParams.position;
            // Despite its name this holds the squared distance, compared directly with
            // LightRangeSq.
            float distance = direction.sqrMagnitude;

            if (distance >= probe.LightRangeSq) { return brightness; }

            float probeBrightness = probe.LightIntensity;

            Color albedo = probe.LightColor;
            float lightBrightness = (albedo.r + albedo.g + albedo.b) * 0.333333f;

            // Both arguments are squared values, and brightnessMod is not applied.
            float intensityFalloff = LightExtensions.GetPointLightDistanceFalloff(distance, probe.LightRangeSq);

            probeBrightness *= lightBrightness;
            probeBrightness *= intensityFalloff;

            if (probeBrightness > 0f)
            {
                brightness += probeBrightness;
                // Dividing by the square root of the squared distance normalizes the direction
                // toward the probe.
                CalculateSHLighting(LightType.Point, direction / Mathf.Sqrt(distance), albedo, probeBrightness, probeIndex, false);
            }

            return brightness;
        }

        /// <summary>
        /// With addEnvAmbient off, the config's fill color replaces the weather ambient that
        /// CalculateLighting adds to the base color.
        /// </summary>
        private Color GetAmbientColor()
        {
            if (!config.addEnvAmbient)
            {
                return config.ambientFill;
            }

            return WeatherManager.AmbientColor;
        }

        /// <summary>
        /// Other light types are ignored. Self-shadowing adds directional light along the given
        /// direction, and otherwise the color scaled by brightness is added evenly as ambient.
        /// </summary>
        private void CalculateSHLighting(LightType lightType, Vector3 direction, Color color, float brightness, int probeIndex, bool ambient)
        {
            if (lightType == LightType.Directional || lightType == LightType.Spot || lightType == LightType.Point)
            {
                if (config.selfShadow && !ambient)
                {
                    lightData.shs[probeIndex].AddDirectionalLight(direction, color, brightness);
                }
                else
                {
                    lightData.shs[probeIndex].AddAmbientLight(color * brightness);
                }
            }
        }

        #endregion

        #region COMPARISON

        /// <summary>
        /// Returns 1 when a is nearer the pivot, -1 when b is nearer and 0 on a tie; squared
        /// distances suffice because only their order matters.
        /// </summary>
        public int CompareTo(LightSource a, LightSource b)
        {
            // closest light sources should get sorted to the front
            Vector3 renderPosition = GetPivotPosition();
            float distanceA = Vector3.SqrMagnitude(a.Position - renderPosition);
            float distanceB = Vector3.SqrMagnitude(b.Position - renderPosition);

            if (distanceA < distanceB)
            {
                return 1;
            }
            if (distanceB < distanceA)
            {
                return -1;
            }
            return 0;
        }

        #endregion

        private void OnEnable()
        {
            // Before the tree is built there is no cell to find; ShouldUpdate finds one lazily
            // later.
            if (!RenderManager.HasBuiltLightVisibilityTree) { return; }

            // setup cell data
            UpdateCell();
        }

        private void OnDisable()
        {
            // Dropping the cell makes ShouldUpdate look it up again after re-enabling.
            currentCell = null;
            HasCellSetup = false;
        }

        private void OnDestroy()
        {
            // deregister to culler
            RenderManager.RemoveLightProbeReader(this);
        }
    }
}
