/*
 * Sound types for AI: channel bits, per-channel mute, interrupt and delay state, a queued cue with
 * its instigator, a per-cue playback record, and ordered sound categories.
 */
using UnityEngine;

namespace Elnevel.AI
{
	public enum AISoundChannels
	{
		SFX = 1 << 0,
		Ambient = 1 << 1,
		Motion = 1 << 2,
		Vocal = 1 << 3
	}
	
	public struct AISoundChannelData
	{
        public bool muted;
        public bool interrupted;
		public float delay;
	}

	public struct AISoundCue
	{
		/// <summary>
		/// The cue's channel uses the entity channel enum, not AISoundChannels.
		/// </summary>
		public Elnevel.Entity.Sound.EntitySoundCue cue;
		public int cueIndex;
		public Elnevel.Entity.EntitySoundChannels channel;
		public float delay;
		public GameObject instigator;
	}

	public struct AISoundCueData
	{
		public bool hasPlayed;
		public float lastPlayTime;
	}

	public enum AISoundFlags
	{
		None = 0,
		Inform = 1 << 0,
		Combat = 1 << 1,
		Betrayal = 1 << 2
	}

	public enum AISoundType
	{
		None,
		Minor,
		Moderate,
		Major,
		Max,
		/// <summary>
		/// Combat comes after Max at 5, so ordering comparisons treat it as greater than Max.
		/// </summary>
		Combat
	}

	public enum AIGruntType
	{
		Default,
		Light,
		Moderate,
		Heavy
	}
}
