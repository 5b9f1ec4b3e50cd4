/*
 * Inspector entry for one 1D blend clip: a string animation id, the clip, its axis position and a
 * speed that starts at 1. AnimationBlendTree1DClip turns it into runtime form.
 */
using System;
using UnityEngine;

namespace Elnevel.Animation
{
    [Serializable]
    public class AnimationBlendTree1DClipProperty
    {
        [SerializeField]
        private string animationId;
        [SerializeField]
        private AnimationClip clip;
        [SerializeField]
        private float position;
        [SerializeField]
        private float speed = 1f;
        
        public AnimationBlendTree1DClipProperty()
        {
            animationId = string.Empty;
            clip = default;
            position = 0f;
            speed = 1f;
        }

        public string AnimationId => animationId;
        public AnimationClip AnimationClip => clip;
        public float Position => position;
        public float Speed => speed;
    }
}
