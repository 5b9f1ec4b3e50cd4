/*
 * Turns a transform (or an optional target bone) toward a target point every LateUpdate, and can
 * blend from the previous rotation over a given time. Setter methods record a start value and an
 * end value for the rotation, the rotation offset and the target position offset. They also reset
 * one shared blendTimer and set bits in blendFlags, and UpdateAim then interpolates each flagged
 * channel by blendTimer / blendTime. With an AimConstraint assigned, only the constraint's weight
 * is blended and the rotation is not written directly. With constrained set, the resulting local
 * Euler angles are clamped around the start pose. OnInitialize must run first, because it resolves
 * aimTransform, parentTr and the rest rotation that every later step relies on.
 */
using Elnevel.Entity;
using UnityEngine;
using UnityEngine.Animations;

namespace Elnevel.Animation
{
    public class AimIK : GameLoopComponent
    {
        /// <summary>
        /// Bits recording which channels UpdateAim lerps. A channel whose bit is clear jumps
        /// straight to its target value.
        /// </summary>
        public enum BlendFlags
        {
            None = 0,
            Rotation = 1 << 0,
            RotationOffset = 1 << 1,
            TargetPositionOffset = 1 << 2,
            All = Rotation | RotationOffset | TargetPositionOffset,
        }

        [SerializeField] 
        private Transform aimTransform;
        [SerializeField]
        private Vector3 aimTargetOffset;

        [SerializeField]
        private EntitySkeletalModel skeletalModel;
        [SerializeField]
        private EntityBoneConfig aimBone;

        [SerializeField]
        private AimConstraint aimConstraint;
        [SerializeField]
        private Transform aimTarget;

        [Header("Constraints")]
        [SerializeField] 
        private bool constrained;
        /// <summary>
        /// Per-axis limits in degrees for how far the local rotation may turn away from the start
        /// pose. The defaults of ±180 leave every axis unclamped.
        /// </summary>
        [SerializeField] 
        private Vector3 rotationConstraintMin = new Vector3(-180, -180, -180);
        [SerializeField] 
        private Vector3 rotationConstraintMax = new Vector3(180, 180, 180);

        [Tooltip("Determines the reference 'pivot' position for this AimIK. If defined, " +
            "the direction to the IK target will be (targetPos - optionalPivot.pos) instead of (targetPos - transform.pos).")]
        [SerializeField]
        private Transform optionalPivot;
        /// <summary>
        /// When assigned, rotations are written to this bone and read back from it instead of
        /// aimTransform, and its local rotation becomes the rest pose.
        /// </summary>
        [SerializeField]
        private Transform optionalTargetBone;

        public bool debug;
        private bool allowAutoUpdate;
        private bool isBlending;
        private bool hasTarget;
        private bool hasPivot;
        private bool setLastRotation;
        /// <summary>
        /// One timer shared by every channel. Starting any new blend resets it, which restarts the
        /// others from their stored start values.
        /// </summary>
        private float blendTimer;
        private float blendTime;
        private float targetWeight;
        private float lastWeight;
        private TargetInfo target;
        private BlendFlags blendFlags;
        private Vector3 rotationOffset;
        private Vector3 lastRotationOffset;
        private Vector3 targetRotationOffset;
        private Vector3 lastTargetPositionOffset;
        private Vector3 targetTargetPositionOffset;
        private Vector3 targetPositionOffset;
        private Vector3 targetDirectionOffset;
        /// <summary>
        /// Rest local rotation captured once at initialization. Clearing the target and constraint
        /// clamping both measure from this pose.
        /// </summary>
        private Quaternion startLocalRotation;
        private Quaternion localRotationPivot;
        private Quaternion currentRotation;
        private Quaternion targetRotation;
        private Quaternion lastRotation;
        private Transform parentTr;

        private ConstraintSource constraintSource;

