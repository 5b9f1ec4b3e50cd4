/*
 * Animates a skinned model beyond its base class with timed blend-shape fades, per-bone aim IK,
 * bone attachments, a fading child-bone offset override and fitting of box colliders to the
 * skinned mesh bounds. OnInitialize caches the starting renderer, animator and collider state that
 * the Reset and restore methods return to. A blend shape change is recorded and wakes the model,
 * OnUpdate advances its timer and marks it dirty, and LateUpdate writes the weight. LateUpdate
 * then runs the override fade and finally the private UpdateBounds, which carries out the
 * ShouldRestoreBounds and ShouldUpdateBounds requests set elsewhere.
 */
using System;
using System.Collections.Generic;
using Elnevel.AI;
using Elnevel.Animation;
using Elnevel.Rendering;
using Elnevel.Utility;
using UnityEngine;

namespace Elnevel.Entity {
    public class EntitySkeletalModel : EntityAnimatedModel {
        [Serializable]
        public struct LayerWeight {
            public string name;
            public int index;
            [Range(0f, 1f)]
            public float weight;
        }

        [Serializable]
        public class IKEntry {
            public EntityBoneConfig bone;
            public AimIK aimIK;
        }
        
        [Header("Bones")]
        [SerializeField] protected EntityBoneRig boneRig;
        [SerializeField] IKEntry[] IK;
        /// <summary>
        /// Each attacher has Attach called once in OnInitialize.
        /// </summary>
        [SerializeField] EntityBoneAttacher[] attachers;
        
        /// <summary>
        /// Entry i supplies the starting target for renderer blend shape i; entries past the mesh's
        /// blend shape count are ignored, as are mesh shapes past this array's length.
        /// </summary>
        [Header("Shape Keys")]
        [SerializeField] protected ShapeKeyParams[] shapeKeys;
        
        [Header("Physics")]
        [SerializeField] BoxCollider baseCollider; // controller collider
        
        [Header("Layer Weights")]
        [SerializeField] LayerWeight[] layerWeights;
        
        [Header("Attachments")]
        [SerializeField] TransformRotate[] rotators;
        
        protected const float animTransitionTime = 0.1f;
        
        // Animation Optimization
        private bool shouldUpdateBounds;
        /// <summary>
        /// Set from outside and consumed by the private UpdateBounds on the next LateUpdate, which
        /// puts the hitbox and base collider back to the sizes cached in OnInitialize.
        /// </summary>
        private bool shouldRestoreBounds;
        /// <summary>
        /// Renderer updateWhenOffscreen as found at initialization; ResetOffscreenAnimation returns
        /// to it.
        /// </summary>
        private bool startAnimateOffscreen;
        /// <summary>
        /// True while a child-bone override is active or fading out; StartOverrideBoneChildOffset
        /// sets it and LateUpdate clears it when the fade timer runs out.
        /// </summary>
        private bool overrideBoneChildOffset;
        /// <summary>
        /// Fade-out state for the child-bone override: EndOverrideBoneChildOffset sets the flag,
        /// resets the timer and stores the duration, and LateUpdate adds GameManager.DeltaTime to
        /// the timer until it reaches the duration.
        /// </summary>
        private bool disableBoneOverride;
        private float disableBoneOverrideTimer;
        private float disableBoneOverrideDuration;
        
        private Mesh mesh;
        /// <summary>
        /// Box sizes captured in OnInitialize; the restore path of the private UpdateBounds copies
        /// them back.
        /// </summary>
        private Vector3 originalHitboxCenter;
        private Vector3 originalHitboxSize;
        private Vector3 originalColliderCenter;
        private Vector3 originalColliderSize;
        
        // Shape Keys
        private ShapeKeyData[] shapeKeyData;
        /// <summary>
        /// Animator culling mode from initialization, restored by ResetAnimationCullMode.
        /// </summary>
        private AnimatorCullingMode animationCullMode;
        
        // IK
        private HashSet<AimIK> activeIK; // updating IK
        /// <summary>
        /// Bone to AimIK lookup built from the IK array; like activeIK it exists only when that
        /// array has entries, which is why every lookup checks IK.Length first.
        /// </summary>
        private Dictionary<EntityBoneConfig, AimIK> IKDict;
        /// <summary>
        /// Bone whose AimIK's first child transform LateUpdate resets or fades while the override
        /// is on.
        /// </summary>
        private EntityBoneConfig overrideChildOfBone;
        
        // Physics
        private Dictionary<EntityBoneConfig, PhysicsListener> physicsBoneDict;
        
        public bool OverrideBoneChildOffset => overrideBoneChildOffset;
        public bool ShouldUpdateBounds {
            get => shouldUpdateBounds;
            set => shouldUpdateBounds = value;
        }

        public bool ShouldRestoreBounds {
            get => shouldRestoreBounds;
            set => shouldRestoreBounds = value;
        }

        public TransformRotate[] Rotators => rotators;

