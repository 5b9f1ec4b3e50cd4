/*
 * Placed on a collider to fix its surface type and contact behaviour for the surface lookups. Its
 * contact flags replace a contact's own flags when effects spawn. Its physics and fall settings
 * are exposed read-only.
 */
using Elnevel.Cameras;
using Elnevel.Rendering;
using Elnevel.Sound;
using Elnevel.VFX;
using UnityEngine;

namespace Elnevel.World
{
    public class SurfaceOverride : MonoBehaviour
    {
        private static readonly int surfaceTypeProp = Shader.PropertyToID("_SurfaceType");

        /// <summary>
        /// Defaults to All, so an override that changes only the surface type keeps every contact
        /// effect enabled.
        /// </summary>
        [EnumMask]
        [SerializeField]
        private SurfaceContactFlags contactFlags = SurfaceContactFlags.All;
        [SerializeField]
        private RendererGroup targetRendererGroup;
        public SurfaceTypes surfaceType;
        public Material targetMaterial;
        [SerializeField]
        private SurfaceContactFXTable contactTable;

        [Header("Physics")]

        [SerializeField]
        private float fallDamageModifier = 1f;
        [SerializeField]
        private bool noSlide;
        [SerializeField]
        private bool applySlopeLimit;
        [SerializeField]
        private float slopeLimit = 90f;

        [Header("FX")]

        [SerializeField]
        private float overrideTriggerHeight = 20f;
        [SerializeField]
        private VFXSystem overrideFallFX;
        [SerializeField]
        private SoundAsset overrideFallSFX;
        [SerializeField]
        private ViewBuckConfig viewbuckConfig;

        public SurfaceContactFlags ContactFlags => contactFlags;
        public SurfaceContactFXTable ContactTable => contactTable;
        public float OverrideTriggerHeight => overrideTriggerHeight;
        public VFXSystem OverrideFallFX => overrideFallFX;
        public SoundAsset OverrideFallSFX => overrideFallSFX;
        public ViewBuckConfig ViewbuckConfig => viewbuckConfig;
        public float FallDamageModifier => fallDamageModifier;
        public bool NoSlide => noSlide;
        public bool ApplySlopeLimit => applySlopeLimit;
        public float SlopeLimit => slopeLimit;

        /// <summary>
        /// A target RendererGroup takes priority, then a target material that has _SurfaceType. If
        /// the material lacks the property, the serialized surfaceType is used.
        /// </summary>
        public SurfaceTypes GetSurfaceType() {
            if(targetRendererGroup)
                return targetRendererGroup.GetSurfaceType();
            if(targetMaterial && targetMaterial.HasProperty(surfaceTypeProp))
                return (SurfaceTypes)targetMaterial.GetInt(surfaceTypeProp);
            return surfaceType;
        }
    }
}
