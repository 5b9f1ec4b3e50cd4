/*
 * Treats the Renderer components under one object as a unit, so they can be shown, hidden,
 * re-materialed, bounded and given per-material shader values together. SetUpRenderers builds
 * rendererList and a RendererPropertyData map from the serialized array or from child renderers.
 * Most public methods call it lazily while HasCachedRenderers is false, so callers need not wait
 * for Awake. Per-material values go through PropertyBlockGroup objects, while the light-probe and
 * cull settings write to the materials themselves. Flags such as isVerticalDissolving and
 * enabledSpecialFX gate the dependent setters, so an effect must be switched on before its
 * position, strength or parameters are sent.
 */
using System.Collections.Generic;
using NewBlood.Rendering;
using UnityEngine;
using UnityEngine.Rendering;

namespace Elnevel.Rendering
{
    public class RendererGroup : MonoBehaviour
    {
        /// <summary>
        /// Under Unity's _ST convention the Vector4 sent here carries tiling in x and y and offset
        /// in z and w, so SetMaterialMainTextureOffset replaces both at once.
        /// </summary>
        private static readonly int mainTexPropId = Shader.PropertyToID("_MainTex_ST");

        /// <summary>
        /// Property ids are resolved once per type load, so the setters below pass ints instead of
        /// hashing names on each call.
        /// </summary>
        private static readonly int colorProp = Shader.PropertyToID("_Color");
        private static readonly int emissionColorProp = Shader.PropertyToID("_EmissionColor");
        private static readonly int emissionSpeedProp = Shader.PropertyToID("_EmissionSpeed");
        private static readonly int emissionTimeOffsetProp = Shader.PropertyToID("_EmissionTimeOffset");
        private static readonly int hlBrightnessProp = Shader.PropertyToID("_HighlightBrightness");
        private static readonly int hlColorProp = Shader.PropertyToID("_HighlightColor");
        private static readonly int verticalDissolveProp = Shader.PropertyToID("_VerticalDissolve");
        private static readonly int dissolvePositionProp = Shader.PropertyToID("_DissolvePosition");
        private static readonly int uniformDissolveProp = Shader.PropertyToID("_UniformDissolve");
        private static readonly int dissolveStrengthProp = Shader.PropertyToID("_DissolveStrength");
        private static readonly int fogMultiplierProp = Shader.PropertyToID("_FogMultiplier");
        private static readonly int enableTextureScrollProp = Shader.PropertyToID("_EnableTextureScroll");
        private static readonly int textureScrollXProp = Shader.PropertyToID("_TextureScrollX");
        private static readonly int textureScrollYProp = Shader.PropertyToID("_TextureScrollY");
        private static readonly int splatterColorProp = Shader.PropertyToID("_SplatterColor");
        private static readonly int splatterStrengthProp = Shader.PropertyToID("_SplatterStrength");
        private static readonly int enableSpecialFXProp = Shader.PropertyToID("_EnableSpecialFX");
        private static readonly int specialFXMapProp = Shader.PropertyToID("_SpecialFXMap");
        private static readonly int specialFXColorProp = Shader.PropertyToID("_SpecialFXColor");
        private static readonly int specialFXScaleXProp = Shader.PropertyToID("_SpecialFXScaleX");
        private static readonly int specialFXScaleYProp = Shader.PropertyToID("_SpecialFXScaleY");
        private static readonly int specialFXScrollXProp = Shader.PropertyToID("_SpecialFXScrollX");
        private static readonly int specialFXScrollYProp = Shader.PropertyToID("_SpecialFXScrollY");
        private static readonly int probeLightingProp = Shader.PropertyToID("_ProbeLighting");
        private static readonly int probeBrightnessProp = Shader.PropertyToID("_ProbeBrightness");
        private static readonly int surfaceTypeProp = Shader.PropertyToID("_SurfaceType");
        private static readonly int cullModeProp = Shader.PropertyToID("_Culling");

        /// <summary>
        /// Source array for SetUpRenderers. When it is left empty it is filled from
        /// GetComponentsInChildren at setup. AddRenderer and RemoveRenderer change only
        /// rendererList, not this array.
        /// </summary>
        [SerializeField]
        private Renderer[] renderers;
        /// <summary>
        /// When false, Start hides every renderer, unless SetRendered already ran before Start.
        /// </summary>
        [SerializeField]
        private bool startRendered = true;
        /// <summary>
        /// -1 leaves render queues alone. Any other value is written during setup to each
        /// renderer's own material instances.
        /// </summary>
        [SerializeField]
        private int customQueue = -1;
        /// <summary>
        /// -1 leaves rendererPriority alone. Any other value is applied to each gathered renderer
        /// at setup.
        /// </summary>
        [SerializeField]
        private int customPriority = -1;
        /// <summary>
        /// -1 leaves sorting alone. Otherwise setup writes this order together with customSortId as
        /// the sorting layer, so customSortId has no effect while this is -1.
        /// </summary>
        [SerializeField]
        private int customSortOrder = -1;
        [SerializeField]
        private int customSortId;
        [SerializeField]
        private bool debugMode;

        /// <summary>
        /// Scales the caller's highlight brightness before it reaches the shader: a brightness of 2
        /// is stored and sent as 0.6.
        /// </summary>
        private const float hlBrightnessMod = 0.3f;
        
        private bool hasCachedBounds;
        private bool isHighlighted;
        private bool isVerticalDissolving;
        private bool isUniformDissolving;
        private bool enabledSpecialFX;

        /// <summary>
        /// Group-wide shown flag, set only by SetRendered(bool). The per-index overload leaves it
        /// untouched.
        /// </summary>
        private bool isRendered = true;
        private bool cachedPropertyBlocks;

        /// <summary>
        /// Counter moved by IncreaseVisibility and DecreaseVisibility, read by IsVisible.
        /// </summary>
        private int visibleRenderers;

