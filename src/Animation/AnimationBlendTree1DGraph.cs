/*
 * Runtime lookup structure for a 1D blend tree, built from an AnimationBlendTree1DProperty. Clips
 * are kept both in a list and in a dictionary keyed by animation id. List order gives each clip's
 * mixer input index and the order in which positions are scanned, and blend code reading positions
 * by index expects them to ascend. Transitions are stored the same way. Collections are created on
 * first add, so counts read 0 and lookups fail before then.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.Animation
{
    public class AnimationBlendTree1DGraph
    {
        /// <summary>
        /// Reset on every completed or stopped blend in AnimationBlendTree1D, so per-request speeds
        /// last only for one blend.
        /// </summary>
        private float blendSpeed = 10f;
        
        private List<AnimationBlendTree1DClip> clipList;
        private List<AnimationBlendTree1DTransition> transitionList;
        
        private Dictionary<PropertyName, AnimationBlendTree1DClip> clipDict;
        private Dictionary<PropertyName, AnimationBlendTree1DTransition> transitionDict;
        
        public float BlendSpeed => blendSpeed;
        
        public int BlendClipCount => HasClipData ? clipList.Count : 0;
        public int TransitionCount => HasTransitionData ? transitionList.Count : 0;
        
        private bool HasClipData { get; set; }
        private bool HasTransitionData { get; set; } = false;
        
        public AnimationBlendTree1DGraph(AnimationBlendTree1DProperty entry)
        {
            blendSpeed = entry.BlendSpeed;
            
            int clipCount = entry.ClipCount;
            for (int i = 0; i < clipCount; i++)
            {
                AnimationBlendTree1DClip blendClip = new AnimationBlendTree1DClip(entry.GetClipEntry(i));
                AddBlendClip(blendClip);
            }
            
            int transitionCount = entry.Transitions.Length;
            for (int i = 0; i < transitionCount; i++)
            {
                AnimationBlendTree1DTransition blendTransition = new AnimationBlendTree1DTransition(entry.Transitions[i]);
                AddTransition(blendTransition);
            }
        }

        public void AddBlendClip(AnimationBlendTree1DClip clip)
        {
            if (HasClipData == false)
            {
                clipList = new List<AnimationBlendTree1DClip>();
                clipDict = new Dictionary<PropertyName, AnimationBlendTree1DClip>();
                HasClipData = true;
            }
            
            clipList.Add(clip);
            // A repeated id keeps both list entries, but the dictionary maps the id to the last
            // one added.
            clipDict[clip.AnimationId] = clip;
        }

        /// <summary>
        /// An unknown id yields 0, which is the same value as a clip placed at position 0.
        /// </summary>
        public float GetBlendClipPosition(PropertyName animationId)
        {
            if (TryGetBlendClip(animationId, out AnimationBlendTree1DClip clip))
            {
                return clip.Position;
            }

            return 0f;
        }

        /// <summary>
        /// An index at or past the clip count yields 0; blend code uses this for the end points of
        /// the axis.
        /// </summary>
        public float GetBlendClipPosition(int index)
        {
            if (TryGetBlendClip(index, out AnimationBlendTree1DClip clip))
            {
                return clip.Position;
            }

            return 0f;
        }

        public bool TryGetBlendClip(PropertyName animationId, out AnimationBlendTree1DClip clip)
        {
            if (HasClipData)
            {
                return clipDict.TryGetValue(animationId, out clip);
            }

            clip = null;

            return false;
        }
        
        public bool TryGetBlendClip(int index, out AnimationBlendTree1DClip clip)
        {
            // Indices at or past the clip count, or any index when no clip was added, give false
            // with a null clip.
            if (HasClipData && index < clipList.Count)
            {
                clip = clipList[index];
                return true;
            }

            clip = null;

            return false;
        }

        public void AddTransition(AnimationBlendTree1DTransition transition)
        {
            if (HasTransitionData == false)
            {
                transitionList = new List<AnimationBlendTree1DTransition>();
                transitionDict = new Dictionary<PropertyName, AnimationBlendTree1DTransition>();
                HasTransitionData = true;
            }
            
            transitionList.Add(transition);
            // As with clips, a repeated transition id keeps both list entries but the dictionary
            // keeps only the last.
            transitionDict[transition.TransitionId] = transition;
        }

        public bool TryGetTransition(PropertyName transitionId, out AnimationBlendTree1DTransition transition)
        {
            if (HasTransitionData)
            {
                return transitionDict.TryGetValue(transitionId, out transition);
            }

            transition = null;

            return false;
        }

        /// <summary>
        /// Scans transitions in the order they were added and returns the first whose
        /// IsValidPosition accepts the start and end, so earlier entries win when ranges overlap.
        /// Returns false with null when none match or none exist.
        /// </summary>
        public bool TryGetTransition(float startPosition, float endPosition, out AnimationBlendTree1DTransition transition)
        {
            if (HasTransitionData)
            {
                int transitionInputCount = transitionList.Count;
                for (int i = 0; i < transitionInputCount; i++)
                {
                    transition = transitionList[i];
                    
                    if (transition.IsValidPosition(startPosition, endPosition))
                    {
                        return true;
                    }
                }
            }
            
            transition = null;

            return false;
        }
    }
}
