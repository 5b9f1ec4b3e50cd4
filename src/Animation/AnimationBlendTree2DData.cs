/*
 * Bundles a 2D blend tree's input index, source output index and input weight with a graph built
 * from the property at construction. Each instance builds its own AnimationBlendTree2DGraph, so
 * two instances made from one property do not share clip lists.
 */
using UnityEngine;

namespace Elnevel.Animation
{
    public class AnimationBlendTree2DData
    {
        int inputIndex;
        int sourceOutputIndex;
        float weight;
        AnimationBlendTree2DGraph blendGraph;


        public AnimationBlendTree2DData(AnimationBlendTree2DProperty property,
            int inputIndex, int sourceOutputIndex, float weight)
        {
            this.inputIndex = inputIndex;
            this.sourceOutputIndex = sourceOutputIndex;
            this.weight = weight;
            blendGraph = new AnimationBlendTree2DGraph(property);
        }


        public int InputIndex
        {
            get { return inputIndex; }
        }

        public int SourceOutputIndex
        {
            get { return sourceOutputIndex; }
        }

        public float InputWeight
        {
            get { return weight; }
        }

        public AnimationBlendTree2DGraph BlendGraph
        {
            get { return blendGraph; }
        }
    }
}