        private float hlBrightness;
        private float probeBrightness;
        /// <summary>
        /// Last factor applied to startScale. SetScaleModifier skips the transform write when the
        /// same factor arrives again.
        /// </summary>
        private float scaleModifier = 1f;

        /// <summary>
        /// Local scale captured in Awake, the base that SetScaleModifier multiplies.
        /// </summary>
        private Vector3 startScale;
        private Vector3 boundsOffset;

        private Bounds localBounds;

        private Color hlColor;
        private Color specialFXColor;

        /// <summary>
        /// First SkinnedMeshRenderer met during setup. It is assigned only while empty, so a later
        /// regather keeps the one already held.
        /// </summary>
        private SkinnedMeshRenderer skinnedMeshRenderer;

        /// <summary>
        /// Working set after setup. Every index-based method indexes into this list, and
        /// propertyDataDict holds one entry for each element.
        /// </summary>
        private List<Renderer> rendererList;
        /// <summary>
        /// Materials created by the platform-layer branch of SetLightProbeType. They are destroyed
        /// on the next such call and in OnDestroy.
        /// </summary>
        private List<Material> clonedMaterials;
        private Dictionary<Renderer, RendererPropertyData> propertyDataDict;

        private Transform tr;
        /// <summary>
        /// Shared by every instance. -1 means no layer has been found yet, so each Awake repeats
        /// the lookup until one is.
        /// </summary>
        private static int platformLayer = -1;

        /// <summary>
        /// True only while the group flag is on and the counter is above zero. Two increases and
        /// one decrease leave 1, so the group is visible while rendered. The counter has no floor,
        /// so an unmatched decrease drives it negative.
        /// </summary>
        public bool IsVisible => isRendered && visibleRenderers > 0;
        /// <summary>
        /// Reads zero before setup. Methods that use it without first calling SetUpRenderers
        /// therefore do nothing until renderers have been gathered.
        /// </summary>
        public int RendererCount => !HasCachedRenderers ? 0 : rendererList.Count;
        public Vector3 StartScale => startScale;
        /// <summary>
        /// Returns the live list, not a copy. Adding to it directly bypasses propertyDataDict and
        /// the reporters that AddRenderer maintains.
        /// </summary>
        public List<Renderer> Renderers
        {
            get
            {
                if (!HasCachedRenderers)
                {
                    SetUpRenderers();
                }
                return rendererList;
            }
        }
        public SkinnedMeshRenderer SkinnedMeshRenderer => skinnedMeshRenderer;

        private SettingsManager SettingsManager => GameManager.SettingsManager;

        private bool HasInitialized { get; set; }
        private bool HasCachedRenderers { get; set; }

        public void IncreaseVisibility()
        {
            visibleRenderers++;
        }

        public void DecreaseVisibility()
        {
            visibleRenderers--;
        }

        /// <summary>
        /// Rebuilds the working set. It applies the custom priority, sort and queue fields to each
        /// renderer, links each renderer's reporter back to this group, and then marks the cache as
        /// ready.
        /// </summary>
        public void SetUpRenderers(bool forceRegatherRenderers = false)
        {
            if (forceRegatherRenderers || renderers == null || renderers.Length == 0) // Useful for adding/removing renderers
            {
                // With no argument GetComponentsInChildren includes this object's own renderers
                // but skips inactive children.
                renderers = GetComponentsInChildren<Renderer>();
            }

            // Fresh collections on each call. A repeat call therefore drops renderers that were
            // added only through AddRenderer, unless the array or the regather contains them
            // again.
            rendererList = new List<Renderer>();
            propertyDataDict = new Dictionary<Renderer, RendererPropertyData>();

            int length = renderers.Length;
            if (length > 0)
            {
                Renderer currentRenderer;
                RendererPropertyData propertyData;
                for (int i = 0; i < length; i++)
                {
                    currentRenderer = renderers[i];
                    propertyData = new RendererPropertyData(renderers[i]);

                    // If we have a custom priority set this on the renderers
                    if (customPriority != -1)
                    {
                        renderers[i].rendererPriority = customPriority;
                    }

                    if (customSortOrder != -1)
                    {
                        renderers[i].sortingLayerID = customSortId;
                        renderers[i].sortingOrder = customSortOrder;
                    }

                    // If we have a custom render queue set this on the material
                    if (customQueue != -1)
                    {
                        // Reading .materials gives this renderer its own material copies, so the
                        // queue change does not reach other objects that share the same asset.
                        foreach (Material material in renderers[i].materials)
                        {
                            material.renderQueue = customQueue;
                        }
                    }

                    // Cache the first skinned mesh renderer
                    if (renderers[i] is SkinnedMeshRenderer smr)
                    {
                        if (!skinnedMeshRenderer)
                        {
                            skinnedMeshRenderer = smr;
                        }
                    }

                    // Add RendererGroup to the reporter
                    if (renderers[i].gameObject.TryGetComponent(out RendererGroupReporter rgr))
                    {
                        rgr.AddGroup(this);
                    }
                    else
                    {
                        rgr = renderers[i].gameObject.AddComponent<RendererGroupReporter>();
                        rgr.AddGroup(this);
                    }    

                    rendererList.Add(renderers[i]);
                    // Dictionary.Add throws if the same renderer appears twice in renderers. Setup
                    // then stops part-way and HasCachedRenderers stays false, so the next lazy
                    // call tries again.
                    propertyDataDict.Add(currentRenderer, propertyData);
                }
            }
            HasCachedRenderers = true;
        }

        /// <summary>
        /// Triggers setup first so the collections exist. A renderer already present is ignored by
        /// the dictionary check. The priority, sort and queue fields applied during setup are not
        /// applied to renderers added here.
        /// </summary>
        public void AddRenderer(Renderer renderer)
        {
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }

