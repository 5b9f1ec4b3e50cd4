/*
 * Bundles a runtime AnimationBlendTree1DGraph, built once in the constructor from its inspector
 * property, with an input index, a source output index and a weight supplied by the caller. The
 * indices and weight are stored as given, without checks.
 */
namespace Elnevel.Animation
{
    public class AnimationBlendTree1DData
    {
        private int inputIndex;
        private int sourceOutputIndex;
        
        private float weight;

        private AnimationBlendTree1DGraph blendGraph;

        public AnimationBlendTree1DData(AnimationBlendTree1DProperty property, int inputIndex, int sourceOutputIndex, float weight)
        {
            this.inputIndex = inputIndex;
            this.sourceOutputIndex = sourceOutputIndex;
            this.weight = weight;
            
            blendGraph = new AnimationBlendTree1DGraph(property);
        }
        
        public int InputIndex => inputIndex;
        public int SourceOutputIndex => sourceOutputIndex;
        public float InputWeight => weight;
        public AnimationBlendTree1DGraph BlendGraph => blendGraph;
    }
}