        /// <summary>
        /// Number of shape keys driven: the smaller of the mesh's blend shape count and the
        /// shapeKeys length. It stays zero when there is no skinned renderer, which turns off every
        /// blend-shape path.
        /// </summary>
        public int BlendShapeCount { get; set; }
        public ShapeKeyData[] BlendShapeData => shapeKeyData;

        protected override void OnInitialize() {
            base.OnInitialize();

            if (skinnedMeshRenderer) {
                startAnimateOffscreen = skinnedMeshRenderer.updateWhenOffscreen;
                // The shared mesh supplies the blend shape count; for example 12 mesh shapes and 8
                // shapeKeys entries give BlendShapeCount 8.
                mesh = skinnedMeshRenderer.sharedMesh;

                // clamp num of blend shapes using max count
                BlendShapeCount =
                    Mathf.Min(mesh.blendShapeCount, shapeKeys != null ? shapeKeys.Length : 0);
            }

            if (animator) {
                animationCullMode = animator.cullingMode;

                // layerWeights is read without a null check, so it must be assigned whenever an
                // animator is present.
                if (layerWeights.Length > 0) {
                    for (int i = 0; i < layerWeights.Length; i++) {
                        animator.SetLayerWeight(
                            layerWeights[i].index, 
                            Mathf.Clamp(layerWeights[i].weight, 0f, 1f));
                    }
                }
            }
            
            if (BlendShapeCount > 0) {
                shapeKeyData = new ShapeKeyData[BlendShapeCount];

                for (int i = 0; i < BlendShapeCount; i++) {
                    // Renderer weights run 0..100 while ShapeKeyData values run 0..1; Mathf.Lerp
                    // clamps its factor, so a weight of 40 gives 0.4 and a weight of 150 gives 1.
                    float currentWeight = skinnedMeshRenderer.GetBlendShapeWeight(i);

                    // Marked dirty so the first LateUpdate pushes each initial target to the
                    // renderer.
                    shapeKeyData[i] = new ShapeKeyData() {
                        lastValue = Mathf.Lerp(0f, 1f, currentWeight / 100f),
                        targetValue = shapeKeys[i].BlendValue,
                        isDirty = true
                    };
                }
            }
            
            // IK and attachers are read without a null check; IKDict and activeIK stay null when
            // IK is empty, so the IK methods below test IK.Length before touching them.
            if (IK.Length > 0) {
                activeIK = new HashSet<AimIK>();
                IKDict = new Dictionary<EntityBoneConfig, AimIK>();

                foreach (IKEntry ik in IK) {
                    IKDict[ik.bone] = ik.aimIK;
                }
            }

            if (attachers.Length > 0) {
                foreach (var attacher in attachers) {
                    attacher.Attach();
                }
            }

            // Only a BoxCollider hitbox has its original center and size cached; other hitbox
            // types are never resized by this class.
            if (hitbox) {
                if (hitbox is BoxCollider hitBox) {
                    originalHitboxCenter = hitBox.center;
                    originalHitboxSize = hitBox.size;
                }
            }

            if (baseCollider) {
                originalColliderCenter = baseCollider.center;
                originalColliderSize = baseCollider.size;
            }
        }

        /// <summary>
        /// Forces animator updates while the child-bone override is active or fading, since
        /// LateUpdate works on the posed child transform then; otherwise the base class decides.
        /// </summary>
        protected override bool ShouldUpdateAnimator() {
            // disable override or this mode with a child override bone
            if (disableBoneOverride || (overrideBoneChildOffset && overrideChildOfBone)) 
                return true;
            
            // check if model visible
            return base.ShouldUpdateAnimator();
        }

        protected override void OnUpdate(float deltaTime) {
            // we shouldn't have to queue our shape keys updates but unity have SkinnedMeshRenderer updates
            // after LateUpdate calls, resulting in the current frame not showing shape key updates (common culprit
            // with animated eyes)
            if (BlendShapeCount > 0) {
                for (int i = 0; i < BlendShapeCount; i++) {
                    var shapeKey = shapeKeyData[i];
                    
                    // Only timed fades advance here; a key with time 0 is written once by
                    // LateUpdate and then left alone.
                    if (shapeKey.time > 0f) {
                        // timer can pass time by up to one deltaTime: with time 0.5, timer 0.45
                        // and deltaTime 0.1 it becomes 0.55, LateUpdate's clamped Lerp treats that
                        // as 1, and the next frame sets it back to 0.5.
                        if (shapeKey.timer < shapeKey.time) {
                            shapeKey.timer += deltaTime;
                        }
                        else {
                            shapeKey.timer = shapeKey.time;
                        }
                        
                        // A timed key is marked dirty every frame, including after the timer has
                        // reached time, so LateUpdate keeps rewriting its final weight.
                        shapeKey.isDirty = true;
                        // The updated entry is stored back into the array so LateUpdate and
                        // ShouldSleep see it.
                        shapeKeyData[i] = shapeKey;
                    }
                }
            }
            
            base.OnUpdate(deltaTime);
        }

