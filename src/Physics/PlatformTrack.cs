/*
 * Holds an ordered list of nodes forming a path and measures it as straight segments between
 * consecutive node positions, read live from their transforms.
 */
using UnityEngine;

namespace Elnevel.Physics {
    public class PlatformTrack : MonoBehaviour {
        [SerializeField] private PlatformTrackNode[] nodes;
        private float trackLength;
        public int NodeCountMax => nodes.Length;

        public PlatformTrackNode GetTrackNode(int index) {
            return nodes[index];
        }

        public bool TryGetTrackNode(int index, out PlatformTrackNode node) {
            if (index >= 0 && index < NodeCountMax) {
                node = nodes[index]; return true;
            }
            node = null; return false;
        }
        /// <summary>
        /// Walks the segments, accumulating distance, and returns the start node of the first
        /// segment whose cumulative fraction reaches percentage. With nodes at x=0, 3 and 10
        /// (length 10), 0.2 gives node 0 (0.3) and 0.5 gives node 1 (1.0). Fewer than two nodes, a
        /// percentage above 1, or a zero-length track give false.
        /// </summary>
        public bool TryGetTrackNode(float percentage, out PlatformTrackNode node) {
            var count = nodes.Length - 1;
            var trackDistance = 0f;
            var length = CalculateTrackLength();
            for (int i = 0; i < count; i++) {
                var nextNode = nodes[i];
                var distance = Vector3.Magnitude(nodes[i + 1].Position - nextNode.Position);
                trackDistance += distance;
                var progress = trackDistance / length;
                if (percentage <= progress) {
                    node = nodes[i];
                    return true;
                }
            }
            node = null;
            return false;
        }
        public float CalculateTrackLength() {
            var count = nodes.Length - 1;
            var length = 0f;
            for (int i = 0; i < count; i++) {
                var nextNode = nodes[i];
                var currNode = nodes[i + 1];
                length += Vector3.Magnitude(currNode.Position - nextNode.Position);
            }
            return length;
        }
    }
}
