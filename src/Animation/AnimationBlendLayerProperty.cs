/*
 * Serialized settings for one property of a blend layer: a string property id, the clip entries
 * for that property, and node properties read by index through GetNodeProperty.
 */
using System;
using UnityEngine;

namespace Elnevel.Animation
{
    [Serializable]
    public class AnimationBlendLayerProperty
    {
        [SerializeField]
        private string propertyId;
        [SerializeField, Tooltip("Unused")]
        private float blendSpeed = 10f;
        
        [Header("Clips")]
        [SerializeField]
        private AnimationClipEntry[] clips = Array.Empty<AnimationClipEntry>();
        [Header("Nodes")]
        [SerializeField]
        private AnimationNodeProperty[] nodes = Array.Empty<AnimationNodeProperty>();
        
        public string PropertyId => propertyId;
        public float BlendSpeed => blendSpeed;
        public int NodeCount => nodes.Length;
        
        /// <summary>
        /// Hands out the serialized array itself rather than a copy, so changes made through it
        /// alter this entry.
        /// </summary>
        public AnimationClipEntry[] Clips => clips;
        
        public AnimationNodeProperty GetNodeProperty(int index)
        {
            return nodes[index];
        }
    }
}
