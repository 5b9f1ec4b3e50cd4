/*
 * Drives one collider on this object at runtime, keeping the base values read from the collider at
 * initialization separate from the offsets and scales callers layer on top. Each setter stores its
 * value and calls a matching Apply method, which recombines base, offset and scale and writes the
 * result into whichever typed collider reference OnInitialize cached for the detected shape.
 * Position offsets move the transform itself and can be eased over a duration, which FixedUpdate
 * advances and ShouldSleep reports as pending. The center, size, height and radius Apply methods
 * call TryInitialize first, so those setters can run before Awake.
 */
using Elnevel.Entity;
using UnityEngine;

namespace Elnevel.Physics
{
    public class ColliderController : GameLoopComponent
    {
        [SerializeField]
        private Collider collider;

        private bool isColliding;
        /// <summary>
        /// Scales start at 1 and offsets at 0, so an untouched controller reproduces the collider's
        /// authored values.
        /// </summary>
        private float radiusScale = 1f;
        private float radiusBase;
        private float heightScale = 1f;
        private float heightBase;
        private float heightOffset;
        /// <summary>
        /// Counts down from transitionTime in FixedUpdate; any value above zero means a position
        /// transition is running.
        /// </summary>
        private float transitionTimer;
        private float transitionTime;

        private BoxCollider boxCollider;
        private SphereCollider sphereCollider;
        private CapsuleCollider capsuleCollider;
        private CharacterController characterCollider;
        private MeshCollider meshCollider;

        /// <summary>
        /// Local position captured at initialization, or zero after SetParent; ApplyPositionOffset
        /// adds positionOffset to it.
        /// </summary>
        private Vector3 positionBase;
        private Vector3 positionOffset;
        /// <summary>
        /// Start and end points of an eased position transition, both in the same space as
        /// positionOffset.
        /// </summary>
        private Vector3 lastOffsetPosition;
        private Vector3 targetOffsetPosition;
        private Vector3 centerBase;
        private Vector3 centerOffset;
        private Vector3 sizeBase;
        /// <summary>
        /// Per-axis multipliers applied after sizeOffset is added to sizeBase.
        /// </summary>
        private Vector3 sizeScale = new Vector3(1f, 1f, 1f);
        private Vector3 sizeOffset;
        private Vector3 lastLocalPosition;

        /// <summary>
        /// Chosen once in OnInitialize; every Apply switch uses it to pick which cached reference
        /// to write, and shapes with no matching case are left unchanged.
        /// </summary>
        private ColliderTypes colliderType;

        private Rigidbody rb;
        private Transform parentTr;

        public Collider Collider => collider;
        /// <summary>
        /// Before initialization tr may not be assigned yet, so this reads Unity's transform
        /// instead.
        /// </summary>
        public Vector3 Position => HasInitialized ? tr.position : transform.position;
        /// <summary>
        /// Only y is scaled by heightScale. Example: centerBase (0,1,0), centerOffset (0,0.5,0),
        /// heightScale 2 gives (0,3,0).
        /// </summary>
        public Vector3 LocalCenter => Vector3.Scale(centerBase + centerOffset, new Vector3(1f, heightScale, 1f));
        public Vector3 Center => tr.TransformPoint(LocalCenter);
        public Vector3 CenterBase => centerBase;
        public Vector3 CenterOffset => centerOffset;
        public Vector3 SizeBase => sizeBase;
        /// <summary>
        /// Offset is added before scaling, and y also takes heightScale. Example: sizeBase y 2,
        /// sizeOffset y 0.5, sizeScale y 1, heightScale 2 gives y 5.
        /// </summary>
        public Vector3 Size => new Vector3(
            (sizeBase.x + sizeOffset.x) * sizeScale.x,
            (sizeBase.y + sizeOffset.y) * sizeScale.y * heightScale,
            (sizeBase.z + sizeOffset.z) * sizeScale.z);
        public float HeightBase => heightBase;
        /// <summary>
        /// Example: heightBase 2, heightOffset 0.5, heightScale 1.2 gives 3.
        /// </summary>
        public float Height => (heightBase + heightOffset) * heightScale;
        public float Radius => radiusBase * radiusScale;
        public float RadiusBase => radiusBase;
        public ColliderTypes ColliderType => colliderType;

        private void Awake() => TryInitialize();

