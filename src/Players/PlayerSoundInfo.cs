/*
 * Pairs a sound asset with the player channel it plays on. The single-argument constructor uses
 * the Vocal channel.
 */
using Elnevel.Sound;
using System;

namespace Elnevel.Players
{
    [Serializable]
    public struct PlayerSoundInfo
    {
        public SoundAsset asset;
        public PlayerSoundChannels channel;

        public PlayerSoundInfo(SoundAsset asset)
        {
            this.asset = asset;
            this.channel = PlayerSoundChannels.Vocal;
        }

        public PlayerSoundInfo(SoundAsset asset, PlayerSoundChannels channel)
        {
            this.asset = asset;
            this.channel = channel;
        }
    }
}
