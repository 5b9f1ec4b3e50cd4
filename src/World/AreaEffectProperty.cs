/*
 * Holds inspector-set settings for an area effect and exposes each one through a read-only
 * property with no logic of its own. The settings cover an AreaEffectConfig, bone attachment
 * parameters, options for aligning to a ground normal, an array of EntityStimTag blockers and a
 * SurfaceContactFXConfig kept as failedFX.
 */
using UnityEngine;
using Elnevel.Entity;

namespace Elnevel.World
{
    [System.Serializable]
    public class AreaEffectProperty
    {
        [SerializeField]
        private AreaEffectConfig areaEffect;
        [SerializeField]
        private EntityBoneAttachParams boneAttachment;
        [SerializeField]
        private bool alignGroundNormal;
        /// <summary>
        /// The inspector limits this to 0 to 180, and the default of 180 sits at the top of that
        /// range.
        /// </summary>
        [Range(0, 180)]
        [SerializeField]
        private float groundNormalAngleMax = 180;
        [SerializeField]
        private float groundNormalDistance;
        [SerializeField]
        private LayerMask groundNormalLayers;
        [SerializeField]
        private Vector3 fallbackAlignment = Vector3.up;
        [SerializeField]
        private EntityStimTag[] blockerStimTags;
        [SerializeField]
        private SurfaceContactFXConfig failedFX;

        public AreaEffectConfig AreaEffect => areaEffect;
        public EntityBoneAttachParams BoneAttachment => boneAttachment;
        public bool AlignGroundNormal => alignGroundNormal;
        public float GroundNormalAngleMax => groundNormalAngleMax;
        public float GroundNormalDistance => groundNormalDistance;
        public LayerMask GroundNormalLayers => groundNormalLayers;
        public Vector3 FallbackAlignment => fallbackAlignment;
        public EntityStimTag[] BlockerStimTags => blockerStimTags;
        public SurfaceContactFXConfig FailedFX => failedFX;
    }
}
