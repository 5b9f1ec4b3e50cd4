/*
 * Inspector settings for a 1D blend tree: blend speed, a start position, clip entries and
 * transitions. The arrays start empty rather than null, so ClipCount is 0 and
 * AnimationBlendTree1DGraph can loop over them without null checks.
 */
using System;
using UnityEngine;

namespace Elnevel.Animation
{
    [Serializable]
    public class AnimationBlendTree1DProperty
    {
        [SerializeField]
        private float blendSpeed = 10f;
        [SerializeField]
        private float startPosition;

        [SerializeField]
        private AnimationBlendTree1DClipProperty[] clips = Array.Empty<AnimationBlendTree1DClipProperty>();
        [SerializeField]
        private AnimationBlendTree1DTransitionProperty[] transitions = Array.Empty<AnimationBlendTree1DTransitionProperty>();

        public float BlendSpeed => blendSpeed;
        public float StartPosition => startPosition;
        public int ClipCount => clips.Length;
        
        /// <summary>
        /// Exposes the serialized array itself, not a copy, so changes through it alter these
        /// settings.
        /// </summary>
        public AnimationBlendTree1DTransitionProperty[] Transitions => transitions;

        public AnimationBlendTree1DClipProperty GetClipEntry(int index)
        {
            // The index must be below ClipCount, or the array access throws
            // IndexOutOfRangeException.
            return clips[index];
        }
    }
}
