/*
 * Defines a climbable object and its config asset. On initialization the entity claims its climb
 * collider and trigger as their owner. It then answers climbing queries: the climb direction along
 * its orientation, whether it is a jump dismount, and its surface type. Without an orientation
 * target, the climb direction is based on world up.
 */
using Elnevel.Physics;
using Elnevel.World;
using UnityEngine;

namespace Elnevel.Entity
{
    [CreateAssetMenu(fileName = "Climbable", menuName = "Entity/Climbable/Climbable", order = 0)]
    public class ClimbableConfig : EntityConfig
    {
        [SerializeField] private SurfaceContactFXConfig surfaceContactFX;

        public SurfaceContactFXConfig SurfaceContactFX => surfaceContactFX;
    }

    public class ClimbableEntity : EntityBehaviour
    {
        private static PropertyName entityTypeId = "entity_climbable";

        [SerializeField] private ClimbableTypeFlags climbableType;
        [SerializeField] private bool isAJumpDismount = true;
        [SerializeField] private Transform orientationTarget;
        [SerializeField] private ClimbableCollider climbableCollider;
        [SerializeField] protected ClimbableTrigger climbableTrigger;

        public ClimbableTypeFlags ClimbableType => climbableType;

        public ClimbableCollider ClimbableCollider => climbableCollider;

        public ClimbableTrigger ClimbableTrigger => climbableTrigger;

        private ClimbableConfig ClimbableConfig => base.config as ClimbableConfig;

        public bool IsAJumpDismount => isAJumpDismount;

        public override PropertyName GetEntityTypeId()
        {
            return entityTypeId;
        }

        protected override void OnInitialize()
        {
            CacheComponents();

            // Either reference may be unassigned; only the present ones get this entity as owner.
            if (climbableCollider)
            {
                climbableCollider.SetOwner(this);
            }

            if (climbableTrigger)
            {
                climbableTrigger.SetOwner(this);
            }
        }

        /// <summary>
        /// Starts from world up, rotates it into orientationTarget's frame when one is set, then
        /// scales it by direction; for example, -1 without a target gives world down.
        /// TransformDirection ignores scale, so the result is unit length for 1 or -1.
        /// </summary>
        public Vector3 GetClimbOrientation(int direction)
        {
            Vector3 up;
            up.x = 0f;
            up.y = 1f;
            up.z = 0f;

            if (orientationTarget)
            {
                up = orientationTarget.TransformDirection(up);
            }

            up *= direction;

            return up;
        }

        public Collider GetCollider()
        {
            if (climbableCollider) return climbableCollider.Collider;

            return null;
        }

        public SurfaceTypes GetClimbableSurfaceType()
        {
            // Falls back to Wood when there is no model.
            if (base.model) return base.model.GetSurfaceType();

            return SurfaceTypes.Wood;
        }

        public bool TryGetSurfaceContactFX(out SurfaceContactFXConfig surfaceContactFX)
        {
            surfaceContactFX = null;
            return false;
        }
    }
}
