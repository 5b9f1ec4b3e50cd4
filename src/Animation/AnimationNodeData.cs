/*
 * Flat value type describing one animation node: its id, mixer wiring indexes, position, weight,
 * weight flags, node type and an optional 1D or 2D blend graph. The constructor sets the node type
 * and flags to None and both graphs to null, so callers assign those fields after construction.
 */
using UnityEngine;

namespace Elnevel.Animation
{
    public struct AnimationNodeData
    {
        public PropertyName nodeId;
        public int inputIndex;
        public int sourceOutputIndex;
        public float position;
        public float weight;
        public AnimationNodeWeightFlags weightFlags;
        public AnimationNodeTypes nodeType;
        public AnimationBlendTree1DGraph blend1DGraph;
        public AnimationBlendTree2DGraph blend2DGraph;


        public AnimationNodeData(PropertyName nodeId, int inputIndex, int sourceOutputIndex, float position, float weight)
        {
            this.nodeId = nodeId;
            this.inputIndex = inputIndex;
            this.sourceOutputIndex = sourceOutputIndex;
            this.position = position;
            this.weight = weight;
            this.nodeType = AnimationNodeTypes.None;
            this.weightFlags = AnimationNodeWeightFlags.None;
            this.blend1DGraph = null;
            this.blend2DGraph = null;
        }
    }
}
