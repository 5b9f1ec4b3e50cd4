/*
 * Holds one visual model of an entity and passes requests from its owning EntityBehaviour on to
 * the Unity components wired to it: renderer group, skin controller, hitboxes, light and sound
 * sources, aim targets, physics listeners, damage triggers and VFX. Most lookup collections are
 * built lazily, and each one is guarded by a Has* flag, so code reads a collection only after its
 * flag is set. OnInitialize builds the caches from the serialized arrays, and SetOwner then hands
 * the owner down to hitboxes, sound sources, aim targets and the interaction. Attachments are the
 * only state written to saves. Visibility is computed from a lighting value plus a modifier
 * combined from the visibility volumes registered on the model.
 */
using System;
using System.Collections.Generic;
using Elnevel.Rendering;
using Elnevel.Sound;
using Elnevel.World.Lighting;
using Elnevel.World.Rooms;
using Elnevel.World;
using Elnevel.VFX;
using UnityEngine;
using Elnevel.Saving;

namespace Elnevel.Entity
{
    /// <summary>
    /// Many members are virtual so that subclasses can change how bounds, FX, visibility, skins and
    /// physics lookups behave; the base versions here only use the serialized components listed
    /// below.
    /// </summary>
    public class EntityModel : GameLoopComponent
    {
        #region Fields

        /// <summary>
        /// Read only for its VisibilityConfig; when config or its VisibilityConfig is missing,
        /// HasVisibilityConfig stays false and the base lighting visibility is 0.
        /// </summary>
        [SerializeField]
        protected EntityModelConfig config;

        [SerializeField]
        protected RendererGroup rendererGroup;

        [SerializeField]
        protected MaterialSkinController skinController;

        /// <summary>
        /// Serialized aim targets. Index lookups and GetAimPoint read this array directly, while id
        /// and config lookups use the dictionaries that OnInitialize fills from it.
        /// </summary>
        [SerializeField]
        private AimTarget[] aimTargets;

        /// <summary>
        /// Surface used by the decal raycasts in IsValidDecal and RemoveInvalidDecals; when it is
        /// null, every decal is accepted and none is removed.
        /// </summary>
        [SerializeField]
        protected Collider collider;

        /// <summary>
        /// Single collider that SetHitboxToBounds and SetHitboxHeightOffset resize, but only when
        /// it is a BoxCollider. If it is left empty, OnInitialize falls back to a Collider on this
        /// GameObject.
        /// </summary>
        [SerializeField]
        protected Collider hitbox;

        /// <summary>
        /// Indexed hitboxes. SetOwner tells each one its own array index, and that index is what
        /// TryGetHitbox and SetHitboxParams address.
        /// </summary>
        [SerializeField]
        protected EntityHitbox[] hitboxes;

        [SerializeField]
        private InteractiveBehaviour interaction;

        /// <summary>
        /// Single light used by SetLightState and GetVisibility. It is separate from the
        /// lightSources array, which light source events address by index.
        /// </summary>
        [SerializeField]
        protected LightSource lightSource;

        [SerializeField]
        protected LightSource[] lightSources;

        [SerializeField]
        private TransformShake shakeEffect;

        [SerializeField]
        protected DynamicProbeLighting probeLighting;

        [SerializeField]
        protected RoomListener roomListener;

        /// <summary>
        /// When this is left empty, OnInitialize fills it with every SoundSource in the children.
        /// Index 0 is the default for PlaySound and for the SoundSource property.
        /// </summary>
        [SerializeField]
        protected SoundSource[] soundSources;

        [SerializeField]
        private OcclusionPortal occluderPortal;

        [Header ("Physics")]
        [SerializeField]
        private EntityModelPhysicsLink[] physics;

        [Header ("Damage")]
        [SerializeField]
        private EntityModelDamageLink[] damageTriggers;

        [Header ("Sound")]
        [SerializeField]
        private EntitySoundChannel[] soundChannels;

        [Header ("VFX")]
        [SerializeField]
        private VFXSystem[] vfx;

        /// <summary>
        /// Mirrors the last value passed to SetSpecialFX, even when no renderer group exists to
        /// apply it to.
        /// </summary>
        protected bool isSpecialFXEnabled;
        private bool hasCachedBounds;
        /// <summary>
        /// The allowOcclusionWhenDynamic value of renderer 0 at initialization, which
        /// ResetDynamicOcclusion writes back.
        /// </summary>
        private bool startDynamicOcclusion;

        /// <summary>
        /// Set by SetOwner and exposed as Owner. AddAimTarget hands it to targets that are added
        /// after the owner is known.
        /// </summary>
        protected EntityBehaviour oi;
        protected Transform pivot;
        /// <summary>
        /// Local pose captured at the start of OnInitialize.
        /// </summary>
        private Vector3 startLocalPosition;
        private Quaternion startLocalRotation;
        /// <summary>
        /// Stored only through SetPivotLocalRotation and read back through PivotLocalRotation.
        /// </summary>
        private Quaternion pivotLocalRotation;
        /// <summary>
        /// BoxCollider center and size captured at initialization. SetHitboxHeightOffset always
        /// works from these values, so repeated calls replace the previous offset and do not add to
        /// it.
        /// </summary>
        private Vector3 hitboxStartCenter;
        private Vector3 hitboxStartSize;
        /// <summary>
        /// Bitwise union of every flag registered with AddPhysicsListener; HasPhysicsListener tests
        /// against this union rather than against the dictionary.
        /// </summary>
        private EntityModelPhysicsFlags physicsListenerFlags;
        protected VisibilityInfo visibilityInfo;
        protected VisibilityModifier visibilityModifier;
        protected List<VisibilityVolume> visibilityVolumeList;
        protected List<Transform> attachments;
        protected List<Transform> dynamicAttachments;
        private List<DecalRenderer> attachedDecalList;
        /// <summary>
        /// Aim targets by TargetId. A later target with the same id replaces the earlier one.
        /// </summary>
        private Dictionary<PropertyName, AimTarget> targetDict;
        /// <summary>
        /// Aim targets by config, filled only by the AimTarget overload of AddAimTarget.
        /// </summary>
        private Dictionary<AimTargetConfig, AimTarget> targetConfigDict;
        /// <summary>
        /// FX parented to this model. StopAttachedFX stops them and recycles the ones that were
        /// instantiated.
        /// </summary>
        private List<VFXSystem> attachedFXList;
        /// <summary>
        /// FX by id, filled from serialized systems and from spawned systems that carry an id. It
        /// lets TryGetFX find a system again instead of spawning a new one.
        /// </summary>
        private Dictionary<PropertyName, VFXSystem> linkFXDict;
        protected List<PhysicsListener> physicsListenerList;
        protected Dictionary<PropertyName, PhysicsListener> physicsListenerIdDict;
        /// <summary>
        /// Keyed by the exact flag value a listener was registered with, so a lookup with a
        /// combined flag matches only an entry registered with that same combination.
        /// </summary>
        protected Dictionary<EntityModelPhysicsFlags, PhysicsListener> physicsListenerFlagsDict;
        /// <summary>
        /// Named for flags but keyed by link id; it is null until OnInitialize finds at least one
        /// damage link.
        /// </summary>
        private Dictionary<PropertyName, DamageTrigger> damageTriggerFlagsDict;

        /// <summary>
        /// The shader property id is resolved once and shared by every instance.
        /// </summary>
        private static readonly int emissionColorProp = Shader.PropertyToID ("_EmissionColor");
        private const string loadID = "model";

        #endregion

        #region Properties

        public bool IsSpecialFXEnabled => isSpecialFXEnabled;

        /// <summary>
        /// Reports visible when there is no renderer group, because there is then no renderer state
        /// to test.
        /// </summary>
        public bool IsVisible => rendererGroup ? rendererGroup.IsVisible : true;

        /// <summary>
        /// Public setter; setting it true without CreateAttachmentData leaves the attachments list
        /// unallocated.
        /// </summary>
        public bool HasAttachments { get; set; }

        /// <summary>
        /// Returns 0 instead of touching the list before CreateAttachmentData has allocated it.
        /// </summary>
        public int AttachmentCount => HasAttachments ? attachments.Count : 0;

        public int DynamicAttachmentCount => HasDynamicAttachments ? dynamicAttachments.Count : 0;

        public int HitboxCount => hitboxes.Length;
        /// <summary>
        /// Refreshed from the listener list after each AddPhysicsListener; the loops in
        /// SetPhysicsCollidable and ClearPhysicsTracking use it as their bound.
        /// </summary>
        public int PhysicsModelCount { get; private set; }
        public int SoundChannelCount => soundChannels.Length;

        /// <summary>
        /// True only after a volume list exists and holds at least one volume.
        /// </summary>
        public bool HasVisibilityVolumes => HasCachedVisibilityVolumes && visibilityVolumeList.Count > 0;

        public VisibilityInfo VisibilityInfo => visibilityInfo;

        public VisibilityModifier VisibilityModifier => visibilityModifier;

        public Transform Pivot { get => pivot; set => pivot = value; }

        public Collider Hitbox => hitbox;

        public EntityHitbox[] Hitboxes => hitboxes;

        public Collider Collider => collider;

        public RendererGroup RendererGroup => rendererGroup;

        public MaterialSkinController SkinController => skinController;

