/*
 * Runtime form of one 2D blend-tree entry: a clip, its position in blend space, a playback speed
 * and a PropertyName id. It is built from AnimationBlendTree2DClipProperty, converting the string
 * id once, or from explicit values, and is read-only afterwards. AnimationBlendTree2DGraph stores
 * these entries by index and by id.
 */
using UnityEngine;

namespace Elnevel.Animation
{
    [System.Serializable]
    public class AnimationBlendTree2DClip
    {
        [SerializeField]
        private AnimationClip clip;

        [SerializeField]
        private Vector2 position;

        /// <summary>
        /// Has no SerializeField, so Unity does not serialize it and only the constructors set it.
        /// </summary>
        private PropertyName animationId;

        [SerializeField]
        private float speed = 1f;


        public AnimationBlendTree2DClip(AnimationBlendTree2DClipProperty entry)
        {
            animationId = new PropertyName(entry.AnimationId);
            clip = entry.AnimationClip;
            position = entry.Position;
            speed = entry.Speed;
        }

        public AnimationBlendTree2DClip(PropertyName animationId, AnimationClip clip, Vector2 position, float speed)
        {
            this.animationId = animationId;
            this.clip = clip;
            this.position = position;
            this.speed = speed;
        }


        public PropertyName AnimationId
        {
            get { return animationId; }
        }

        public AnimationClip Clip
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
