/*
 * Indexes the clips of a 2D blend tree both by list position and by PropertyName id. The
 * constructor copies the blend speed and converts each serialized clip entry in order, so list
 * index i matches entry i. The list and dictionary are created only on the first AddBlendClip, and
 * every lookup checks that flag first. A graph with no clips therefore reports a count of 0 and
 * fails all lookups instead of touching null collections.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.Animation
{
    public class AnimationBlendTree2DGraph
    {
        /// <summary>
        /// The default of 10 is overwritten by the constructor with the property's value.
        /// </summary>
        float blendSpeed = 10f;
        List<AnimationBlendTree2DClip> clipList;
        Dictionary<PropertyName, AnimationBlendTree2DClip> clipDict;


        public AnimationBlendTree2DGraph(AnimationBlendTree2DProperty entry)
        {
            blendSpeed = entry.BlendSpeed;

            for (int i = 0, count = entry.ClipCount; i < count; i++)
            {
                var clip = new AnimationBlendTree2DClip(entry.GetClipEntry(i));
                AddBlendClip(clip);
            }
        }

        public float BlendSpeed
        {
            get { return blendSpeed; }
        }

        public int BlendClipCount
        {
            get { return HasCreatedClipCache ? clipList.Count : 0; }
        }

        private bool HasCreatedClipCache { get; set; }


        public void AddBlendClip(AnimationBlendTree2DClip clip)
        {
            if (!HasCreatedClipCache)
            {
                clipList = new List<AnimationBlendTree2DClip>();
                clipDict = new Dictionary<PropertyName, AnimationBlendTree2DClip>();
                HasCreatedClipCache = true;
            }

            clipList.Add(clip);
            // A repeated id keeps both clips in the list, but the dictionary points to the last
            // one added.
            clipDict[clip.AnimationId] = clip;
        }

        /// <summary>
        /// Returns (0, 0) for an unknown id, which cannot be told apart from a clip placed at the
        /// origin.
        /// </summary>
        public Vector2 GetBlendClipPosition(PropertyName animationId)
        {
            if (TryGetBlendClip(animationId, out var clip))
            {
                return clip.Position;
            }

            return new Vector2();
        }

        /// <summary>
        /// Returns (0, 0) for an index past the clip count, which cannot be told apart from a clip
        /// at the origin.
        /// </summary>
        public Vector2 GetBlendClipPosition(int index)
        {
            if (TryGetBlendClip(index, out var clip))
            {
                return clip.Position;
            }

            return new Vector2();
        }

        public bool TryGetBlendClip(PropertyName animationId, out AnimationBlendTree2DClip clip)
        {
            if (HasCreatedClipCache)
            {
                return clipDict.TryGetValue(animationId, out clip);
            }

            clip = null;
            return false;
        }

        public bool TryGetBlendClip(int index, out AnimationBlendTree2DClip clip)
        {
            if (HasCreatedClipCache && index < clipList.Count)
            {
                // Returns true for an index within the clip count once a clip exists.
                clip = clipList[index];
                return true;
            }

            clip = null;
            return false;
        }
    }
}