        /// <summary>
        /// A model with any dirty shape key stays awake, because LateUpdate must still write those
        /// weights to the renderer.
        /// </summary>
        protected override bool ShouldSleep() {
            // only allow rendering for one frame if we update blend shapes
            if (ShouldUpdateBlendShapes()) 
                return false;
            
            return base.ShouldSleep();
        }

        // Using LateUpdate so animations and constraints are fully evaluated
        public void LateUpdate() {
            // Blend Shape Animations
            if (BlendShapeCount > 0) {
                for (int i = 0; i < BlendShapeCount; i++) {
                    var shapeKey = shapeKeyData[i];

                    if (shapeKey.isDirty) {
                        float shapeKeyValue;
                        
                        if (shapeKey.time > 0f) {
                            // Fade progress is timer over time: lastValue 0.2, targetValue 0.8,
                            // timer 0.25 and time 0.5 give 0.5, which becomes a renderer weight of
                            // 50 below.
                            shapeKeyValue = Mathf.Lerp(shapeKey.lastValue, shapeKey.targetValue, shapeKey.timer / shapeKey.time);
                        } else {
                            shapeKeyValue = shapeKey.targetValue;
                        }
                        
                        // Maps 0..1 to the renderer's 0..100 scale; Lerp clamps, so a target above
                        // 1 writes 100 and one below 0 writes 0.
                        shapeKeyValue = Mathf.Lerp(0f, 100f, shapeKeyValue);
                        skinnedMeshRenderer.SetBlendShapeWeight(i, shapeKeyValue);
                        // Clearing the flag lets ShouldSleep allow sleep once no fade is pending.
                        shapeKey.isDirty = false;
                        shapeKeyData[i] = shapeKey;
                    }
                }
            }
            
            // Bone Overrides
            bool allowChildOverride = overrideBoneChildOffset && overrideChildOfBone;
            
            // During the fade-out the child transform is pulled toward zero offset by a factor
            // that starts near 1 and drops to 0: with duration 0.5 and timer 0.1 the factor is
            // 0.8, so it moves 80% of the way to zero that frame.
            if (disableBoneOverride) {
                disableBoneOverrideTimer += GameManager.DeltaTime;

                if (allowChildOverride) {
                    ScaleTransformOffsetByBone(
                        overrideChildOfBone,
                        Mathf.Clamp01(1f - (disableBoneOverrideTimer / disableBoneOverrideDuration))
                    );
                }
                
                // A delay of 0 ends the override on the first LateUpdate after
                // EndOverrideBoneChildOffset, since the timer is already at or past 0.
                if (disableBoneOverrideTimer >= disableBoneOverrideDuration) {
                    overrideBoneChildOffset = false;
                    overrideChildOfBone = null;
                    disableBoneOverride = false;
                }
            }
            else if (allowChildOverride) {
                // While the override is on and not fading, the AimIK child transform is reset to
                // zero position and identity rotation every frame.
                ClearTransformOffsetByBone(overrideChildOfBone);
            }
            
            // Runs last so the bounds requests work on the pose that animation, IK and the
            // override produced this frame.
            UpdateBounds();
        }
        
        /// <summary>
        /// Fits the selected boxes to the current skinned pose and returns a bounds whose center is
        /// the mesh bounds center pushed through the root transform, with the mesh bounds size.
        /// None or a missing renderer returns GetBounds() untouched.
        /// </summary>
        public override Bounds UpdateBounds(EntityModelBoundsFlags boundsFlags) {
            if(boundsFlags == EntityModelBoundsFlags.None)
                return GetBounds();
            
            if (skinnedMeshRenderer == null)
                return GetBounds();
            
            // Make sure this model is initialized
            TryInitialize();
            
            // When the Renderer flag is set this value is replaced below by the renderer's bounds,
            // so the collider, hitbox and selection boxes are fitted to whichever bounds was read
            // last.
            Bounds bounds = skinnedMeshRenderer.CalculateSkinnedMeshBounds(); // world space
            Vector3 worldCenter = tr.TransformPoint(bounds.center);
            Vector3 worldSize = bounds.size;
            
            bool renderFlag = skinnedMeshRenderer.updateWhenOffscreen;
            // updateWhenOffscreen is forced on for the whole fit and put back to its earlier value
            // before returning.
            skinnedMeshRenderer.updateWhenOffscreen = true;
            
            // Update renderer bounds
            if ((boundsFlags & EntityModelBoundsFlags.Renderer) != 0) {
                // Writes localBounds back unchanged and then reads the world-space bounds, which
                // becomes the source for the boxes below.
                Bounds local = skinnedMeshRenderer.localBounds;
                skinnedMeshRenderer.localBounds = local;
                bounds = skinnedMeshRenderer.bounds;
            }
            
            // Update Physics Collider
            if ((boundsFlags & EntityModelBoundsFlags.Collider) != 0) {
                // Flags combine bitwise: Collider | Hitbox fits both boxes to the same bounds in
                // one call.
                if (collider) {
                    if (collider is BoxCollider box) {
                        // Each box takes the bounds center converted into its own transform's
                        // local space, while size is copied in world units without undoing that
                        // transform's scale.
                        box.center = box.transform.InverseTransformPoint(bounds.center);
                        box.size = bounds.size;
                    }
                }
            }
            
            // Update Physics Hitbox
            if ((boundsFlags & EntityModelBoundsFlags.Hitbox) != 0) {
                if (hitbox) {
                    if (hitbox is BoxCollider box) {
                        box.center = hitbox.transform.InverseTransformPoint(bounds.center);
                        box.size = bounds.size;
                    }
                }
            }
            
            // Update Interaction
            if ((boundsFlags & EntityModelBoundsFlags.Selection) != 0) {
                // The selection box comes from Interaction.Hitbox and is fitted like the others
                // whenever an Interaction is present.
                if (Interaction) {
                    var box = Interaction.Hitbox;
                    box.center = box.transform.InverseTransformPoint(bounds.center);
                    box.size = bounds.size;
                }
            }
            
            skinnedMeshRenderer.updateWhenOffscreen = renderFlag;
            
            // The returned bounds uses the center and size computed before any flag step, even if
            // the Renderer step replaced bounds.
            bounds.center = worldCenter;
            bounds.size = worldSize;
            
            return bounds;
        }
        
