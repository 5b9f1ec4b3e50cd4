/*
 * Component form of sound settings whose GetAudioClip hands out the next clip according to the
 * order mode, keeping the index, the remaining-clip list and the last clip between calls.
 */
using System.Collections.Generic;
using UnityEngine;
using static Elnevel.AI.AISoundType;

namespace Elnevel.Sound
{
    public class SoundClip : MonoBehaviour
    {
        public AudioClip[] clips;
        public SoundClipOrder order;
        public Elnevel.AI.AISoundType type;
        [Range(0, 1)]
        public float volume = 1.0f;
        public float pitchMin = 1.0f;
        public float pitchMax = 1.0f;
        public float rangeMin = -1f;
        public float rangeMax = -1f;
        [Range(0f, 1f)]
        public float blockability = 1f;
        public float delayMin;
        public float delayMax;
        public float playerVolumeMin;
        private int clipIndex = 0;
        private List<AudioClip> clipOrder = new List<AudioClip>();
        private AudioClip lastClip;
        private static Color rangeSphereColor = new Color(0.0f, 0.75f, 0.2f, 1.0f);

        public AudioClip GetAudioClip()
        {
            AudioClip clip = null;
            if (clips.Length > 1)
            {
                if (order == SoundClipOrder.Ordered)
                {
                    clip = clips[clipIndex];
                    clipIndex = clipIndex >= clips.Length - 1 ? 0 : clipIndex + 1;
                }
                else if (order == SoundClipOrder.RandomPick)
                {
                    clipIndex = UnityEngine.Random.Range(0, clips.Length);
                    clip = clips[clipIndex];
                }
                else if (order == SoundClipOrder.RandomOrder)
                {
                    // RandomOrder draws without replacement: the list is refilled with every clip
                    // once it empties, so clips A, B, C give three picks in random order before
                    // any clip repeats.
                    if (clipOrder == null || clipOrder.Count == 0)
                    {
                        clipOrder.AddRange(clips);
                    }
                    clipIndex = UnityEngine.Random.Range(0, clipOrder.Count);
                    // If the draw equals the previous clip, it steps to the next list entry,
                    // wrapping to 0; with one entry left the wrap lands on the same index, so that
                    // clip is still returned.
                    if (clipOrder[clipIndex] == lastClip)
                    {
                        clipIndex = clipIndex < clipOrder.Count - 1 ? clipIndex + 1 : 0;
                    }
                    clip = clipOrder[clipIndex];
                    clipOrder.Remove(clip);
                }
            }
            else if (clips.Length > 0)
            {
                // A single clip is returned on every call; an empty array leaves clip null, and
                // null is then stored as lastClip.
                clip = clips[0];
            }

            lastClip = clip;
            return clip;
        }
    }
}
