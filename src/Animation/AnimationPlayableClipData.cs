/*
 * Value type carrying everything needed to play one clip: wrap mode, speed, start time, priority,
 * blend flags, enter and exit transition parameters and a completion callback. The constructor
 * copies each argument unchanged.
 */
using System;
using UnityEngine;

namespace Elnevel.Animation
{
    public struct AnimationPlayableClipData
    {
        public AnimationClip clip;
        public AnimationWrapFlags wrapMode;
        public float speed;
        public float time;
        public int priority;
        public AnimationBlendFlags blendFlags;
        public AnimationPlayableTransitionParams enterTransition;
        public AnimationPlayableTransitionParams exitTransition;
        public Action OnComplete;


        public AnimationPlayableClipData(AnimationClip clip, AnimationWrapFlags wrapMode,
            float speed, float time, int priority, AnimationBlendFlags blendFlags,
            AnimationPlayableTransitionParams enterTransition,
            AnimationPlayableTransitionParams exitTransition, Action OnComplete)
        {
            this.clip = clip;
            this.wrapMode = wrapMode;
            this.speed = speed;
            this.time = time;
            this.priority = priority;
            this.blendFlags = blendFlags;
            this.enterTransition = enterTransition;
            this.exitTransition = exitTransition;
            this.OnComplete = OnComplete;
        }


        /// <summary>
        /// True when any of the requested flags is set, not all of them: with blendFlags holding
        /// only A, asking for A | B returns true. Passing no flags always returns false.
        /// </summary>
        public bool HasBlendFlags(AnimationBlendFlags flags)
        {
            return flags != 0 && (blendFlags & flags) != 0;
        }
    }
}
