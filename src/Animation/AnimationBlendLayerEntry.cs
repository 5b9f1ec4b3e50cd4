/*
 * Serialized, inspector-edited description of one blend layer: a string layer id, an optional
 * avatar mask, blend mode, a weight shown as a 0 to 1 slider, blend speed, an optional sync layer
 * id, and per-property settings. The per-property settings are read by index through
 * GetLayerProperty.
 */
using System;
using UnityEngine;

namespace Elnevel.Animation
{
    [Serializable]
    public class AnimationBlendLayerEntry
    {
        [SerializeField]
        private string layerId;
        [SerializeField]
        private AvatarMask layerMask;
        [SerializeField]
        private AnimationBlendLayerMode blendMode;
        [SerializeField, Range(0f, 1f)]
        private float weight = 1f;
        [SerializeField]
        private float blendSpeed = 10f;
        [SerializeField]
        private string syncLayerId;

        [SerializeField]
        private AnimationBlendLayerProperty[] layerProperties = Array.Empty<AnimationBlendLayerProperty>();

        public string LayerId => layerId;
        public AvatarMask LayerMask => layerMask;
        public int LayerPropertyCount => layerProperties.Length;
        public string SyncLayerId => syncLayerId;

        public AnimationBlendLayerMode BlendMode => blendMode;
        public float BlendSpeed => blendSpeed;
        public float Weight => weight;

        /// <summary>
        /// The index must be below LayerPropertyCount, or the array access throws
        /// IndexOutOfRangeException.
        /// </summary>
        public AnimationBlendLayerProperty GetLayerProperty(int index)
        {
            return layerProperties[index];
        }
    }
}
