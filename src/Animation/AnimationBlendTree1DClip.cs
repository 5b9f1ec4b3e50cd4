/*
 * Runtime form of one clip in a 1D blend tree: the clip, its position on the blend axis, its
 * playback speed, and a PropertyName id that AnimationBlendTree1DGraph uses as a dictionary key.
 * It is built either from an inspector AnimationBlendTree1DClipProperty, whose string id becomes a
 * PropertyName, or directly from values.
 */
using System;
using UnityEngine;

namespace Elnevel.Animation
{
    [Serializable]
    public class AnimationBlendTree1DClip
    {
        [SerializeField]
        private AnimationClip clip;
        [SerializeField]
        private float position;
        [SerializeField]
        private float speed = 1f;
        
        /// <summary>
        /// Has no SerializeField attribute, so only the constructors set it.
        /// </summary>
        private PropertyName animationId;
        
        public AnimationBlendTree1DClip(AnimationBlendTree1DClipProperty entry)
        {
            animationId = new PropertyName(entry.AnimationId);
            clip = entry.AnimationClip;
            position = entry.Position;
            speed = entry.Speed;
        }
        
        public AnimationBlendTree1DClip(PropertyName animationId, AnimationClip clip, float position, float speed)
        {
            this.animationId = animationId;
            this.clip = clip;
            this.position = position;
            this.speed = speed;
        }

        public PropertyName AnimationId => animationId;
        public AnimationClip Clip => clip;
        public float Position => position;
        public float Speed => speed;
    }
}
