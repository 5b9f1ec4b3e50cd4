/*
 * Serializable layer index, 0 to 1 weight and duration: the values a timed layer weight change
 * such as AnimatorLayerChannel.SetLayerWeight(weight, duration) takes.
 */
using System;
using UnityEngine;
using UnityEngine.Playables;

namespace Elnevel.Animation
{
    [Serializable]
    public class AnimatorLayerChannelEvent
    {
        [SerializeField] private int layerIndex;
        [SerializeField, Range(0f, 1f)] private float weight;
        [SerializeField] private float duration;

        public int LayerIndex => layerIndex;
        public float Weight => weight;
        public float Duration => duration;
    }
}
