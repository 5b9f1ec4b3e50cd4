// Stand-in for UnityEngine.Rigidbody (Unity engine): holds its values; each fixed step a plain integrator moves a
// non-kinematic body by its velocity (gravity, drag) and stops it on the colliders in its way, until it rests and sleeps.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public partial class Rigidbody : Component
    {
        private Vector3 m_Velocity;
        private Vector3 m_AngularVelocity;
        private float m_WokenAt = float.NegativeInfinity;
        private bool m_Stepped;
        /// <summary>What forces added since the last step will change the velocities by.</summary>
        private Vector3 m_ForceVelocity, m_ForceAngular;

        /// <summary>Every body made, so the fixed step need not search the scene; destroyed ones are dropped as met.</summary>
        private static readonly List<Rigidbody> s_All = new List<Rigidbody>();

        public Rigidbody()
        {
            s_All.Add(this);
        }

        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public float maxAngularVelocity { get; set; } = 7f;
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        public Vector3 velocity { get => m_Velocity; set { m_Velocity = value; WakeUp(); } }

        public Vector3 angularVelocity
        {
            get => m_AngularVelocity;
            set { m_AngularVelocity = Vector3.ClampMagnitude(Frozen(value), maxAngularVelocity); WakeUp(); }
        }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void MovePosition(Vector3 position) { transform.position = position; WakeUp(); }
        public void MoveRotation(Quaternion rot) { transform.rotation = rot; WakeUp(); }

        /// <summary>Diagonal inertia of a solid box the size of the body's collider bounds.</summary>
        public Vector3 inertiaTensor
        {
            get
            {
                Vector3 s = ColliderBounds().size;
                float k = mass / 12f;
                Vector3 t = new Vector3(k * (s.y * s.y + s.z * s.z), k * (s.x * s.x + s.z * s.z), k * (s.x * s.x + s.y * s.y));
                return new Vector3(Math.Max(t.x, 1e-4f), Math.Max(t.y, 1e-4f), Math.Max(t.z, 1e-4f));
            }
        }

        /// <summary>
        /// The velocity change the force gives over one physics step, as Unity applies it: kept until the next step,
        /// so velocity read or set before then does not show it or take it away.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            m_ForceVelocity += VelocityChange(force, mode, mass);
            WakeUp();
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            Vector3 inertia = inertiaTensor;
            Vector3 dw = VelocityChange(torque, mode, 1f);
            if (mode == ForceMode.Force || mode == ForceMode.Impulse)
                dw = new Vector3(dw.x / inertia.x, dw.y / inertia.y, dw.z / inertia.z);
            m_ForceAngular += dw;
            WakeUp();
        }

        private static Vector3 VelocityChange(Vector3 f, ForceMode mode, float m)
        {
            float dt = Time.fixedDeltaTime;
            float invMass = m > 0f ? 1f / m : 0f;
            switch (mode)
            {
                case ForceMode.Force: return f * (invMass * dt);
                case ForceMode.Acceleration: return f * dt;
                case ForceMode.Impulse: return f * invMass;
                default: return f;
            }
        }

        private Vector3 Frozen(Vector3 w)
        {
            RigidbodyConstraints c = constraints;
            if ((c & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0f;
            return w;
        }

        public void WakeUp() => m_WokenAt = Time.time;

        /// <summary>
        /// Asleep when its kinetic energy per unit mass is under Physics.sleepThreshold and it has not been woken
        /// (moved, pushed or told to) in the last 0.4 s.
        /// </summary>
        public bool IsSleeping()
        {
            float energy = 0.5f * (m_Velocity.sqrMagnitude + m_AngularVelocity.sqrMagnitude);
            return energy < Physics.sleepThreshold && Time.time - m_WokenAt > 0.4f;
        }

        public Vector3 ClosestPointOnBounds(Vector3 position) => ColliderBounds().ClosestPoint(position);

        /// <summary>Bounds of the enabled colliders attached to this body.</summary>
        internal Bounds ColliderBounds()
        {
            bool any = false;
            Bounds b = new Bounds(transform.position, Vector3.zero);
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                if (!c.IsLive || c.attachedRigidbody != this) continue;
                if (!any) { b = c.bounds; any = true; }
                else b.Encapsulate(c.bounds);
            }
            return b;
        }

        // ---------------------------------------------------------------- the fixed step

        /// <summary>Colliders closer than this touch; what touches from below holds the body up.</summary>
        private const float ContactMargin = 0.01f;
        private const float ContactGap = 0.001f;
        /// <summary>A contact whose normal rises at least this steeply holds the body up.</summary>
        private const float MinGroundY = 0.7f;
        /// <summary>Unity's default friction.</summary>
        private const float Friction = 0.6f;

        [ModuleInitializer]
        internal static void HookStep() => EngineLoop.AfterFixedUpdate += StepAll;

        /// <summary>After the scripts' FixedUpdate: moves each awake, non-kinematic body on an active object.</summary>
        internal static void StepAll()
        {
            float dt = Time.fixedDeltaTime;
            s_All.RemoveAll(b => b == null);
            foreach (Rigidbody rb in s_All.ToArray())
            {
                if (rb == null || !rb.gameObject.activeInHierarchy) continue;
                if (rb.isKinematic) rb.m_ForceVelocity = rb.m_ForceAngular = Vector3.zero;
                else rb.Step(dt);
            }
        }

        /// <summary>
        /// One step: bodies start awake (as Unity's do) and sleep once still. Forces, gravity and drag change the velocity; the
        /// part of it that runs into what the body already touches is taken away, and friction slows the rest; then the
        /// body moves by it in short stretches, pushed back out of any collider it would enter. It keeps the velocity it
        /// hit something with until the next step, so the contact reports see the blow.
        /// </summary>
        private void Step(float dt)
        {
            if (!m_Stepped) { m_Stepped = true; m_WokenAt = Time.time; }
            List<Collider> own = OwnColliders();
            if (IsSleeping())
            {
                // asleep it keeps still, until what held it up moves away or is gone
                m_Velocity = m_AngularVelocity = Vector3.zero;
                if (!useGravity || Contacts(own, Obstacles(own, Vector3.zero)).Exists(n => n.y > MinGroundY)) return;
                WakeUp();
            }

            Vector3 v = m_Velocity + m_ForceVelocity;
            if (useGravity) v += Physics.gravity * dt;
            v *= Math.Max(0f, 1f - drag * dt);
            Vector3 w = Vector3.ClampMagnitude(m_AngularVelocity + m_ForceAngular, maxAngularVelocity);
            m_ForceVelocity = m_ForceAngular = Vector3.zero;
            List<(Collider, PhysShape)> others = Obstacles(own, v * dt);

            // what it runs into stops it there, and friction (up to Friction times that push) slows its sliding
            bool held = false;
            foreach (Vector3 n in Contacts(own, others))
            {
                float into = Vector3.Dot(v, n);
                if (n.y > MinGroundY) held = true;
                if (into >= 0f) continue;
                v -= n * into;
                Vector3 along = v - n * Vector3.Dot(v, n);
                float slide = along.magnitude, grip = -into * Friction;
                v -= slide > grip ? along * (grip / slide) : along;
            }
            if (held) w = Vector3.zero;   // resting on something, it stops turning
            else m_WokenAt = Time.time;   // in the air it stays awake
            m_Velocity = v;
            m_AngularVelocity = Frozen(w);

            // the body moves, but does not turn: its colliders keep their orientation
            Transform tr = transform;
            Vector3 move = v * dt;
            if (move.sqrMagnitude < 1e-12f) return;
            // stretches no longer than half the body's thinnest side, so it does not pass through a thin wall
            Vector3 size = ColliderBounds().size;
            float stretch = Math.Max(0.5f * Math.Min(size.x, Math.Min(size.y, size.z)), 0.01f);
            int count = Math.Min((int)Math.Ceiling(move.magnitude / stretch), 50);
            for (int i = 0; i < count; i++)
            {
                tr.position += move / count;
                for (int k = 0; k < 4; k++)
                {
                    Vector3 push = Vector3.zero;
                    foreach (Collider c in own)
                        if (c.TryGetShape(out PhysShape self))
                            foreach (var (o, s) in others)
                                if (Physics.CanCollide(c, o) && PhysGeom.Penetration(self, s, out Vector3 dir, out float depth)) push += dir * (depth + ContactGap);
                    if (push == Vector3.zero) break;
                    tr.position += push;
                }
            }
        }

        /// <summary>The body's own solid colliders that take part.</summary>
        private List<Collider> OwnColliders()
        {
            var list = new List<Collider>();
            foreach (Collider c in GetComponentsInChildren<Collider>())
                if (c.IsLive && !c.isTrigger && c.attachedRigidbody == this) list.Add(c);
            return list;
        }

        /// <summary>Solid colliders of everything else that one of the body's colliders may touch, near where it may go.</summary>
        private List<(Collider, PhysShape)> Obstacles(List<Collider> own, Vector3 move)
        {
            var list = new List<(Collider, PhysShape)>();
            if (own.Count == 0) return list;
            Bounds reach = ColliderBounds();
            reach.Encapsulate(new Bounds(reach.center + move, reach.size));
            reach.Expand(1f);
            foreach (Collider c in Physics.LiveColliders())
            {
                if (c.isTrigger || c.attachedRigidbody == this || !c.TryGetShape(out PhysShape s) || !PhysGeom.GetBounds(s).Intersects(reach)) continue;
                if (own.Exists(o => Physics.CanCollide(o, c))) list.Add((c, s));
            }
            return list;
        }

        /// <summary>The normals (toward the body) of what its colliders touch now.</summary>
        private static List<Vector3> Contacts(List<Collider> own, List<(Collider, PhysShape)> others)
        {
            var normals = new List<Vector3>();
            foreach (Collider c in own)
            {
                if (!c.TryGetShape(out PhysShape self)) continue;
                foreach (var (o, s) in others)
                {
                    if (!Physics.CanCollide(c, o) || !PhysGeom.Overlap(self.Inflated(ContactMargin), s)) continue;
                    PhysGeom.Contact(self, s, ContactMargin, out _, out Vector3 normal, out _);
                    normals.Add(normal);
                }
            }
            return normals;
        }
    }
}