        protected override void OnInitialize()
        {
            // A bone resolved from the skeletal model overrides the serialized aimTransform, and
            // the component's own transform is used only when neither gives one.
            if(skeletalModel && skeletalModel.TryGetBone(aimBone, out Transform boneTransform))
            {
                aimTransform = boneTransform;
            }
            else if(aimTransform == null)
            {
                aimTransform = tr;
            }
            
            // A root transform falls back to itself as parent, so later parentTr.rotation reads
            // never hit null.
            parentTr = aimTransform.parent ? aimTransform.parent : aimTransform;
            startLocalRotation = optionalTargetBone ? optionalTargetBone.localRotation : aimTransform.localRotation;
            // currentRotation is seeded with the rest world rotation, so the first blend starts
            // from the rest pose rather than from identity.
            currentRotation = optionalTargetBone ? (optionalTargetBone.parent.rotation * startLocalRotation) : 
                (parentTr.rotation * startLocalRotation);
            allowAutoUpdate = true;

            hasPivot = optionalPivot != null;

            target = default(TargetInfo);

            constraintSource = new ConstraintSource();
            // The constraint source is added only when both a constraint and a target proxy exist,
            // with full source weight. The constraint's own weight is what gets blended later.
            if(aimConstraint && aimTarget)
            {
                constraintSource.sourceTransform = aimTarget;
                constraintSource.weight = 1;
                aimConstraint.AddSource(constraintSource);
            }
        }

        private void LateUpdate()
        {
            // LateUpdate runs after the Animator has posed the skeleton, so the aim rotation
            // written here overrides the animated pose for this frame.
            UpdateAim(Time.deltaTime);
            TrySleep();
        }

        public void UpdateAim(float deltaTime)
        {
            // The timer stops once it reaches blendTime but can overshoot by one frame. For
            // example, blendTime 0.5, timer 0.49 and delta 0.02 give 0.51 and a ratio of 1.02,
            // which Unity's Lerp clamps to 1.
            if (blendTimer < blendTime)
            {
                blendTimer += deltaTime;
            }
            if(hasTarget || isBlending)
            {
                if(setLastRotation)
                {
                    lastRotation = aimTransform.rotation.normalized;
                    setLastRotation = false;
                }

                if((blendFlags & BlendFlags.TargetPositionOffset) != 0)
                    targetPositionOffset = Vector3.Lerp(lastTargetPositionOffset, targetTargetPositionOffset, blendTimer / blendTime);
                else
                    targetPositionOffset = targetTargetPositionOffset;
                
                // With no target but a blend still running, the goal is the rest pose, so
                // ClearTarget with a blend time eases back to rest.
                if (hasTarget)
                {
                    targetRotation = Quaternion.LookRotation(GetTargetDirection(), Vector3.up);
                }
                else
                {
                    targetRotation = optionalTargetBone ? (optionalTargetBone.parent.rotation * startLocalRotation) : 
                        (parentTr.rotation * startLocalRotation);
                }

                if((blendFlags & BlendFlags.RotationOffset) != 0)
                    rotationOffset = Vector3.Lerp(lastRotationOffset, targetRotationOffset, blendTimer / blendTime);
                else
                    rotationOffset = targetRotationOffset;

                // The offset is applied as Euler degrees after the look rotation, so it turns
                // within the aim's own frame.
                if (rotationOffset.sqrMagnitude > 0)
                    targetRotation *= Quaternion.Euler(rotationOffset);

                if (isBlending)
                    currentRotation = Quaternion.Lerp(lastRotation, targetRotation, blendTimer / blendTime);
                else
                    currentRotation = targetRotation;

                // When a constraint exists, it drives the transform itself and this component only
                // sets the constraint's weight below.
                if (!aimConstraint)
                {
                    if (optionalTargetBone)
                        optionalTargetBone.rotation = currentRotation;
                    else
                        aimTransform.rotation = currentRotation;
                }

                if (constrained)
                {
                    Vector3 localEuler;
                    if (optionalTargetBone)
                        localEuler = optionalTargetBone.localRotation.eulerAngles;
                    else
                        localEuler = aimTransform.localRotation.eulerAngles;
                    Vector3 startEuler = startLocalRotation.eulerAngles;

                    // DeltaAngle returns start minus current, wrapped to ±180. For example, start
                    // y 0, current y 50 and limits ±30 give -50, which clamps to -30, so euler.y
                    // becomes 0 - (-30) = 30.
                    float signedAngleX = Mathf.DeltaAngle(localEuler.x, startEuler.x);
                    float signedAngleY = Mathf.DeltaAngle(localEuler.y, startEuler.y);
                    float signedAngleZ = Mathf.DeltaAngle(localEuler.z, startEuler.z);

                    Vector3 euler = startEuler;
                    euler.x -= Mathf.Clamp(signedAngleX, rotationConstraintMin.x, rotationConstraintMax.x);
                    euler.y -= Mathf.Clamp(signedAngleY, rotationConstraintMin.y, rotationConstraintMax.y);
                    euler.z -= Mathf.Clamp(signedAngleZ, rotationConstraintMin.z, rotationConstraintMax.z);

                    if (optionalTargetBone)
                    {
                        optionalTargetBone.localRotation = Quaternion.Euler(euler);
                        // The clamped world rotation is read back into currentRotation so the next
                        // blend starts from the pose that was actually shown.
                        currentRotation = optionalTargetBone.rotation;
                    }
                    else
                    {
                        aimTransform.localRotation = Quaternion.Euler(euler);
                        currentRotation = aimTransform.rotation;
                    }
                }

                if (aimConstraint)
                {
                    // A zero blendTime jumps straight to targetWeight and avoids dividing by zero.
                    aimConstraint.weight = blendTime > 0f ? Mathf.Lerp(lastWeight, targetWeight, blendTimer / blendTime) : targetWeight;
                }
                // The blend is only flagged finished here, and only after the rotation for the
                // final ratio has been applied.
                if(isBlending && blendTimer >= blendTime)
                {
                    isBlending = false;
                }
            }
            else if(aimConstraint)
            {
                // With no target and no blend, the constraint is switched off and its weight
                // zeroed. lastWeight is reset so the next SetTarget blends up from 0.
                aimConstraint.constraintActive = false;
                aimConstraint.weight = 0;
                lastWeight = 0;
            }
        }

