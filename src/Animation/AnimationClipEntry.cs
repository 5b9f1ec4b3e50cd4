/*
 * Serializable pairing of a string id with an AnimationClip; AnimationClipLookupTable and
 * AnimationLibrary hash the id with Animator.StringToHash to key the clip.
 */
using System;
using UnityEngine;

namespace Elnevel.Animation
{
    [Serializable]
    public class AnimationClipEntry
    {
        [SerializeField] private string animationId;
        [SerializeField] private AnimationClip animationClip;

        public string AnimationId => animationId;
        public AnimationClip AnimationClip => animationClip;

        public AnimationClipEntry(string animationId, AnimationClip animationClip)
        {
            this.animationId = animationId;
            this.animationClip = animationClip;
        }
    }
}
