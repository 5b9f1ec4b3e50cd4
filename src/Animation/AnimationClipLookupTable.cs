/*
 * Maps Animator.StringToHash values of clip ids to AnimationClips, so a clip can be found by its
 * string id or by a precomputed hash. Adding an id that is already present overwrites the earlier
 * clip, and null or empty ids are skipped.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.Animation
{
	public class AnimationClipLookupTable
	{
        private Dictionary<int, AnimationClip> clipDict = new Dictionary<int, AnimationClip>();

        public AnimationClipLookupTable()
        {

        }

        public AnimationClipLookupTable(AnimationClipEntry[] clips)
        {
            AddClips(clips);
        }

        public int ClipCount => clipDict.Count;
        
        // Methods ------------
        
        public void AddClip(AnimationClipEntry clipEntry)
        {
            AddClip(clipEntry.AnimationId, clipEntry.AnimationClip);
        }

        public void AddClips(AnimationClipEntry[] clipEntry)
        {
            int count = clipEntry.Length;
            for (int i = 0; i < count; i++)
            {
                AddClip(clipEntry[i]);
            }
        }

        /// <summary>
        /// Unlike AnimationLibrary.AddClip, this accepts a null clip; TryGetClip then returns true
        /// with a null clip.
        /// </summary>
        public void AddClip(string clipId, AnimationClip clip)
        {
            if (string.IsNullOrEmpty(clipId))
                return;

            int id = Animator.StringToHash(clipId);
            // Indexer assignment, so an id with an existing hash replaces the earlier clip instead
            // of throwing.
            clipDict[id] = clip;
        }

        public bool TryGetClip(string clipId, out AnimationClip clip)
        {
            // The string is hashed on every lookup; the int overload takes a hash the caller
            // already holds.
            int id = Animator.StringToHash(clipId);
            return clipDict.TryGetValue(id, out clip);
        }

        public bool TryGetClip(int clipId, out AnimationClip clip)
        {
            return clipDict.TryGetValue(clipId, out clip);
        }

        public void Clear()
        {
            clipDict.Clear();
        }
    }
}
