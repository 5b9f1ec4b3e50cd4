/*
 * Serialized inspector data for one one-dimensional blend-tree transition: a plain string id, a
 * clip, start and end positions and a speed that defaults to 1. AnimationBlendTree1DTransition
 * copies these values and converts the id to a PropertyName.
 */
using UnityEngine;

namespace Elnevel.Animation
{
    [System.Serializable]
    public class AnimationBlendTree1DTransitionProperty
    {
        [SerializeField]
        private string transitionId;

        [SerializeField]
        private AnimationClip clip;

        [SerializeField]
        private float startPosition;

        [SerializeField]
        private float endPosition;

        [SerializeField]
        private float speed = 1f;


        public string TransitionId
        {
            get { return transitionId; }
        }

        public AnimationClip AnimationClip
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
    }
}
