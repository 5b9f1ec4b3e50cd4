/*
 * Base class for blend-tree nodes that feed several clip playables into one animation mixer. It
 * holds per-input blend weights, a slot for an extra transition clip and a blend speed. Subclasses
 * give each input its own speed through GetClipSpeed, and SetSpeedMultiplier multiplies that speed
 * by the shared multiplier.
 */
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Elnevel.Animation
{
    public class AnimationBlendTree : AnimationPlayableNode
    {
        protected AnimationBlendWeight[] weights;
        protected AnimationClipPlayable transitionPlayable;
        protected float blendSpeed = 10f;
        
        protected void CreateWeights(int weightCount)
        {
            weights = new AnimationBlendWeight[weightCount];
        }
        
        public override void SetSpeedMultiplier(float value)
        {
            speedMultiplier = value;

            var inputCount = animationMixer.GetInputCount();
            for (var i = 0; i < inputCount; i++)
            {
                AnimationClipPlayable inputPlayable = (AnimationClipPlayable) animationMixer.GetInput(i);
                // Inputs that are not valid, such as an empty slot, are skipped and keep their
                // speed.
                if (inputPlayable.IsValid())
                {
                    // Example: a clip speed of 1.5 with a multiplier of 2 plays that input at 3.
                    float speed = GetClipSpeed(i);
                    speed *= speedMultiplier;
                    inputPlayable.SetSpeed(speed);
                }
            }
        }

        public override void SetBlendSpeed(float speed)
        {
            blendSpeed = speed;
        }

        /// <summary>
        /// Subclasses override this to give per-input speed; the base returns 1, so only the
        /// multiplier applies.
        /// </summary>
        protected virtual float GetClipSpeed(int index)
        {
            return 1f;
        }

        /// <summary>
        /// Trees without blend positions report no value.
        /// </summary>
        public virtual bool TryGetBlendPositionValue(int elementIndex, out float value)
        {
            value = 0f;
            return false;
        }
    }
}