        /// <summary>
        /// Send to next LateUpdate so we know we have an updated pose, to keep the hitbox and renderer in sync
        /// </summary>
        private void UpdateBounds() {
            TryInitialize();
            
            // Restore runs before the update, so when both flags are set the restored sizes are
            // overwritten within the same call.
            if (ShouldRestoreBounds) {
                ShouldRestoreBounds = false;

                // Hit box can be changed without running the bounds update
                if (hitbox is BoxCollider hitBox) {
                    hitBox.center = originalHitboxCenter;
                    hitBox.size = originalHitboxSize;
                }
                
                // Restore physics collider to controller bounds
                if (baseCollider) {
                    baseCollider.center = originalColliderCenter;
                    baseCollider.size = originalColliderSize;
                }
            }

            if (ShouldUpdateBounds) {
                // Each request flag is cleared as soon as it is handled, so one request produces
                // one fit.
                ShouldUpdateBounds = false;
                
                // The fit uses the SkinnedMeshRenderer of oi.Model, not this model's renderer, and
                // is skipped unless that model is an AIModel.
                if (oi.Model) {
                    if (!(oi.Model is AIModel owner))
                        return;

                    var skinnedMesh = owner.SkinnedMeshRenderer;
                    skinnedMesh.updateWhenOffscreen = true;
                    
                    Bounds bounds = skinnedMesh.CalculateSkinnedMeshBounds(); // world space

                    Vector3 worldSize = bounds.size;
                    Vector3 worldCenter = bounds.center;
                    Vector3 scale = skinnedMesh.rootBone.lossyScale;
                    
                    // apply inverse world space scaling
                    worldSize.x /= scale.x;
                    // Sizes and centers are divided by the root bone's lossy scale: scale (2,2,2),
                    // center (4,6,8) and size (2,4,6) give (2,3,4) and (1,2,3).
                    worldSize.y /= scale.y;
                    worldSize.z /= scale.z;
                    worldCenter.x /= scale.x;
                    worldCenter.y /= scale.y;
                    // localBounds then swaps y and z and negates x, so the (2,3,4) center becomes
                    // (-2,4,3) and the (1,2,3) size becomes (1,3,2).
                    worldCenter.z /= scale.z;

                    // calculate the local space bounds offset
                    skinnedMesh.localBounds = new Bounds(
                        new Vector3(-worldCenter.x, worldCenter.z, worldCenter.y),
                        new Vector3(worldSize.x, worldSize.z, worldSize.y));
                    
                    // Offscreen updating is left off afterwards whatever its earlier value, so
                    // culling uses the localBounds just written.
                    skinnedMesh.updateWhenOffscreen = false;
                    
                    // These undo the division, so the boxes get the calculated mesh bounds center
                    // and size, (4,6,8) and (2,4,6) in the example above, assigned as local
                    // values.
                    Vector3 localCenter = new Vector3(worldCenter.x * scale.x, worldCenter.y * scale.y, worldCenter.z * scale.z);
                    Vector3 localSize = new Vector3(worldSize.x * scale.x, worldSize.y * scale.y, worldSize.z * scale.z);
                    
                    // update hitbox
                    if (hitbox is BoxCollider hitBox) {
                        hitBox.center = localCenter;
                        hitBox.size = localSize;
                    }

                    // update physics collider
                    if (baseCollider) {
                        baseCollider.center = localCenter;
                        baseCollider.size = localSize;
                    }
                }
            }
        }

