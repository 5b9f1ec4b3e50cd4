// Stand-in for UnityEngine.CharacterController (Unity engine): Move sweeps the capsule, stops at colliders and slides along them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class CharacterController : Collider
    {
        private const float ContactGap = 0.001f;

        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>Steepest slope in degrees the controller walks up; steeper ground acts as a wall.</summary>
        public float slopeLimit { get; set; } = 45f;
        public float skinWidth { get; set; } = 0.08f;

        public bool isGrounded { get; private set; }
        /// <summary>The velocity of the last Move.</summary>
        public Vector3 velocity { get; private set; }

        /// <summary>An upright capsule: it does not turn with the transform.</summary>
        internal override bool TryGetShape(Vector3 position, Quaternion rotation, Vector3 scale, out PhysShape shape)
        {
            shape = MakeCapsule(position, Quaternion.identity, scale, center, radius, height, 1);
            return true;
        }

        /// <summary>
        /// Moves by motion: pushes out of anything it starts inside, then sweeps the capsule, stops at the first
        /// collider in the way and slides the rest of the motion along it (up to four contacts). Sends
        /// OnControllerColliderHit for each contact.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            if (!IsLive) return CollisionFlags.None;
            Transform tr = transform;
            Vector3 start = tr.position;
            Vector3 scale = tr.lossyScale;
            List<(Collider c, PhysShape s)> obstacles = Obstacles(start, motion, scale);
            var hits = new List<ControllerColliderHit>();
            CollisionFlags flags = CollisionFlags.None;

            Vector3 pos = start;
            for (int i = 0; i < 4; i++)
            {
                PhysShape self = Shape(pos, scale);
                Vector3 push = Vector3.zero;
                foreach (var (c, s) in obstacles)
                    if (PhysGeom.Penetration(self, s, out Vector3 dir, out float depth)) push += dir * (depth + ContactGap);
                if (push == Vector3.zero) break;
                pos += push;
            }

            Vector3 remaining = motion;
            float cosLimit = Mathf.Cos(slopeLimit * Mathf.Deg2Rad);
            for (int iter = 0; iter < 4; iter++)
            {
                float dist = remaining.magnitude;
                if (dist < 1e-6f) break;
                Vector3 dir = remaining / dist;
                PhysShape self = Shape(pos, scale);
                float best = float.PositiveInfinity;
                Collider bestCol = null;
                Vector3 bestPoint = Vector3.zero, bestNormal = Vector3.zero;
                foreach (var (c, s) in obstacles)
                {
                    if (!PhysGeom.Sweep(s, self.A, self.B, self.Radius, dir, dist, out float d, out Vector3 p, out Vector3 n, out bool inside)) continue;
                    if (inside && Vector3.Dot(n, dir) >= 0f) continue;
                    if (d < best) { best = d; bestCol = c; bestPoint = p; bestNormal = n; }
                }
                if (bestCol == null)
                {
                    pos += remaining;
                    break;
                }
                float step = Math.Max(best - ContactGap, 0f);
                pos += dir * step;
                remaining -= dir * step;

                CollisionFlags flag = Classify(bestPoint, Shape(pos, scale));
                flags |= flag;
                hits.Add(new ControllerColliderHit(bestCol, bestNormal));

                // Slopes steeper than slopeLimit are walls: the slide may not climb them.
                Vector3 slideNormal = bestNormal;
                if (flag != CollisionFlags.Above && slideNormal.y > 0f && slideNormal.y < cosLimit)
                {
                    Vector3 flat = new Vector3(slideNormal.x, 0f, slideNormal.z);
                    if (flat.sqrMagnitude > 1e-8f) slideNormal = flat.normalized;
                }
                remaining -= slideNormal * Vector3.Dot(remaining, slideNormal);
                if (slideNormal != bestNormal && remaining.y > 0f) remaining.y = 0f;
            }

            tr.position = pos;
            bool grounded = (flags & CollisionFlags.Below) != 0;
            if (!grounded && motion.y <= 0f) grounded = GroundWithinSkin(pos, scale, obstacles);
            isGrounded = grounded;
            float dt = Time.deltaTime;
            velocity = dt > 0f ? (pos - start) / dt : Vector3.zero;

            foreach (ControllerColliderHit hit in hits)
                gameObject.SendMessage("OnControllerColliderHit", hit, SendMessageOptions.DontRequireReceiver);
            return flags;
        }

        private PhysShape Shape(Vector3 position, Vector3 scale)
        {
            TryGetShape(position, Quaternion.identity, scale, out PhysShape s);
            return s;
        }

        /// <summary>Below for contacts under the lower sphere's centre, Above over the upper one's, else Sides.</summary>
        private static CollisionFlags Classify(Vector3 point, PhysShape self)
        {
            float low = Math.Min(self.A.y, self.B.y), high = Math.Max(self.A.y, self.B.y);
            if (point.y < low + 1e-4f) return CollisionFlags.Below;
            if (point.y > high - 1e-4f) return CollisionFlags.Above;
            return CollisionFlags.Sides;
        }

        private bool GroundWithinSkin(Vector3 pos, Vector3 scale, List<(Collider c, PhysShape s)> obstacles)
        {
            PhysShape self = Shape(pos, scale);
            float reach = skinWidth + ContactGap;
            foreach (var (c, s) in obstacles)
            {
                if (!PhysGeom.Sweep(s, self.A, self.B, self.Radius, Vector3.down, reach, out _, out Vector3 p, out _, out _)) continue;
                if (Classify(p, self) == CollisionFlags.Below) return true;
            }
            return false;
        }

        /// <summary>
        /// Solid colliders the controller may touch on this move: near its path, not triggers, not in its own
        /// hierarchy, not ignored.
        /// </summary>
        private List<(Collider, PhysShape)> Obstacles(Vector3 start, Vector3 motion, Vector3 scale)
        {
            var list = new List<(Collider, PhysShape)>();
            Transform self = transform;
            Bounds reach = PhysGeom.GetBounds(Shape(start, scale));
            reach.Encapsulate(PhysGeom.GetBounds(Shape(start + motion, scale)));
            reach.Expand(2f * (skinWidth + radius));
            foreach (Collider c in Physics.LiveColliders())
            {
                if (c.isTrigger || !c.TryGetShape(out PhysShape s) || !PhysGeom.GetBounds(s).Intersects(reach)) continue;
                if (c.transform.IsChildOf(self) || !Physics.CanCollide(this, c)) continue;
                list.Add((c, s));
            }
            return list;
        }
    }
}
