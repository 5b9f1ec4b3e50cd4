/*
 * Serialized settings for a 2D blend tree: a blend speed that defaults to 10, and a clip array
 * that starts empty rather than null, so ClipCount is 0 on a fresh instance.
 */
using UnityEngine;

namespace Elnevel.Animation
{
    [System.Serializable]
    public class AnimationBlendTree2DProperty
    {
        [SerializeField]
        private float blendSpeed = 10f;

        [SerializeField]
        private AnimationBlendTree2DClipProperty[] clips = System.Array.Empty<AnimationBlendTree2DClipProperty>();


        public float BlendSpeed
        {
            get { return blendSpeed; }
        }

        public int ClipCount
        {
            get { return clips.Length; }
        }


        public AnimationBlendTree2DClipProperty GetClipEntry(int index)
        {
            return clips[index];
        }
    }
}
