/*
 * Each physics step, pushes a skinned-mesh body back out of geometry on the "World" and "Clipping"
 * layers. It casts down from the top of the renderer bounds to find ground, then a line along the
 * body's facing direction just above that ground. If the line hits, the rigidbody moves by the
 * offset from the hit point to the ground point, but only when that offset is shorter than
 * velocityMagnitudeLimit. OnInitialize finds the renderer and deactivates the object if there is
 * none. ShouldSleep always returns false.
 */
using Elnevel.Entity;
using UnityEngine;

namespace Elnevel.Animation
{
    [DisallowMultipleComponent]
    public class BoundsClipHandler : GameLoopComponent
    {
        [SerializeField]
        private SkinnedMeshRenderer targetRenderer;
        [SerializeField]
        private Vector3 direction = Vector3.forward;
        [SerializeField]
        private Rigidbody rigidBody;
        [SerializeField]
        private float velocityMagnitudeLimit = 1.5f;
        public bool debugMode;

        private RaycastHit xzHit;
        private RaycastHit yHit;

        private static readonly string[] Layers = new string[] { "World", "Clipping" };

        protected override void OnInitialize()
        {
            // Renderer lookup order: the serialized field, then a renderer on this GameObject,
            // then the skinned renderer of the entity's skeletal model.
            bool hasRenderer = targetRenderer != null;
            if (!hasRenderer)
            {
                if (TryGetComponent(out targetRenderer))
                {
                    hasRenderer = true;
                }
                else if (TryGetComponent(out EntityBehaviour entity) && entity.HasModel && entity.Model is EntitySkeletalModel entityModel && entityModel.SkinnedMeshRenderer)
                {
                    targetRenderer = entityModel.SkinnedMeshRenderer;
                    hasRenderer = true;
                }
            }

            if (rigidBody == null)
            {
                rigidBody = GetComponent<Rigidbody>();
            }

            if (!hasRenderer)
            {
                // Deactivating the GameObject stops FixedUpdate from running, since FixedUpdate
                // reads targetRenderer.bounds.
                gameObject.SetActive(false);
                return;
            }
        }

        private void FixedUpdate()
        {
            Bounds bounds = targetRenderer.bounds;
            // Facing direction in world space, scaled by half the depth of the world-aligned
            // bounds, e.g. extents.z 1 gives a probe segment 2 units long centred on the bounds.
            Vector3 xOffset = rigidBody.transform.TransformDirection(this.direction) * bounds.extents.z;
            float yOffset = bounds.size.y;
            Vector3 start = bounds.center - xOffset;
            Vector3 end = bounds.center + xOffset;

            Vector3 directPushPosition = Vector3.zero;
            Vector3 undershootPushPosition = Vector3.zero;
            LayerMask mask = LayerMask.GetMask(Layers);

            // The ray starts at the top of the bounds and is as long as the full height, so it
            // reaches the bottom, e.g. center y 1 and extents.y 1 cast from y 2 down to y 0.
            if (UnityEngine.Physics.Raycast(bounds.center + Vector3.up * bounds.extents.y, Vector3.down, out yHit, yOffset, mask, QueryTriggerInteraction.Ignore))
            {
                undershootPushPosition.x = yHit.point.x;
                // Raising the point 0.1 keeps the horizontal probe just above the ground surface.
                undershootPushPosition.y = yHit.point.y + 0.1f;
                undershootPushPosition.z = yHit.point.z;
                start = undershootPushPosition - xOffset;
                end = undershootPushPosition + xOffset;
            }

            // The non-zero undershoot point acts as the ground-hit flag, so without a ground hit
            // no push happens.
            if (UnityEngine.Physics.Linecast(start, end, out xzHit, mask, QueryTriggerInteraction.Ignore) && undershootPushPosition != Vector3.zero)
            {
                // The vector points from the wall hit back to the ground point, e.g. ground
                // (0,0.1,0) and hit (0.3,0.1,0) give a push of (-0.3,0,0).
                directPushPosition = undershootPushPosition - xzHit.point;

                // Compares squares, so a limit of 1.5 means 2.25; longer offsets are ignored
                // rather than clamped.
                if (directPushPosition.sqrMagnitude < velocityMagnitudeLimit * velocityMagnitudeLimit)
                {
                    rigidBody.MovePosition(rigidBody.position + directPushPosition);
                }
            }
        }

        protected override bool ShouldSleep()
        {
            return false;
        }
    }
}
