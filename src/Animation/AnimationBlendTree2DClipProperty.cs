/*
 * Serialized inspector data for one 2D blend-tree clip: a string id, a clip, a position and a
 * speed that defaults to 1. AnimationBlendTree2DClip copies it and turns the id into a
 * PropertyName.
 */
using UnityEngine;

namespace Elnevel.Animation
{
    [System.Serializable]
    public class AnimationBlendTree2DClipProperty
    {
        [SerializeField]
        private string animationId;

        [SerializeField]
        private AnimationClip clip;

        [SerializeField]
        private Vector2 position;

        [SerializeField]
        private float speed = 1f;


        public string AnimationId
        {
            get { return animationId; }
        }

        public AnimationClip AnimationClip
        {
            get { return clip; }
        }

        public Vector2 Position
        {
            get { return position; }
        }

        public float Speed
        {
            get { return speed; }
        }
    }
}
