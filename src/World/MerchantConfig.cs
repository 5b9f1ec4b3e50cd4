/*
 * Holds the sound asset a merchant uses for each cue, set in the inspector on an asset created
 * from the Entity/Shop/Merchant menu, and looks them up by MerchantSoundCues value.
 */
using UnityEngine;

using Elnevel.Sound;

namespace Elnevel.World
{
    [CreateAssetMenu(fileName = "MerchantConfig", menuName = "Entity/Shop/Merchant")]
    public class MerchantConfig : ScriptableObject
    {
        [Header("Sound Cues")]
        [SerializeField]
        private SoundAsset enterCue = null;
        [SerializeField]
        private SoundAsset exitCue = null;
        [SerializeField]
        private SoundAsset buySuccessCue = null;
        [SerializeField]
        private SoundAsset buyFailureCue = null;
        [SerializeField]
        private SoundAsset sellSuccessCue = null;
        [SerializeField]
        private SoundAsset sellFailureCue = null;
        [SerializeField]
        private SoundAsset hostileCue = null;
        [SerializeField]
        private SoundAsset killCue = null;

        /// <summary>
        /// Returns false when the cue has no asset assigned or is not one of the eight cues
        /// handled, so a caller can skip playing instead of passing null on.
        /// </summary>
        public bool TryGetSoundAsset(MerchantSoundCues soundCue, out SoundAsset soundAsset)
        {
            soundAsset = GetSoundAsset(soundCue);
            return soundAsset != null;
        }

        public SoundAsset GetSoundAsset(MerchantSoundCues soundCue)
        {
            // A cue value that is not listed falls to the discard arm and gives null rather than
            // throwing.
            return soundCue switch
            {
                MerchantSoundCues.Enter => enterCue,
                MerchantSoundCues.Exit => exitCue,
                MerchantSoundCues.BuySuccess => buySuccessCue,
                MerchantSoundCues.BuyFailure => buyFailureCue,
                MerchantSoundCues.SellSuccess => sellSuccessCue,
                MerchantSoundCues.SellFailure => sellFailureCue,
                MerchantSoundCues.Hostile => hostileCue,
                MerchantSoundCues.Kill => killCue,
                _ => null,
            };
        }
    }
}
