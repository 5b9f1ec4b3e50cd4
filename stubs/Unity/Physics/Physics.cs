// Stand-in for UnityEngine.Physics (Unity engine): queries against the colliders that exist; no solver.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Physics
    {
        private const int IgnoreRaycastLayer = 1 << 2;
        private const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        private const int AllLayers = ~0;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool autoSimulation { get; set; } = true;
        public static float sleepThreshold { get; set; } = 0.005f;
        /// <summary>Whether queries with QueryTriggerInteraction.UseGlobal hit triggers (Unity's default project setting).</summary>
        internal static bool queriesHitTriggers = true;

        private static readonly HashSet<(Collider, Collider)> s_IgnoredPairs = new HashSet<(Collider, Collider)>();
        private static readonly bool[,] s_IgnoredLayers = new bool[32, 32];

        /// <summary>Transforms are read directly by every query, so there is nothing to sync.</summary>
        public static void SyncTransforms() { }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null) return;
            if (ignore) { s_IgnoredPairs.Add((collider1, collider2)); s_IgnoredPairs.Add((collider2, collider1)); }
            else { s_IgnoredPairs.Remove((collider1, collider2)); s_IgnoredPairs.Remove((collider2, collider1)); }
        }

        /// <summary>Sets the layer collision matrix, which Unity keeps in project settings: the host's way to set it here.</summary>
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            // Layers outside 0-31 wrap through the & 31 mask here, so layer 33 sets the entry for
            // layer 1, and GetIgnoreLayerCollision below reads the same way; Unity reports an
            // error for layer numbers outside 0-31 rather than wrapping them.
            s_IgnoredLayers[layer1 & 31, layer2 & 31] = ignore;
            s_IgnoredLayers[layer2 & 31, layer1 & 31] = ignore;
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => s_IgnoredLayers[layer1 & 31, layer2 & 31];

        /// <summary>Whether two colliders may touch: neither the pair nor their layers are ignored.</summary>
        internal static bool CanCollide(Collider a, Collider b)
            => !GetIgnoreLayerCollision(a.gameObject.layer, b.gameObject.layer) && !s_IgnoredPairs.Contains((a, b));

        // ---------------------------------------------------------------- candidates

        internal static List<Collider> LiveColliders() => Collider.Live();

        private static List<(Collider, PhysShape)> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            var list = new List<(Collider, PhysShape)>();
            foreach (Collider c in LiveColliders())
            {
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && !triggers) continue;
                if (c.TryGetShape(out PhysShape s)) list.Add((c, s));
            }
            return list;
        }

        private static readonly Comparison<RaycastHit> s_ByDistance = (x, y) => x.distance.CompareTo(y.distance);

        /// <summary>
        /// Sorting by distance is a guarantee of this stub only: Unity leaves the order of
        /// RaycastNonAlloc and cast NonAlloc results undefined, so code that passes here by reading
        /// results[0] as the nearest hit may not pass in Unity.
        /// </summary>
        private static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            hits.Sort(s_ByDistance);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        private static int Fill(List<Collider> hits, Collider[] results)
        {
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        // ---------------------------------------------------------------- rays

        private static List<RaycastHit> RayHits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-9f || float.IsNaN(len)) return hits;
            Vector3 dir = direction / len;
            foreach (var (c, s) in Candidates(layerMask, q))
                if (PhysGeom.Raycast(s, origin, dir, maxDistance, out float d, out Vector3 n))
                    hits.Add(new RaycastHit(c, origin + dir * d, n, d));
            return hits;
        }

        private static bool Nearest(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = default;
            if (hits.Count == 0) return false;
            hitInfo = hits[0];
            for (int i = 1; i < hits.Count; i++)
                if (hits[i].distance < hitInfo.distance) hitInfo = hits[i];
            return true;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Nearest(RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>All hits along the ray, nearest first.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        // ---------------------------------------------------------------- sweeps

        /// <summary>
        /// Sweeps a capsule (p1-p2, radius; a sphere when p1 == p2). Colliders the shape starts in are left out of the
        /// single-hit forms and reported at distance 0 with point zero by the NonAlloc forms, as in Unity.
        /// </summary>
        private static List<RaycastHit> SweepHits(Vector3 p1, Vector3 p2, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q, bool keepInitial)
        {
            var hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-9f || float.IsNaN(len)) return hits;
            Vector3 dir = direction / len;
            foreach (var (c, s) in Candidates(layerMask, q))
            {
                if (!PhysGeom.Sweep(s, p1, p2, radius, dir, maxDistance, out float d, out Vector3 point, out Vector3 n, out bool inside)) continue;
                if (inside)
                {
                    if (keepInitial) hits.Add(new RaycastHit(c, Vector3.zero, -dir, 0f));
                    continue;
                }
                hits.Add(new RaycastHit(c, point, n, d));
            }
            return hits;
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Nearest(SweepHits(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static bool SphereCast(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCast(ray.origin, radius, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(SweepHits(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true), results);

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Nearest(SweepHits(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CapsuleCast(point1, point2, radius, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(SweepHits(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true), results);

        // ---------------------------------------------------------------- overlaps

        private static List<Collider> OverlapHits(PhysShape query, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<Collider>();
            foreach (var (c, s) in Candidates(layerMask, q))
                if (PhysGeom.Overlap(query, s)) hits.Add(c);
            return hits;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapHits(PhysShape.Capsule(position, position, radius), layerMask, queryTriggerInteraction), results);

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapHits(PhysShape.Capsule(point0, point1, radius), layerMask, queryTriggerInteraction), results);

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapHits(PhysShape.Box(center, orientation, Collider.AbsVec(halfExtents)), layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapHits(PhysShape.Box(center, orientation, Collider.AbsVec(halfExtents)), mask, queryTriggerInteraction), results);

        /// <summary>
        /// The least translation of colliderA (placed at positionA/rotationA) out of colliderB (at positionB/rotationB).
        /// </summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            if (colliderA == null || colliderB == null) return false;
            if (!colliderA.TryGetShape(positionA, rotationA, out PhysShape a) || !colliderB.TryGetShape(positionB, rotationB, out PhysShape b)) return false;
            return PhysGeom.Penetration(a, b, out direction, out distance);
        }
    }
}
