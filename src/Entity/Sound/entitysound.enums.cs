/*
 * Declares channel play commands as bits, and a struct that bundles a sound cue with its channel,
 * channel index, delay and instigator for playback.
 */
using UnityEngine;

namespace Elnevel.Entity.Sound
{
    /// <summary>
    /// Play is 1 and the other commands are higher single bits, so Play | Mute is 9.
    /// </summary>
    public enum EntitySoundChannelPlayPresets
    {
        None = 0,
        Play = 1,
        Pause = 1 << 1,
        Resume = 1 << 2,
        Mute = 1 << 3,
        Stop = 1 << 4,
    }

    public struct EntitySoundCueData
    {
        public EntitySoundCue cue;
        public EntitySoundChannels channel;
        public int channelIndex;
        public float delay;
        public GameObject instigator;
    }
}
