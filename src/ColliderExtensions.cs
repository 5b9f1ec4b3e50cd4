/*
 * Extension helpers answer questions about a Unity Collider: which shape kind it is, which
 * Components sit on its direct parent, what overlaps its bounds, how far it penetrates another
 * collider, and which entity it belongs to. The entity lookups work together.
 * TryFindEntityComponent first looks on the collider itself and otherwise asks TryFindEntity for
 * the owning EntityBehaviour. TryFindEntity checks the collider's own GameObject, then an
 * EntityListener, then an EntityHitbox.
 */
using Elnevel.Entity;
using UnityEngine;

namespace Elnevel
{
    public static class ColliderExtensions
    {
        /********************************************************************************/

        public static ColliderTypes GetColliderType(this Collider collider)
        {
            // Stays None for a null collider and for any collider type not tested below, such as a
            // TerrainCollider; the first matching test wins.
            ColliderTypes result = ColliderTypes.None;

            if (collider is BoxCollider)
            {
                result = ColliderTypes.Box;
            }
            else if (collider is SphereCollider)
            {
                result = ColliderTypes.Sphere;
            }
            else if (collider is CapsuleCollider)
            {
                result = ColliderTypes.Capsule;
            }
            else if (collider is MeshCollider)
            {
                result = ColliderTypes.Mesh;
            }
            else if (collider is CharacterController)
            {
                result = ColliderTypes.Character;
            }
            return result;
        }

        /********************************************************************************/

        public static bool TryGetComponentInParent<T>(this Collider collider, out T component) where T : Component
        {
            // Only the direct parent is searched, not the collider's own GameObject or higher
            // ancestors; with no parent the method returns false and component is null.
            if (collider.transform.parent && collider.transform.parent.TryGetComponent<T>(out component))
            {
                return true;
            }
            component = null;
            return false;
        }

        /********************************************************************************/

        /// <summary>
        /// Works with all collider types
        /// </summary>
        public static Collider[] OverlapBounds(this Collider collider, int layerMask)
        {
            // The query box is centred on the collider's world-space bounds and turned by its
            // transform rotation; OverlapBoundsNonAlloc below builds the same box.
            return UnityEngine.Physics.OverlapBox(collider.bounds.center, collider.bounds.extents / 2f, collider.transform.rotation, layerMask);
        }

        /// <summary>
        /// Works with all collider types
        /// </summary>
        public static int OverlapBoundsNonAlloc(this Collider collider, Collider[] results, int layerMask)
        {
            // Fills results and returns how many entries were written; hits beyond the array's
            // length are dropped, so callers size the array for the most hits they expect.
            return UnityEngine.Physics.OverlapBoxNonAlloc(collider.bounds.center, collider.bounds.extents / 2f, results, collider.transform.rotation, layerMask);
        }

        /********************************************************************************/

        public static bool ComputePenetration(this Collider thisCollider, Collider otherCollider, out Vector3 direction, out float distance)
        {
            // Each collider is posed at its transform's current position and rotation; when they
            // overlap it returns true, with direction and distance giving the smallest move of
            // thisCollider that separates them.
            return UnityEngine.Physics.ComputePenetration(thisCollider, thisCollider.transform.position, thisCollider.transform.rotation, otherCollider, otherCollider.transform.position, otherCollider.transform.rotation, out direction, out distance);
        }

        /********************************************************************************/

        public static bool TryFindEntity(this Collider collider, out EntityBehaviour entityBehaviour)
        {
            // A null collider yields false and a null entity instead of throwing.
            if (collider == null)
            {
                entityBehaviour = null;
                return false;
            }

            if (collider.TryGetComponent(out entityBehaviour))
            {
                return true;
            }

            // A listener or hitbox is consulted only when the collider has no EntityBehaviour of
            // its own; if a listener is present but its Entity is null, the result is false and
            // the hitbox is not checked.
            if (collider.TryGetComponent(out EntityListener entityListener))
            {
                entityBehaviour = entityListener.Entity;
                return entityBehaviour != null;
            }

            if (collider.TryGetComponent(out EntityHitbox entityHitbox))
            {
                entityBehaviour = entityHitbox.Owner;
                return entityBehaviour != null;
            }

            return false;
        }

        /********************************************************************************/

        public static bool TryFindEntityComponent<T>(this Collider collider, out T component) where T : EntityComponent
        {
            if (collider == null)
            {
                component = null;
                return false;
            }

            // A component on the collider's own GameObject takes precedence over one on the owning
            // entity.
            if (collider.TryGetComponent(out component))
            {
                return true;
            }

            // Once an owning entity is found, only that entity's GameObject is searched, so a miss
            // there returns false without trying the hitbox branch below.
            if (collider.TryFindEntity(out EntityBehaviour entityBehaviour))
            {
                return entityBehaviour.TryGetComponent(out component);
            }

            // Reached when TryFindEntity returned false, for example when an EntityListener with
            // no Entity hid the hitbox, so the hitbox's Owner gets a second chance here.
            if (collider.TryGetComponent(out EntityHitbox entityHitbox))
            {
                entityBehaviour = entityHitbox.Owner;
                return entityBehaviour != null && entityBehaviour.TryGetComponent(out component);
            }

            return false;
        }

        /********************************************************************************/
    }
}
