// Stand-in for UnityEngine.Collider, BoxCollider, SphereCollider, CapsuleCollider and MeshCollider (Unity engine).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Collider : Component
    {
        /// <summary>
        /// Keeps every collider built in one static list, pruned of destroyed ones each time Live
        /// runs, and gives each kind its world shape for a pose and scale through the virtual
        /// TryGetShape, which bounds, ClosestPoint and Raycast read at the transform's current
        /// pose.
        /// </summary>
        private bool m_Enabled = true;

        /// <summary>Every collider made, so queries need not search the scene; destroyed ones are dropped as met.</summary>
        private static readonly List<Collider> s_All = new List<Collider>();

        public Collider()
        {
            s_All.Add(this);
        }

        /// <summary>The colliders that take part in queries now.</summary>
        internal static List<Collider> Live()
        {
            var live = new List<Collider>(s_All.Count);
            int kept = 0;
            for (int i = 0; i < s_All.Count; i++)
            {
                Collider c = s_All[i];
                if (c == null) continue;
                s_All[kept++] = c;
                if (c.m_Enabled && (object)c.gameObject != null && c.gameObject.activeInHierarchy) live.Add(c);
            }
            s_All.RemoveRange(kept, s_All.Count - kept);
            return live;
        }

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get; set; }
        /// <summary>Colliders closer than the sum of their contact offsets touch.</summary>
        internal float contactOffset = 0.01f;

        /// <summary>The Rigidbody on this object or the nearest parent.</summary>
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>World-space axis-aligned bounds of the collider.</summary>
        public Bounds bounds
        {
            get
            {
                if (!TryGetShape(out PhysShape s)) return new Bounds(transform.position, Vector3.zero);
                return PhysGeom.GetBounds(s);
            }
        }

        /// <summary>The point of the collider nearest to position (position itself when inside).</summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            if (!TryGetShape(out PhysShape s)) return position;
            return PhysGeom.ClosestPoint(s, position);
        }

        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);

        /// <summary>Casts a ray against this collider only, ignoring layers and triggers.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!TryGetShape(out PhysShape s)) return false;
            if (!PhysGeom.Raycast(s, ray.origin, ray.direction, maxDistance, out float d, out Vector3 n)) return false;
            hitInfo = new RaycastHit(this, ray.origin + ray.direction * d, n, d);
            return true;
        }

        /// <summary>Enabled, on an active object and not destroyed: the collider takes part in queries.</summary>
        internal bool IsLive => this != null && m_Enabled && gameObject.activeInHierarchy;

        internal bool TryGetShape(out PhysShape shape)
        {
            Transform t = transform;
            return TryGetShape(t.position, t.rotation, out shape);
        }

        internal bool TryGetShape(Vector3 position, Quaternion rotation, out PhysShape shape)
            => TryGetShape(position, rotation, transform.lossyScale, out shape);

        internal virtual bool TryGetShape(Vector3 position, Quaternion rotation, Vector3 scale, out PhysShape shape)
        {
            shape = default;
            return false;
        }

        internal static Vector3 AbsVec(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));

        internal static PhysShape MakeCapsule(Vector3 position, Quaternion rotation, Vector3 scale, Vector3 center, float radius, float height, int direction)
        {
            Vector3 s = AbsVec(scale);
            Vector3 c = position + rotation * Vector3.Scale(center, scale);
            float hs = s[direction];
            float rs = Math.Max(s[(direction + 1) % 3], s[(direction + 2) % 3]);
            float r = Math.Abs(radius) * rs;
            float half = Math.Max(Math.Abs(height) * hs * 0.5f - r, 0f);
            Vector3 axis = rotation * (direction == 0 ? Vector3.right : direction == 1 ? Vector3.up : Vector3.forward);
            return PhysShape.Capsule(c - axis * half, c + axis * half, r);
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool TryGetShape(Vector3 position, Quaternion rotation, Vector3 scale, out PhysShape shape)
        {
            shape = PhysShape.Box(position + rotation * Vector3.Scale(center, scale), rotation, AbsVec(Vector3.Scale(size, scale)) * 0.5f);
            return true;
        }
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        internal override bool TryGetShape(Vector3 position, Quaternion rotation, Vector3 scale, out PhysShape shape)
        {
            Vector3 s = AbsVec(scale);
            Vector3 c = position + rotation * Vector3.Scale(center, scale);
            shape = PhysShape.Capsule(c, c, Math.Abs(radius) * Math.Max(s.x, Math.Max(s.y, s.z)));
            return true;
        }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The axis of the capsule's height: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;

        internal override bool TryGetShape(Vector3 position, Quaternion rotation, Vector3 scale, out PhysShape shape)
        {
            shape = MakeCapsule(position, rotation, scale, center, radius, height, direction);
            return true;
        }
    }

    /// <summary>Tested by the bounds of its mesh, as an oriented box in the object's space.</summary>
    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        /// <summary>
        /// The convex flag is ignored here, and any mesh counts only as the oriented box of its
        /// bounds, while Unity tests a convex mesh by its hull and a non-convex one by its
        /// triangles; with no mesh set there is no shape, so queries through this collider find
        /// nothing.
        /// </summary>
        internal override bool TryGetShape(Vector3 position, Quaternion rotation, Vector3 scale, out PhysShape shape)
        {
            shape = default;
            Mesh mesh = sharedMesh;
            if (mesh == null) return false;
            Bounds b = mesh.bounds;
            shape = PhysShape.Box(position + rotation * Vector3.Scale(b.center, scale), rotation, AbsVec(Vector3.Scale(b.extents, scale)));
            return true;
        }
    }
}
