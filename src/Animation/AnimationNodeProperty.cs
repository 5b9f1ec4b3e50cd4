/*
 * Serialized inspector settings for one animation node. The weight is limited to 0 through 1 in
 * the inspector and defaults to 1, and the weight flags default to Input. Both a 1D and a 2D
 * blend-tree block are stored side by side and exposed through getters without checking nodeType,
 * so choosing the right one is up to the caller.
 */
using UnityEngine;

namespace Elnevel.Animation
{
    [System.Serializable]
    public class AnimationNodeProperty
    {
        [SerializeField]
        private string nodeId;

        [SerializeField]
        private AnimationNodeTypes nodeType;

        [SerializeField]
        private float position;

        [SerializeField][Range(0f, 1f)]
        private float weight = 1f;

        [SerializeField][EnumMask]
        private AnimationNodeWeightFlags weightFlags = AnimationNodeWeightFlags.Input;

        [SerializeField]
        private AnimationBlendTree1DProperty blendTree1D;

        [SerializeField]
        private AnimationBlendTree2DProperty blendTree2D;


        public string NodeId
        {
            get { return nodeId; }
        }

        public AnimationNodeTypes NodeType
        {
            get { return nodeType; }
        }

        public float Position
        {
            get { return position; }
        }

        public float Weight
        {
            get { return weight; }
        }

        public AnimationNodeWeightFlags WeightFlags
        {
            get { return weightFlags; }
        }

        public AnimationBlendTree1DProperty BlendTree1D
        {
            get { return blendTree1D; }
        }

        public AnimationBlendTree2DProperty BlendTree2D
        {
            get { return blendTree2D; }
        }
    }
}