        /// <summary>
        /// Without an animator nothing happens; without an override controller the Lip Sync state
        /// still plays, but with whatever clip it already holds.
        /// </summary>
        public void PlayLipSyncAnimation(AnimationClip lipSyncClip) {
            if (Animator == null)
                return;
            
            var overrideController = Animator.runtimeAnimatorController as AnimatorOverrideController;
            
            if (overrideController != null) {
                // Replaces the clip that the controller maps to the Speak name before the state
                // starts.
                overrideController[speakAnimTag] = lipSyncClip;
            }
            
            PlayAnimation(lipSyncAnimId);
        }

        /// <summary>
        /// Automatically update rendering when offscreen to allow smooth animation updates
        /// in the event we are not seeing shape key updates on the first frame of the animation
        /// - use sparingly only when there is an active animation change animation updates
        ///   will not resolve a few frames later
        /// </summary>
        public void SetOffscreenAnimation(bool animateOffscreen) {
            TryInitialize();
            skinnedMeshRenderer.updateWhenOffscreen = animateOffscreen;
        }

        /// <summary>
        /// TryInitialize first ensures startAnimateOffscreen has been captured, so reset returns to
        /// the renderer's value at initialization.
        /// </summary>
        public void ResetOffscreenAnimation() {
            TryInitialize();
            skinnedMeshRenderer.updateWhenOffscreen = startAnimateOffscreen;
        }

        public void SetAnimationCullMode(AnimatorCullingMode cullMode) {
            TryInitialize();
            animator.cullingMode = cullMode;
        }

        /// <summary>
        /// As with the offscreen reset, TryInitialize makes sure the culling mode from
        /// initialization has been cached before it is restored.
        /// </summary>
        public void ResetAnimationCullMode() {
            TryInitialize();
            animator.cullingMode = animationCullMode;
        }

        public override void SetHitboxToBounds() {
            if (hitbox is BoxCollider box) {
                // The center is moved into the box's local space and the size is copied in world
                // units, the same conversion UpdateBounds uses for its Hitbox flag.
                Bounds bounds = skinnedMeshRenderer.CalculateSkinnedMeshBounds(); // world space

                Vector3 worldCenter = tr.TransformPoint(bounds.center);
            
                box.center = box.transform.InverseTransformPoint(bounds.center);
                box.size = bounds.size;
            }
        }

        /// <summary>
        /// This fetches and CACHES a bone by name. It is strongly recommended
        /// that you don't call this unless you at least have an Initialized model
        /// </summary>
        /// <param name="boneConfig">Bone name config</param>
        /// <returns></returns>
        public Transform GetBone(EntityBoneConfig boneConfig) {
            // Delegates to boneRig without calling TryInitialize first.
            return boneRig.GetBone(boneConfig);
        }

        public bool TryGetBone(EntityBoneConfig boneConfig, out Transform transform) {
            return boneRig.TryGetBone(boneConfig, out transform);
        }

        public bool TryGetBone(string boneId, out Transform transform) {
            return boneRig.TryGetBone(boneId, out transform);
        }

        public Transform GetBone(EntityBoneFlags boneFlag) {
            return boneRig.GetBone(boneFlag);
        }
        
        public bool TryGetBone(EntityBoneFlags boneFlag, out Transform bone) {
            TryInitialize();
            
            // Failure, including a missing rig, returns false and hands back the model root, so
            // callers can still use the out value as a fallback position.
            if (boneRig && boneRig.TryGetBone(boneFlag, out bone)) {
                return true;
            }
            
            bone = tr; // Set to root
            return false;
        }

        public void AttachToBone(Transform target, EntityBoneAttachParams attachment) {
            // Unpacks the attachment parameters into the full overload.
            AttachToBone(target, attachment.TargetBone, attachment.Snap, attachment.PositionOffset, attachment.RotationOffset, attachment.Parented, attachment.IgnoreScale);
        }

        public void AttachToBone(Transform target, EntityBoneConfig boneConfig) {
            // Parents and snaps to the bone with zero offset and identity rotation.
            AttachToBone(target, boneConfig, true);
        }

        public void AttachToBone(Transform target, EntityBoneConfig boneConfig, bool parented) {
            AttachToBone(target, boneConfig, true, Vector3.zero, Quaternion.identity, parented, false);
        }

        public void AttachToBone(Transform target, EntityBoneConfig boneConfig, bool snap, Vector3 positionOffset, Quaternion rotationOffset, bool parented, bool ignoreScale) {
            TryInitialize();

            // If the bone is not found nothing changes and the target is not added to attachments.
            if (TryGetBone(boneConfig, out var attachTarget)) {
                // Set parent so following transforms follow bone
                if (parented) {
                    // Parenting keeps the target's world pose at that moment; ignoreScale picks
                    // SetParentUnscaled instead of SetParent.
                    if (ignoreScale) {
                        target.SetParentUnscaled(attachTarget, true);
                    }
                    else {
                        target.SetParent(attachTarget, true);
                    }
                }
                
                // Snap to current position if needed
                if (snap) {
                    // Snapping runs after parenting, so the offsets are relative to the bone; if
                    // not parented they are relative to the target's existing parent.
                    target.localPosition = positionOffset;
                    target.localRotation = rotationOffset;
                }
                
                // Ensure we have attachment data component
                if (!HasAttachments) {
                    // The attachments container is created on the first successful attach.
                    CreateAttachmentData();
                }
                
                // pass to local transform component to update attachment transform position on model update
                attachments.Add(target);
            }
        }

