/*
 * Holds the authored settings for one playable sound as a ScriptableObject asset: its clips and
 * clip order, priority, delay and pitch ranges, volume, distance range, attenuation, blockability,
 * AI hearing levels and flags, lip-sync animations and caption data. Every field is serialized for
 * the inspector and exposed only through read-only properties, so code that plays the sound reads
 * these values but never changes them. DelayTime and Pitch draw a fresh value on every read, while
 * their Min and Max properties return the stored bounds.
 */
using Elnevel.AI;
using System;
using UnityEngine;
using Serialization = UnityEngine.Serialization.FormerlySerializedAsAttribute;


namespace Elnevel.Sound
{
    [CreateAssetMenu(fileName = "SoundAsset", menuName = "Sounds/Sound Asset")]
    public class SoundAsset : ScriptableObject
    {
        [SerializeField]
        private string assetId;
        [SerializeField]
        private AudioClip[] clips;
        [Header("Settings")]
        [SerializeField]
        private SoundClipOrder order;
        [SerializeField]
        private int priority;
        [SerializeField]
        private float delayMin;
        [SerializeField]
        private float delayMax;
        [Range(0f, 1f)]
        [SerializeField]
        private float volume = 1f;
        [SerializeField]
        private float pitchMin = 1f;
        [SerializeField]
        private float pitchMax = 1f;
        [SerializeField]
        private float rangeMin = -1f;
        [SerializeField]
        private float rangeMax = -1f;
        [Min(0f)]
        [SerializeField]
        private float attenuation = 1f;
        [SerializeField]
        private float exitDelayTime;
        [SerializeField]
        private float playerVolumeMin;
        [Range(0f, 1f)]
        [SerializeField]
        private float blockability = 1f;

        [Header("AI")]
        [SerializeField]
        [Serialization("type")]
        [Serialization("AILevel")]
        private AISoundType AILevelMax;
        [SerializeField]
        private AISoundType AILevelMin;
        [SerializeField]
        [EnumMask]
        private AISoundFlags AIFlags;
        [SerializeField]
        private float aiRangeMax = -1;

        [SerializeField]
        private bool lipSynced;
        [SerializeField]
        private AnimationClip[] lipSyncAnimations;

        [Header("Captioning")]
        [SerializeField]
        private bool captioned = false;
        [SerializeField]
        private string captionId;
        [SerializeField]
        private Languages.CaptionMode captionType;
        [SerializeField]
        private int captionPriority;



        public string AssetId => assetId;
        public AudioClip[] Clips => clips;
        public bool LipSynced => lipSynced;
        public AnimationClip[] LipSyncAnimations => lipSyncAnimations;

        public SoundClipOrder Order => order;
        public AISoundType AISoundLevelMax => AILevelMax;
        public AISoundType AISoundLevelMin => AILevelMin;
        public AISoundFlags AISoundFlags => AIFlags;
        public int Priority => priority;
        /// <summary>
        /// Each read calls MathHelper.RandomFloat(delayMin, delayMax) anew, so two reads can
        /// differ; a caller that needs one consistent delay has to read it once and keep the value.
        /// Pitch below works the same way.
        /// </summary>
        public float DelayTime => MathHelper.RandomFloat(delayMin, delayMax);
        public float DelayTimeMin => delayMin;
        public float DelayTimeMax => delayMax;
        public float Pitch => MathHelper.RandomFloat(pitchMin, pitchMax);
        public float PitchMin => pitchMin;
        public float PitchMax => pitchMax;
        public float RangeMin => rangeMin;
        public float RangeMax => rangeMax;
        public float AIRangeMax => aiRangeMax;
        public float Volume => volume;
        public float PlayerVolumeMin => playerVolumeMin;
        public float Attenuation => attenuation;
        public float Blockability => blockability;
        public float ExitDelayTime => exitDelayTime;
        public int ClipCount => clips.Length;

        public bool Captioned => captioned;
        /// <summary>
        /// Falls back to the asset's own object name when no caption id is set, so captions can be
        /// keyed by asset name without filling this field.
        /// </summary>
        public string CaptionId => string.IsNullOrEmpty(captionId) ? name : captionId;
        public int CaptionPriority => captionPriority;
        public Languages.CaptionMode CaptionType => captionType;


        /// <summary>
        /// Succeeds only when the asset is marked lip-synced and the index lies in 0..Length-1 of
        /// lipSyncAnimations; otherwise it returns false with a null clip, so callers need not
        /// check the lipSynced flag themselves.
        /// </summary>
        public bool TryGetLipSyncAnimation(int animationIndex, out AnimationClip animationClip)
        {
            if (lipSynced && animationIndex >= 0 && animationIndex < lipSyncAnimations.Length)
            {
                animationClip = lipSyncAnimations[animationIndex];
                return true;
            }

            animationClip = null;
            return false;
        }
    }
}
