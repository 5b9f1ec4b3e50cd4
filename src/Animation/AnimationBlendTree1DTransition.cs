/*
 * Holds one transition on a one-dimensional blend tree: the clip to play, its start and end
 * positions and a playback speed. It is built from the serialized
 * AnimationBlendTree1DTransitionProperty, whose string id becomes a PropertyName, or directly from
 * values. After construction it only exposes read-only getters. IsValidPosition lets a caller pick
 * the transition whose endpoints match a requested start and end pair.
 */
using UnityEngine;

namespace Elnevel.Animation
{
    [System.Serializable]
    public class AnimationBlendTree1DTransition
    {
        [SerializeField]
        private AnimationClip clip;

        [SerializeField]
        private float startPosition;

        [SerializeField]
        private float endPosition;

        [SerializeField]
        private float speed = 1f;

        /// <summary>
        /// Has no SerializeField, so Unity does not serialize it and only the constructors set it.
        /// </summary>
        private PropertyName transitionId;


        public AnimationBlendTree1DTransition(AnimationBlendTree1DTransitionProperty entry)
        {
            transitionId = new PropertyName(entry.TransitionId);
            clip = entry.AnimationClip;
            startPosition = entry.StartPosition;
            endPosition = entry.EndPosition;
            speed = entry.Speed;
        }

        public AnimationBlendTree1DTransition(
            PropertyName transitionId, AnimationClip clip, float startPosition, float endPosition, float speed
        )
        {
            this.transitionId = transitionId;
            this.clip = clip;
            this.startPosition = startPosition;
            this.endPosition = endPosition;
            this.speed = speed;
        }


        public PropertyName TransitionId
        {
            get { return transitionId; }
        }

        public AnimationClip Clip
        {
            get { return clip; }
        }

        public float StartPosition
        {
            get { return startPosition; }
        }

        public float EndPosition
        {
            get { return endPosition; }
        }

        public float Speed
        {
            get { return speed; }
        }


        /// <summary>
        /// Matches only when both endpoints agree within Mathf.Approximately, and order matters: a
        /// transition stored as 0 to 1 does not match a request for 1 to 0.
        /// </summary>
        public bool IsValidPosition(float startPosition, float endPosition)
        {
            return Mathf.Approximately(this.startPosition, startPosition) &&
                   Mathf.Approximately(this.endPosition, endPosition);
        }
    }
}
