// Stand-in for UnityEngine.AI.NavMesh, NavMeshHit, NavMeshPath, NavMeshPathStatus, NavMeshQueryFilter and NavMeshBuildSettings (Unity engine).
// No mesh is baked here: the walkable world is flat and open, so every point is on the mesh and every path is straight.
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

        /// <summary>Every point is on the open mesh: the nearest mesh point is the point itself.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = OnMesh(sourcePosition, 0f);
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

        /// <summary>A straight path [source, target], complete.</summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.Set(new[] { sourcePosition, targetPosition }, NavMeshPathStatus.PathComplete);
            return true;
        }
    }
}