        public void AttachToBone(Transform target, string boneId, bool snap, Vector3 positionOffset, Quaternion rotationOffset, bool parented) {
            TryInitialize();

            if (TryGetBone(boneId, out var attachTarget)) {
                // Set parent so following transforms follow bone
                if (parented) {
                    // This overload keeps world pose on parenting and has no ignoreScale option.
                    target.SetParent(attachTarget);
                }
                
                // Snap to current position if needed
                if (snap) {
                    target.localPosition = positionOffset;
                    target.localRotation = rotationOffset;
                }
                
                // Ensure we have attachment data component
                if (!HasAttachments) {
                    CreateAttachmentData();
                }
                
                // pass to local transform component to update attachment transform position on model update
                attachments.Add(target);
            }
        }

        public Vector3 GetBonePoint(EntityBoneAttachParams attachment) {
            TryInitialize();

            if (TryGetBone(attachment.TargetBone, out Transform bone)) {
                // The offset is in the bone's local space; when the bone is missing the root
                // position is returned without the offset.
                return bone.TransformPoint(attachment.PositionOffset);
            }

            return tr.position;
        }
        
        protected override void AddPhysicsListener(EntityBoneConfig boneConfig, PhysicsListener listener) {
            base.AddPhysicsListener(boneConfig, listener);
            
            // The dictionary is created once, on the first bone listener, and the Bone cache flag
            // records that it exists; a second listener for the same bone replaces the first.
            if (!HasCachedPhysicsFlags(EntityModelPhysicsCacheFlags.Bone)) {
                physicsBoneDict = new Dictionary<EntityBoneConfig, PhysicsListener>();
                PhysicsCacheFlags |= EntityModelPhysicsCacheFlags.Bone;
            }

            if (physicsBoneDict.ContainsKey(boneConfig)) {
                physicsBoneDict[boneConfig] = listener;
                return;
            }
            
            physicsBoneDict.Add(boneConfig, listener);
        }
        
        /// <summary>
        /// Fetch the physics listener for this model - can fetch physics listener for any
        /// body part if needed
        /// </summary>
        /// <param name="listener"></param>
        /// <returns></returns>
        public override bool TryGetPhysicsListener(EntityBoneConfig boneConfig, out PhysicsListener listener) {
            // on first bone optimization
            if (PhysicsModelCount > 0 && HasCachedPhysicsFlags(EntityModelPhysicsCacheFlags.Bone)) {
                // Both a nonzero PhysicsModelCount and the Bone cache flag are required; otherwise
                // the lookup reports no listener.
                return physicsBoneDict.TryGetValue(boneConfig, out listener);
            }
            
            listener = null;
            return false;
        }

        /// <summary>
        /// Manually allow the model to update IK aiming when visible rather than
        /// using default setting
        /// </summary>
        /// <param name="allowAutoUpdate">Allow IK updates</param>
        public void SetIKAimAutoUpdate(bool allowAutoUpdate) {
            // Applies to every configured AimIK, whether or not it is in activeIK.
            if (IK.Length > 0) {
                foreach (IKEntry entry in IK) {
                    entry.aimIK.SetAutoUpdate(allowAutoUpdate);
                }
            }
        }
        
        public void SetIKAimAutoUpdate(EntityBoneConfig boneTarget, bool allowAutoUpdate) {
            var aimIK = GetAimIK(boneTarget);

            if (aimIK)
                aimIK.SetAutoUpdate(allowAutoUpdate);
        }

        /// <summary>
        /// Aim the IK of the target bone at a world position
        /// </summary>
        /// <param name="IKParams">Target bone, aim offsets and blend time</param>
        /// <param name="target">The position to aim at</param>
        public void SetIKAimTarget(AimIKParams IKParams, Vector3 target) {
            var aimIK = GetAimIK(IKParams.BoneTarget);

            if (aimIK) {
                aimIK.SetAimTarget(target, IKParams.AimOffset, IKParams.AimTargetOffset, IKParams.BlendTime);
                // activeIK is a set, so aiming the same bone again adds no second entry;
                // ClearIK(float) uses this set to know what to blend out.
                activeIK.Add(aimIK);
            }
        }
        
