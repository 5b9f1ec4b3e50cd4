/*
 * Tracks a mixer input's current weight and the weight it is moving toward. The constructor starts
 * both equal, so no transition is pending.
 */
using UnityEngine;

namespace Elnevel.Animation
{
    public struct AnimationBlendWeight
    {
        public float currentWeight;
        public float targetWeight;


        public AnimationBlendWeight(float weight)
        {
            currentWeight = weight;
            targetWeight = weight;
        }


        public bool IsWithinTarget()
        {
            return Mathf.Approximately(currentWeight, targetWeight);
        }
    }
}
