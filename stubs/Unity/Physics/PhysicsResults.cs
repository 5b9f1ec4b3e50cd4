// Stand-in for UnityEngine.RaycastHit, Collision, ContactPoint and ControllerColliderHit (Unity engine).
namespace UnityEngine
{
    public partial struct RaycastHit
    {
        private Vector3 m_Point;
        private Vector3 m_Normal;
        private float m_Distance;
        private Collider m_Collider;

        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            m_Collider = collider;
            m_Point = point;
            m_Normal = normal;
            m_Distance = distance;
        }

        public Vector3 point { get => m_Point; set => m_Point = value; }
        /// <summary>
        /// Normal and distance are read-only here, while Unity's RaycastHit lets both be set, as
        /// point can be.
        /// </summary>
        public Vector3 normal => m_Normal;
        public float distance => m_Distance;
        public Collider collider => m_Collider;
        /// <summary>The hit Rigidbody's transform, else the collider's.</summary>
        public Transform transform
        {
            get
            {
                if (m_Collider == null) return null;
                Rigidbody rb = m_Collider.attachedRigidbody;
                return rb != null ? rb.transform : m_Collider.transform;
            }
        }
        /// <summary>Primitive and bounds-tested colliders have no triangles: -1, as Unity gives for primitives.</summary>
        public int triangleIndex => -1;
        /// <summary>No lightmap UVs exist here.</summary>
        public Vector2 lightmapCoord => Vector2.zero;
    }

    public partial struct ContactPoint
    {
        private Vector3 m_Point;
        private Vector3 m_Normal;
        private Collider m_This, m_Other;

        internal ContactPoint(Vector3 point, Vector3 normal, Collider thisCollider, Collider otherCollider)
        {
            m_Point = point;
            m_Normal = normal;
            m_This = thisCollider;
            m_Other = otherCollider;
        }

        public Vector3 point => m_Point;
        /// <summary>Points from the other collider toward this one.</summary>
        public Vector3 normal => m_Normal;
        public Collider thisCollider => m_This;
        public Collider otherCollider => m_Other;
    }

    public partial class Collision
    {
        private readonly ContactPoint[] m_Contacts;

        internal Collision(Collider other, ContactPoint[] contacts, Vector3 impulse)
        {
            collider = other;
            m_Contacts = contacts;
            this.impulse = impulse;
        }

        /// <summary>The other collider.</summary>
        public Collider collider { get; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        /// <summary>The impulse that would stop the two closing along the contact normal (nothing resolves it here).</summary>
        public Vector3 impulse { get; }
        public int contactCount => m_Contacts.Length;

        public ContactPoint GetContact(int index) => m_Contacts[index];

        public int GetContacts(ContactPoint[] contacts)
        {
            int n = System.Math.Min(contacts.Length, m_Contacts.Length);
            for (int i = 0; i < n; i++) contacts[i] = m_Contacts[i];
            return n;
        }
    }

    public partial class ControllerColliderHit
    {
        internal ControllerColliderHit(Collider collider, Vector3 normal)
        {
            this.collider = collider;
            this.normal = normal;
        }

        public Collider collider { get; }
        public Vector3 normal { get; }
    }
}
