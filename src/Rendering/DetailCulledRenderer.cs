/*
 * Registers its Renderer with DetailDistanceCuller while enabled. It exposes the renderer, a
 * static flag (static-batched or static object), bounds cached for static renderers, and whether
 * it is a particle renderer. ForceRenderingOff passes a change through to the renderer's own flag.
 */
using UnityEngine;

namespace Elnevel.Rendering
{
    [RequireComponent(typeof(Renderer))]
    public class DetailCulledRenderer : MonoBehaviour
    {
        [System.NonSerialized] public Renderer TargetRenderer;
        [System.NonSerialized] public Bounds CachedBounds;
        [System.NonSerialized] public bool IsStatic;
        [System.NonSerialized] public bool IsParticleSystem;
        private bool forceRenderingOff;

        public bool ForceRenderingOff
        {
            get => forceRenderingOff;
            set
            {
                // Returns early when the value is unchanged, so the renderer is written only on an
                // actual change.
                if (value == forceRenderingOff) { return; }
                forceRenderingOff = value;
                TargetRenderer.forceRenderingOff = value;
            }
        }

        private void Awake()
        {
            TargetRenderer = GetComponent<Renderer>();
            if (IsStatic)
            {
                CachedBounds = TargetRenderer.bounds;
            }
            // Counts as static when the renderer is in a static batch or its GameObject is marked
            // static.
            IsStatic = TargetRenderer.isPartOfStaticBatch || TargetRenderer.gameObject.isStatic;
            IsParticleSystem = TargetRenderer is ParticleSystemRenderer;
        }

        private void Start()
        {
            if (IsStatic)
            {
                CachedBounds = TargetRenderer.bounds;
            }
        }

        private void OnEnable()
        {
            // The static flag and bounds are recomputed on each enable, before the renderer is
            // registered.
            IsStatic = TargetRenderer.isPartOfStaticBatch || TargetRenderer.gameObject.isStatic;
            if (IsStatic)
            {
                CachedBounds = TargetRenderer.bounds;
            }
            // Paired with the removal in OnDisable, so only enabled components are registered.
            DetailDistanceCuller.AddCulledRenderer(this);
        }

        private void OnDisable()
        {
            DetailDistanceCuller.RemoveCulledRenderer(this);
        }
    }
}
