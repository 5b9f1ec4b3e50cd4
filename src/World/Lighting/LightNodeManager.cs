using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.World.Lighting
{
    /// <summary>
    /// Holds the scene's light nodes and answers which one lights a point, for LightNodeRenderer.
    /// Nodes are gathered once, when the manager wakes.
    /// </summary>
    public class LightNodeManager : MonoBehaviour
    {
        private readonly List<LightNodeInfo> nodes = new List<LightNodeInfo>();

        private void Awake()
        {
            foreach (LightNode node in FindObjectsOfType<LightNode>())
            {
                nodes.Add(new LightNodeInfo(node));
            }
        }

        /// <summary>
        /// The closest node whose range reaches the point. Without one, a sun node lights it;
        /// without a sun, the result is black.
        /// </summary>
        public LightNodeInfo FindNearestNode(Vector3 position)
        {
            LightNodeInfo result = new LightNodeInfo { color = Color.black };
            float nearestSq = float.MaxValue;
            bool found = false;

            for (int i = 0; i < nodes.Count; i++)
            {
                LightNodeInfo node = nodes[i];
                if (node.sun)
                {
                    if (!found)
                    {
                        result = node;
                    }
                    continue;
                }

                float distanceSq = (node.position - position).sqrMagnitude;
                if (distanceSq <= node.range * node.range && distanceSq < nearestSq)
                {
                    nearestSq = distanceSq;
                    result = node;
                    found = true;
                }
            }

            return result;
        }
    }
}
