// Stand-in for UnityEngine.AI.NavMeshObstacle, NavMeshObstacleShape, ObstacleAvoidanceType, OffMeshLink and OffMeshLinkData (Unity engine).
// They hold their values: the open mesh here is not carved by obstacles.
using UnityEngine;

namespace UnityEngine.AI
{
    public enum NavMeshObstacleShape
    {
        Capsule = 0,
        Box = 1
    }

    public enum ObstacleAvoidanceType
    {
        NoObstacleAvoidance = 0,
        LowQualityObstacleAvoidance = 1,
        MedQualityObstacleAvoidance = 2,
        GoodQualityObstacleAvoidance = 3,
        HighQualityObstacleAvoidance = 4
    }

    public partial class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; } = NavMeshObstacleShape.Box;
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;
        public float height { get; set; } = 1f;
        public bool carving { get; set; }
    }

    public partial class OffMeshLink : Behaviour
    {
    }

    public partial struct OffMeshLinkData
    {
        public Vector3 endPos { get; internal set; }
        public OffMeshLink offMeshLink { get; internal set; }
    }
}