        protected override bool ShouldSleep()
        {
            if (allowAutoUpdate)
                return false;
            if (blendTimer < blendTime)
                return false;
            if (!hasTarget && isBlending)
                return false;
            return false;
        }

        private Vector3 GetTargetPoint()
        {
            Vector3 targetPoint = target.GetPosition();
            // aimTargetOffset and targetDirectionOffset are rotated into aimTransform's frame,
            // while targetPositionOffset is added as a world-space vector.
            targetPoint += aimTransform.TransformDirection(aimTargetOffset);
            if (targetDirectionOffset != Vector3.zero)
            {
                targetPoint += aimTransform.TransformDirection(targetDirectionOffset);
            }
            if(targetPositionOffset != Vector3.zero)
            {
                targetPoint += targetPositionOffset;
            }
            return targetPoint;
        }

        private Vector3 GetTargetDirection()
        {
            // The direction is measured from the pivot when one is set, otherwise from the aimed
            // transform itself.
            Vector3 pivotPos = hasPivot ? optionalPivot.position : aimTransform.position;
            return (GetTargetPoint() - pivotPos).normalized;
        }

        public void SetAutoUpdate(bool allow)
        {
            // When auto update is off, the blend setters disable the component, so LateUpdate
            // stops and the caller must drive UpdateAim itself.
            allowAutoUpdate = allow;
            if (allow)
                Wake();
        }

        public void SetAimTarget(Vector3 target)
        {
            SetAimTarget(target, 0);
        }

        public void SetAimTarget(Vector3 target, float blendTime)
        {
            SetTarget(new TargetInfo(target), blendTime);
        }

        public void SetAimTarget(Vector3 target, Vector3 rotationOffset, Vector3 targetPositionOffset, float blendTime)
        {
            SetTarget(new TargetInfo(target), rotationOffset, targetPositionOffset, blendTime);
        }

        public void SetTarget(TargetInfo target)
        {
            SetTarget(target, 0f);
        }

