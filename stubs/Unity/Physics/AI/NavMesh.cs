// Stand-in for UnityEngine.AI.NavMesh, NavMeshHit, NavMeshPath, NavMeshPathStatus, NavMeshQueryFilter and NavMeshBuildSettings (Unity engine).
// No mesh is baked here: the walkable world is open, its ground the top of the static colliders, and every path is straight.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus
    {
        PathComplete = 0,
        PathPartial = 1,
        PathInvalid = 2
    }

    public partial struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public float distance { get; set; }
    }

    public partial struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public partial struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
    }

    public partial class NavMeshPath
    {
        internal Vector3[] m_Corners = new Vector3[0];

        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;

        public Vector3[] corners => (Vector3[])m_Corners.Clone();

        public int GetCornersNonAlloc(Vector3[] results)
        {
            int n = Math.Min(results.Length, m_Corners.Length);
            Array.Copy(m_Corners, results, n);
            return n;
        }

        internal void Set(Vector3[] corners, NavMeshPathStatus status)
        {
            m_Corners = corners;
            this.status = status;
        }
    }

    public static partial class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>The area table: index is the area number.</summary>
        private static readonly List<string> s_Areas = new List<string> { "Walkable", "Not Walkable", "Jump", "Navlinks" };

        /// <summary>The agent types, as the project's navigation settings list them: (id, name).</summary>
        private static readonly List<(int id, string name)> s_AgentTypes = new List<(int, string)> { (0, "Humanoid") };

        public static int GetAreaFromName(string areaName) => s_Areas.IndexOf(areaName);

        public static int GetSettingsCount() => s_AgentTypes.Count;

        public static NavMeshBuildSettings GetSettingsByIndex(int index)
            => index >= 0 && index < s_AgentTypes.Count ? new NavMeshBuildSettings { agentTypeID = s_AgentTypes[index].id } : new NavMeshBuildSettings { agentTypeID = -1 };

        public static string GetSettingsNameFromID(int agentTypeID)
        {
            foreach (var (id, name) in s_AgentTypes)
                if (id == agentTypeID) return name;
            return null;
        }

        private static NavMeshHit OnMesh(Vector3 position, float distance)
            => new NavMeshHit { position = position, distance = distance };

        /// <summary>How far under the ground a point may lie and still be on it (a step).</summary>
        private const float StepHeight = 0.5f;

        /// <summary>
        /// The walkable ground under a point: the top of the nearest static collider below it (one that is neither a trigger,
        /// a moving body nor a character). A point with nothing under it is on the open mesh as it is.
        /// </summary>
        internal static Vector3 Ground(Vector3 point)
        {
            var hits = new RaycastHit[32];
            int n = Physics.RaycastNonAlloc(point + Vector3.up * StepHeight, Vector3.down, hits, float.PositiveInfinity, ~0, QueryTriggerInteraction.Ignore);
            int ground = Array.FindIndex(hits, 0, n, hit => IsStatic(hit.collider));
            return ground < 0 ? point : hits[ground].point;
        }

        /// <summary>A point of the ground moved off the static colliders beside it, so that a body of the radius stands there clear of walls.</summary>
        internal static Vector3 Clear(Vector3 ground, float radius)
        {
            // the body, above a step, is pushed out of the walls it reaches into
            Vector3 body = ground + Vector3.up * (StepHeight + radius);
            var near = new Collider[32];
            int n = Physics.OverlapSphereNonAlloc(body, radius, near, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                if (!IsStatic(near[i])) continue;
                Vector3 away = Flat(body - near[i].ClosestPoint(body));
                // on its face: first a hair out, on the side away from its centre
                if (away.sqrMagnitude < 1e-8f)
                {
                    body += Flat(body - near[i].bounds.center).normalized * 0.01f;
                    away = Flat(body - near[i].ClosestPoint(body));
                }
                float d = away.magnitude;
                if (d > 1e-4f && d < radius) body += away * ((radius - d) / d);
            }
            return new Vector3(body.x, ground.y, body.z);
        }

        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        private static bool IsStatic(Collider c) => c.attachedRigidbody == null && !(c is CharacterController);

        /// <summary>The nearest mesh point is the ground under the point.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            Vector3 ground = Ground(sourcePosition);
            hit = OnMesh(ground, Vector3.Distance(sourcePosition, ground));
            return true;
        }

        /// <summary>Nothing bounds the open mesh, so a line across it never meets an edge: false, ending at the target.</summary>
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = OnMesh(targetPosition, Vector3.Distance(sourcePosition, targetPosition));
            return false;
        }

        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, NavMeshQueryFilter filter)
            => Raycast(sourcePosition, targetPosition, out hit, filter.areaMask);

        /// <summary>The open mesh has no edge: false, with the hit at the point and an infinite distance.</summary>
        public static bool FindClosestEdge(Vector3 sourcePosition, out NavMeshHit hit, int areaMask)
        {
            hit = OnMesh(sourcePosition, float.PositiveInfinity);
            return false;
        }

        /// <summary>A straight path over the ground from under the source to under the target, complete.</summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.Set(new[] { Ground(sourcePosition), Ground(targetPosition) }, NavMeshPathStatus.PathComplete);
            return true;
        }
    }
}
