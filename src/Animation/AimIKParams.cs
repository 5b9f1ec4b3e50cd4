/*
 * Holds inspector-configured settings for one aim IK use (bone, blend time, offsets, optional
 * constraints and condition flags) and exposes them read-only. Whatever consumes it reads these
 * values and nothing here changes them at runtime.
 */
using Elnevel.Entity;
using UnityEngine;

namespace Elnevel.Animation
{
    [System.Serializable]
    public class AimIKParams
    {
        [SerializeField] 
        private bool enabled;
        [SerializeField, EnumMask]
        private AimIKConditionFlags conditionFlags;
        [SerializeField]
        private EntityBoneConfig boneTarget;
        [SerializeField]
        private float blendTime;
        [SerializeField]
        private Vector3 aimOffset;
        [SerializeField]
        private Vector3 aimTargetOffset;
        [SerializeField]
        private bool clearTarget;

        [Header("Constraints")]
        [SerializeField]
        private bool applyConstraints;
        [SerializeField]
        private Vector3 constraints;

        public bool Enabled => enabled;
        public AimIKConditionFlags ConditionFlags => conditionFlags;
        public bool ClearTarget => clearTarget;

        public EntityBoneConfig BoneTarget => boneTarget;
        public float BlendTime => blendTime;
        public Vector3 AimOffset => aimOffset;
        public Vector3 AimTargetOffset => aimTargetOffset;
        public bool ApplyConstraints => applyConstraints;
        public Vector3 Constraints => constraints;

        public bool HasConditionFlags(AimIKConditionFlags flags)
        {
            // True if any of the given bits is set, not all of them. For example, stored A|B
            // queried with B|C returns true.
            return (conditionFlags & flags) != 0;
        }
    }
}