        public InteractiveBehaviour Interaction => interaction;

        public LightSource LightSource => lightSource;

        public TransformShake ShakeEffect => shakeEffect;

        public Transform Transform => tr;
        /// <summary>
        /// The first sound source, or null when the array is empty.
        /// </summary>
        public SoundSource SoundSource => TryGetSoundSource (0, out SoundSource soundSource) ? soundSource : null;
        public RoomListener RoomListener { get => roomListener; set => roomListener = value; }

        public OcclusionPortal OccluderPortal => occluderPortal;

        public EntityBehaviour Owner => oi;

        public DynamicProbeLighting ProbeLighting => probeLighting;

        public Quaternion PivotLocalRotation => pivotLocalRotation;

        /// <summary>
        /// Each flag records that its lazily created collection or cached lookup now exists; code
        /// reads the collection only after checking the matching flag.
        /// </summary>
        private bool HasDynamicAttachments { get; set; }
        private bool HasCachedAimTargets { get; set; }
        private bool HasRendererGroup { get; set; }
        private bool HasInteraction { get; set; }
        private bool HasAttachedFX { get; set; }
        private bool HasLinkFX { get; set; }
        private bool HasCachedDecals { get; set; }
        private bool HasCachedVisibilityData { get; set; }
        private bool HasCachedVisibilityVolumes { get; set; }
        private bool HasVisibilityConfig { get; set; }

        /// <summary>
        /// Bit set of EntityModelPhysicsCacheFlags values, each marking one physics collection that
        /// has been allocated.
        /// </summary>
        protected EntityModelPhysicsCacheFlags PhysicsCacheFlags { get; set; }

        #endregion

        #region SaveLoadable

        /// <summary>
        /// The same constant for every instance of this type.
        /// </summary>
        public string LoadID => loadID;

        /// <summary>
        /// A model with no attachments produces no save entry.
        /// </summary>
        public bool ShouldSave => AttachmentCount > 0;

        /// <summary>
        /// Only attachment identities are persisted; transforms and every other model state are
        /// rebuilt at runtime.
        /// </summary>
        private struct StateData
        {
            public SaveObjectId[] attachmentIds;
        }