        public void SetTarget(TargetInfo target, float blendTime)
        {
            this.target = target;
            hasTarget = true;
            // The blend starts from the last computed rotation rather than from the transform's
            // current animated rotation.
            lastRotation = currentRotation;
            targetRotation = Quaternion.LookRotation(GetTargetDirection(), Vector3.up);
            this.blendTime = blendTime;

            if (aimConstraint)
            {
                if (aimTarget)
                {
                    // The proxy target is moved onto the target and parented to the target's
                    // transform so the constraint follows it as it moves.
                    aimTarget.position = target.GetPosition();
                    aimTarget.SetParent(target.target.transform);
                }
                aimConstraint.constraintActive = true;
                targetWeight = 1;
                // The weight blend starts from whatever weight the constraint has now, which
                // avoids a jump when retargeting partway through a fade.
                lastWeight = aimConstraint.weight;
            }

            if (blendTime > 0f)
            {
                blendTimer = 0f;
                isBlending = true;
                // Only the Rotation bit is added. Bits for offset blends already running stay set
                // and share the timer that was just reset.
                blendFlags |= BlendFlags.Rotation;
                this.enabled = allowAutoUpdate;
            }
            else
            {
                // The zero-time path snaps the rotation onto aimTransform at once instead of
                // waiting for the next UpdateAim.
                currentRotation = targetRotation;
                aimTransform.rotation = currentRotation;
                blendFlags &= ~BlendFlags.Rotation;
                isBlending = false;
            }
        }

        public void SetTarget(TargetInfo target, Vector3 rotationOffset, Vector3 targetPositionOffset, float blendTime)
        {
            this.target = target;
            hasTarget = true;
            if (blendTime > 0f)
            {
                // The bone may have been moved by animation since the last update, so its live
                // rotation becomes the blend start.
                if(optionalTargetBone)
                    currentRotation = optionalTargetBone.rotation;
                lastRotation = currentRotation;
                lastRotationOffset = this.rotationOffset;
                targetRotationOffset = rotationOffset;
                lastTargetPositionOffset = this.targetPositionOffset;
                targetTargetPositionOffset = targetPositionOffset;
                targetRotation = Quaternion.LookRotation(GetTargetDirection(), Vector3.up);
                blendTimer = 0;
                this.blendTime = blendTime;
                // Setting All replaces the bits rather than adding to them, so all three channels
                // blend from their captured start values.
                blendFlags = BlendFlags.All;
                isBlending = true;
                this.enabled = allowAutoUpdate;
            }
            else
            {
                // The offsets take effect immediately. The look rotation is recomputed on the next
                // UpdateAim.
                this.rotationOffset = rotationOffset;
                this.targetPositionOffset = targetTargetPositionOffset = targetPositionOffset;
                currentRotation = targetRotation;
                if (aimConstraint)
                {
                    if (aimTarget)
                    {
                        aimTarget.position = target.GetPosition();
                        aimTarget.SetParent(target.target.transform);
                    }
                    aimConstraint.constraintActive = true;
                    targetWeight = 1;
                    lastWeight = aimConstraint.weight;
                }
                blendTimer = 0;
                blendFlags = BlendFlags.None;
                isBlending = false;
            }
        }

        public void UpdateTarget(TargetInfo target)
        {
            this.target = target;
        }

        public void SetRotationOffset(Vector3 rotationOffset)
        {
            SetRotationOffset(rotationOffset, 0f);
        }

        public void SetRotationOffset(Vector3 rotationOffset, float blendTime)
        {
            if (blendTime > 0f)
            {
                lastRotationOffset = this.rotationOffset;
                targetRotationOffset = rotationOffset;
                blendTimer = 0;
                this.blendTime = blendTime;
                isBlending = true;
                blendFlags |= BlendFlags.RotationOffset;
                this.enabled = allowAutoUpdate;
            }
            else
            {
                // With a constraint, the offset goes to the constraint's own rotationOffset
                // instead of this component's internal offset.
                if (aimConstraint)
                {
                    aimConstraint.rotationOffset = rotationOffset;
                }
                else
                {
                    // The new offset is picked up on the next UpdateAim, which only runs its body
                    // while there is a target or a blend.
                    targetRotationOffset = rotationOffset;
                }
                blendFlags &= ~BlendFlags.RotationOffset;
            }
        }