        public void SetIKTarget(AimIKParams IKParams, TargetInfo target) {
            var aimIK = GetAimIK(IKParams.BoneTarget);

            if (aimIK) {
                if (IKParams.ClearTarget) {
                    // if we killed this target we need to blend slowly to prevent snapping
                    aimIK.ClearTarget(IKParams.BlendTime);
                    // Removed right away even though the blend-out continues inside the AimIK.
                    activeIK.Remove(aimIK);
                    return;
                }
                
                aimIK.SetTarget(target, IKParams.AimOffset, IKParams.AimTargetOffset, IKParams.BlendTime);
                activeIK.Add(aimIK);
            }
        }

        public void UpdateIK(EntityBoneConfig boneTarget, float deltaTime) {
            var aimIK = GetAimIK(boneTarget);

            // Steps one AimIK by deltaTime; bones without an entry are ignored.
            if (aimIK)
                aimIK.UpdateAim(deltaTime);
        }
        
        public void UpdateIKTarget(AimIKParams IKParams, TargetInfo target) {
            var aimIK = GetAimIK(IKParams.BoneTarget);

            if(aimIK)
                aimIK.UpdateTarget(target);
        }

        public void ClearIKAimTarget(EntityBoneConfig bone) {
            var aimIK = GetAimIK(bone);

            if (aimIK) {
                // Clear is the immediate variant; the overload below blends out over blendTime.
                aimIK.Clear();
                activeIK.Remove(aimIK);
            }
        }

        public void ClearIKAimTarget(EntityBoneConfig bone, float blendTime) {
            var aimIK = GetAimIK(bone);

            if (aimIK) {
                aimIK.ClearTarget(blendTime);
                activeIK.Remove(aimIK);
            }
        }

        public void ClearIK() {
            if (IK.Length > 0) {
                // Hard-clears every configured AimIK, active or not, then empties the active set.
                foreach (var entry in IK) {
                    entry.aimIK.Clear();
                }
                
                activeIK.Clear();
            }
        }

        public void ClearIK(float blendTime) {
            // Only AimIKs currently in activeIK are blended out; the set is emptied after the
            // loop, not during it.
            if (IK.Length > 0 && activeIK.Count > 0) {
                foreach (var ik in activeIK) {
                    ik.ClearTarget(blendTime);
                }
                
                activeIK.Clear();
            }
        }

        public void ClearIK(AimIKParams IKParams) {
            var aimIK = GetAimIK(IKParams.BoneTarget);

            if (aimIK) {
                aimIK.ClearTarget(IKParams.BlendTime);
                activeIK.Remove(aimIK);
            }
        }

        private AimIK GetAimIK(EntityBoneConfig bone) {
            AimIK aimIK;
            
            // IK.Length is checked before IKDict is used because IKDict is null when no IK entries
            // exist; a null or unknown bone returns null.
            if(IK.Length > 0 && bone != null && IKDict.TryGetValue(bone, out aimIK))
                return aimIK;

            return null;
        }
        public Transform GetAimIKChildTransform(EntityBoneConfig bone, int index) {
            AimIK aimIK;
            
            // this transform may not exist but it gets arround needing to create a prefab of this transform
            if (IK.Length > 0 && bone != null && IKDict.TryGetValue(bone, out aimIK) && aimIK.transform.childCount > 0) {
                // The ByBone helpers below read index 0.
                return aimIK.transform.GetChild(index);
            }

            return null;
        }

        public void ClearTransformOffset(Transform transform) {
            if (transform) {
                // Zero position and identity rotation remove any offset from the parent bone.
                transform.localPosition = Vector3.zero;
                transform.localRotation = Quaternion.identity;
            }
        }
        
        public void ClearTransformOffsetByBone(EntityBoneConfig bone) {
            Transform transform = GetAimIKChildTransform(bone, 0);
            ClearTransformOffset(transform);
        }
        
        public void ScaleTransformOffset(Transform transform, float scale) {
            if (transform) {
                // scale is the lerp factor toward zero offset: 1 resets fully, 0 leaves the
                // transform unchanged, 0.5 halves the position offset.
                transform.localPosition = Vector3.Lerp(transform.localPosition, Vector3.zero, scale);
                transform.localRotation = Quaternion.Lerp(transform.localRotation, Quaternion.identity, scale);
            }
        }
        
        public void ScaleTransformOffsetByBone(EntityBoneConfig bone, float scale) {
            Transform transform = GetAimIKChildTransform(bone, 0);
            ScaleTransformOffset(transform, scale);
        }
        
        /// <summary>
        /// Like IK we can override a child bone position so we can control this
        /// bone like an IK with the main mesh
        /// </summary>
        /// <param name="overrideBone"></param>
        public void StartOverrideBoneChildOffset(EntityBoneConfig overrideBone) {
            // Starting cancels any pending fade-out, so an override ended with a delay can be
            // resumed before the delay elapses.
            overrideBoneChildOffset = true;
            overrideChildOfBone = overrideBone;
            disableBoneOverride = false;
        }

