using UnityEngine;

namespace Elnevel.AI
{
    /// <summary>
    /// Marks the hidden place that hole links of one agent type lead into. AIManager finds these
    /// in the scene and keys them by the agent type named here.
    /// </summary>
    public class NavMeshLinkSafeSpace : MonoBehaviour
    {
        [SerializeField] private string agentType;

        /// <summary>
        /// Name of the NavMesh agent type (as in the NavMesh settings) this safe space serves.
        /// </summary>
        public string AgentType => agentType;

        /// <summary>
        /// World position an agent is placed at while hidden in the safe space.
        /// </summary>
        public Vector3 Position => transform.position;
    }
}