        protected override void OnInitialize()
        {
            // Uses the serialized collider if set, otherwise one on this GameObject; with neither,
            // every cached reference stays null and colliderType keeps its default.
            if (!collider && !TryGetComponent(out collider)) return;

            rb = GetComponent<Rigidbody>();
            parentTr = tr.parent;
            // Position offsets are measured from this local position, so it must be read before
            // any offset is applied.
            positionBase = tr.localPosition;
            if (collider)
            {
                colliderType = collider.GetColliderType();
                // Each shape branch copies the collider's current center and extents into the base
                // fields, so later offsets and scales stay relative to the authored collider; Mesh
                // records no base values.
                switch (colliderType)
                {
                    case ColliderTypes.Box:
                        boxCollider = collider as BoxCollider;
                        centerBase = boxCollider.center;
                        sizeBase = boxCollider.size;
                        break;
                    case ColliderTypes.Sphere:
                        sphereCollider = collider as SphereCollider;
                        centerBase = sphereCollider.center;
                        radiusBase = sphereCollider.radius;
                        break;
                    case ColliderTypes.Capsule:
                        capsuleCollider = collider as CapsuleCollider;
                        centerBase = capsuleCollider.center;
                        heightBase = capsuleCollider.height;
                        radiusBase = capsuleCollider.radius;
                        break;
                    case ColliderTypes.Character:
                        characterCollider = collider as CharacterController;
                        centerBase = characterCollider.center;
                        heightBase = characterCollider.height;
                        radiusBase = characterCollider.radius;
                        break;
                    case ColliderTypes.Mesh:
                        meshCollider = collider as MeshCollider;
                        break;
                }
            }
        }

        private void FixedUpdate()
        {
            if (GameManager.IsPaused) return;

            if(transitionTimer > 0f)
            {
                transitionTimer -= Time.fixedDeltaTime;
                // Progress runs from near 0 to 1 as the timer drains. Example: duration 0.5 and a
                // 0.02 step leave 0.48 after the first tick, so t is 0.04; on the last tick the
                // timer can go below zero and t passes 1, which Vector3.Lerp clamps to the target.
                float t = (transitionTime - transitionTimer) / transitionTime;
                positionOffset = Vector3.Lerp(lastOffsetPosition, targetOffsetPosition, t);
                ApplyPositionOffset();
                ShouldSleep();
            }
        }

        /// <summary>
        /// Reports false while a position transition is still counting down.
        /// </summary>
        protected override bool ShouldSleep()
        {
            if (transitionTimer > 0) return false;
            return true;
        }

        public Collider GetCollider()
        {
            if (!collider && !TryGetComponent(out collider)) return null;
            return collider;
        }

        /// <summary>
        /// Casts the reference cached for the detected shape; yields null when that cast to T
        /// fails.
        /// </summary>
        public T GetCollider<T>() where T : Collider
        {
            return colliderType switch
            {
                ColliderTypes.Box => boxCollider as T,
                ColliderTypes.Sphere => sphereCollider as T,
                ColliderTypes.Capsule => capsuleCollider as T,
                ColliderTypes.Mesh => meshCollider as T,
                _ => boxCollider as T,
            };
        }

        /// <summary>
        /// Toggles the collider and, when a Rigidbody exists, zeroes its velocity at the same time.
        /// </summary>
        public void SetColliding(bool isColliding)
        {
            TryInitialize();

            collider.enabled = isColliding;
            if (rb) rb.velocity = Vector3.zero;
        }

        public void SetKinematic(bool isKinematic)
        {
            TryInitialize();

            if (rb) rb.isKinematic = isKinematic;
        }

        /// <summary>
        /// Reparents and folds the current world position into positionOffset in the new parent's
        /// space, with positionBase zeroed, so a later ApplyPositionOffset puts the object where it
        /// already is.
        /// </summary>
        public void SetParent(Transform parent)
        {
            parentTr = parent;
            tr.SetParent(parent);
            positionBase = default;
            positionOffset = parent.InverseTransformPoint(tr.position);
        }

        /// <summary>
        /// Re-parents to the remembered parent keeping world pose, then subtracts the object's
        /// parent-space position from centerOffset. Example: at parent-local (0,0,2) with a zero
        /// offset, centerOffset becomes (0,0,-2). Returns at once when no parent was recorded.
        /// </summary>
        public void Attach()
        {
            if (!parentTr) return;

            tr.SetParent(parentTr, true);
            Vector3 entityLocalCenter = parentTr.InverseTransformPoint(tr.position);
            centerOffset -= entityLocalCenter;
        }

        public void Detach()
        {
            // Keeps world pose and leaves parentTr set, so a later Attach can return to the same
            // parent.
            tr.SetParent(null, true);
        }

        /// <summary>
        /// Height scale is applied last, and SetHeightScale re-applies the center, so the center is
        /// written with the final scale.
        /// </summary>
        public void SetParameters(ColliderParams parameters)
        {
            TryInitialize();

            float duration = parameters.Duration;
            SetPositionOffset(parameters.PositionOffset, duration);
            SetCenterOffset(parameters.CenterOffset);
            SetSizeOffset(parameters.SizeOffset);
            SetSizeScale(parameters.SizeScale);
            SetRadiusScale(parameters.RadiusScale);
            SetHeightOffset(parameters.HeightOffset);
            SetHeightScale(parameters.HeightScale);
        }

