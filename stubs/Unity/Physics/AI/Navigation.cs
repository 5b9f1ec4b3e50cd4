// Stand-in for Unity.AI.Navigation (NavMeshSurface, NavMeshLink) (Unity AI Navigation package).
// They hold their values; building does nothing, as the walkable world here is flat and open.
using UnityEngine;

namespace Unity.AI.Navigation
{
    public partial class NavMeshSurface : MonoBehaviour
    {
        public void BuildNavMesh() { }
    }

    public partial class NavMeshLink : MonoBehaviour
    {
        public int agentTypeID { get; set; }
        public Vector3 startPoint { get; set; } = new Vector3(0f, 0f, -2.5f);
        public Vector3 endPoint { get; set; } = new Vector3(0f, 0f, 2.5f);
        public float width { get; set; }
        public float costModifier { get; set; } = -1f;
        public bool autoUpdate { get; set; }
        public bool bidirectional { get; set; } = true;
        public int area { get; set; }
    }
}
