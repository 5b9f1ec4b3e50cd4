/*
 * Describes a climbable trigger volume: its owning entity, its collider and the surface type used
 * for climbing. Component lookups happen lazily on the first collider call rather than in Awake.
 * The surface type comes from the set material, then the renderer's shared material, then the
 * serialized value.
 */
using Elnevel.Rendering;
using Elnevel.World;
using UnityEngine;

namespace Elnevel.Entity
{
    public class ClimbableTrigger : MonoBehaviour
    {
        [SerializeField] private RendererGroup rendererGroup;
        [SerializeField] private Material materialType;

        public bool isLine;
        public SurfaceTypes surfaceType;
        public Renderer climbableRenderer;
        public GameObject climbableObj;

        private ClimbableEntity owner;
        private Collider collider;
        private BoxCollider boxCollider;
        private Transform tr;

        public ClimbableEntity Owner => owner;

        public bool HasOwner { get; set; }

        private bool HasInitialized { get; set; }

        /// <summary>
        /// Caches the Collider, and the BoxCollider only when it is one, so size changes work only
        /// on box colliders.
        /// </summary>
        private void Initialize()
        {
            tr = GetComponent<Transform>();
            collider = GetComponent<Collider>();
            if (collider && collider is BoxCollider)
            {
                boxCollider = collider as BoxCollider;
            }
            HasInitialized = true;
        }

        public void SetOwner(ClimbableEntity owner)
        {
            this.owner = owner;

            HasOwner = owner != null;
        }

        public void SetColliderEnabled(bool enabled)
        {
            // Expects a Collider on this object.
            if (!HasInitialized) Initialize();
            collider.enabled = enabled;
        }

        /// <summary>
        /// Only the height of size is applied, while center is replaced entirely. Example: a size
        /// of (1,1,1) given (3,2,3) becomes (1,2,1). Non-box colliders ignore the call.
        /// </summary>
        public void SetCollisionSize(Vector3 center, Vector3 size)
        {
            if (!HasInitialized) Initialize();

            if (boxCollider)
            {
                boxCollider.center = center;
                var newSize = boxCollider.size;
                newSize.y = size.y;
                boxCollider.size = newSize;
            }
        }

        public SurfaceTypes GetClimbableSurfaceType()
        {
            if (materialType)
            {
                return SurfaceLookup.GetSurfaceType(materialType);
            }
            else if (climbableRenderer)
            {
                return SurfaceLookup.GetSurfaceType(climbableRenderer.sharedMaterial);
            }
            return surfaceType;
        }
    }
}