        /// <summary>
        /// Two passes over the attachments: the first counts spawned save objects so the id array
        /// can be sized exactly, and the second fills it. For example, three attachments of which
        /// one was spawned give an array of length 1.
        /// </summary>
        public virtual object SaveData ()
        {
            StateData data = new StateData ();
            int attachmentIdCount = 0;
            if (attachments.Count > 0)
            {
                for (int i = 0; i < attachments.Count; i++)
                {
                    // Only attachments whose SaveObject reports WasSpawned are counted; other
                    // attachments are left out of the save.
                    if (SaveLoadManager.TryGetSaveObject (attachments [i].gameObject, out SaveObject saveObject) && saveObject.WasSpawned)
                    {
                        attachmentIdCount++;
                    }
                }
            }
            data.attachmentIds = new SaveObjectId [attachmentIdCount];
            if (attachmentIdCount > 0)
            {
                int idIndex = 0;
                for (int i = 0; i < attachments.Count; i++)
                {
                    // The second pass repeats the spawn test and also requires a save id, then
                    // writes ids in list order.
                    if (SaveLoadManager.TryGetSaveObject (attachments [i].gameObject, out SaveObject saveObject) && saveObject.WasSpawned
                        && SaveLoadManager.TryGetGameObjectSaveId (attachments [i].gameObject, out SaveObjectId objectId))
                    {
                        data.attachmentIds [idIndex++] = objectId;
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// The argument must be the StateData produced by SaveData, or the cast throws.
        /// </summary>
        public virtual void LoadData (object dataIn)
        {
            StateData data = (StateData) dataIn;

            // Attachments
            if (HasAttachments)
            {
                // Clear only empties the list; it does not unparent the transforms that were in
                // it.
                attachments.Clear ();
            }
            if (data.attachmentIds.Length > 0)
            {
                for (int i = 0; i < data.attachmentIds.Length; i++)
                {
                    // Ids that cannot be resolved, and objects without an EntityBehaviour, are
                    // skipped. Attach re-parents each object that is found and creates the list if
                    // it does not exist yet.
                    if (SaveLoadManager.TryFindGameObject (data.attachmentIds [i], out GameObject go))
                    {
                        if (go.TryGetComponent (out EntityBehaviour entity))
                        {
                            Attach (entity.Transform);
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Returns 0 until TryCacheVisibility has set HasVisibilityConfig, and 0 whenever no
        /// visibility config is assigned.
        /// </summary>
        protected float GetBaseLightingVisibility ()
        {
            if (!HasVisibilityConfig)
            {
                return 0;
            }
            return config.VisibilityConfig.GetBaseValue ();
        }

        #region Initialization

        /// <summary>
        /// Captures the starting state first, then builds the lookup caches in a fixed order. The
        /// physics, damage, aim target and VFX caches depend only on their serialized arrays, so
        /// each step runs only when its array is non-empty.
        /// </summary>
        protected override void OnInitialize ()
        {
            startLocalPosition = tr.localPosition;
            startLocalRotation = tr.localRotation;

            // TryGetComponent writes into the rendererGroup field itself, so a renderer group
            // found on this GameObject replaces the empty inspector slot.
            HasRendererGroup = rendererGroup || TryGetComponent (out rendererGroup);
            if (HasRendererGroup && rendererGroup.TryGetRenderer (0, out Renderer renderer))
            {
                // Recorded from renderer 0 only, and used later as the value ResetDynamicOcclusion
                // returns to.
                startDynamicOcclusion = renderer.allowOcclusionWhenDynamic;
            }
            if (interaction)
            {
                HasInteraction = true;
            }
            // A collider on the same GameObject becomes the hitbox when none was assigned.
            if (!hitbox && TryGetComponent (out Collider fallbackHitbox))
            {
                hitbox = fallbackHitbox;
            }
            // Baseline dimensions for SetHitboxHeightOffset; these stay zero when the hitbox is
            // not a BoxCollider.
            if (hitbox is BoxCollider boxCollider)
            {
                hitboxStartCenter = boxCollider.center;
                hitboxStartSize = boxCollider.size;
            }
            // Skipped when a physics list already exists, for example after an earlier
            // AddPhysicsListener call has built it, so the serialized links are not added twice.
            if (!HasCachedPhysicsFlags (EntityModelPhysicsCacheFlags.List) && physics.Length > 0)
            {
                CreatePhysicsListenerCache ();
            }
            if (damageTriggers.Length > 0)
            {
                CreateDamageTriggerCache ();
            }
            if (aimTargets.Length > 0)
            {
                // AddAimTarget builds both dictionaries and, once an owner is set, gives it to
                // each target.
                foreach (AimTarget target in aimTargets)
                {
                    AddAimTarget (target);
                }
            }
            // VFX
            int cachedLength = vfx.Length;
            if (cachedLength > 0)
            {
                for (int i = 0; i < cachedLength; i++)
                {
                    VFXSystem vfxSystem = vfx [i];
                    // Systems without an id remain reachable only by their index into vfx.
                    if (vfxSystem.FXId != PropertyName.Empty)
                    {
                        LinkFX (vfxSystem.FXId, vfxSystem);
                    }
                }
            }
            // Get sound sources, if none are assigned manually.
            if (soundSources.Length == 0)
            {
                // Sound sources are collected here, before SetOwner runs, so that SetOwner reaches
                // the children that were found.
                soundSources = GetComponentsInChildren<SoundSource> ();
            }
        }

        #endregion

        #region Components

        /// <summary>
        /// Pushes the owner to every owner-aware component. Hitboxes also get their array index.
        /// Missing sound source entries are logged and skipped rather than dereferenced.
        /// </summary>
        public virtual void SetOwner (EntityBehaviour owner)
        {
            oi = owner;
            int hitboxCount = hitboxes.Length;
            if (hitboxCount > 0)
            {
                for (int i = 0; i < hitboxCount; i++)
                {
                    hitboxes [i].SetOwner (owner, i);
                }
            }
            int soundSourceCount = soundSources.Length;
            if (soundSourceCount > 0)
            {
                for (int i = 0; i < soundSourceCount; i++)
                {
                    if (soundSources [i])
                    {
                        soundSources [i].SetOwner (owner);
                    }
                    else
                    {
                        Console.Log ("Model '" + name + "' has a missing a SoundSource object entry.");
                    }
                }
            }
            if (aimTargets.Length > 0)
            {
                foreach (AimTarget target in aimTargets)
                {
                    target.SetEntityOwner (owner);
                }
            }
            // An interaction that already has a target entity keeps it; only an empty target is
            // filled with the owner.
            if (interaction && !interaction.TargetEntity)
            {
                interaction.TargetEntity = owner;
            }
        }

        /// <summary>
        /// TryInitialize runs first so that the sound source array is in place before it is walked.
        /// </summary>
        public virtual void SetInstigator (EntityBehaviour instigator)
        {
            TryInitialize ();
            if (soundSources.Length > 0)
            {
                foreach (SoundSource soundSource in soundSources)
                {
                    // A null instigator is passed on as a null GameObject, and in that case the
                    // sound sources keep their current room listener.
                    soundSource.SetInstigator (instigator ? instigator.gameObject : null);
                    if (instigator && instigator.Model)
                    {
                        // Sounds then follow the room state of the instigator's model instead of
                        // this one.
                        soundSource.SetRoomListener (instigator.Model.RoomListener);
                    }
                }
            }
        }

        #endregion

        #region Renderer Group

        /// <summary>
        /// Without a renderer group, the whole GameObject is activated or deactivated instead,
        /// which also switches off its colliders and child components.
        /// </summary>
        public virtual void SetRendered (bool isRendered)
        {
            if (rendererGroup)
            {
                rendererGroup.SetRendered (isRendered);
            }
            else
            {
                gameObject.SetActive (isRendered);
            }
        }

        /// <summary>
        /// Any positive value shows the model; for example 1 shows it, while 0 or -1 hides it. This
        /// allows integer-only callers such as Unity Events.
        /// </summary>
        public virtual void SetRendered (int value)
        {
            SetRendered (value > 0);
        }

        /// <summary>
        /// The index overloads do nothing without a renderer group; there is no GameObject fallback
        /// for a single renderer.
        /// </summary>
        public virtual void SetRendered (int index, bool isRendered)
        {
            if (rendererGroup)
            {
                rendererGroup.SetRendered (index, isRendered);
            }
        }

        public virtual void SetRendered (int[] indices, bool isRendered)
        {
            if (rendererGroup)
            {
                foreach (int index in indices)
                {
                    rendererGroup.SetRendered (index, isRendered);
                }
            }
        }

        #endregion

        #region Meshes

        /// <summary>
        /// The mesh always goes to renderer slot 0. When removeInvalidDecals is set, decals that no
        /// longer sit on the collider are then returned.
        /// </summary>
        public virtual void SetMesh (Mesh mesh, bool convexCollider, bool removeInvalidDecals)
        {
            if (rendererGroup)
            {
                rendererGroup.SetMesh (mesh, 0, convexCollider);
            }
            if (removeInvalidDecals)
            {
                RemoveInvalidDecals ();
            }
        }

        #endregion

        #region Material Skin

        /// <summary>
        /// The group is set before the index, so the index applies to the new group.
        /// </summary>
        public virtual void SetSkinGroup (MaterialSkinGroup skinGroup, int skinIndex)
        {
            if (skinController)
            {
                skinController.SetSkinGroup (skinGroup);
                skinController.SetSkinIndex (skinIndex);
            }
        }

        public virtual void SetSkinIndex (int index)
        {
            if (skinController)
            {
                skinController.SetSkinIndex (index);
            }
        }

        public virtual void ResetSkinGroup ()
        {
            if (skinController)
            {
                skinController.ResetSkinGroup ();
            }
        }

        #endregion

        #region Lighting

        /// <summary> Set lighting state effecting this model entity. </summary>
        public void SetLightState (bool lit, bool instant)
        {
            // This model's GameObject is passed along with the lit state.
            if (lightSource)
            {
                lightSource.SetLit (lit, gameObject, instant);
            }
        }

        /// <summary> Sets the brightness of an emissive material at a renderer. </summary>
        public void SetEmissionBrightness (int rendererIndex, float brightness)
        {
            // Nothing happens when the renderer index is out of range or there is no renderer
            // group.
            if (rendererGroup && rendererGroup.TryGetRenderer (rendererIndex, out Renderer renderer))
            {
                // Color.Lerp clamps its factor to 0..1, so a brightness of 0.5 gives mid grey
                // (0.5, 0.5, 0.5) and values above 1 give plain white.
                Color color = Color.Lerp (Color.black, Color.white, brightness);
                NewBlood.Rendering.PropertyBlockGroup propBlockGroup = NewBlood.Rendering.PropertyBlockGroup.GetOrCreate (renderer);
                for (int i = 0; i < propBlockGroup.MaterialCount; i++)
                {
                    // Material slots whose shader has no _EmissionColor property are skipped, so
                    // one renderer can mix emissive and non-emissive materials.
                    if (propBlockGroup.HasProperty (emissionColorProp, i))
                    {
                        propBlockGroup.SetColor (emissionColorProp, i, color);
                    }
                }
            }
        }

        /// <summary> Sets the brightness of an emissive material at a renderer and material slot. </summary>
        public void SetEmissionBrightness (int rendererIndex, int materialIndex, float brightness)
        {
            if (rendererGroup && rendererGroup.TryGetRenderer (rendererIndex, out Renderer renderer))
            {
                Color color = Color.Lerp (Color.black, Color.white, brightness);
                NewBlood.Rendering.PropertyBlockGroup propBlockGroup = NewBlood.Rendering.PropertyBlockGroup.GetOrCreate (renderer);
                // A material index at or beyond the material count is ignored.
                if (propBlockGroup.MaterialCount > materialIndex)
                {
                    if (propBlockGroup.HasProperty (emissionColorProp, materialIndex))
                    {
                        propBlockGroup.SetColor (emissionColorProp, materialIndex, color);
                    }
                }
            }
        }

        /// <summary> Sets the emission brightness of all active (and accepted) renderers. </summary>
        /// <remarks> This overload only accepts a int and is to be used with Unity Events. </remarks>
        public void SetEmissionBrightness (int brightness)
        {
            // The int is converted directly, so 0 or less gives black emission and 1 or more gives
            // full white.
            SetEmissionBrightness ((float) brightness);
        }

        /// <summary> Sets the emission brightness of all active (and accepted) renderers, materials. </summary>
        public void SetEmissionBrightness (float brightness)
        {
            // The renderer group decides which renderers and materials take the color; this
            // overload does not filter on _EmissionColor itself.
            if (rendererGroup)
            {
                Color color = Color.Lerp (Color.black, Color.white, brightness);
                rendererGroup.SetMaterialEmissiveColor (color);
            }
        }

        #endregion

        #region Bounds

        public Vector3 GetPivotPoint (TransformPivotTypes pivotType)
        {
            // Runs before tr.position is read, matching the other entry points that may be called
            // before initialization.
            TryInitialize ();
            switch (pivotType)
            {
                case TransformPivotTypes.Pivot:
                    return tr.position;
                case TransformPivotTypes.BoundsCenter:
                    return GetBoundsCenter ();
                default:
                    // Unknown pivot types fall back to the transform position, the same as Pivot.
                    return tr.position;
            }
        }

        /// <summary>
        /// The base version ignores boundsFlags and returns the current renderer bounds; subclasses
        /// may use the flags.
        /// </summary>
        public virtual Bounds UpdateBounds (EntityModelBoundsFlags boundsFlags)
        {
            return GetBounds ();
        }

        public virtual Vector3 GetBoundsCenter ()
        {
            // This tests the renderer group reference, while GetBounds tests HasRendererGroup,
            // which is only set during OnInitialize.
            if (rendererGroup)
            {
                return rendererGroup.GetBounds ().center;
            }
            return tr.position;
        }

        public virtual Bounds GetBounds ()
        {
            if (HasRendererGroup)
            {
                return rendererGroup.GetBounds ();
            }
            // A default Bounds, centered at the origin with zero size, is returned when no
            // renderer group is known.
            return new Bounds ();
        }

        public virtual Bounds GetLocalBounds ()
        {
            if (rendererGroup)
            {
                return rendererGroup.GetLocalBounds ();
            }
            return new Bounds ();
        }

        public void SetPivotLocalRotation (Quaternion rotation)
        {
            pivotLocalRotation = rotation;
        }

        #endregion

        #region Material Properties

        public virtual SurfaceTypes GetSurfaceType ()
        {
            // Only the first material of renderer 0 decides the surface type; when no material is
            // found, Wood is returned.
            if (rendererGroup && rendererGroup.TryGetMaterial (0, 0, out Material material))
            {
                return SurfaceLookup.GetSurfaceType (material);
            }
            return SurfaceTypes.Wood;
        }

        #endregion

        #region Highlight

        public virtual void SetHighlight (bool highlight)
        {
            if (rendererGroup)
            {
                // These highlight calls pass straight to the renderer group and do nothing without
                // one.
                rendererGroup.SetHighlight (highlight);
            }
        }

        public virtual void SetHighlight (bool highlight, Color color, float brightness)
        {
            if (rendererGroup)
            {
                rendererGroup.SetHighlight (highlight, color, brightness);
            }
        }

        public virtual void SetHighlightBrightness (float brightness)
        {
            // This does nothing right now.
        }

        public void ClearHighlight ()
        {
            if (rendererGroup)
            {
                rendererGroup.ClearHighlight ();
            }
        }

        #endregion

        #region Dissolve/Burn Effect

        public void SetVerticalDissolve (bool enabled)
        {
            if (rendererGroup)
            {
                rendererGroup.SetVerticalDissolve (enabled);
            }
        }

        public void SetVerticalDissolvePosition (Vector3 position)
        {
            if (rendererGroup)
            {
                rendererGroup.SetVerticalDissolvePosition (position);
            }
        }

        public void SetUniformDissolve (bool enabled)
        {
            if (rendererGroup)
            {
                rendererGroup.SetUniformDissolve (enabled);
            }
        }

        public void SetUniformDissolveStrength (float strength)
        {
            if (rendererGroup)
            {
                rendererGroup.SetUniformDissolveStrength (strength);
            }
        }

        #endregion

        #region Special Effects

        public void SetCullMode (UnityEngine.Rendering.CullMode cullMode)
        {
            if (rendererGroup)
            {
                rendererGroup.SetCullMode (cullMode);
            }
        }

        /// <summary> Sets the Special FX enabled state on all renderers, materials. </summary>
        public void SetSpecialFX (bool enabled)
        {
            if (rendererGroup)
            {
                rendererGroup.SetSpecialFX (enabled);
            }
            // The flag is stored even without a renderer group, so IsSpecialFXEnabled reports the
            // requested state rather than what was rendered.
            isSpecialFXEnabled = enabled;
        }

        /// <summary> Sets the Special FX enabled state and gives it parameters on all renderers, materials. </summary>
        public void SetSpecialFX (bool enabled, Texture map, Color color,
            Vector2 scale, Vector2 scroll)
        {
            if (rendererGroup)
            {
                // The enable call comes before the parameter call; the map, color, scale and
                // scroll are applied even when enabled is false.
                rendererGroup.SetSpecialFX (enabled);
                rendererGroup.SetSpecialFX (map, color, scale, scroll);
            }
            isSpecialFXEnabled = enabled;
        }

        public void SetSpecialFXColor (Color color)
        {
            if (rendererGroup)
            {
                rendererGroup.SetSpecialFXColor (color);
            }
        }

        #endregion

        #region Rendering

        public void SetLayer (int layer)
        {
            if (rendererGroup)
            {
                rendererGroup.SetLayer (layer);
            }
        }

        public void SetSortLayer (int sortingLayer, int order)
        {
            if (rendererGroup)
            {
                rendererGroup.SetSortingLayer (sortingLayer, order);
            }
        }

        public void SetDynamicOcclusion (bool dynamicOcclusion)
        {
            if (rendererGroup)
            {
                rendererGroup.SetDynamicOcclusion (dynamicOcclusion);
            }
        }

        public void ResetDynamicOcclusion ()
        {
            if (rendererGroup)
            {
                // Restores the value captured from renderer 0 in OnInitialize to the whole group,
                // which may differ from what other renderers started with.
                rendererGroup.SetDynamicOcclusion (startDynamicOcclusion);
            }
        }

        #endregion

        #region Light Probes

        public void SetLightProbeConfig (DynamicProbeLightingConfig config)
        {
            if (probeLighting)
            {
                probeLighting.SetConfig (config);
            }
        }

        public void TransferLightData (EntityModel model)
        {
            // Copies this model's probe light data onto the other model, not the reverse; both
            // models need a DynamicProbeLighting.
            if (probeLighting && model.ProbeLighting)
            {
                model.ProbeLighting.ApplyLightData (probeLighting.LightData, true);
            }
        }

        #endregion

        public virtual void TransferAnimationData (EntityModel model)
        {
            // An EntityModel does not contain a animator.
        }

        #region Room

        public bool TryGetActiveRoom (out Room room)
        {
            // Room is set to null whenever no listener exists or it reports no active room.
            if (roomListener && roomListener.TryGetActiveRoom (out room))
            {
                return true;
            }
            else
            {
                room = null;
                return false;
            }
        }

        #endregion

        #region Splatter Map

        public void SetSplatterColor (Color color)
        {
            if (rendererGroup)
            {
                rendererGroup.SetSplatterMapColor (color);
            }
        }

        public void SetSplatterStrength (float strength)
        {
            if (rendererGroup)
            {
                rendererGroup.SetSplatterMapStrength (strength);
            }
        }

        #endregion

        #region Attachment

        protected void CreateAttachmentData ()
        {
            // Allocates the list and raises HasAttachments together, so the list is never read as
            // null once the flag is true.
            attachments = new List<Transform> ();
            HasAttachments = true;
        }

        /// <summary>
        /// A null transform is ignored. The same transform added twice appears twice in the list.
        /// </summary>
        public void Attach (Transform transform)
        {
            if (transform == null)
            {
                return;
            }
            TryInitialize ();
            if (!HasAttachments)
            {
                CreateAttachmentData ();
            }
            // The true argument keeps the world pose, so the attachment stays where it was in the
            // world and then moves with this model.
            transform.SetParent (Transform, true);
            attachments.Add (transform);
        }

        public Transform GetAttachment (int index)
        {
            if (HasAttachments)
            {
                // Any out-of-range index returns null instead of throwing.
                if (attachments.Count > 0 && index >= 0 && index < attachments.Count)
                {
                    return attachments [index];
                }
            }
            return null;
        }

        public bool TryGetAttachment (int index, out Transform attachment)
        {
            if (HasAttachments)
            {
                if (attachments.Count > 0 && index >= 0 && index < attachments.Count)
                {
                    attachment = attachments [index];
                    // A destroyed attachment still occupies its slot, but it reports false here
                    // because Unity's null comparison treats it as null.
                    return attachment != null;
                }
            }
            attachment = null;
            return false;
        }

        /// <summary>
        /// The slot is removed even when its transform was destroyed, so indices of later
        /// attachments shift down by one.
        /// </summary>
        public void Detach (int index)
        {
            if (HasAttachments)
            {
                if (index >= 0 && index < attachments.Count)
                {
                    if (attachments [index])
                    {
                        attachments [index].SetParent (null, true);
                    }
                    attachments.RemoveAt (index);
                }
            }
        }

        /// <summary>
        /// Searches from the end, unparents only the last matching entry and stops there, so a
        /// transform attached twice keeps one entry.
        /// </summary>
        public void Detach (Transform transform)
        {
            if (!HasAttachments || !transform)
            {
                return;
            }
            for (int i = attachments.Count - 1; i >= 0; i--)
            {
                Transform t = attachments [i];
                if (t == transform)
                {
                    t.SetParent (null, true);
                    attachments.RemoveAt (i);
                    return;
                }
            }
        }

        /// <summary>
        /// Before unparenting, it restores the entity's physics to a free state: interpolation
        /// reset, collidable, non-kinematic and gravity on.
        /// </summary>
        public void Detach (int index, EntityBehaviour entity)
        {
            if (HasAttachments)
            {
                if (index >= 0 && index < attachments.Count)
                {
                    if (entity && entity.PhysicsBehaviour)
                    {
                        entity.PhysicsBehaviour.ResetInterpolation ();
                        entity.PhysicsBehaviour.SetCollidable (true);
                        entity.PhysicsBehaviour.SetKinematic (false);
                        entity.PhysicsBehaviour.SetGravity (true);
                    }
                    if (attachments [index])
                    {
                        attachments [index].SetParent (null, true);
                    }
                    attachments.RemoveAt (index);
                }
            }
        }

        /// <summary>
        /// Walks from the end so that RemoveAt does not skip entries. Attachments that resolve to
        /// an entity always get their physics restored and are removed. Other entries, including
        /// destroyed ones, are removed only when entitiesOnly is false.
        /// </summary>
        public void DetachAll (bool entitiesOnly)
        {
            if (HasAttachments)
            {
                bool removeAttachment = true;
                if (attachments.Count > 0)
                {
                    for (int i = attachments.Count - 1; i >= 0; i--)
                    {
                        if (attachments [i] != null && attachments [i].gameObject.TryFindEntityNoHitbox (out EntityBehaviour entity))
                        {
                            if (entity.PhysicsBehaviour)
                            {
                                entity.PhysicsBehaviour.ResetInterpolation ();
                                entity.PhysicsBehaviour.SetCollidable (true);
                                entity.PhysicsBehaviour.SetKinematic (false);
                                entity.PhysicsBehaviour.SetGravity (true);
                            }
                            removeAttachment = true;
                        }
                        else
                        {
                            if (entitiesOnly)
                            {
                                // With entitiesOnly, plain transforms and destroyed entries stay
                                // in the list and stay parented.
                                removeAttachment = false;
                            }
                        }
                        if (removeAttachment)
                        {
                            if (attachments [i])
                            {
                                attachments [i].SetParent (null, true);
                            }
                            attachments.RemoveAt (i);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only records the transform; unlike Attach, it does not re-parent it or reject null.
        /// </summary>
        public void AddDynamicAttachment (Transform transform)
        {
            TryInitialize ();
            if (!HasDynamicAttachments)
            {
                dynamicAttachments = new List<Transform> ();
                HasDynamicAttachments = true;
            }
            dynamicAttachments.Add (transform);
        }

        public bool TryGetDynamicAttachment (int index, out Transform attachment)
        {
            // DynamicAttachmentCount is 0 before the list exists, which makes this safe to call at
            // any time.
            if (DynamicAttachmentCount > 0 && index >= 0 && index < DynamicAttachmentCount)
            {
                attachment = dynamicAttachments [index];
                return attachment != null;
            }
            attachment = null;
            return false;
        }

        public void DetachDynamicAttachments ()
        {
            if (DynamicAttachmentCount > 0)
            {
                // Goes backwards so that RemoveAt keeps the remaining indices valid. Destroyed
                // entries are dropped without any re-parenting.
                for (int i = DynamicAttachmentCount - 1; i >= 0; i--)
                {
                    if (TryGetDynamicAttachment (i, out Transform attachment))
                    {
                        // Living attachments are moved under the shared dynamic transform instead
                        // of being unparented to the scene root.
                        attachment.SetParent (GameObjectGenerator.DynamicTransform);
                    }
                    dynamicAttachments.RemoveAt (i);
                }
                dynamicAttachments.Clear ();
            }
        }

        public void ClearDynamicAttachments ()
        {
            if (DynamicAttachmentCount > 0)
            {
                for (int i = DynamicAttachmentCount - 1; i >= 0; i--)
                {
                    if (TryGetDynamicAttachment (i, out Transform attachment))
                    {
                        // Pooled objects go back through ObjectRecycle; anything else is
                        // destroyed.
                        if (attachment.TryGetComponent (out ObjectRecycle recycle))
                        {
                            recycle.Recycle (false);
                        }
                        else
                        {
                            Destroy (attachment.gameObject);
                        }
                    }
                    dynamicAttachments.RemoveAt (i);
                }
            }
        }

        /// <summary>
        /// Removes only the slots whose transform was destroyed and keeps the living ones in place.
        /// </summary>
        private void CleanDynamicAttachments ()
        {
            if (DynamicAttachmentCount > 0)
            {
                for (int i = DynamicAttachmentCount - 1; i >= 0; i--)
                {
                    if (!TryGetDynamicAttachment (i, out Transform attachment))
                    {
                        dynamicAttachments.RemoveAt (i);
                    }
                }
            }
        }

        #endregion

        #region Physics

        /// <summary>
        /// True when any of the requested bits are set; with a combined argument, one cached
        /// collection is enough.
        /// </summary>
        protected bool HasCachedPhysicsFlags (EntityModelPhysicsCacheFlags flags)
        {
            return (PhysicsCacheFlags & flags) != 0;
        }

        /// <summary>
        /// The List bit is set before the loop, so the AddPhysicsListener calls inside it see the
        /// list as existing and do not rebuild the cache again.
        /// </summary>
        protected virtual void CreatePhysicsListenerCache ()
        {
            physicsListenerList = new List<PhysicsListener> ();
            PhysicsCacheFlags |= EntityModelPhysicsCacheFlags.List;
            int cachedLength = physics.Length;
            if (cachedLength > 0)
            {
                for (int i = 0; i < cachedLength; i++)
                {
                    AddPhysicsListener (physics [i]);
                }
            }
        }

        public bool HasPhysicsListener (EntityModelPhysicsFlags flags)
        {
            return (physicsListenerFlags & flags) != 0;
        }

        /// <summary>
        /// Listeners that are null are skipped entirely. A link may register under both a flag and
        /// a bone id, and the same listener then answers both lookups.
        /// </summary>
        protected void AddPhysicsListener (EntityModelPhysicsLink physicsLink)
        {
            EntityModelPhysicsFlags physicsFlag = physicsLink.PhysicsFlag;
            PhysicsListener physicsListener = physicsLink.PhysicsListener;
            if (physicsListener)
            {
                if (!HasCachedPhysicsFlags (EntityModelPhysicsCacheFlags.List))
                {
                    // When this is the first listener added, the cache build also adds every
                    // serialized link before this one is appended.
                    CreatePhysicsListenerCache ();
                }
                physicsListenerList.Add (physicsListener);
                // A zero flag is not registered in the flag lookup, so such a listener is
                // reachable only through the list or a bone id.
                if (physicsFlag != 0)
                {
                    AddPhysicsListener (physicsFlag, physicsListener);
                }
                if (physicsLink.BoneConfig)
                {
                    AddPhysicsListener (physicsLink.BoneConfig, physicsListener);
                }
                // Counts list entries, so a listener registered from two links is counted twice.
                PhysicsModelCount = physicsListenerList.Count;
            }
        }

        protected virtual void AddPhysicsListener (EntityBoneConfig boneConfig, PhysicsListener listener)
        {
            // Bone configs with an empty BoneId are skipped, and the listener is then not
            // reachable by id.
            PropertyName physicsId = boneConfig.BoneId;
            if (physicsId != PropertyName.Empty)
            {
                if (!HasCachedPhysicsFlags (EntityModelPhysicsCacheFlags.Ids))
                {
                    physicsListenerIdDict = new Dictionary<PropertyName, PhysicsListener> ();
                    PhysicsCacheFlags |= EntityModelPhysicsCacheFlags.Ids;
                }
                // A repeated bone id replaces the earlier listener, so the last one added wins.
                if (physicsListenerIdDict.ContainsKey (physicsId))
                {
                    physicsListenerIdDict [physicsId] = listener;
                }
                else
                {
                    physicsListenerIdDict.Add (physicsId, listener);
                }
            }
        }

        protected void AddPhysicsListener (EntityModelPhysicsFlags physicsFlags, PhysicsListener listener)
        {
            if (!HasCachedPhysicsFlags (EntityModelPhysicsCacheFlags.Flags))
            {
                physicsListenerFlagsDict = new Dictionary<EntityModelPhysicsFlags, PhysicsListener> ();
                PhysicsCacheFlags |= EntityModelPhysicsCacheFlags.Flags;
            }
            // The union records every bit seen. For example, after registering A and B separately,
            // HasPhysicsListener(A | B) is true, while TryGetPhysicsListener(A | B) finds nothing
            // because no entry was keyed by A | B.
            physicsListenerFlags |= physicsFlags;
            if (physicsListenerFlagsDict.ContainsKey (physicsFlags))
            {
                physicsListenerFlagsDict [physicsFlags] = listener;
            }
            else
            {
                physicsListenerFlagsDict.Add (physicsFlags, listener);
            }
        }

        public PhysicsListener GetPhysicsListener (PropertyName id)
        {
            return TryGetPhysicsListener (id, out PhysicsListener listener) ? listener : null;
        }

        public PhysicsListener GetPhysicsListener (EntityModelPhysicsFlags physicsFlags)
        {
            return TryGetPhysicsListener (physicsFlags, out PhysicsListener listener) ? listener : null;
        }

        public virtual bool TryGetPhysicsListener (EntityBoneConfig boneConfig, out PhysicsListener listener)
        {
            return TryGetPhysicsListener (boneConfig.BoneId, out listener);
        }

        public bool TryGetPhysicsListener (EntityModelPhysicsFlags physicsFlags, out PhysicsListener listener)
        {
            // Fails fast when no listeners exist, or when the flag is zero, before touching the
            // flag dictionary.
            if (PhysicsModelCount > 0)
            {
                if (physicsFlags != 0)
                {
                    if (HasCachedPhysicsFlags (EntityModelPhysicsCacheFlags.Flags))
                    {
                        return physicsListenerFlagsDict.TryGetValue (physicsFlags, out listener);
                    }
                }
            }
            listener = null;
            return false;
        }

        public bool TryGetPhysicsListener (PropertyName id, out PhysicsListener listener)
        {
            if (PhysicsModelCount > 0)
            {
                // The empty id is never looked up, even though no entry can hold it.
                if (HasCachedPhysicsFlags (EntityModelPhysicsCacheFlags.Ids) && id != PropertyName.Empty)
                {
                    return physicsListenerIdDict.TryGetValue (id, out listener);
                }
            }
            listener = null;
            return false;
        }

        public void SetPhysicsCollidable (bool isCollidable)
        {
            // Applies to every listener in the list, including duplicates, in the order they were
            // added.
            if (PhysicsModelCount > 0)
            {
                for (int i = 0; i < PhysicsModelCount; i++)
                {
                    physicsListenerList [i].SetColliding (isCollidable);
                }
            }
        }

        public void ClearPhysicsTracking (PhysicsTrackFlags trackFlags)
        {
            if (PhysicsModelCount > 0)
            {
                for (int i = 0; i < PhysicsModelCount; i++)
                {
                    physicsListenerList [i].ClearTracking (trackFlags);
                }
            }
        }

        #endregion

        #region Damage

        /// <summary>
        /// Links with an empty id or no trigger are ignored. When two links share an id, the first
        /// one in the array is kept.
        /// </summary>
        private void CreateDamageTriggerCache ()
        {
            damageTriggerFlagsDict = new Dictionary<PropertyName, DamageTrigger> ();
            for (int i = 0; i < damageTriggers.Length; i++)
            {
                EntityModelDamageLink link = damageTriggers [i];
                if (link.Id != string.Empty && link.DamageTrigger != null)
                {
                    if (!damageTriggerFlagsDict.ContainsKey (link.Id))
                    {
                        damageTriggerFlagsDict.Add (link.Id, link.DamageTrigger);
                    }
                }
            }
        }

        /// <summary> Try to get a damage trigger by a Id given from the damage link. </summary>
        public bool TryGetDamageTrigger (PropertyName id, out DamageTrigger damageTrigger)
        {
            // The dictionary exists only when OnInitialize found damage links, so any id lookup on
            // a model without them returns false.
            if (damageTriggerFlagsDict == null)
            {
                damageTrigger = null;
                return false;
            }
            return damageTriggerFlagsDict.TryGetValue (id, out damageTrigger);
        }

        /// <summary> Get a damage trigger by a link Id. </summary>
        public DamageTrigger GetDamageTrigger (PropertyName id)
        {
            if (TryGetDamageTrigger (id, out DamageTrigger damageTrigger))
            {
                return damageTrigger;
            }
            return null;
        }

        #endregion

        #region Hitbox

        public bool TryGetHitbox (int hitboxIndex, out EntityHitbox hitbox)
        {
            int cachedLength = hitboxes.Length;
            if (cachedLength > 0)
            {
                // Returns the serialized entry as it is, so a missing array slot comes back as
                // true with a null hitbox.
                if (hitboxIndex >= 0 && hitboxIndex < cachedLength)
                {
                    hitbox = hitboxes [hitboxIndex];
                    return true;
                }
            }
            hitbox = null;
            return false;
        }

        public virtual void SetHitboxToBounds ()
        {
            // Only a BoxCollider hitbox can be resized; other collider types are left unchanged.
            if (hitbox is BoxCollider boxCollider)
            {
                Bounds bounds = GetLocalBounds ();
                // The bounds center is in this model's local space. It is taken to world space
                // without this transform's scale, then into the hitbox's own local space. The size
                // is copied across without conversion.
                boxCollider.center = hitbox.transform.InverseTransformPoint (tr.TransformPointUnscaled (bounds.center));
                boxCollider.size = bounds.size;
            }
        }

        public void SetHitboxHeightOffset (float heightModifier)
        {
            if (hitbox is BoxCollider boxCollider)
            {
                // The center rises by half the change and the size grows by the full change, so
                // the bottom stays fixed. For example, with a start center y of 1 and size y of 2,
                // a modifier of 0.5 gives center 1.25 and size 2.5, and the bottom stays at 0.
                boxCollider.center = new Vector3 (
                    boxCollider.center.x, hitboxStartCenter.y + heightModifier * 0.5f, boxCollider.center.z);
                boxCollider.size = new Vector3 (
                    boxCollider.size.x, hitboxStartSize.y + heightModifier, boxCollider.size.z);
            }
        }

        public void SetHitboxParams (EntityHitboxParams[] hitboxParams)
        {
            int cachedLength = hitboxParams.Length;
            if (cachedLength > 0)
            {
                for (int i = 0; i < cachedLength; i++)
                {
                    EntityHitboxParams hitboxParam = hitboxParams [i];
                    // Parameters with an out-of-range hitbox index are skipped without error.
                    if (TryGetHitbox (hitboxParam.hitboxIndex, out EntityHitbox hitbox))
                    {
                        hitbox.SetActive (hitboxParam.colliding);
                        hitbox.AddActiveTime (hitboxParam.activeTime);
                    }
                }
            }
        }

        public void SetHitboxActive (bool enabled)
        {
            int cachedLength = hitboxes.Length;
            if (cachedLength > 0)
            {
                for (int i = 0; i < cachedLength; i++)
                {
                    hitboxes [i].SetActive (enabled);
                }
            }
        }

        public void SetHitboxActive (int hitboxIndex, bool enabled)
        {
            int cachedLength = hitboxes.Length;
            // Indices outside the array are ignored.
            if (cachedLength > 0 && hitboxIndex >= 0 && hitboxIndex < cachedLength)
            {
                hitboxes [hitboxIndex].SetActive (enabled);
            }
        }

        #endregion

        #region Aim Targets

        /// <summary>
        /// Creates both dictionaries together, so the flag covers both.
        /// </summary>
        private void CacheAimTargets ()
        {
            targetDict = new Dictionary<PropertyName, AimTarget> ();
            targetConfigDict = new Dictionary<AimTargetConfig, AimTarget> ();
            HasCachedAimTargets = true;
        }

        /// <summary>
        /// A link only fills the id dictionary and does not set an owner; config lookups will not
        /// find a target added this way.
        /// </summary>
        public void AddAimTarget (AimTargetLink link)
        {
            if (!HasCachedAimTargets)
            {
                CacheAimTargets ();
            }
            // An existing entry with the same TargetId is overwritten.
            targetDict [link.Target.TargetId] = link.Target;
        }

        public void AddAimTarget (AimTarget target)
        {
            if (target == null)
            {
                return;
            }
            if (!HasCachedAimTargets)
            {
                CacheAimTargets ();
            }
            targetDict [target.TargetId] = target;
            targetConfigDict [target.Config] = target;
            // When no owner is set yet, SetOwner gives owners to the serialized targets later;
            // targets added through this method after that get the owner here.
            if (oi)
            {
                target.SetEntityOwner (oi);
            }
        }

        public bool TryGetAimTarget (int index, out AimTarget target)
        {
            if (!HasCachedAimTargets)
            {
                CacheAimTargets ();
            }
            // Reads the serialized array, so targets added only through AddAimTarget are not
            // reachable by index.
            if (index >= 0 && aimTargets.Length > index)
            {
                target = aimTargets [index];
                return true;
            }
            target = null;
            return false;
        }

        public bool TryGetAimTarget (PropertyName targetId, out AimTarget target)
        {
            if (HasCachedAimTargets)
            {
                // An empty id dictionary short-circuits to false before the lookup.
                if (targetDict.Count > 0)
                {
                    return targetDict.TryGetValue (targetId, out target);
                }
            }
            target = null;
            return false;
        }

        public bool TryGetAimTarget (AimTargetConfig config, out AimTarget target)
        {
            if (HasCachedAimTargets)
            {
                if (targetDict.Count > 0)
                {
                    return targetConfigDict.TryGetValue (config, out target);
                }
            }
            target = null;
            return false;
        }

        public Vector3 GetAimPoint ()
        {
            if (!HasCachedAimTargets)
            {
                CacheAimTargets ();
            }
            // The first serialized target defines the aim point; with no targets, the model's own
            // position is used.
            if (aimTargets.Length > 0)
            {
                return aimTargets [0].TargetPoint;
            }
            return tr.position;
        }

        #endregion

        #region Particle Systems

        public bool TryGetFX (int index, out VFXSystem fxSystem)
        {
            // Index lookups use only the serialized vfx array; spawned systems are reachable only
            // by id.
            if (index >= 0 && index < vfx.Length)
            {
                fxSystem = vfx [index];
                return true;
            }
            fxSystem = null;
            return false;
        }

        public bool TryGetFX (PropertyName fxId, out VFXSystem fxSystem)
        {
            // Without any linked FX, the assignment sets fxSystem to null and the comparison with
            // null yields false.
            return HasLinkFX ? linkFXDict.TryGetValue (fxId, out fxSystem) : (fxSystem = null) != null;
        }

        public bool TryGetFX (EntityModelFX modelFX, out VFXSystem fxSystem)
        {
            EntityModelFX.EntityModelFXIdType modelFXIdType = modelFX.ModelFXIdType;
            // Playing on the model picks a serialized system either by index or by id, depending
            // on the FX id type. Otherwise only the id is tried, and an empty id gives no match,
            // which lets TryGetOrCreateFX spawn from the template instead.
            if (modelFX.PlayOnModel)
            {
                if (modelFXIdType == EntityModelFX.EntityModelFXIdType.Index)
                {
                    return TryGetFX (modelFX.ModelIndex, out fxSystem);
                }
                else if (modelFXIdType == EntityModelFX.EntityModelFXIdType.Id)
                {
                    return TryGetFX (modelFX.FXId, out fxSystem);
                }
            }
            else
            {
                if (modelFX.FXId != PropertyName.Empty)
                {
                    return TryGetFX (modelFX.FXId, out fxSystem);
                }
            }
            fxSystem = null;
            return false;
        }

        public void SetAttachedVFX (VFXSystem vfxSystem)
        {
            if (!HasAttachedFX)
            {
                attachedFXList = new List<VFXSystem> ();
                HasAttachedFX = true;
            }
            attachedFXList.Add (vfxSystem);
        }

        /// <summary> Plays FX associated with the model FX Id. </summary>
        public VFXSystem PlayFX (EntityModelFX modelFX, GameObject instigator)
        {
            return PlayFX (modelFX, FXPlaybackOptions.Play, 1, instigator);
        }

        /// <summary> Plays FX associated with the model FX Id. </summary>
        public VFXSystem PlayFX (EntityModelFX modelFX, float speedModifier)
        {
            // This overload uses the model's own GameObject as the instigator.
            return PlayFX (modelFX, FXPlaybackOptions.Play, speedModifier, gameObject);
        }

        /// <summary> Plays FX associated with the model FX Id. </summary>
        public VFXSystem PlayFX (EntityModelFX modelFX, float speedModifier, GameObject instigator)
        {
            return PlayFX (modelFX, FXPlaybackOptions.Play, speedModifier, instigator);
        }

        /// <summary> Plays FX associated with the model FX Id. </summary>
        public VFXSystem PlayFX (EntityModelFX modelFX, FXPlaybackOptions playbackOption, float speedModifier, GameObject instigator)
        {
            return TryPlayFX (modelFX, playbackOption, speedModifier, instigator, out VFXSystem vfxSystem) ? vfxSystem : null;
        }

        /// <summary> Plays FX associated with the model FX Id. </summary>
        /// <remarks> This overload uses the globally assigned FXPlaybackOptions of the ModelFX. </remarks>
        public void PlayFXArray (EntityModelFX[] modelFX)
        {
            PlayFXArray (modelFX, 1, gameObject);
        }

        /// <summary> Plays FX associated with the model FX Id. </summary>
        /// <remarks> This overload uses the globally assigned FXPlaybackOptions of the ModelFX. </remarks>
        public void PlayFXArray (EntityModelFX[] modelFX, GameObject instigator)
        {
            PlayFXArray (modelFX, 1, instigator);
        }

        /// <summary> Plays FX associated with the model FX Id. </summary>
        /// <remarks> This overload uses the globally assigned FXPlaybackOptions of the ModelFX. </remarks>
        public void PlayFXArray (EntityModelFX[] modelFX, float speedModifier, GameObject instigator)
        {
            // Each entry plays with its own PlaybackOption, while the one speed modifier applies
            // to all of them.
            int fxCOunt = modelFX.Length;
            if (fxCOunt > 0)
            {
                for (int i = 0; i < fxCOunt; i++)
                {
                    PlayFX (modelFX [i], modelFX [i].PlaybackOption, speedModifier, instigator);
                }
            }
        }

        /// <summary> Tries to play FX associated with the model FX Id. </summary>
        public bool TryPlayFX (EntityModelFX modelFX, GameObject instigator, out VFXSystem fxSystem)
        {
            return TryPlayFX (modelFX, FXPlaybackOptions.Play, 1, instigator, out fxSystem);
        }

        /// <summary> Tries to play FX associated with the model FX Id. </summary>
        public virtual bool TryPlayFX (EntityModelFX modelFX, FXPlaybackOptions playbackOption, float speedModifier, GameObject instigator, out VFXSystem fxSystem)
        {
            // ShouldPlayFX is checked before any lookup or spawn, so a subclass can veto an effect
            // without creating anything.
            if (ShouldPlayFX (modelFX) && TryGetOrCreateFX (modelFX, out fxSystem))
            {
                fxSystem.DelayTime = modelFX.Delay;
                // The effect's own speed is multiplied by the caller's modifier; for example,
                // Speed 2 with a modifier of 0.5 plays at 1.
                fxSystem.SetSpeedModifier (modelFX.Speed * speedModifier);
                fxSystem.Play (playbackOption);
                if (modelFX.SoundAsset)
                {
                    // The sound plays on sound source 0 with the given instigator, and only when
                    // the FX was found or created.
                    PlaySound (modelFX.SoundAsset, instigator);
                }
                return true;
            }
            fxSystem = null;
            return false;
        }

        protected virtual bool ShouldPlayFX (EntityModelFX modelFX)
        {
            return true;
        }

        public virtual bool TryGetOrCreateFX (EntityModelFX modelFX, out VFXSystem fxSystem)
        {
            // Computes where a spawned or snapped effect goes. The position offset is transformed
            // with or without this model's scale, the rotation offset is applied after the model's
            // rotation, and the parent is this model or the shared dynamic transform.
            EntityBoneAttachParams attachParams = modelFX.Attachment;
            bool ignoreScale = attachParams.IgnoreScale;
            Vector3 positionOffset = attachParams.PositionOffset;
            Vector3 position = ignoreScale ? tr.TransformPointUnscaled (positionOffset) : tr.TransformPoint (positionOffset);
            Quaternion rotationOffset = attachParams.RotationOffset;
            Quaternion rotation = tr.rotation * rotationOffset;
            Transform parent = attachParams.Parented ? tr : GameObjectGenerator.DynamicTransform;
            return TryGetOrCreateFX (modelFX, position, rotation, parent, ignoreScale, out fxSystem);
        }

        protected bool TryGetOrCreateFX (EntityModelFX modelFX, Vector3 position, Quaternion rotation, Transform parent, bool ignoreScale, out VFXSystem fxSystem)
        {
            // An existing system is reused. It is re-parented only when the attachment asks for
            // that, and moved to the computed pose only when Snap is set.
            if (TryGetFX (modelFX, out fxSystem))
            {
                Transform vfxTransform = fxSystem.Transform;
                if (modelFX.Attachment.Parented)
                {
                    if (ignoreScale)
                    {
                        vfxTransform.SetParentUnscaled (parent);
                    }
                    else
                    {
                        vfxTransform.SetParent (parent);
                    }
                }
                if (modelFX.Attachment.Snap)
                {
                    vfxTransform.SetPositionAndRotation (position, rotation);
                }
                return true;
            }
            else
            {
                if (modelFX.FXSystem)
                {
                    VFXSystem fxTemplate = modelFX.FXSystem;
                    // Spawns from the FX template at the computed pose. Linking the new system by
                    // its id means the next request with that id reuses it instead of spawning
                    // again.
                    fxSystem = GameObjectGenerator.Create (fxTemplate, position, rotation, parent, ignoreScale, true);
                    if (modelFX.FXId != PropertyName.Empty)
                    {
                        LinkFX (modelFX.FXId, fxSystem);
                    }
                    if (modelFX.Attachment.Parented)
                    {
                        // Parented spawns are tracked so that StopAttachedFX can stop and recycle
                        // them with the model.
                        SetAttachedVFX (fxSystem);
                    }
                    // Marks the system as spawned here, which is what lets StopAttachedFX return
                    // or destroy it.
                    fxSystem.WasInstantiated = true;
                    return true;
                }
            }
            // Neither an existing system nor a template was available.
            fxSystem = null;
            return false;
        }

        public void RemoveFX (VFXSystem fxSystem)
        {
            // Stops the system, drops it from the attached list and the id link, and then returns
            // it.
            fxSystem.Stop ();
            if (HasAttachedFX)
            {
                attachedFXList.Remove (fxSystem);
            }
            if (fxSystem.HasFXId)
            {
                UnlinkFX (fxSystem.FXId);
            }
            fxSystem.Return ();
        }

        public void ClearFX ()
        {
            // Serialized systems are cleared in place, and attached spawned systems are then
            // stopped and recycled.
            int vfxCount = vfx.Length;
            if (vfxCount > 0)
            {
                for (int i = 0; i < vfxCount; i++)
                {
                    vfx [i].Clear ();
                }
            }
            StopAttachedFX ();
        }

        public void StopAttachedFX ()
        {
            if (HasAttachedFX && attachedFXList.Count > 0)
            {
                // Iterates backwards while removing. Systems that were not instantiated here are
                // stopped but kept alive, because they belong to the model.
                for (int i = attachedFXList.Count - 1; i >= 0; i--)
                {
                    VFXSystem fxSystem = attachedFXList [i];
                    attachedFXList.Remove (fxSystem);
                    fxSystem.Stop ();
                    if (fxSystem.WasInstantiated)
                    {
                        // Pooled instances go back through ObjectRecycle; others are destroyed.
                        if (fxSystem.TryGetComponent (out ObjectRecycle recycle))
                        {
                            recycle.Return ();
                        }
                        else
                        {
                            Destroy (fxSystem.gameObject);
                        }
                    }
                }
            }
        }

        protected void LinkFX (PropertyName fxId, VFXSystem fxSystem)
        {
            if (!HasLinkFX)
            {
                linkFXDict = new Dictionary<PropertyName, VFXSystem> ();
                HasLinkFX = true;
            }
            // A repeated id replaces the previous system, so only the most recent one is reachable
            // by that id.
            if (linkFXDict.ContainsKey (fxId))
            {
                linkFXDict [fxId] = fxSystem;
            }
            else
            {
                linkFXDict.Add (fxId, fxSystem);
            }
        }

        protected void UnlinkFX (PropertyName fxId)
        {
            if (!HasLinkFX)
            {
                return;
            }
            linkFXDict.Remove (fxId);
        }

        #endregion

        #region Decals

        public void AttachDecal (DecalRenderer decal)
        {
            if (!HasCachedDecals)
            {
                attachedDecalList = new List<DecalRenderer> ();
                HasCachedDecals = true;
            }
            // The decal list is allocated even when the first decal is rejected, because a
            // rejected decal is returned straight away.
            if (IsValidDecal (decal))
            {
                attachedDecalList.Add (decal);
            }
            else
            {
                decal.Return ();
            }
        }

        private bool IsValidDecal (DecalRenderer decal)
        {
            // The ray starts 0.02 units in front of the decal along its forward axis and points
            // back through it. With the 0.1 length below, it covers from 0.02 in front of the
            // decal to 0.08 behind it.
            Ray ray = new Ray ()
            {
                origin = decal.Transform.position + decal.Transform.forward * 0.02f,
                direction = -decal.Transform.forward
            };
            if (collider)
            {
                return collider.Raycast (ray, out _, 0.1f);
            }
            else
            {
                return true;
            }
        }

        private void RemoveInvalidDecals ()
        {
            // Uses the same ray test as IsValidDecal. It walks backwards so that RemoveAt does not
            // skip entries, and decals whose surface is gone are returned.
            if (HasCachedDecals && collider && attachedDecalList.Count > 0)
            {
                Ray ray = new Ray ();
                for (int i = attachedDecalList.Count - 1; i >= 0; i--)
                {
                    DecalRenderer decal = attachedDecalList [i];
                    ray.origin = decal.Transform.position + decal.Transform.forward * 0.02f;
                    ray.direction = -decal.Transform.forward;
                    if (!collider.Raycast (ray, out _, 0.1f))
                    {
                        attachedDecalList.RemoveAt (i);
                        decal.Return ();
                    }
                }
            }
        }

        public void ClearDecals ()
        {
            if (HasCachedDecals)
            {
                if (attachedDecalList.Count > 0)
                {
                    // Each decal is removed from the list before it is returned.
                    for (int i = attachedDecalList.Count - 1; i >= 0; i--)
                    {
                        DecalRenderer decal = attachedDecalList [i];
                        attachedDecalList.RemoveAt (i);
                        decal.Return ();
                    }
                }
                attachedDecalList.Clear ();
            }
        }

        #endregion

        #region Light Sources

        public void PlayLightSourceEvents (LightSourceEvent[] lightSourceEvents)
        {
            int cachedLength = lightSourceEvents.Length;
            if (cachedLength > 0)
            {
                for (int i = 0; i < cachedLength; i++)
                {
                    PlayLightSourceEvent (lightSourceEvents [i]);
                }
            }
        }

        public void PlayLightSourceEvent (LightSourceEvent lightSourceEvent)
        {
            // Events address the indexed lightSources array, not the single lightSource field;
            // out-of-range indices are ignored.
            if (TryGetLightSource (lightSourceEvent.LightIndex, out LightSource lightSource))
            {
                lightSource.PlayLightSourceEvent (lightSourceEvent);
            }
        }

        public bool TryGetLightSource (int lightSourceIndex, out LightSource lightSource)
        {
            int cachedLength = lightSources.Length;
            if (cachedLength > 0)
            {
                if (lightSourceIndex >= 0 && lightSourceIndex < cachedLength)
                {
                    lightSource = lightSources [lightSourceIndex];
                    // Returns the serialized entry as it is, so an empty slot comes back as true
                    // with a null light source.
                    return true;
                }
            }
            lightSource = null;
            return false;
        }

        #endregion

        #region Sound

        public void UpdateSoundRoom ()
        {
            // The room listener is refreshed first, so the sound sources update after it.
            if (roomListener)
            {
                roomListener.ForceUpdate ();
            }
            if (soundSources.Length > 0)
            {
                for (int i = 0; i < soundSources.Length; i++)
                {
                    soundSources [i].UpdateSoundRoom ();
                }
            }
        }

        public bool TryGetSoundChannel (int index, out EntitySoundChannel channel)
        {
            int cachedLength = soundChannels.Length;
            if (cachedLength > 0)
            {
                // Out-of-range indices give false and a null channel.
                if (index >= 0 && index < cachedLength)
                {
                    channel = soundChannels [index];
                    return true;
                }
            }
            channel = null;
            return false;
        }

        public bool TryGetSoundSource (int index, out SoundSource soundSource)
        {
            // A negative or too-large index gives false and plays nothing.
            if (soundSources.Length > 0 && index >= 0 && index < soundSources.Length)
            {
                soundSource = soundSources [index];
                return true;
            }
            soundSource = null;
            return false;
        }

        public void PlaySound (SoundAsset soundAsset)
        {
            // Sound source 0 is used by default.
            PlaySound (0, soundAsset);
        }

        public void PlaySound (int index, SoundAsset soundAsset)
        {
            if (TryGetSoundSource (index, out SoundSource soundSource))
            {
                soundSource.Play (soundAsset);
            }
        }

        public void PlaySound (SoundAsset soundAsset, GameObject instigator)
        {
            PlaySound (0, soundAsset, instigator);
        }

        public void PlaySound (int index, SoundAsset soundAsset, GameObject instigator)
        {
            if (TryGetSoundSource (index, out SoundSource soundSource))
            {
                soundSource.Play (soundAsset, instigator);
            }
        }

        public void StopSound ()
        {
            // Each source is stopped and then cleared.
            if (soundSources.Length > 0)
            {
                foreach (SoundSource soundSource in soundSources)
                {
                    soundSource.Stop ();
                    soundSource.Clear ();
                }
            }
        }

        #endregion

        #region Visibility

        /// <summary>
        /// Creates the info and a modifier built with (0, 1) once, and evaluates the visibility
        /// config at that moment. It returns true from then on.
        /// </summary>
        protected bool TryCacheVisibility ()
        {
            if (!HasCachedVisibilityData)
            {
                visibilityInfo = new VisibilityInfo ();
                visibilityModifier = new VisibilityModifier (0, 1);
                HasVisibilityConfig = config && config.VisibilityConfig;
                HasCachedVisibilityData = true;
            }
            return HasCachedVisibilityData;
        }

        /// <summary>
        /// Lighting comes from the first available source: probe lighting brightness, then the
        /// light source's brightness if lit or 0.25 if not, then the weather manager's ambient
        /// brightness. Exposure and motion start at 0, so only the modifier can raise them here.
        /// </summary>
        public virtual VisibilityInfo GetVisibility ()
        {
            TryCacheVisibility ();
            float lighting = GetBaseLightingVisibility ();
            float exposure = 0;
            float motion = 0;
            if (probeLighting)
            {
                lighting = probeLighting.Brightness;
            }
            else if (lightSource)
            {
                lighting = lightSource.IsLit ? lightSource.Brightness : 0.25f;
            }
            else
            {
                lighting = GameManager.WeatherManager.AmbientBrightness;
            }
            return CalculateVisibility (lighting, exposure, motion);
        }

        /// <summary>
        /// Each channel gets its additive term first and is then scaled. For example, lighting 0.5
        /// with an additive of 0.1 and a multiplier of 1.2 gives 0.72. The three channels are
        /// summed and clamped to 0..1, so a sum of 1.3 is stored as 1.
        /// </summary>
        protected VisibilityInfo CalculateVisibility (float lighting, float exposure, float motion)
        {
            lighting += visibilityModifier.lightAdditive;
            lighting *= visibilityModifier.lightMultiplier;

            exposure += visibilityModifier.exposureAdditive;
            exposure *= visibilityModifier.exposureMultiplier;

            motion += visibilityModifier.motionAdditive;
            motion *= visibilityModifier.motionMultiplier;

            float visibility = lighting + exposure + motion;
            visibility = Mathf.Clamp (visibility, 0, 1);

            // The unclamped per-channel values are stored next to the clamped total.
            visibilityInfo.lighting = lighting;
            visibilityInfo.exposure = exposure;
            visibilityInfo.motion = motion;
            visibilityInfo.value = visibility;

            return visibilityInfo;
        }

        public void SetVisibilityModifier (VisibilityModifier modifier)
        {
            // Replaces the modifier; the next volume change clears it and rebuilds it from the
            // volumes.
            visibilityModifier = modifier;
        }

        public void ClearVisibilityModifier ()
        {
            if (HasCachedVisibilityData)
            {
                visibilityModifier.Clear ();
            }
        }

        /// <summary>
        /// Does nothing until TryCacheVisibility has run. It rebuilds the modifier from scratch by
        /// applying every volume's modifier in list order, then passes the result to probe
        /// lighting.
        /// </summary>
        private void UpdateVisibilityModifier ()
        {
            if (HasCachedVisibilityData)
            {
                visibilityModifier.Clear ();
                if (HasCachedVisibilityVolumes)
                {
                    for (int i = visibilityVolumeList.Count, j = 0; j < i; j++)
                    {
                        visibilityModifier.Apply (visibilityVolumeList [j].Modifier);
                    }
                }
                if (probeLighting)
                {
                    probeLighting.SetLightingModifier (visibilityModifier);
                }
            }
        }

        /// <summary> Adds a Visibility Volume to the list. </summary>
        public virtual void AddVisibilityVolume (VisibilityVolume volume)
        {
            // A volume added twice is applied twice when the modifier is rebuilt.
            if (!HasCachedVisibilityVolumes)
            {
                visibilityVolumeList = new List<VisibilityVolume> ();
                HasCachedVisibilityVolumes = true;
            }
            visibilityVolumeList.Add (volume);
            UpdateVisibilityModifier ();
        }

        /// <summary> Sets a list of Visibility Volumes. This overwrites the list if it allready has one cached. </summary>
        public virtual void SetVisibilityVolumes (HashSet<VisibilityVolume> volumeHash)
        {
            if (!HasCachedVisibilityVolumes)
            {
                visibilityVolumeList = new List<VisibilityVolume> ();
                HasCachedVisibilityVolumes = true;
            }
            // The current list is replaced by the set's contents, so volumes missing from the set
            // stop affecting visibility.
            visibilityVolumeList.Clear ();
            if (volumeHash.Count > 0)
            {
                foreach (VisibilityVolume volume in volumeHash)
                {
                    visibilityVolumeList.Add (volume);
                }
            }
            UpdateVisibilityModifier ();
        }

        /// <summary> Removes a Visibility Volume from the list, if it exists in the list. </summary>
        public virtual void RemoveVisibilityVolume (VisibilityVolume volume)
        {
            if (HasCachedVisibilityVolumes)
            {
                // Only the first matching entry is removed, and the modifier is rebuilt without
                // it.
                visibilityVolumeList.Remove (volume);
                UpdateVisibilityModifier ();
            }
        }

        /// <summary> Clears the list of Visibility Volumes. </summary>
        public virtual void ClearVisibilityVolumes ()
        {
            if (HasCachedVisibilityVolumes)
            {
                // Clearing rebuilds the modifier with no volumes applied.
                visibilityVolumeList.Clear ();
                UpdateVisibilityModifier ();
            }
        }

        #endregion
    }
}
