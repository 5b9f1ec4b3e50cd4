// Stand-in for Unity's physics geometry (PhysX narrow phase): the shape tests behind the Physics queries (Unity engine).
using System;

namespace UnityEngine
{
    /// <summary>A collider's shape in world space: an oriented box, or a capsule (a sphere when A == B).</summary>
    internal struct PhysShape
    {
        public bool IsBox;
        public Vector3 Center;
        public Quaternion Rotation;
        public Vector3 Half;
        public Vector3 A, B;
        public float Radius;

        public static PhysShape Box(Vector3 center, Quaternion rotation, Vector3 half)
            => new PhysShape { IsBox = true, Center = center, Rotation = rotation, Half = half };

        public static PhysShape Capsule(Vector3 a, Vector3 b, float radius)
            => new PhysShape { IsBox = false, Center = (a + b) * 0.5f, Rotation = Quaternion.identity, A = a, B = b, Radius = radius };

        public PhysShape Inflated(float margin)
        {
            PhysShape s = this;
            if (IsBox) s.Half = Half + new Vector3(margin, margin, margin);
            else s.Radius = Radius + margin;
            return s;
        }

        public Vector3 Axis(int i) => Rotation * (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);
    }

    internal static class PhysGeom
    {
        public static Bounds GetBounds(in PhysShape s)
        {
            if (s.IsBox)
            {
                Vector3 e = Vector3.zero;
                for (int i = 0; i < 3; i++)
                {
                    Vector3 ax = s.Axis(i) * s.Half[i];
                    e += new Vector3(Math.Abs(ax.x), Math.Abs(ax.y), Math.Abs(ax.z));
                }
                return new Bounds(s.Center, e * 2f);
            }
            Vector3 r = new Vector3(s.Radius, s.Radius, s.Radius);
            Bounds b = new Bounds(s.A, Vector3.zero);
            b.Encapsulate(s.B);
            b.SetMinMax(b.min - r, b.max + r);
            return b;
        }

