/*
 * Wraps Physics.SphereCast so callers pass an origin and direction instead of building a Ray.
 */
using UnityEngine;

namespace Elnevel.Physics {
    public static class PhysicsHelper {
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask) {
            return UnityEngine.Physics.SphereCast(new Ray(origin, direction), radius, maxDistance, layerMask);
        }
    }
}
