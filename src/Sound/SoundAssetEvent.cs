/*
 * Serializable inspector entry that pairs a SoundAsset with a cue id and an entity sound channel
 * key, all exposed read-only; soundAsset may be left null.
 */
using Elnevel.Entity.Sound;
using UnityEngine;

namespace Elnevel.Sound
{
    [System.Serializable]
    public class SoundAssetEvent
    {
        [SerializeField]
        private SoundAsset soundAsset = null;
        [SerializeField]
        private string soundCueId;
        [SerializeField]
        private EntitySoundChannelKey soundChannel;


        public SoundAsset SoundAsset => soundAsset;
        public string SoundCueId => soundCueId;
        public EntitySoundChannelKey SoundChannel => soundChannel;
    }
}
