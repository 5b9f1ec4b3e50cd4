// Stand-in for UnityEngine.Rigidbody (Unity engine): holds its values; no solver integrates it, so it moves only as code moves it.
using System;

namespace UnityEngine
{
    public partial class Rigidbody : Component
    {
        private Vector3 m_Velocity;
        private Vector3 m_AngularVelocity;
        private float m_WokenAt = float.NegativeInfinity;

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

        /// <summary>The velocity change the force gives over one physics step, as Unity applies it.</summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            m_Velocity += VelocityChange(force, mode, mass);
            WakeUp();
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            Vector3 inertia = inertiaTensor;
            Vector3 dw = VelocityChange(torque, mode, 1f);
            if (mode == ForceMode.Force || mode == ForceMode.Impulse)
                dw = new Vector3(dw.x / inertia.x, dw.y / inertia.y, dw.z / inertia.z);
            angularVelocity = m_AngularVelocity + dw;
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
    }
}
