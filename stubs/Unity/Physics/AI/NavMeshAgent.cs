// Stand-in for UnityEngine.AI.NavMeshAgent (Unity engine): stands on the ground under it and follows its straight path over the open mesh at its speed, once a frame.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace UnityEngine.AI
{
    public partial class NavMeshAgent : Behaviour
    {
        private Vector3 m_Position;
        private bool m_PositionSet;
        private Vector3[] m_Corners;
        private int m_Next;
        private Vector3 m_Velocity;
        private NavMeshPathStatus m_Status = NavMeshPathStatus.PathComplete;

        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8f;
        /// <summary>Turning speed in degrees per second.</summary>
        public float angularSpeed { get; set; } = 120f;
        public float stoppingDistance { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float baseOffset { get; set; }
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public int agentTypeID { get; set; }
        public int avoidancePriority { get; set; } = 50;
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        public bool autoTraverseOffMeshLink { get; set; } = true;
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool updateUpAxis { get; set; } = true;

        /// <summary>The open mesh belongs to no surface component.</summary>
        public Object navMeshOwner => null;
        /// <summary>The open mesh has no off-mesh links.</summary>
        public bool isOnOffMeshLink => false;
        public OffMeshLinkData currentOffMeshLinkData => default;
        public void CompleteOffMeshLink() { }

        /// <summary>Paths are found at once.</summary>
        public bool pathPending => false;
        public bool isOnNavMesh => isActiveAndEnabled;
        public bool hasPath => m_Corners != null;
        public NavMeshPathStatus pathStatus => m_Status;

        [ModuleInitializer]
        internal static void Hook() => EngineLoop.AfterUpdate += UpdateAgents;

        /// <summary>The agent's position on the mesh (the transform sits baseOffset above it).</summary>
        public Vector3 nextPosition
        {
            get { SyncFromTransform(); return m_Position; }
            set
            {
                m_Position = value;
                m_PositionSet = true;
                if (updatePosition) transform.position = value + Vector3.up * baseOffset;
            }
        }

        public Vector3 velocity { get => m_Velocity; set => m_Velocity = value; }

        public Vector3 destination => m_Corners != null ? m_Corners[m_Corners.Length - 1] : nextPosition;

        public float remainingDistance
        {
            get
            {
                if (m_Corners == null) return 0f;
                Vector3 p = nextPosition;
                float d = 0f;
                for (int i = m_Next; i < m_Corners.Length; i++)
                {
                    d += Vector3.Distance(p, m_Corners[i]);
                    p = m_Corners[i];
                }
                return d;
            }
        }

        /// <summary>The path left to follow: the agent's position, then the corners ahead.</summary>
        public NavMeshPath path
        {
            get
            {
                var p = new NavMeshPath();
                if (m_Corners == null) { p.Set(new Vector3[0], NavMeshPathStatus.PathInvalid); return p; }
                var corners = new Vector3[m_Corners.Length - m_Next + 1];
                corners[0] = nextPosition;
                Array.Copy(m_Corners, m_Next, corners, 1, m_Corners.Length - m_Next);
                p.Set(corners, m_Status);
                return p;
            }
        }

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            var p = new NavMeshPath();
            if (!NavMesh.CalculatePath(nextPosition, target, areaMask, p)) return false;
            return SetPath(p);
        }

        public bool SetPath(NavMeshPath path)
        {
            if (!isOnNavMesh || path == null || path.m_Corners.Length == 0 || path.status == NavMeshPathStatus.PathInvalid)
            {
                ResetPath();
                return false;
            }
            m_Corners = (Vector3[])path.m_Corners.Clone();
            m_Next = 0;
            m_Status = path.status;
            SkipReachedCorners();
            return true;
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
            => isOnNavMesh && NavMesh.CalculatePath(nextPosition, targetPosition, areaMask, path);

        public void ResetPath()
        {
            m_Corners = null;
            m_Next = 0;
            m_Status = NavMeshPathStatus.PathComplete;
        }

        /// <summary>Where the agent stands for a point: on the ground under it, its radius clear of walls.</summary>
        private Vector3 Place(Vector3 point) => NavMesh.Clear(NavMesh.Ground(point), radius);

        /// <summary>An agent enabled stands on the ground under where it is.</summary>
        internal override void OnEnabledChanged()
        {
            base.OnEnabledChanged();
            if (!isActiveAndEnabled) return;
            m_Position = Place(transform.position - Vector3.up * baseOffset);
            m_PositionSet = true;
            transform.position = m_Position + Vector3.up * baseOffset;
        }

        /// <summary>
        /// Moves the agent at once to the position, to stand there if it is enabled (a disabled one is moved as it is); a current
        /// path goes on straight from there to its end.
        /// </summary>
        public bool Warp(Vector3 newPosition)
        {
            if (isActiveAndEnabled) newPosition = Place(newPosition);
            m_Position = newPosition;
            m_PositionSet = true;
            transform.position = newPosition + Vector3.up * baseOffset;
            m_Velocity = Vector3.zero;
            if (m_Corners != null)
            {
                m_Corners = new[] { newPosition, m_Corners[m_Corners.Length - 1] };
                m_Next = 0;
                SkipReachedCorners();
            }
            return true;
        }

        /// <summary>Moves by a relative offset, outside the path following.</summary>
        public void Move(Vector3 offset)
        {
            if (!isOnNavMesh) return;
            nextPosition = nextPosition + offset;
        }

        private void SyncFromTransform()
        {
            if (updatePosition || !m_PositionSet)
            {
                m_Position = transform.position - Vector3.up * baseOffset;
                m_PositionSet = true;
            }
        }

        private void SkipReachedCorners()
        {
            Vector3 p = nextPosition;
            while (m_Next < m_Corners.Length - 1 && (m_Corners[m_Next] - p).sqrMagnitude < 1e-6f) m_Next++;
        }

        private static void UpdateAgents()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            foreach (NavMeshAgent agent in Object.FindObjectsOfType<NavMeshAgent>())
                if (agent.isActiveAndEnabled) agent.Step(dt);
        }

        /// <summary>
        /// One frame: the velocity turns toward the path at up to acceleration, braking to stop at the end (autoBraking)
        /// or within stoppingDistance, and the agent moves by it without passing a corner.
        /// </summary>
        private void Step(float dt)
        {
            Vector3 pos = nextPosition;
            Vector3 desired = Vector3.zero;
            if (m_Corners != null)
            {
                float remaining = remainingDistance;
                if (remaining > stoppingDistance && remaining > 1e-4f)
                {
                    Vector3 to = m_Corners[m_Next] - pos;
                    float brake = (float)Math.Sqrt(2f * Math.Max(acceleration, 1e-3f) * remaining);
                    if (to.sqrMagnitude > 1e-12f) desired = to.normalized * Math.Min(speed, brake);
                }
            }
            m_Velocity = Vector3.MoveTowards(m_Velocity, desired, Math.Max(acceleration, 0f) * dt);

            float travel = m_Velocity.magnitude * dt;
            if (m_Corners != null && desired != Vector3.zero)
            {
                // Follow the corners: the whole step's length goes along the path.
                while (travel > 0f && m_Next < m_Corners.Length)
                {
                    Vector3 to = m_Corners[m_Next] - pos;
                    float d = to.magnitude;
                    if (d > travel) { pos += to * (travel / d); travel = 0f; break; }
                    pos = m_Corners[m_Next];
                    travel -= d;
                    if (m_Next < m_Corners.Length - 1) m_Next++;
                    else { m_Velocity = Vector3.zero; break; }
                }
            }
            else pos += m_Velocity * dt;

            Vector3 moved = pos - m_Position;
            m_Position = pos;
            if (updatePosition) transform.position = pos + Vector3.up * baseOffset;

            if (updateRotation)
            {
                Vector3 flat = new Vector3(moved.x, 0f, moved.z);
                if (flat.sqrMagnitude > 1e-10f)
                    transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat, Vector3.up), angularSpeed * dt);
            }
        }
    }
}