        public void EndOverrideBoneChildOffset(float delay = 0f) {
            // Negative delays become 0; the bone and flag stay set until LateUpdate finishes the
            // fade.
            delay = Mathf.Max(delay, 0f);
            disableBoneOverride = true;
            disableBoneOverrideTimer = 0f;
            disableBoneOverrideDuration = delay;
        }

        protected bool ShouldUpdateBlendShapes() {
            // Returns true as soon as one key is dirty; ShouldSleep uses it to keep the model
            // awake.
            if (BlendShapeCount > 0) {
                for (int i = 0; i < BlendShapeCount; i++) {
                    if (shapeKeyData[i].isDirty) {
                        return true;
                    }
                }
            }
            
            return false;
        }
        
        public void SetBlendShape(int index, float value) {
            SetBlendShape(index, value, 0f);
        }
        
        public void SetBlendShape(int index, float value, float duration) {
            // Out-of-range indices, including any index when no shape keys are driven, are
            // ignored.
            if (BlendShapeCount > 0 && index >= 0 && index < BlendShapeCount) {
                float current = skinnedMeshRenderer.GetBlendShapeWeight(index) / 100f;
                var shapeKey = shapeKeyData[index];
                
                // The fade starts from the weight currently on the renderer, so a new call
                // mid-fade continues from where the previous one had reached rather than from its
                // start.
                shapeKey.lastValue = Mathf.Lerp(0f, 1f, current);
                shapeKey.targetValue = value;
                shapeKey.timer = 0f;
                // duration 0 makes LateUpdate write value directly; a positive duration fades over
                // that much deltaTime accumulated by OnUpdate.
                shapeKey.time = duration;
                shapeKey.isDirty = true;
                shapeKeyData[index] = shapeKey;
                // Wake keeps the model from sleeping before LateUpdate writes the new weight.
                Wake();
            }
        }

        public void SetBlendShapeData(ShapeKeyData[] shapeKeys, float duration) {
            if (BlendShapeCount > 0) {
                // Only the overlapping range is copied: a 5-entry source into 8 driven keys
                // changes keys 0..4 and leaves 5..7 alone.
                int max = Mathf.Min(BlendShapeCount, shapeKeys.Length);
                
                for (int i = 0; i < max; i++) {
                    float current = skinnedMeshRenderer.GetBlendShapeWeight(i) / 100f;
                    var shapeKey = shapeKeyData[i];
                    shapeKey.lastValue = Mathf.Lerp(0f, 1f, current);
                    // Only targetValue is read from the source; each fade starts from this
                    // renderer's current weight and uses the shared duration.
                    shapeKey.targetValue = shapeKeys[i].targetValue;
                    shapeKey.timer = 0f;
                    shapeKey.time = duration;
                    shapeKey.isDirty = true;
                    shapeKeyData[i] = shapeKey;
                }
                
                Wake();
            }
        }

        public void TransferBlendShapeData(EntitySkeletalModel skeletalModel, float duration) {
            TryInitialize();

            if (BlendShapeCount > 0) {
                // Passes this model's targets, so the receiver fades toward where this model is
                // heading, not toward the weight shown right now.
                skeletalModel.SetBlendShapeData(BlendShapeData, duration);
            }
        }

        public override bool TryGetOrCreateFX(EntityModelFX modelFX, out VFX.VFXSystem fxSystem) {
            var attachTrans = tr;
            var attachTransform = modelFX.Attachment;
            var ignoreScale = attachTransform.IgnoreScale;
            
            // The bone is looked up only when Snap is set and a TargetBone is given; otherwise
            // attachTrans stays the model root and offsets apply to it.
            var snap = attachTransform.Snap && attachTransform.TargetBone ? 
                TryGetBone(attachTransform.TargetBone, out attachTrans) : 
                false;
            
            var positionOffset = attachTransform.PositionOffset;
            
            // IgnoreScale selects an unscaled point transform; a null attachTrans falls back to
            // the root position without the offset.
            var position = attachTrans != null ? 
                attachTransform.IgnoreScale ? attachTrans.TransformPointUnscaled(positionOffset) : attachTrans.TransformPoint(positionOffset) : 
                tr.position;
            
            var rotationOffset = attachTransform.RotationOffset;
            // The rotation offset is applied on top of the chosen transform's rotation, or the
            // root's when attachTrans is null.
            var rotation = attachTrans != null ? attachTrans.rotation * rotationOffset : tr.rotation * rotationOffset;
            
            // The effect is parented to the chosen transform only when Parented is set; otherwise
            // it goes under GameObjectGenerator.DynamicTransform.
            var parented = attachTrans && attachTransform.Parented ? attachTrans : GameObjectGenerator.DynamicTransform;
            
            return TryGetOrCreateFX(modelFX, position, rotation, parented, ignoreScale, out fxSystem);
        }

        private static string speakAnimTag = "Speak";
        /// <summary>
        /// The lip sync state hash is computed once and shared by all instances.
        /// </summary>
        private static int lipSyncAnimId = Animator.StringToHash("Lip Sync");
    }
}
