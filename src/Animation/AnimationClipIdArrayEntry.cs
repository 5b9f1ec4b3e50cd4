/*
 * Holds a serialized list of animation ids and turns them into Animator hashes on first use,
 * caching the array until OnValidate discards it. GetAnimationHash returns a random entry or one
 * picked by index, and 0 when the list is empty.
 */
using System;
using UnityEngine;

namespace Elnevel.Animation
{
    [Serializable]
    public class AnimationClipIdArrayEntry
    {
        [SerializeField]
        private string[] animationIds;    

        private int[] animationHash;

        private bool HasAnimationIdHash { get; set; }

        private int HashCount { get; set; }

        /// <summary>
        /// Drops the cache so edited ids are rehashed on the next GetAnimationHash call.
        /// </summary>
        public void OnValidate()
        {
            if (HasAnimationIdHash)
            {
                animationHash = null;
                HashCount = 0;
                HasAnimationIdHash = false;
            }
        }

        public int GetAnimationHash()
        {
            if (!HasAnimationIdHash)
                CacheAnimationHash();

            int index = 0;
            if (HashCount > 0)
            {
                if (HashCount > 1)
                    index = MathHelper.RandomInt(0, HashCount);

                return animationHash[index];
            }

            return 0;
        }

        public int GetAnimationHash(int index)
        {
            if (!HasAnimationIdHash)
                CacheAnimationHash();

            if (HashCount > 0)
            {
                // index is not range-checked here; it must lie in 0 to HashCount - 1.
                return animationHash[index];
            }

            return 0;
        }

        private void CacheAnimationHash()
        {
            int count = animationIds.Length;
            animationHash = new int[animationIds.Length];
            for (int i = 0; i < count; i++)
            {
                string clipId = animationIds[i];
                // Null or empty ids hash to -1, which keeps positions aligned with animationIds,
                // so callers can receive -1 as well as 0.
                int id = !string.IsNullOrEmpty(clipId) ? Animator.StringToHash(clipId) : -1;
                animationHash[i] = id;
            }

            HashCount = count;
            HasAnimationIdHash = true;
        }
    }
}