        public void ClearRotationOffset()
        {
            // All three copies are zeroed so that any lerp still running between them also yields
            // zero.
            rotationOffset = Vector3.zero;
            lastRotationOffset = rotationOffset;
            targetRotationOffset = rotationOffset;
            if (aimConstraint)
            {
                aimConstraint.rotationOffset = rotationOffset;
            }
            blendFlags &= ~BlendFlags.RotationOffset;
        }

        public void SetTargetPositionOffset(Vector3 targetPositionOffset)
        {
            SetTargetPositionOffset(targetPositionOffset, 0);
        }

        public void SetTargetPositionOffset(Vector3 targetPositionOffset, float blendTime)
        {
            if(blendTime > 0)
            {
                // The blend starts from the offset currently applied, so a change in the middle of
                // a blend continues smoothly.
                lastTargetPositionOffset = this.targetPositionOffset;
                targetTargetPositionOffset = targetPositionOffset;
                blendTimer = 0;
                this.blendTime = blendTime;
                isBlending = true;
                blendFlags |= BlendFlags.TargetPositionOffset;
                this.enabled = allowAutoUpdate;
            }
            else
            {
                // Without a blend, only the goal value is set. UpdateAim copies it into
                // targetPositionOffset because the bit is cleared.
                targetTargetPositionOffset = targetPositionOffset;
                blendFlags &= ~BlendFlags.TargetPositionOffset;
            }
        }

        public void ClearTargetPositionOffset()
        {
            targetPositionOffset = Vector3.zero;
            targetTargetPositionOffset = targetPositionOffset;
            lastTargetPositionOffset = targetPositionOffset;
            blendFlags &= ~BlendFlags.TargetPositionOffset;
        }

        public void SetTargetDirectionOffset(Vector3 directionOffset)
        {
            // Applied immediately, with no blend, in aimTransform's local frame.
            targetDirectionOffset = directionOffset;
        }

        public void ClearTarget()
        {
            ClearTarget(0);
        }

        public void ClearTarget(float blendTime)
        {
            // Calling this without a target returns early, so repeated clears don't restart a
            // return blend.
            if (!hasTarget)
                return;
            hasTarget = false;
            // The return goal is the rest pose expressed in the parent's current world rotation.
            targetRotation = parentTr.rotation * startLocalRotation;
            if (aimConstraint)
            {
                targetWeight = 0;
                lastWeight = aimConstraint.weight;
            }
            if (blendTime > 0)
            {
                lastRotation = currentRotation;
                lastRotationOffset = rotationOffset;
                // Both offsets blend back to zero over the same time as the rotation.
                targetRotationOffset = Vector3.zero;
                lastTargetPositionOffset = targetPositionOffset;
                targetTargetPositionOffset = Vector3.zero;
                blendTimer = 0;
                this.blendTime = blendTime;
                blendFlags = BlendFlags.All;
                isBlending = true;
            }
            else
            {
                currentRotation = targetRotation;
                ClearRotationOffset();
                ClearTargetPositionOffset();
                isBlending = false;
                blendFlags = BlendFlags.None;
                // The immediate path resets the local rotation directly so the rest pose shows
                // this frame.
                aimTransform.localRotation = startLocalRotation;
            }
        }

        public void ClearTransform()
        {
            // Only the transform is reset. Internal state is left as it is, so an active target
            // re-aims on the next update.
            aimTransform.localRotation = startLocalRotation;
        }

        public void Clear()
        {
            // The rotation state is reset to the rest pose before clearing, so the ClearTarget
            // call has nothing left to blend from.
            targetRotation = parentTr.rotation * startLocalRotation;
            lastRotation = targetRotation;
            currentRotation = targetRotation;
            ClearRotationOffset();
            ClearTargetPositionOffset();
            ClearTarget();
        }
    }
}
