// Stand-in for Unity's physics contact reports (OnTriggerEnter/Stay/Exit, OnCollisionEnter/Stay/Exit) (Unity engine).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// After each FixedUpdate step, finds the colliders that touch and sends the trigger and collision messages as
    /// Unity does: a pair reports only when one side has a Rigidbody (kinematic counts for triggers) or is a
    /// CharacterController; collisions need a non-kinematic Rigidbody on one side.
    /// </summary>
    internal static class PhysicsEvents
    {
        private static Dictionary<(Collider, Collider), bool> s_Triggers = new Dictionary<(Collider, Collider), bool>();
        private static Dictionary<(Collider, Collider), bool> s_Collisions = new Dictionary<(Collider, Collider), bool>();

        [ModuleInitializer]
        internal static void Hook() => EngineLoop.AfterFixedUpdate += Step;

        private struct Entry
        {
            public Collider Collider;
            public PhysShape Shape;
            public Bounds Bounds;
            public Rigidbody Body;
            public bool Dynamic;
        }

        internal static void Step()
        {
            var entries = new List<Entry>();
            foreach (Collider c in Physics.LiveColliders())
            {
                if (!c.TryGetShape(out PhysShape s)) continue;
                Rigidbody rb = c.attachedRigidbody;
                if (rb != null && !rb.detectCollisions) continue;
                entries.Add(new Entry { Collider = c, Shape = s, Bounds = PhysGeom.GetBounds(s), Body = rb, Dynamic = rb != null || c is CharacterController });
            }

            // A fixed order keeps each pair under the same key from step to step.
            entries.Sort((p, q) => p.Collider.GetInstanceID().CompareTo(q.Collider.GetInstanceID()));
            var triggers = new Dictionary<(Collider, Collider), bool>();
            var collisions = new Dictionary<(Collider, Collider), bool>();
            var contacts = new List<(Collider, Collider, Vector3, Vector3)>();
            var dynamic = new List<int>();
            for (int i = 0; i < entries.Count; i++)
                if (entries[i].Dynamic) dynamic.Add(i);
            foreach (int d in dynamic)
            {
                for (int o = 0; o < entries.Count; o++)
                {
                    // Each pair once, as (lower index, higher index).
                    if (o == d || (entries[o].Dynamic && o < d)) continue;
                    int i = Math.Min(d, o), j = Math.Max(d, o);
                    Entry x = entries[i], y = entries[j];
                    float margin = x.Collider.contactOffset + y.Collider.contactOffset;
                    if (!Near(x.Bounds, y.Bounds, margin)) continue;
                    if (x.Body != null && x.Body == y.Body) continue;
                    if (!Physics.CanCollide(x.Collider, y.Collider)) continue;
                    var key = (x.Collider, y.Collider);
                    if (x.Collider.isTrigger || y.Collider.isTrigger)
                    {
                        if (PhysGeom.Overlap(x.Shape, y.Shape)) triggers[key] = true;
                        continue;
                    }
                    bool moving = (x.Body != null && !x.Body.isKinematic) || (y.Body != null && !y.Body.isKinematic);
                    // Nothing pushes the bodies apart here, so a pair that stays overlapped keeps
                    // sending OnCollisionStay each step, where Unity's solver would separate them.
                    if (!moving || !PhysGeom.Overlap(x.Shape.Inflated(margin), y.Shape)) continue;
                    collisions[key] = true;
                    // Each pair gets exactly one contact point, while Unity can report several for
                    // one collision.
                    PhysGeom.Contact(x.Shape, y.Shape, margin, out Vector3 point, out Vector3 normal, out _);
                    contacts.Add((x.Collider, y.Collider, point, normal));
                }
            }

            foreach (var key in triggers.Keys)
            {
                string msg = s_Triggers.ContainsKey(key) ? "OnTriggerStay" : "OnTriggerEnter";
                Send(key.Item1, msg, key.Item2);
                Send(key.Item2, msg, key.Item1);
            }
            foreach (var key in s_Triggers.Keys)
            {
                if (triggers.ContainsKey(key)) continue;
                Send(key.Item1, "OnTriggerExit", key.Item2);
                Send(key.Item2, "OnTriggerExit", key.Item1);
            }
            s_Triggers = triggers;

            foreach (var (a, b, point, normal) in contacts)
            {
                string msg = s_Collisions.ContainsKey((a, b)) ? "OnCollisionStay" : "OnCollisionEnter";
                Vector3 va = Velocity(a), vb = Velocity(b);
                float closing = Vector3.Dot(va - vb, normal);
                float invA = InverseMass(a), invB = InverseMass(b);
                // Unity reports the impulse its solver applied; here it is the inelastic impulse
                // that would cancel the closing speed, e.g. closing -2 with masses 1 and 1 gives j
                // = 2 / (1 + 1) = 1, and a kinematic or massless side adds 0 to the divisor.
                float j = closing < 0f && invA + invB > 0f ? -closing / (invA + invB) : 0f;
                Send(a, msg, new Collision(b, new[] { new ContactPoint(point, normal, a, b) }, normal * j));
                Send(b, msg, new Collision(a, new[] { new ContactPoint(point, -normal, b, a) }, -normal * j));
            }
            foreach (var key in s_Collisions.Keys)
            {
                if (collisions.ContainsKey(key)) continue;
                Send(key.Item1, "OnCollisionExit", new Collision(key.Item2, new ContactPoint[0], Vector3.zero));
                Send(key.Item2, "OnCollisionExit", new Collision(key.Item1, new ContactPoint[0], Vector3.zero));
            }
            s_Collisions = collisions;
        }

        private static bool Near(Bounds a, Bounds b, float margin)
        {
            Vector3 amin = a.min, amax = a.max, bmin = b.min, bmax = b.max;
            return amin.x - margin <= bmax.x && amax.x + margin >= bmin.x && amin.y - margin <= bmax.y && amax.y + margin >= bmin.y
                && amin.z - margin <= bmax.z && amax.z + margin >= bmin.z;
        }

        private static Vector3 Velocity(Collider c)
        {
            if (c == null) return Vector3.zero;
            Rigidbody rb = c.attachedRigidbody;
            if (rb != null) return rb.velocity;
            return c is CharacterController cc ? cc.velocity : Vector3.zero;
        }

        private static float InverseMass(Collider c)
        {
            Rigidbody rb = c != null ? c.attachedRigidbody : null;
            return rb != null && !rb.isKinematic && rb.mass > 0f ? 1f / rb.mass : 0f;
        }

        /// <summary>Sends to the collider's object and, when elsewhere, to its Rigidbody's object. Skips destroyed or inactive ones.</summary>
        private static void Send(Collider self, string message, object arg)
        {
            if (self == null || !self.gameObject.activeInHierarchy) return;
            GameObject go = self.gameObject;
            go.SendMessage(message, arg, SendMessageOptions.DontRequireReceiver);
            Rigidbody rb = self.attachedRigidbody;
            if (rb != null && rb.gameObject != go && rb.gameObject.activeInHierarchy)
                rb.gameObject.SendMessage(message, arg, SendMessageOptions.DontRequireReceiver);
        }
    }
}
