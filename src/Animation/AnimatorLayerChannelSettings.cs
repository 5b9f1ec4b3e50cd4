/*
 * Serialized initial layer id, index and 0 to 1 weight that the AnimatorLayerChannel constructor
 * copies; that constructor only stores the weight and does not push it to the Animator.
 */
using System;
using UnityEngine;
using UnityEngine.Playables;

namespace Elnevel.Animation
{
    [Serializable]
    public class AnimatorLayerChannelSettings
    {
        [SerializeField] private string layerId;
        [SerializeField] private int layerIndex;
        [SerializeField, Range(0f, 1f)] private float weight;

        public string LayerId => layerId;
        public int LayerIndex => layerIndex;
        public float Weight => weight;
    }
}