        public static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l2 = Vector3.Dot(ab, ab);
            if (l2 < 1e-12f) return a;
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / l2);
            return a + ab * t;
        }

        /// <summary>The point of the shape nearest to p (p itself when p is inside).</summary>
        public static Vector3 ClosestPoint(in PhysShape s, Vector3 p)
        {
            if (s.IsBox)
            {
                Quaternion inv = Quaternion.Inverse(s.Rotation);
                Vector3 l = inv * (p - s.Center);
                l = new Vector3(Mathf.Clamp(l.x, -s.Half.x, s.Half.x), Mathf.Clamp(l.y, -s.Half.y, s.Half.y), Mathf.Clamp(l.z, -s.Half.z, s.Half.z));
                return s.Center + s.Rotation * l;
            }
            Vector3 c = ClosestOnSegment(s.A, s.B, p);
            Vector3 d = p - c;
            float m = d.magnitude;
            return m <= s.Radius ? p : c + d * (s.Radius / m);
        }

        /// <summary>Distance from p to the shape (0 inside); surface is the shape's nearest point.</summary>
        public static float PointDistance(in PhysShape s, Vector3 p, out Vector3 surface)
        {
            surface = ClosestPoint(s, p);
            return (p - surface).magnitude;
        }

        /// <summary>Closest points of two segments p1-q1 and p2-q2.</summary>
        public static void SegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t;
            if (a <= 1e-12f && e <= 1e-12f) { c1 = p1; c2 = p2; return; }
            if (a <= 1e-12f) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-12f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
                    s = denom > 1e-12f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
        }

        /// <summary>
        /// Distance from the segment a-b to the shape (0 when they touch or cross), with the nearest points.
        /// For a box the distance along the segment is convex, so a golden-section search finds its minimum.
        /// </summary>
        public static float SegmentDistance(in PhysShape s, Vector3 a, Vector3 b, out Vector3 onShape, out Vector3 onSegment)
        {
            if (!s.IsBox)
            {
                SegmentSegment(a, b, s.A, s.B, out onSegment, out Vector3 axisPoint);
                Vector3 d = onSegment - axisPoint;
                float m = d.magnitude;
                if (m <= s.Radius) { onShape = onSegment; return 0f; }
                onShape = axisPoint + d * (s.Radius / m);
                return m - s.Radius;
            }
            if ((b - a).sqrMagnitude < 1e-12f)
            {
                onSegment = a;
                return PointDistance(s, a, out onShape);
            }
            // A segment crossing the box has distance 0 somewhere: test it exactly by clipping.
            if (SegmentHitsBox(s, a, b, out float tIn))
            {
                onSegment = a + (b - a) * tIn;
                onShape = onSegment;
                return 0f;
            }
            const float g = 0.618034f;
            float lo = 0f, hi = 1f;
            float x1 = hi - g * (hi - lo), x2 = lo + g * (hi - lo);
            float f1 = PointDistance(s, a + (b - a) * x1, out _), f2 = PointDistance(s, a + (b - a) * x2, out _);
            for (int i = 0; i < 40; i++)
            {
                if (f1 <= f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - g * (hi - lo); f1 = PointDistance(s, a + (b - a) * x1, out _); }
                else { lo = x1; x1 = x2; f1 = f2; x2 = lo + g * (hi - lo); f2 = PointDistance(s, a + (b - a) * x2, out _); }
            }
            float best = (lo + hi) * 0.5f;
            float fb = PointDistance(s, a + (b - a) * best, out _);
            float f0 = PointDistance(s, a, out _), fe = PointDistance(s, b, out _);
            if (f0 < fb) { best = 0f; fb = f0; }
            if (fe < fb) { best = 1f; }
            onSegment = a + (b - a) * best;
            return PointDistance(s, onSegment, out onShape);
        }

        /// <summary>Whether the segment a-b meets the box; tIn is the segment parameter where it first does.</summary>
        static bool SegmentHitsBox(in PhysShape s, Vector3 a, Vector3 b, out float tIn)
        {
            Quaternion inv = Quaternion.Inverse(s.Rotation);
            Vector3 o = inv * (a - s.Center), d = inv * (b - a);
            float t0 = 0f, t1 = 1f;
            tIn = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < -s.Half[i] || o[i] > s.Half[i]) return false;
                    continue;
                }
                float u = (-s.Half[i] - o[i]) / d[i], v = (s.Half[i] - o[i]) / d[i];
                if (u > v) { float w = u; u = v; v = w; }
                t0 = Math.Max(t0, u);
                t1 = Math.Min(t1, v);
                if (t0 > t1) return false;
            }
            tIn = t0;
            return true;
        }

        /// <summary>
        /// Ray against the shape (dir normalized). A ray starting inside the shape does not hit it, as in Unity.
        /// </summary>
        public static bool Raycast(in PhysShape s, Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            // Quick rejection by the shape's bounding sphere.
            float bound = s.IsBox ? s.Half.magnitude : (s.B - s.A).magnitude * 0.5f + s.Radius;
            Vector3 oc = s.Center - origin;
            float along = Vector3.Dot(oc, dir);
            if (along < -bound || along > maxDistance + bound || (oc - dir * along).sqrMagnitude > bound * bound) return false;
            if (s.IsBox)
            {
                Quaternion inv = Quaternion.Inverse(s.Rotation);
                Vector3 o = inv * (origin - s.Center), d = inv * dir;
                float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
                int axis = -1;
                float sign = 0f;
                for (int i = 0; i < 3; i++)
                {
                    if (Math.Abs(d[i]) < 1e-9f)
                    {
                        if (o[i] < -s.Half[i] || o[i] > s.Half[i]) return false;
                        continue;
                    }
                    float u = (-s.Half[i] - o[i]) / d[i], v = (s.Half[i] - o[i]) / d[i];
                    float su = -1f;
                    if (u > v) { float w = u; u = v; v = w; su = 1f; }
                    if (u > tmin) { tmin = u; axis = i; sign = su; }
                    tmax = Math.Min(tmax, v);
                    if (tmin > tmax) return false;
                }
                if (axis < 0 || tmin < 0f || tmin > maxDistance) return false;
                distance = tmin;
                Vector3 ln = Vector3.zero;
                ln[axis] = sign;
                normal = s.Rotation * ln;
                return true;
            }
            if (PointDistance(s, origin, out _) <= 0f) return false;
            float t;
            if (!RayCapsule(origin, dir, s.A, s.B, s.Radius, out t) || t < 0f || t > maxDistance) return false;
            distance = t;
            Vector3 p = origin + dir * t;
            normal = (p - ClosestOnSegment(s.A, s.B, p)).normalized;
            return true;
        }

        static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d), cc = Vector3.Dot(oc, oc) - r * r;
            float h = b * b - cc;
            t = 0f;
            if (h < 0f) return false;
            t = -b - (float)Math.Sqrt(h);
            return true;
        }

        static bool RayCapsule(Vector3 o, Vector3 d, Vector3 pa, Vector3 pb, float r, out float t)
        {
            Vector3 ba = pb - pa;
            float baba = Vector3.Dot(ba, ba);
            t = 0f;
            if (baba < 1e-12f) return RaySphere(o, d, pa, r, out t);
            Vector3 oa = o - pa;
            float bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(d, oa), oaoa = Vector3.Dot(oa, oa);
            float a = baba - bard * bard;
            if (a > 1e-9f)
            {
                float b = baba * rdoa - baoa * bard, c = baba * oaoa - baoa * baoa - r * r * baba;
                float h = b * b - a * c;
                if (h < 0f) return false;
                t = (-b - (float)Math.Sqrt(h)) / a;
                float y = baoa + t * bard;
                if (y > 0f && y < baba) return true;
            }
            bool hitA = RaySphere(o, d, pa, r, out float ta), hitB = RaySphere(o, d, pb, r, out float tb);
            if (!hitA && !hitB) return false;
            t = !hitA ? tb : !hitB ? ta : Math.Min(ta, tb);
            return true;
        }

        /// <summary>Whether two shapes overlap (touching counts).</summary>
        public static bool Overlap(in PhysShape a, in PhysShape b)
        {
            if (!GetBounds(a).Intersects(GetBounds(b))) return false;
            if (!a.IsBox && !b.IsBox)
            {
                SegmentSegment(a.A, a.B, b.A, b.B, out Vector3 c1, out Vector3 c2);
                float r = a.Radius + b.Radius;
                return (c1 - c2).sqrMagnitude <= r * r;
            }
            if (a.IsBox && b.IsBox) return BoxBox(a, b, out _, out _);
            PhysShape box = a.IsBox ? a : b, cap = a.IsBox ? b : a;
            return SegmentDistance(box, cap.A, cap.B, out _, out _) <= cap.Radius;
        }

        /// <summary>SAT between two boxes; axis and depth give the least push that separates a from b.</summary>
        static bool BoxBox(in PhysShape a, in PhysShape b, out Vector3 axis, out float depth)
        {
            axis = Vector3.up;
            depth = float.PositiveInfinity;
            Vector3 d = a.Center - b.Center;
            Span<Vector3> axes = stackalloc Vector3[15];
            int n = 0;
            for (int i = 0; i < 3; i++) axes[n++] = a.Axis(i);
            for (int i = 0; i < 3; i++) axes[n++] = b.Axis(i);
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    Vector3 c = Vector3.Cross(a.Axis(i), b.Axis(j));
                    if (c.sqrMagnitude > 1e-8f) axes[n++] = c.normalized;
                }
            for (int k = 0; k < n; k++)
            {
                Vector3 ax = axes[k];
                float ra = 0f, rb = 0f;
                for (int i = 0; i < 3; i++)
                {
                    ra += a.Half[i] * Math.Abs(Vector3.Dot(a.Axis(i), ax));
                    rb += b.Half[i] * Math.Abs(Vector3.Dot(b.Axis(i), ax));
                }
                float dist = Vector3.Dot(d, ax);
                float overlap = ra + rb - Math.Abs(dist);
                if (overlap < 0f) return false;
                if (overlap < depth) { depth = overlap; axis = dist >= 0f ? ax : -ax; }
            }
            return true;
        }

        /// <summary>
        /// The least motion of a that separates it from b: direction (unit) and distance. False when they do not overlap.
        /// </summary>
        public static bool Penetration(in PhysShape a, in PhysShape b, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            if (!GetBounds(a).Intersects(GetBounds(b))) return false;
            if (a.IsBox && b.IsBox)
            {
                if (!BoxBox(a, b, out direction, out distance)) return false;
                return distance > 0f;
            }
            if (!a.IsBox && !b.IsBox)
            {
                SegmentSegment(a.A, a.B, b.A, b.B, out Vector3 c1, out Vector3 c2);
                Vector3 d = c1 - c2;
                float m = d.magnitude, depth = a.Radius + b.Radius - m;
                if (depth <= 0f) return false;
                direction = m > 1e-6f ? d / m : AnyDirection(a.Center - b.Center);
                distance = depth;
                return true;
            }
            bool flip = b.IsBox == false;
            PhysShape box = flip ? a : b, cap = flip ? b : a;
            if (!CapsuleOutOfBox(cap, box, out direction, out distance)) return false;
            if (flip) direction = -direction;
            return true;
        }

        /// <summary>
        /// One contact between two shapes touching within margin: a point on b, the normal from b toward a, and the
        /// separation (negative when they overlap).
        /// </summary>
        public static void Contact(in PhysShape a, in PhysShape b, float margin, out Vector3 point, out Vector3 normal, out float separation)
        {
            // Unity's collision reports can carry several contact points, such as one for each
            // corner of a box lying flat on a face. This helper gives only a single point for each
            // pair of shapes.
            if (!a.IsBox)
            {
                float d = SegmentDistance(b, a.A, a.B, out point, out Vector3 onSeg);
                Vector3 n = onSeg - point;
                if (d > 0f && n.sqrMagnitude > 1e-12f)
                {
                    normal = n.normalized;
                    separation = d - a.Radius;
                    return;
                }
            }
            else if (!b.IsBox)
            {
                float d = SegmentDistance(a, b.A, b.B, out Vector3 onA, out Vector3 onSeg);
                Vector3 n = onA - onSeg;
                if (d > 0f && n.sqrMagnitude > 1e-12f)
                {
                    normal = n.normalized;
                    point = onSeg + normal * b.Radius;
                    separation = d - b.Radius;
                    return;
                }
            }
            // Overlapping (or box against box): the least-push axis of a grown by margin gives the normal, and the
            // middle of the shared bounds, brought onto b, the point.
            PhysShape grown = a.Inflated(margin);
            Bounds ba = GetBounds(grown), bb = GetBounds(b);
            Vector3 lo = Vector3.Max(ba.min, bb.min), hi = Vector3.Min(ba.max, bb.max);
            point = ClosestPoint(b, (lo + hi) * 0.5f);
            if (Penetration(grown, b, out normal, out float depth)) separation = margin - depth;
            else
            {
                normal = AnyDirection(a.Center - point);
                separation = margin;
            }
        }

        /// <summary>The push that moves the capsule out of the box.</summary>
        static bool CapsuleOutOfBox(in PhysShape cap, in PhysShape box, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            float dist = SegmentDistance(box, cap.A, cap.B, out Vector3 onBox, out Vector3 onSeg);
            if (dist > 0f)
            {
                if (dist >= cap.Radius) return false;
                direction = (onSeg - onBox) / dist;
                distance = cap.Radius - dist;
                return true;
            }
            // The axis crosses the box: take the box face axis needing the least push.
            distance = float.PositiveInfinity;
            Vector3 mid = (cap.A + cap.B) * 0.5f, halfSeg = (cap.B - cap.A) * 0.5f;
            for (int i = 0; i < 3; i++)
            {
                Vector3 ax = box.Axis(i);
                float rc = Math.Abs(Vector3.Dot(halfSeg, ax)) + cap.Radius;
                float dc = Vector3.Dot(mid - box.Center, ax);
                float overlap = rc + box.Half[i] - Math.Abs(dc);
                if (overlap < distance) { distance = overlap; direction = dc >= 0f ? ax : -ax; }
            }
            return distance > 0f;
        }

        /// <summary>Where a ray enters and leaves a box (tEnter is 0 when it starts inside).</summary>
        static bool SlabRange(Bounds bounds, Vector3 o, Vector3 d, out float tEnter, out float tExit)
        {
            Vector3 mn = bounds.min, mx = bounds.max;
            tEnter = 0f;
            tExit = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < mn[i] || o[i] > mx[i]) return false;
                    continue;
                }
                float u = (mn[i] - o[i]) / d[i], v = (mx[i] - o[i]) / d[i];
                if (u > v) { float w = u; u = v; v = w; }
                tEnter = Math.Max(tEnter, u);
                tExit = Math.Min(tExit, v);
                if (tEnter > tExit) return false;
            }
            return true;
        }

        static Vector3 AnyDirection(Vector3 v) => v.sqrMagnitude > 1e-12f ? v.normalized : Vector3.up;

        /// <summary>
        /// Sweeps a capsule (segment a-b, radius r; a sphere when a == b) along dir up to maxDistance against
        /// the shape by conservative advancement (each step is the exact clearance, so it never passes through).
        /// startsInside tells a shape already within reach at the start (distance 0).
        /// </summary>
        public static bool Sweep(in PhysShape s, Vector3 a, Vector3 b, float r, Vector3 dir, float maxDistance,
            out float distance, out Vector3 point, out Vector3 normal, out bool startsInside)
        {
            distance = 0f;
            point = Vector3.zero;
            normal = -dir;
            startsInside = false;
            const float eps = 1e-4f;
            // Only the stretch of the path where the swept volume's bounds meet the shape's bounds can hit.
            Bounds sb = GetBounds(s);
            Bounds mb = GetBounds(PhysShape.Capsule(a, b, r));
            sb.SetMinMax(sb.min - mb.extents, sb.max + mb.extents);
            if (!SlabRange(sb, mb.center, dir, out float tEnter, out float tExit) || tEnter > maxDistance) return false;
            float gap = SegmentDistance(s, a, b, out Vector3 onShape, out Vector3 onSeg) - r;
            if (gap <= 0f)
            {
                startsInside = true;
                point = onShape;
                Vector3 n = onSeg - onShape;
                if (n.sqrMagnitude > 1e-12f) normal = n.normalized;
                else if (Penetration(PhysShape.Capsule(a, b, r), s, out Vector3 pd, out _)) normal = pd;
                return true;
            }
            float tEnd = Math.Min(maxDistance, tExit);
            float t = 0f;
            if (tEnter > eps)
            {
                t = tEnter - eps;
                Vector3 off0 = dir * t;
                gap = SegmentDistance(s, a + off0, b + off0, out onShape, out onSeg) - r;
            }
            // This loop stops after 2000 steps and then reports no hit. A sweep that closes the
            // gap only slowly, such as one moving almost parallel to the surface, can therefore
            // end without a hit where Unity's sweep queries would report one.
            for (int i = 0; i < 2000 && gap > eps; i++)
            {
                // The plane through the nearest points separates two convex shapes: moving along or away
                // from its normal never closes the gap.
                Vector3 sep = onSeg - onShape;
                if (sep.sqrMagnitude > 1e-12f && Vector3.Dot(sep.normalized, dir) >= -1e-6f) return false;
                t += Math.Max(gap, eps * 0.5f);
                if (t > tEnd) return false;
                Vector3 off = dir * t;
                gap = SegmentDistance(s, a + off, b + off, out onShape, out onSeg) - r;
            }
            if (gap > eps) return false;
            distance = t;
            point = onShape;
            Vector3 nn = onSeg - onShape;
            normal = nn.sqrMagnitude > 1e-12f ? nn.normalized : -dir;
            return true;
        }
    }
}