        public void SetPositionOffset(Vector3 offset)
        {
            positionOffset = offset;
            ApplyPositionOffset();

            // Zeroing the timer stops FixedUpdate from overwriting this offset with a running
            // transition.
            if (transitionTimer > 0f) transitionTimer = 0f;
        }

        /// <summary>
        /// A positive duration eases from the current positionOffset to the new one; zero or
        /// negative applies it at once.
        /// </summary>
        public void SetPositionOffset(Vector3 offset, float duration)
        {
            if(duration > 0f)
            {
                lastOffsetPosition = positionOffset;
                targetOffsetPosition = offset;
                transitionTime = duration;
                transitionTimer = duration;
                Wake();

                return;
            }

            SetPositionOffset(offset);
        }

        private void ApplyPositionOffset()
        {
            // Both parts are in the parent's local space, so the offset follows the parent.
            Vector3 newOffset = positionBase + positionOffset;
            tr.localPosition = newOffset;
        }

        public void SetCenterOffset(float x, float y, float z)
        {
            centerOffset.Set(x, y, z);
            ApplyCenterOffset();
        }

        public void SetCenterOffset(Vector3 offset)
        {
            centerOffset = offset;
            ApplyCenterOffset();
        }

        public void ClearCenterOffset()
        {
            centerOffset = default;
            ApplyCenterOffset();
        }

        private void ApplyCenterOffset()
        {
            TryInitialize();

            Vector3 center = centerBase + centerOffset;
            // Matches LocalCenter, which also scales only y; the Mesh case writes nothing.
            center.y *= heightScale;
            switch (colliderType)
            {
                case ColliderTypes.Box:
                    boxCollider.center = center;
                    break;
                case ColliderTypes.Sphere:
                    sphereCollider.center = center;
                    break;
                case ColliderTypes.Capsule:
                    capsuleCollider.center = center;
                    break;
                case ColliderTypes.Character:
                    characterCollider.center = center;
                    break;
                case ColliderTypes.Mesh:
                    break;
            }
        }

        public void SetBaseSize(Vector3 size)
        {
            sizeBase = size;
            ApplySize();
        }

        public void SetSizeScale(Vector3 scale)
        {
            sizeScale = scale;
            ApplySize();
        }

        public void SetSizeOffset(float x, float y, float z)
        {
            sizeOffset.Set(x, y, z);
            ApplySize();
        }

        public void SetSizeOffset(Vector3 offset)
        {
            sizeOffset = offset;
            ApplySize();
        }

        private void ApplySize()
        {
            TryInitialize();

            // Only a box has a size to write; other shapes keep the value in the fields only.
            Vector3 newSize = Size;
            if (colliderType == ColliderTypes.Box)
            {
                boxCollider.size = newSize;
            }
        }

        public void SetBaseHeight(float value)
        {
            heightBase = value;
            ApplyHeight();
        }

        public void SetHeightOffset(float offset)
        {
            heightOffset = offset;
            ApplyHeight();
        }

        public void SetHeightScale(float value)
        {
            heightScale = value;
            ApplyHeight();
            // Center y depends on heightScale, so the center must be rewritten whenever the scale
            // changes.
            ApplyCenterOffset();
        }

        private void ApplyHeight()
        {
            TryInitialize();

            switch (colliderType)
            {
                case ColliderTypes.Box:
                    // A box takes its height offset as the y of sizeOffset, replacing it and
                    // keeping x and z; heightScale then reaches the box through Size.
                    SetSizeOffset(sizeOffset.x, heightOffset, sizeOffset.z);
                    break;
                case ColliderTypes.Capsule:
                    capsuleCollider.height = Height;
                    break;
                case ColliderTypes.Character:
                    characterCollider.height = Height;
                    break;
            }
        }

        public void SetBaseRadius(float value)
        {
            radiusBase = value;
            ApplyRadius();
        }

        public void SetRadiusScale(float scale)
        {
            radiusScale = scale;
            ApplyRadius();
        }

        private void ApplyRadius()
        {
            TryInitialize();

            // Example: radiusBase 0.5 and radiusScale 2 give 1. Box and Mesh colliders are left
            // unchanged.
            float newRadius = Radius;
            switch (colliderType)
            {
                case ColliderTypes.Sphere:
                    sphereCollider.radius = newRadius;
                    break;
                case ColliderTypes.Capsule:
                    capsuleCollider.radius = newRadius;
                    break;
                case ColliderTypes.Character:
                    characterCollider.radius = newRadius;
                    break;
            }
        }
    }
}
