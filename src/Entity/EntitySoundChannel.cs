/*
 * Binds an entity sound channel kind and index to a SoundSource so that the channel's sound can be
 * stopped.
 */
using System;
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel.Entity
{
	[Serializable]
	public class EntitySoundChannel
	{
		[SerializeField]
		private EntitySoundChannels channel;
		
		[SerializeField]
		private int channelIndex;
		
		[SerializeField]
		private SoundSource soundSource;
		
		public EntitySoundChannels Channel => channel;
		
		public int ChannelIndex => channelIndex;
		
		public SoundSource SoundSource => soundSource;

		public void Stop()
		{
			// Does nothing when no source is assigned.
			if(soundSource) 
				soundSource.Stop();
		}
		
	}
}