            if (!propertyDataDict.ContainsKey(renderer))
            {
                rendererList.Add(renderer);
                propertyDataDict.Add(renderer, new RendererPropertyData(renderer));
                GameObject go = renderer.gameObject;
                // Add RendererGroup to the reporter
                if (go.TryGetComponent(out RendererGroupReporter rgr))
                {
                    rgr.AddGroup(this);
                }
                else
                {
                    rgr = go.AddComponent<RendererGroupReporter>();
                    rgr.AddGroup(this);
                }
            }
        }

        /// <summary>
        /// Does nothing before setup. Passing false for removeFromReporters drops the renderer from
        /// this group but leaves the reporter's link to this group in place.
        /// </summary>
        public void RemoveRenderer(Renderer renderer, bool removeFromReporters = true)
        {
            if (HasCachedRenderers)
            {
                rendererList.Remove(renderer);
                propertyDataDict.Remove(renderer);

                if (removeFromReporters && renderer.gameObject.TryGetComponent(out RendererGroupReporter rgr))
                {
                    rgr.RemoveGroup(this);
                }
            }
        }

        private void Awake()
        {
            if (platformLayer == -1)
            {
                // NameToLayer returns -1 when no layer has this name. In that case the static
                // stays -1, and the platform branch of SetLightProbeType never matches, since a
                // GameObject's layer is never -1.
                platformLayer = LayerMask.NameToLayer("Platform");
            }

            tr = GetComponent<Transform>();
            // Captured before any SetScaleModifier call, so later modifiers always scale from the
            // authored size.
            startScale = tr.localScale;
            scaleModifier = 1f;

            // Renderers may already be cached if another component called into this group before
            // Awake ran.
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }
        }

        private void Start()
        {
            // SetRendered sets HasInitialized. A caller that shows or hides the group before Start
            // therefore overrides startRendered.
            if (!startRendered && !HasInitialized)
            {
                SetRendered(false);
                HasInitialized = true;
            }
        }

        /// <summary>
        /// Sets the group flag even when there are no renderers, so IsVisible follows it for an
        /// empty group too.
        /// </summary>
        public void SetRendered(bool isRendered)
        {
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }

            this.isRendered = isRendered;
            if (RendererCount > 0)
            {
                foreach (Renderer renderer in rendererList)
                {
                    renderer.enabled = isRendered;
                }
            }

            HasInitialized = true;
        }

        /// <summary>
        /// Toggles one renderer's enabled state without touching isRendered or HasInitialized.
        /// Indexes outside 0 to RendererCount-1 are ignored.
        /// </summary>
        public void SetRendered(int index, bool isRendered)
        {
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }

            if (index >= 0 && index <= RendererCount - 1)
            {
                rendererList[index].enabled = isRendered;
            }
        }

        /// <summary>
        /// Writes through MeshFilter.mesh. A renderer whose object has no MeshFilter, such as a
        /// skinned renderer, is left unchanged, and an invalid index does nothing.
        /// </summary>
        public void SetMesh(Mesh mesh, int rendererIndex)
        {
            if (TryGetRenderer(rendererIndex, out Renderer rend))
            {
                if (rend.TryGetComponent(out MeshFilter meshFilter))
                {
                    meshFilter.mesh = mesh;
                }
            }
        }

        /// <summary>
        /// The filter and the collider are each optional. Whichever of them exists on the
        /// renderer's object receives the mesh, and only the collider gets the convex flag.
        /// </summary>
        public void SetMesh(Mesh mesh, int rendererIndex, bool convexCollider)
        {
            if (TryGetRenderer(rendererIndex, out Renderer rend))
            {
                if (rend.TryGetComponent(out MeshFilter meshFilter))
                {
                    meshFilter.mesh = mesh;
                }

                if (rend.TryGetComponent(out MeshCollider meshCollider))
                {
                    meshCollider.sharedMesh = mesh;
                    meshCollider.convex = convexCollider;
                }
            }
        }

        /// <summary>
        /// Every material slot on every renderer is replaced by the same material. Reading
        /// .materials creates per-renderer copies, which are then overwritten in the array. The
        /// inner loop stops at the smaller of GetMaterialCount and the array length.
        /// </summary>
        public void SetMaterialInstance(Material materialInstance)
        {
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }

            if (RendererCount > 0)
            {
                for (int i = 0; i < RendererCount; i++)
                {
                    int len = rendererList[i].GetMaterialCount();
                    Material[] mats = rendererList[i].materials;
                    for (int j = 0; j < len && j < mats.Length; j++)
                    {
                        mats[j] = materialInstance;
                    }
                    rendererList[i].materials = mats;
                }
            }
        }

        /// <summary>
        /// sharedMaterials returns a copy of the array, so the slot is changed in that copy and the
        /// copy is written back. An invalid renderer index or material index is ignored.
        /// </summary>
        public void SetMaterial(int rendererIndex, int materialIndex, Material materialInstance)
        {
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }

            if (TryGetRenderer(rendererIndex, out Renderer renderer) &&
                materialIndex >= 0 && materialIndex < renderer.sharedMaterials.Length)
            {
                Material[] mats = renderer.sharedMaterials;
                mats[materialIndex] = materialInstance;
                renderer.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Every listed material slot on every listed renderer gets the same material: renderer
        /// indexes {0,2} with material indexes {1} replace slot 1 on renderers 0 and 2. Invalid
        /// renderer indexes are skipped, but material indexes are used unchecked, so an index past
        /// the array throws.
        /// </summary>
        public void SetMaterial(int[] rendererIndexes, int[] materialIndexes, Material materialInstance)
        {
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }
            int indexesLength = rendererIndexes.Length;
            for (int i = 0; i < indexesLength; i++)
            {
                if (TryGetRenderer(rendererIndexes[i], out Renderer renderer))
                {
                    int len = materialIndexes.Length;
                    Material[] mats = renderer.sharedMaterials;
                    for (int j = 0; j < len; j++)
                    {
                        mats[materialIndexes[j]] = materialInstance;
                    }
                    renderer.sharedMaterials = mats;
                }
            }
        }

        /// <summary>
        /// Returns a world-space box, as Renderer.bounds gives. The result is also stored in
        /// localBounds, which GetLocalBounds later overwrites.
        /// </summary>
        public Bounds GetBounds()
        {
            localBounds = FindBounds();
            
            return localBounds;
        }

        /// <summary>
        /// Starts from the same world-space box as GetBounds before converting it.
        /// </summary>
        public Bounds GetLocalBounds()
        {
            localBounds = FindBounds();
            // The centre comes back in this transform's space, and the size is mapped as a box,
            // which gives an enclosing box under this object's rotation and scale.
            localBounds.center = tr.InverseTransformPointUnscaled(localBounds.center);
            localBounds.size = tr.InverseTransformBounds(localBounds).size;
            return localBounds;
        }

        /// <summary>
        /// Chooses the bounds source by renderer count after lazy setup.
        /// </summary>
        private Bounds FindBounds()
        {
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }

            int len = RendererCount;
            if (len > 0)
            {
                if (len > 1)
                {
                    // With two or more renderers the list's GetBounds extension produces the
                    // combined box.
                    return rendererList.GetBounds();
                }
                else
                {
                    // With one renderer its own world-space bounds are returned directly.
                    return rendererList[0].bounds;
                }
            }
            else
            {
                // With no renderers the result is a zero-size box at the object's world position,
                // so callers still get a usable centre.
                return new Bounds(tr.position, Vector3.zero);
            }
        }

        /// <summary>
        /// Out-of-range or negative indexes, and an empty group, yield false with a null renderer.
        /// </summary>
        public bool TryGetRenderer(int index, out Renderer renderer)
        {
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }

            int len = RendererCount;
            if (len > 0 && index >= 0 && index < len)
            {
                renderer = rendererList[index];
                return true;
            }
            else
            {
                renderer = null;
                return false;
            }
        }

        /// <summary>
        /// Reads from sharedMaterials, so no instance is created, and the material returned may be
        /// shared with other objects.
        /// </summary>
        public bool TryGetMaterial(int rendererIndex, int materialIndex, out Material material)
        {
            if (TryGetRenderer(rendererIndex, out Renderer renderer) &&
                materialIndex >= 0 && materialIndex < renderer.GetMaterialCount())
            {
                material = renderer.sharedMaterials[materialIndex];
                return true;
            }
            else
            {
                material = null;
                return false;
            }
        }

        /// <summary>
        /// Does not trigger setup, so it reports false until some call has gathered the renderers.
        /// </summary>
        public bool TryGetSkinnedMeshRenderer(out SkinnedMeshRenderer renderer)
        {
            if (skinnedMeshRenderer)
            {
                renderer = skinnedMeshRenderer;
                return true;
            }
            else
            {
                renderer = null;
                return false;
            }
        }

        /// <summary>
        /// With the default arguments only the first material of the first renderer is tested.
        /// </summary>
        public bool HasMaterialProperty(int shaderProperty, int rendererIndex = 0, int materialIndex = 0)
        {
            return TryGetPropertyBlockGroup(rendererIndex, out PropertyBlockGroup block) && block.HasProperty(shaderProperty, materialIndex);
        }

        /// <summary>
        /// Consults only the first material of the first renderer. It falls back to Wood when that
        /// material lacks the property. The stored int is cast without range checking.
        /// </summary>
        public SurfaceTypes GetSurfaceType()
        {
            if (TryGetPropertyBlockGroup(0, out PropertyBlockGroup block) && block.HasProperty(surfaceTypeProp, 0))
            {
                return (SurfaceTypes)block.GetInt(surfaceTypeProp, 0);
            }
            return SurfaceTypes.Wood;
        }

        /// <summary>
        /// Returns null for an invalid index. Otherwise it returns the cached data's block, or
        /// falls back to PropertyBlockGroup.GetOrCreate when the renderer has no dictionary entry.
        /// </summary>
        public PropertyBlockGroup GetPropertyBlockGroup(int rendererIndex)
        {
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }

            if (RendererCount > 0 && TryGetRenderer(rendererIndex, out Renderer renderer))
            {
                if (propertyDataDict.TryGetValue(renderer, out RendererPropertyData data))
                {
                    return data.block;
                }
                else
                {
                    return PropertyBlockGroup.GetOrCreate(rendererList[rendererIndex]);
                }
            }
            return null;
        }

        /// <summary>
        /// Succeeds only for a valid index whose renderer is in propertyDataDict. On failure data
        /// is left at its default.
        /// </summary>
        public bool TryGetPropertyData(int rendererIndex, out RendererPropertyData data)
        {
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }

            if (RendererCount > 0 && TryGetRenderer(rendererIndex, out Renderer renderer))
            {
                return propertyDataDict.TryGetValue(renderer, out data);
            }
            data = default;
            return false;
        }

        public bool TryGetPropertyBlockGroup(int rendererIndex, out PropertyBlockGroup pbg)
        {
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }

            if (TryGetPropertyData(rendererIndex, out RendererPropertyData data))
            {
                pbg = data.block;
                return true;
            }
            pbg = null;
            return false;
        }

        /// <summary>
        /// Returns black when the renderer index is invalid. The material index goes straight into
        /// the stored array, so an index beyond it throws.
        /// </summary>
        public Color GetMaterialEmissiveStartColor(int rendererIndex = 0, int materialIndex = 0)
        {
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }

            if (RendererCount > 0 && TryGetPropertyData(rendererIndex, out RendererPropertyData data))
            {
                return data.emissiveStartColor[materialIndex];
            }
            return Color.black;
        }

        /// <summary>
        /// Changes each renderer's GameObject layer, not this object's. The platform test in
        /// SetLightProbeType reads this object's layer and so is unaffected.
        /// </summary>
        public void SetLayer(int layer)
        {
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }

            if (RendererCount > 0)
            {
                foreach (Renderer renderer in rendererList)
                {
                    renderer.gameObject.layer = layer;
                }
            }
        }

        /// <summary>
        /// Overwrites any sorting set from customSortId and customSortOrder at setup.
        /// </summary>
        public void SetSortingLayer(int sortingLayer, int order)
        {
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }

            if (RendererCount > 0)
            {
                foreach (Renderer renderer in rendererList)
                {
                    renderer.sortingLayerID = sortingLayer;
                    renderer.sortingOrder = order;
                }
            }
        }

        /// <summary>
        /// Scales from startScale rather than the current scale: with startScale (1,2,1), a
        /// modifier of 0.5 gives (0.5,1,0.5), and a later modifier of 1 restores (1,2,1). It relies
        /// on tr, which is assigned in Awake.
        /// </summary>
        public void SetScaleModifier(float modifier)
        {
            if (scaleModifier != modifier)
            {
                scaleModifier = modifier;
                tr.localScale = startScale * scaleModifier;
            }
        }

        /// <summary>
        /// Toggles Unity's occlusion culling of each renderer while it moves.
        /// </summary>
        public void SetDynamicOcclusion(bool dynamicOcclusion)
        {
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }

            if (RendererCount > 0)
            {
                foreach (Renderer renderer in rendererList)
                {
                    renderer.allowOcclusionWhenDynamic = dynamicOcclusion;
                }
            }
        }

        /// <summary>
        /// For each renderer with property data, copies probeCount entries from the start of shs
        /// into the start of the block's coefficient arrays. They take effect only where the
        /// renderer uses custom-provided probes.
        /// </summary>
        public void SetSphericalHarmonicData(SphericalHarmonicsL2[] shs, int probeCount)
        {
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }

            int len = RendererCount;
            if (len > 0)
            {
                for (int i = 0; i < len; i++)
                {
                    if(TryGetPropertyBlockGroup(i, out PropertyBlockGroup block))
                    {
                        block.CopySHCoefficientArraysFrom(shs, 0, 0, probeCount);
                    }
                }
            }
        }

        /// <summary>
        /// Sets each renderer's probe usage and the shader's _ProbeLighting switch to 1 for
        /// CustomProvided and 0 otherwise. Objects on the platform layer get private material
        /// copies. Everything else has the switch flipped on its shared materials, and
        /// lightProbeUsage is set only in the platform branch.
        /// </summary>
        public void SetLightProbeType(LightProbeUsage lightProbeType)
        {
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }

            if (RendererCount > 0)
            {
                if (gameObject.layer == platformLayer) // If this is an object on the platform layer, set this up as an instance
                {
                    if(clonedMaterials != null)
                    {
                        foreach (Material mat in clonedMaterials)
                        {
                            // Object.Destroy is deferred to the end of the frame, so the copies
                            // made below from the current shared materials can still read these
                            // older clones.
                            Destroy(mat);
                        }
                    }

                    clonedMaterials = new List<Material>();
                    foreach (Renderer renderer in rendererList)
                    {
                        renderer.lightProbeUsage = lightProbeType;
                        Material[] sharedMats = renderer.sharedMaterials;
                        for (int i = 0; i < renderer.GetMaterialCount(); i++)
                        {
                            // HideAndDontSave keeps the clone out of the hierarchy and scene
                            // saves, and Unity does not unload such objects on its own. That is
                            // why every clone is tracked in clonedMaterials and destroyed
                            // explicitly.
                            Material mat = new Material(sharedMats[i]) { hideFlags = HideFlags.HideAndDontSave };
                            if (lightProbeType == LightProbeUsage.CustomProvided)
                                mat.SetFloat(probeLightingProp, 1.0f);
                            else
                                mat.SetFloat(probeLightingProp, 0.0f);

                            sharedMats[i] = mat;
                            clonedMaterials.Add(mat);
                        }
                        renderer.sharedMaterials = sharedMats;
                    }
                }
                else // Otherwise this material is most likey static, so we can edit the shared material
                {
                    // Writing to shared materials changes every object that uses them, not just
                    // this group.
                    foreach (Renderer renderer in rendererList)
                    {
                        foreach (Material mat in renderer.sharedMaterials)
                        {
                            if (lightProbeType == LightProbeUsage.CustomProvided)
                                mat.SetFloat(probeLightingProp, 1.0f);
                            else
                                mat.SetFloat(probeLightingProp, 0.0f);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only renderers set to CustomProvided probe usage are updated, and only materials that
        /// expose _ProbeBrightness, so call it after SetLightProbeType.
        /// </summary>
        public void SetProbeBrightness(float brightness)
        {
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }

            int len = RendererCount;
            if (len > 0)
            {
                for (int i = 0; i < len; i++)
                {
                    if(TryGetPropertyData(i, out RendererPropertyData data) && 
                        data.renderer.lightProbeUsage == LightProbeUsage.CustomProvided)
                    {
                        PropertyBlockGroup block = data.block;
                        for (int j = 0; j < block.MaterialCount; j++)
                        {
                            if (block.HasProperty(probeBrightnessProp, j))
                            {
                                block.SetFloat(probeBrightnessProp, j, brightness);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends the value to every renderer through the group-wide vector setter, without a
        /// per-material property check.
        /// </summary>
        public void SetMaterialMainTextureOffset(Vector4 value)
        {
            SetMaterialVector4(mainTexPropId, value);
        }

        /// <summary>
        /// Broadcast setter: each material of each renderer that reports the property gets the
        /// value. Materials without it are skipped.
        /// </summary>
        public void SetMaterialFloat(int shaderProperty, float value)
        {
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }

            int len = RendererCount;
            if (len > 0)
            {
                for (int i = 0; i < len; i++)
                {
                    if (TryGetPropertyBlockGroup(i, out PropertyBlockGroup block))
                    {
                        int len2 = block.MaterialCount;
                        for (int j = 0; j < len2; j++)
                        {
                            if (block.HasProperty(shaderProperty, j))
                            {
                                block.SetFloat(shaderProperty, j, value);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Single-slot setter. It does nothing when the renderer index is invalid or that material
        /// lacks the property.
        /// </summary>
        public void SetMaterialFloat(int shaderProperty, int rendererIndex, int materialIndex, float value)
        {
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }

            if (RendererCount > 0 && TryGetPropertyBlockGroup(rendererIndex, out PropertyBlockGroup block) &&
                block.HasProperty(shaderProperty, materialIndex))
            {
                block.SetFloat(shaderProperty, materialIndex, value);
            }
        }

        /// <summary>
        /// Integer counterpart of the float broadcast, with the same per-material property check.
        /// </summary>
        public void SetMaterialInteger(int shaderProperty, int value)
        {
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }

            int len = RendererCount;
            if (len > 0)
            {
                for (int i = 0; i < len; i++)
                {
                    if (TryGetPropertyBlockGroup(i, out PropertyBlockGroup block))
                    {
                        int len2 = block.MaterialCount;
                        for (int j = 0; j < len2; j++)
                        {
                            if (block.HasProperty(shaderProperty, j))
                            {
                                block.SetInteger(shaderProperty, j, value);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Integer counterpart of the single-slot float setter.
        /// </summary>
        public void SetMaterialInteger(int shaderProperty, int rendererIndex, int materialIndex, int value)
        {
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }

            if (RendererCount > 0 && TryGetPropertyBlockGroup(rendererIndex, out PropertyBlockGroup block) &&
                block.HasProperty(shaderProperty, materialIndex))
            {
                block.SetInteger(shaderProperty, materialIndex, value);
            }
        }

        /// <summary>
        /// Black is returned both for a missing property and for a stored black, so callers cannot
        /// tell the two apart from the result.
        /// </summary>
        public Color GetMaterialColor(int shaderProperty, int rendererIndex = 0, int materialIndex = 0)
        {
            if (TryGetPropertyBlockGroup(rendererIndex, out PropertyBlockGroup block) && block.HasProperty(shaderProperty, materialIndex))
            {
                return block.GetColor(shaderProperty, materialIndex);
            }
            return Color.black;
        }

        /// <summary>
        /// Broadcast colour setter, limited to materials that report the property.
        /// </summary>
        public void SetMaterialColor(int shaderProperty, Color value)
        {
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }

            int len = RendererCount;
            if (len > 0)
            {
                for (int i = 0; i < len; i++)
                {
                    if (TryGetPropertyBlockGroup(i, out PropertyBlockGroup block))
                    {
                        int len2 = block.MaterialCount;
                        for (int j = 0; j < len2; j++)
                        {
                            if (block.HasProperty(shaderProperty, j))
                            {
                                block.SetColor(shaderProperty, j, value);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Single-slot colour setter. An invalid index or a missing property leaves everything
        /// unchanged.
        /// </summary>
        public void SetMaterialColor(int shaderProperty, int rendererIndex, int materialIndex, Color value)
        {
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }

            if (RendererCount > 0 && TryGetPropertyBlockGroup(rendererIndex, out PropertyBlockGroup block) &&
                block.HasProperty(shaderProperty, materialIndex))
            {
                block.SetColor(shaderProperty, materialIndex, value);
            }
        }

        /// <summary>
        /// Read-modify-write on _Color that keeps each material's RGB: (1, 0.5, 0, 1) with alpha
        /// 0.25 becomes (1, 0.5, 0, 0.25).
        /// </summary>
        public void SetMaterialAlpha(float alpha)
        {
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }

            Color color;
            int len = RendererCount;
            if (len > 0)
            {
                for (int i = 0; i < len; i++)
                {
                    if (TryGetPropertyBlockGroup(i, out PropertyBlockGroup block))
                    {
                        int len2 = block.MaterialCount;
                        for (int j = 0; j < len2; j++)
                        {
                            if (block.HasProperty(colorProp, j))
                            {
                                color = block.GetColor(colorProp, j);
                                color.a = alpha;
                                block.SetColor(colorProp, j, color);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the group-level vector overload for each renderer and skips the HasProperty check
        /// that the float and colour broadcasts make.
        /// </summary>
        public void SetMaterialVector4(int shaderProperty, Vector4 value)
        {
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }

            int len = RendererCount;
            if (len > 0)
            {
                for (int i = 0; i < len; i++)
                {
                    if (TryGetPropertyBlockGroup(i, out PropertyBlockGroup block))
                    {
                        block.SetVector(shaderProperty, value);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the float and colour single-slot setters, it writes without checking that the
        /// material has the property.
        /// </summary>
        public void SetMaterialVector4(int shaderProperty, int rendererIndex, int materialIndex, Vector4 value)
        {
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }

            if (RendererCount > 0 && TryGetPropertyBlockGroup(rendererIndex, out PropertyBlockGroup block))
            {
                block.SetVector(shaderProperty, materialIndex, value);
            }
        }

        public void SetMaterialEmissiveColor(Color color)
        {
            SetMaterialColor(emissionColorProp, color);
        }

        public void SetMaterialEmissiveColor(int rendererIndex, int materialIndex, Color value)
        {
            SetMaterialColor(emissionColorProp, rendererIndex, materialIndex, value);
        }

        /// <summary>
        /// Emission speed and time offset have only per-slot setters, so each material is tuned
        /// individually.
        /// </summary>
        public void SetMaterialEmissionSpeed(int rendererIndex, int materialIndex, float speed)
        {
            SetMaterialFloat(emissionSpeedProp, rendererIndex, materialIndex, speed);
        }

        public void SetMaterialEmissionTimeOffset(int rendererIndex, int materialIndex, float timeOffset)
        {
            SetMaterialFloat(emissionTimeOffsetProp, rendererIndex, materialIndex, timeOffset);
        }

        /// <summary>
        /// Takes its colour and brightness from the settings manager reached through GameManager.
        /// </summary>
        public void SetHighlight(bool highlight)
        {
            SetHighlight(highlight, (Color)SettingsManager.HighlightColor, SettingsManager.HighlightBrightness);
        }

        public void SetHighlight(int rendererIndex, bool highlight)
        {
            SetHighlight(rendererIndex, highlight, (Color)SettingsManager.HighlightColor, SettingsManager.HighlightBrightness);
        }

        /// <summary>
        /// Writes both highlight properties to every material without a property check. Disabling
        /// stores 0 and black, so the shader sees no highlight.
        /// </summary>
        public void SetHighlight(bool highlight, Color color, float brightness)
        {
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }

            // hlBrightness holds the already scaled value. A repeat call with the same nonzero
            // brightness, for example 2 against a stored 0.6, still differs and rewrites the
            // blocks.
            if (isHighlighted != highlight || hlColor != color || hlBrightness != brightness)
            {
                if (highlight)
                {
                    hlBrightness = brightness * hlBrightnessMod;
                    hlColor = color;
                }
                else
                {
                    hlBrightness = 0f;
                    hlColor = Color.black;
                }

                if (RendererCount > 0)
                {
                    PropertyBlockGroup block;
                    for (int i = 0; i < RendererCount; i++)
                    {
                        block = PropertyBlockGroup.GetOrCreate(rendererList[i]);
                        for (int j = 0; j < block.MaterialCount; j++)
                        {
                            block.SetFloat(hlBrightnessProp, j, hlBrightness);
                            block.SetColor(hlColorProp, j, hlColor);
                        }
                    }
                }
                isHighlighted = highlight;
            }
        }

        /// <summary>
        /// Shares isHighlighted, hlColor and hlBrightness with the group-wide overload.
        /// Highlighting one renderer can therefore make a later group call with identical values
        /// skip its write.
        /// </summary>
        public void SetHighlight(int rendererIndex, bool highlight, Color color, float brightness)
        {
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }

            if (isHighlighted != highlight || hlColor != color || hlBrightness != brightness)
            {
                if (highlight)
                {
                    hlBrightness = brightness * hlBrightnessMod;
                    hlColor = color;
                }
                else
                {
                    hlBrightness = 0f;
                    hlColor = Color.black;
                }

                if (RendererCount > 0 && TryGetPropertyBlockGroup(rendererIndex, out PropertyBlockGroup block))
                {
                    for (int j = 0; j < block.MaterialCount; j++)
                    {
                        block.SetFloat(hlBrightnessProp, j, hlBrightness);
                        block.SetColor(hlColorProp, j, hlColor);
                    }
                }
                isHighlighted = highlight;
            }
        }

        /// <summary>
        /// When the group is already unhighlighted with black and zero stored, the change check
        /// makes this a no-op.
        /// </summary>
        public void ClearHighlight()
        {
            SetHighlight(false, Color.black, 0f);
        }

        /// <summary>
        /// Switches the vertical dissolve flag on every material, and writes only when the state
        /// changes. The position setter is ignored until this has been enabled.
        /// </summary>
        public void SetVerticalDissolve(bool enabled)
        {
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }

            if (isVerticalDissolving != enabled)
            {
                float value = (enabled) ? 1.0f : 0.0f;

                if (RendererCount > 0)
                {
                    PropertyBlockGroup block;
                    for (int i = 0; i < RendererCount; i++)
                    {
                        block = PropertyBlockGroup.GetOrCreate(rendererList[i]);
                        for (int j = 0; j < block.MaterialCount; j++)
                        {
                            block.SetFloat(verticalDissolveProp, j, value);
                        }
                    }
                }

                isVerticalDissolving = enabled;
            }
        }

        // Used to send a vector3 position to the shader. This can be used for clipping the model at the edge of line of sight.
        public void SetVerticalDissolvePosition(Vector3 position)
        {
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }

            // Positions are dropped while vertical dissolve is off, so enable it first and resend
            // the position afterwards.
            if (isVerticalDissolving)
            {
                if (RendererCount > 0)
                {
                    PropertyBlockGroup block;
                    for (int i = 0; i < RendererCount; i++)
                    {
                        block = PropertyBlockGroup.GetOrCreate(rendererList[i]);
                        for (int j = 0; j < block.MaterialCount; j++)
                        {
                            block.SetVector(dissolvePositionProp, j, position);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Switches the uniform dissolve flag on every material. It writes only on a state change
        /// and gates SetUniformDissolveStrength.
        /// </summary>
        public void SetUniformDissolve(bool enabled)
        {
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }

            if (isUniformDissolving != enabled)
            {
                float value = (enabled) ? 1f : 0f;

                if (RendererCount > 0)
                {
                    PropertyBlockGroup block;
                    for (int i = 0; i < RendererCount; i++)
                    {
                        block = PropertyBlockGroup.GetOrCreate(rendererList[i]);
                        for (int j = 0; j < block.MaterialCount; j++)
                        {
                            block.SetFloat(uniformDissolveProp, j, value);
                        }
                    }
                }

                isUniformDissolving = enabled;
            }
        }

        public void SetUniformDissolveStrength(float strength)
        {
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }

            // Strength values are dropped while uniform dissolve is off.
            if (isUniformDissolving)
            {
                if (RendererCount > 0)
                {
                    PropertyBlockGroup block;
                    for (int i = 0; i < RendererCount; i++)
                    {
                        block = PropertyBlockGroup.GetOrCreate(rendererList[i]);
                        for (int j = 0; j < block.MaterialCount; j++)
                        {
                            block.SetFloat(dissolveStrengthProp, j, strength);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks the serialized renderers array rather than rendererList, and uses .materials,
        /// which gives each renderer its own material copies. Renderers added with AddRenderer are
        /// therefore not reached, and removed ones still are.
        /// </summary>
        public void SetCullMode(CullMode cullMode)
        {
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }

            if (RendererCount > 0)
            {
                foreach (Renderer renderer in renderers)
                {
                    foreach (Material mat in renderer.materials)
                    {
                        // The CullMode enum is stored as a float, so Back, which has the value 2,
                        // becomes 2f.
                        mat.SetFloat(cullModeProp, (float)cullMode);
                    }
                }
            }
        }

        public void SetMaterialFogMultiplier(float value)
        {
            SetMaterialFloat(fogMultiplierProp, value);
        }

        /// <summary>
        /// Only x and y are used; z is ignored.
        /// </summary>
        public void SetMaterialScrollMotion(Vector3 scrollMotion)
        {
            SetMaterialScrollMotion(scrollMotion.x, scrollMotion.y);
        }

        /// <summary>
        /// Writes the scroll speeds only to materials that expose them. The enable flag is 1 when
        /// either speed is nonzero and 0 otherwise: (0, 0) gives 0, and (0.1, 0) gives 1.
        /// </summary>
        public void SetMaterialScrollMotion(float scrollMotionX, float scrollMotionY)
        {
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }

            if (RendererCount > 0)
            {
                PropertyBlockGroup block;
                foreach (Renderer renderer in rendererList)
                {
                    block = PropertyBlockGroup.GetOrCreate(renderer);
                    for (int i = 0; i < block.MaterialCount; i++)
                    {
                        if (block.HasProperty(textureScrollXProp, i))
                        {
                            block.SetFloat(textureScrollXProp, i, scrollMotionX);
                        }
                        if (block.HasProperty(textureScrollYProp, i))
                        {
                            block.SetFloat(textureScrollYProp, i, scrollMotionY);
                        }
                        block.SetFloat(enableTextureScrollProp, scrollMotionX != 0f || scrollMotionY != 0f ? 1f : 0f);
                    }
                }
            }
        }

        public void SetSplatterMapColor(int rendererIndex, int materialIndex, Color color)
        {
            SetMaterialColor(splatterColorProp, rendererIndex, materialIndex, color);
        }

        /// <summary>
        /// No lazy setup: RendererCount is zero before the renderers are gathered, so nothing is
        /// written until then. Every material receives the colour without a property check.
        /// </summary>
        public void SetSplatterMapColor(Color color)
        {
            if (RendererCount > 0)
            {
                PropertyBlockGroup block;
                for (int i = 0; i < RendererCount; i++)
                {
                    block = PropertyBlockGroup.GetOrCreate(rendererList[i]);
                    for (int j = 0; j < block.MaterialCount; j++)
                    {
                        block.SetColor(splatterColorProp, j, color);
                    }
                }
            }
        }

        /// <summary>
        /// Like the colour broadcast, it writes nothing before setup and skips the property check.
        /// </summary>
        public void SetSplatterMapStrength(float strength)
        {
            if (RendererCount > 0)
            {
                PropertyBlockGroup block;
                for (int i = 0; i < RendererCount; i++)
                {
                    block = PropertyBlockGroup.GetOrCreate(rendererList[i]);
                    for (int j = 0; j < block.MaterialCount; j++)
                    {
                        block.SetFloat(splatterStrengthProp, j, strength);
                    }
                }
            }
        }

        /// <summary>
        /// The enable property is written only on a change of state, but the flag is stored on
        /// every call. The flag gates the other special-effect setters.
        /// </summary>
        public void SetSpecialFX(bool enabled)
        {
            if (!HasCachedRenderers)
            {
                SetUpRenderers();
            }

            if (enabledSpecialFX != enabled)
            {
                int len = RendererCount;
                if (len > 0)
                {
                    for (int i = 0; i < len; i++)
                    {
                        if (TryGetPropertyBlockGroup(i, out PropertyBlockGroup block))
                        {
                            block.SetFloat(enableSpecialFXProp, enabled ? 1f : 0f);
                        }
                    }
                }
            }
            enabledSpecialFX = enabled;
        }

        /// <summary>
        /// Ignored unless special effects were enabled first. Each material that exposes the
        /// special-effect map receives the map, colour, scale and scroll together.
        /// </summary>
        public void SetSpecialFX(Texture map, Color color, Vector2 scale, Vector2 scroll)
        {
            if (enabledSpecialFX)
            {
                if (!HasCachedRenderers)
                {
                    SetUpRenderers();
                }

                int len = RendererCount;
                if (len > 0)
                {
                    for (int i = 0; i < len; i++)
                    {
                        PropertyBlockGroup block = PropertyBlockGroup.GetOrCreate(rendererList[i]);
                        for (int j = 0; j < block.MaterialCount; j++)
                        {
                            if (block.HasProperty(specialFXMapProp, j))
                            {
                                block.SetTexture(specialFXMapProp, j, map);
                                block.SetColor(specialFXColorProp, j, color);
                                block.SetFloat(specialFXScaleXProp, j, scale.x);
                                block.SetFloat(specialFXScaleYProp, j, scale.y);
                                block.SetFloat(specialFXScrollXProp, j, scroll.x);
                                block.SetFloat(specialFXScrollYProp, j, scroll.y);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ignored unless special effects are enabled. Otherwise it goes through the colour
        /// broadcast with its per-material property check.
        /// </summary>
        public void SetSpecialFXColor(Color color)
        {
            if (enabledSpecialFX)
            {
                SetMaterialColor(specialFXColorProp, color);
            }
        }

        /// <summary>
        /// Destroys the hidden material clones made by SetLightProbeType, which Unity would not
        /// release on its own.
        /// </summary>
        private void OnDestroy()
        {
            if (clonedMaterials is null)
            {
                return;
            }

            for (int i = 0; i < clonedMaterials.Count; i++)
            {
                Destroy(clonedMaterials[i]);
            }
            clonedMaterials.Clear();
        }
    }
}
