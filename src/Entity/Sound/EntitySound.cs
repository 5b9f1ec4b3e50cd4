/*
 * Routes an entity's sounds to SoundSource objects keyed by channel and index, and resolves cue
 * ids to SoundAsset through the base library or an override library that replaces it. The channel
 * dictionary is built lazily from the serialized array on the first lookup, and channels from the
 * entity model are merged in at initialization. Most play paths check the mute flag, find the
 * channel source, and then, for cues, ask CanPlaySoundCue and the active library before playing
 * and calling OnPlaySoundCue. Queued cues sit in a FIFO that the update loop drains one at a time
 * once the target channel is silent and the cue's delay has run out. The component sleeps while
 * that queue is empty.
 */
using Elnevel.Sound;
using UnityEngine;
using UnityEngine.Audio;

namespace Elnevel.Entity.Sound
{
	/// <summary>
	/// Plays sounds using EntityModelSoundChannels.
	/// Loads SoundAsset from a SoundCue library.
	/// </summary>
	public class EntitySound : EntityComponent
	{
		static readonly PropertyName componentId = "component_sound";

		[SerializeField]
		protected EntitySoundConfig config;
		[SerializeField]
		private EntitySoundLibrary library;
		[SerializeField]
		private SoundListener listener;
		[SerializeField]
		private EntitySoundChannel[] channels;

		/// <summary>
		/// Applied after upper-casing, so a speaker id gets an _ID suffix.
		/// </summary>
		const string speakerIdFormat = "{0}_ID";

		/// <summary>
		/// Will ignore audio sent to do play.
		/// </summary>
		protected bool isMuted;
		/// <summary>
		/// Optional speaker id to override the vocal sound cue specified in the sound library.
		/// </summary>
		protected string overrideSpeakerId;
		private EntitySoundLibrary overrideLibrary;
		Soundscape soundscape;
		/// <summary>
		/// A single key that TryGetChannelSource overwrites on every lookup instead of building a
		/// new one, so its contents only mean something during that call.
		/// </summary>
		EntitySoundChannelKey channelKey;
		System.Collections.Generic.Dictionary<EntitySoundChannelKey, SoundSource> channelDict;
		/// <summary>
		/// Stays null until the first AddToSoundQueue, and HasSoundQueue guards every access to it.
		/// </summary>
		System.Collections.Generic.Queue<EntitySoundCueData> soundCueQueue;

		/// <summary>
		/// The queue head currently being waited on. Its delay counts down here while it is still
		/// in the queue, and HasNextSoundCue says whether it is set.
		/// </summary>
		EntitySoundCueData nextSoundCue;
		/// <summary>
		/// A scratch cue that the string-id PlaySoundCue overloads clear and refill on every call,
		/// so those overloads share it and its value only holds until the next such call.
		/// </summary>
		EntitySoundCue soundCue;
		SoundParams soundParams;

		public bool IsMuted => isMuted;
		/// <summary>
		/// Returns the length of the serialized array, not the dictionary size, so channels added
		/// only from the model are not counted. It returns 0 until a lookup or AddChannels has set
		/// HasChannels.
		/// </summary>
		public int ChannelCount
		{
			get
			{
				if (!HasChannels)
					return 0;
				else
					return channels.Length;
			}
		}
		public SoundListener SoundListener => listener;
		/// <summary>
		/// These flags stand in for null checks on the lazily created collections and on the
		/// assigned references. Each one must be updated wherever its backing field changes.
		/// </summary>
		bool HasChannels { get; set; }
		bool HasSoundQueue { get; set; }
		bool HasNextSoundCue { get; set; }
		bool HasLibrary { get; set; }
		bool HasOverrideSpeakerId { get; set; }
		bool HasOverrideLibrary { get; set; }
		/// <summary>
		/// Kept in step with soundCueQueue by hand on enqueue, dequeue and clear. ShouldSleep and
		/// UpdateSoundCueQueue read this count, not the queue.
		/// </summary>
		int SoundCueQueueCount { get; set; }

		public override PropertyName GetComponentId() => componentId;

		/// <summary>
		/// HasLibrary is set only here, so before initialization TryGetActiveLibrary reports no
		/// base library even when one is assigned.
		/// </summary>
		protected override void OnEntityInitialize()
		{
			if (listener && listener.Owner == null)
				listener.SetOwner(entityBehaviour);

			// AddChannel builds the serialized channels first, so a model channel with the same
			// channel and index replaces the serialized one.
			if (entityBehaviour.HasModel)
				AddChannels(entityBehaviour.Model);

			HasLibrary = library != null;
		}

		/// <summary>
		/// Rebuilds the dictionary from the serialized array.
		/// </summary>
		private void CreateChannels()
		{
			channelDict = new System.Collections.Generic.Dictionary<EntitySoundChannelKey, SoundSource>();

			channelKey = new EntitySoundChannelKey();

			int channelCount = channels.Length;
			int createCount = 0;
			if (channelCount > 0)
			{
				for (int i = 0; i < channelCount; i++)
				{
					EntitySoundChannel channel = channels[i];

					// Entries without a SoundSource are skipped, so lookups never return them.
					if (channel.SoundSource)
					{
						// Each channel and index pair must be unique in the array, because
						// Dictionary.Add throws ArgumentException on a repeat key.
						channelDict.Add(new EntitySoundChannelKey(channel.Channel, channel.ChannelIndex), channel.SoundSource);
						createCount++;
					}
				}
			}

			// If no entry had a source, HasChannels stays false, and every later lookup calls this
			// method again and rebuilds the dictionary.
			HasChannels = createCount > 0;
		}

		/// <summary>
		/// Inserts or overwrites by key, so the last channel added for a given channel and index
		/// wins. Afterwards HasChannels is true, so CreateChannels will not run again and reset the
		/// dictionary.
		/// </summary>
		private void AddChannel(EntitySoundChannel channel)
		{
			if (!HasChannels)
				CreateChannels();

			EntitySoundChannelKey channelKey = new EntitySoundChannelKey(channel.Channel, channel.ChannelIndex);
			if (channelDict.ContainsKey(channelKey))
				channelDict[channelKey] = channel.SoundSource;
			else
				channelDict.Add(channelKey, channel.SoundSource);
			HasChannels = true;
		}

		/// <summary>
		/// Only indices for which the model yields a channel are added. A null model or a zero
		/// count leaves all state unchanged.
		/// </summary>
		public void AddChannels(EntityModel model)
		{
			if (model)
			{
				int count = model.SoundChannelCount;
				if (count > 0)
				{
					int createCount = 0;
					for (int i = 0; i < count; i++)
					{
						EntitySoundChannel modelChannel;
						if (model.TryGetSoundChannel(i, out modelChannel))
						{
							AddChannel(modelChannel);
							createCount++;
						}
					}

					if (createCount > 0)
						HasChannels = true;
				}
			}
		}

		private void CreateSoundQueue()
		{
			soundCueQueue = new System.Collections.Generic.Queue<EntitySoundCueData>();
			HasSoundQueue = true;
		}

		/// <summary>
		/// Runs only while the component is awake, and AddToSoundQueue wakes it.
		/// </summary>
		protected override void OnUpdate(float deltaTime)
		{
			UpdateSoundCueQueue(deltaTime);
		}

		protected override bool ShouldSleep()
		{
			// Sleeps when no queue exists or when the queue is empty; it stays awake while queued
			// cues wait to be picked up or played.
			return !HasSoundQueue || !(SoundCueQueueCount > 0);
		}

		public SoundParams GetSoundParams() => soundParams;

		/// <summary>
		/// Hook for subclasses, called right after a cue starts on a source, with Time.time as the
		/// start time. It is not called for PlaySound or when a cue is refused.
		/// </summary>
		protected virtual void OnPlaySoundCue(EntitySoundCue soundCue, SoundSource soundSource, float time) { }

		public bool IsChannelPlaying(EntitySoundChannelKey soundChannelKey)
		{
			return IsChannelPlaying(soundChannelKey.SoundChannel, soundChannelKey.SoundChannelIndex);
		}
		public bool IsChannelPlaying(EntitySoundChannels soundChannel) => IsChannelPlaying(soundChannel, 0);
		/// <summary>
		/// A channel with no registered source counts as not playing.
		/// </summary>
		public bool IsChannelPlaying(EntitySoundChannels soundChannel, int soundChannelIndex)
		{
			if (TryGetChannelSource(soundChannel, soundChannelIndex, out SoundSource soundSource))
				return soundSource.IsPlaying;
			else
				return false;
		}

		public bool TryGetChannelSource(EntitySoundChannels soundChannel, out SoundSource soundSource)
		{
			return TryGetChannelSource(soundChannel, 0, out soundSource);
		}
		/// <summary>
		/// The shorter overloads pass index 0. If the dictionary is still empty after a rebuild,
		/// the result is false with a null source.
		/// </summary>
		public bool TryGetChannelSource(EntitySoundChannels soundChannel, int soundChannelIndex, out SoundSource soundSource)
		{
			if (!HasChannels)
				CreateChannels();

			if (HasChannels)
			{
				channelKey.SoundChannel = soundChannel;
				channelKey.SoundChannelIndex = soundChannelIndex;
				// Reuses the shared channelKey field rather than building a key.
				return channelDict.TryGetValue(channelKey, out soundSource);
			}
			
			soundSource = null;
			return false;
		}

		public bool TryGetChannelSource(EntitySoundChannelKey soundChannelKey, out SoundSource soundSource)
		{
			if (!HasChannels)
				CreateChannels();

			if (HasChannels)
				return channelDict.TryGetValue(soundChannelKey, out soundSource);

			soundSource = null;
			return false;
		}

		public void PlayChannel(EntitySoundChannels soundChannel)
		{
			if (TryGetChannelSource(soundChannel, out SoundSource channelSource))
				channelSource.Play();
		}

		/// <summary>
		/// A null or empty array does nothing. Every action receives the same duration, and only
		/// the Mute preset uses it.
		/// </summary>
		public void PlayChannelActions(EntitySoundChannelAction[] actions, float duration, GameObject instigator)
		{
			int actionCount = actions != null ? actions.Length : 0;
			if (actionCount > 0)
			{
				for (int i = 0; i < actionCount; i++)
				{
					PlayChannelAction(actions[i], duration, instigator);
				}
			}
		}
		public void PlayChannelAction(EntitySoundChannelAction action, GameObject instigator) => PlayChannelAction(action, 0f, instigator);
		/// <summary>
		/// Nothing happens unless the channel exists. With RequireSoundCue, the action is abandoned
		/// when the active library lacks the cue, before any preset or ignore-mute change touches
		/// the source.
		/// </summary>
		public void PlayChannelAction(EntitySoundChannelAction action, float duration, GameObject instigator)
		{
			if (TryGetChannelSource(action.Channel, action.ChannelIndex, out SoundSource channelSource))
			{
				if (action.RequireSoundCue && !HasSoundCue(action.SoundCue))
					return;

				if (action.ApplyChannelPreset)
					channelSource.SetPlayPreset(action.ChannelPreset);

				// The source is told to ignore mute only when the action asks for it. An action
				// without the flag does not switch it back off.
				if (action.IgnoreMute)
					channelSource.SetIgnoreMute(action.IgnoreMute);

				switch (action.Preset)
				{
					// Component mute blocks this branch only, so pause, resume, mute and stop
					// still act while muted. An action carrying both an asset and a cue plays both
					// on the same source, with the cue second.
					case EntitySoundChannelPlayPresets.Play:
						{
							if (isMuted)
								return;

							if (action.SoundAsset)
							{
								PlaySound(action.SoundAsset, channelSource, instigator);
							}

							// The cue goes through CanPlaySoundCue and the active library like any
							// other cue, so it can still be refused.
							if (action.TryGetSoundCue(out EntitySoundCue actionSoundCue))
							{
								PlaySoundCue(actionSoundCue, channelSource, instigator);
							}
						}
						break;
					case EntitySoundChannelPlayPresets.Pause:
						{
							if (channelSource.IsPlaying)
								channelSource.Pause();
						}
						break;
					case EntitySoundChannelPlayPresets.Resume:
						{
							if (channelSource.IsPlaying)
								channelSource.UnPause();
						}
						break;
					case EntitySoundChannelPlayPresets.Mute:
						{
							// The single-action overload passes a duration of 0.
							channelSource.Mute(duration);
						}
						break;
					case EntitySoundChannelPlayPresets.Stop:
						{
							// Fades out over the action's FadeTime, and only when something is
							// playing.
							if (channelSource.IsPlaying)
								channelSource.Stop(action.FadeTime);
						}
						break;
				}
			}
		}

		#region speaker

		/// <summary>
		/// Any string sets the flag, including an empty one. An empty override hides the config
		/// speaker id, and TryGetActiveSpeakerId then returns false.
		/// </summary>
		public void SetOverrideSpeakerId(string speakerId)
		{
			overrideSpeakerId = speakerId;
			HasOverrideSpeakerId = true;
		}
		public void ClearOverrideSpeakerId()
		{
			overrideSpeakerId = string.Empty;
			HasOverrideSpeakerId = false;
		}

		public string GetActiveSpeakerId()
		{
			if (TryGetActiveSpeakerId(out string speakerId))
				return speakerId;
			return string.Empty;
		}

		/// <summary>
		/// The override takes precedence over the config value, and the result is formatted. For
		/// example, an override of "guard" yields "GUARD_ID". With no override and no config, the
		/// result is false with an empty id.
		/// </summary>
		public virtual bool TryGetActiveSpeakerId(out string speakerId)
		{
			if (HasOverrideSpeakerId)
				speakerId = overrideSpeakerId;
			else
				speakerId = config ? config.SpeakerID : string.Empty;

			if (!string.IsNullOrEmpty(speakerId))
			{
				speakerId = GetFormattedSpeakerId(speakerId);
				return true;
			}

			return false;
		}

		protected string GetFormattedSpeakerId(string speakerId) => string.Format(speakerIdFormat, speakerId.ToUpper());

		#endregion
		#region library

		/// <summary>
		/// While the flag is set, the override replaces the base library for every lookup, with no
		/// fallback to the base library for cues the override lacks.
		/// </summary>
		public void SetLibraryOverride(EntitySoundLibrary library)
		{
			overrideLibrary = library;
			HasOverrideLibrary = true;
		}
		public void ClearLibraryOverride() 
		{
			overrideLibrary = null;
			HasOverrideLibrary = false;
		}

		/// <summary>
		/// Returns the flag of whichever library it picks, not a null check on the library itself.
		/// </summary>
		protected bool TryGetActiveLibrary(out EntitySoundLibrary library)
		{
			if (HasOverrideLibrary)
			{
				library = overrideLibrary;
				return HasOverrideLibrary;
			}
			else
			{
				library = this.library;
				return HasLibrary;
			}
		}

		public bool TryGetSound(PropertyName cuePropertyName, out SoundAsset soundAsset)
		{
			if (TryGetActiveLibrary(out EntitySoundLibrary library))
				return library.TryGetSound(cuePropertyName, out soundAsset);

			soundAsset = null;
			return false;
		}
		public bool TryGetSound(EntitySoundCue soundCue, out SoundAsset soundAsset)
		{
			if (TryGetActiveLibrary(out EntitySoundLibrary library))
				return library.TryGetSound(soundCue, out soundAsset);

			soundAsset = null;
			return false;
		}

		#endregion
		#region sound cue play logic

		/// <summary>
		/// The base rule needs only a cue id and ignores whether the source is playing and its
		/// priority. Those two values are passed so that overrides can refuse to interrupt.
		/// </summary>
		public virtual bool CanPlaySoundCue(EntitySoundCue soundCue, bool isPlaying, int priority)
		{
			return soundCue.HasCueId;
		}

		/// <summary>
		/// Returns false when there is no active library.
		/// </summary>
		public bool HasSoundCue(EntitySoundCue soundCue)
		{
			if (TryGetActiveLibrary(out EntitySoundLibrary library))
				return library.HasSoundCue(soundCue);
			return false;
		}

		/// <summary>
		/// Assigns the asset to the channel's index 0 without playing it. This needs both a
		/// resolved asset and a channel, and it ignores mute.
		/// </summary>
		public void SetSoundCue(EntitySoundCue soundCue, EntitySoundChannels soundChannel)
		{
			if (TryGetSound(soundCue, out SoundAsset soundAsset) && 
				TryGetChannelSource(soundChannel, out SoundSource channelSource))
			{
				channelSource.SetSoundAsset(soundAsset);
			}
		}

		/// <summary>
		/// Returns true whenever the library has the cue, even if mute, a missing channel or
		/// CanPlaySoundCue then stops playback.
		/// </summary>
		public bool TryPlaySoundCue(EntitySoundCue soundCue, EntitySoundChannels soundChannel)
		{
			if (HasSoundCue(soundCue))
			{
				PlaySoundCue(soundCue, soundChannel);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Look up a SoundAsset by SoundCue Id and play it.
		/// </summary>
		/// <param name="cueId"></param>
		public void PlaySoundCue(string cueId) => PlaySoundCue(cueId, EntitySoundChannels.Vocal, 0, SoundParams.Default);
		/// <summary>
		/// Look up a SoundAsset by SoundCue Id and play it.
		/// </summary>
		/// <param name="cueId"></param>
		/// <param name="soundChannel"></param>
		public void PlaySoundCue(string cueId, EntitySoundChannels soundChannel) => PlaySoundCue(cueId, soundChannel, 0, SoundParams.Default);
		/// <summary>
		/// Look up a SoundAsset by SoundCue Id and play it.
		/// </summary>
		/// <param name="cueId"></param>
		/// <param name="soundChannel"></param>
		/// <param name="soundChannelIndex"></param>
		public void PlaySoundCue(string cueId, EntitySoundChannels soundChannel, int soundChannelIndex) => PlaySoundCue(cueId, soundChannel, soundChannelIndex, SoundParams.Default);
		/// <summary>
		/// Look up a SoundAsset by SoundCue Id and play it.
		/// </summary>
		/// <param name="cueId"></param>
		/// <param name="soundChannel"></param>
		/// <param name="soundChannelIndex"></param>
		public void PlaySoundCue(string cueId, EntitySoundChannels soundChannel, int soundChannelIndex, GameObject instigator)
		{
			// Overwrites the shared scratch cue before forwarding it.
			soundCue.Clear();
			soundCue.SetSoundCueId(cueId);
			PlaySoundCue(soundCue, soundChannel, soundChannelIndex, instigator);
		}
		/// <summary>
		/// Look up a SoundAsset by SoundCue Id and play it.
		/// </summary>
		/// <param name="cueId"></param>
		/// <param name="soundChannel"></param>
		/// <param name="soundChannelIndex"></param>
		/// <param name="soundParams"></param>
		public void PlaySoundCue(string cueId, EntitySoundChannels soundChannel, int soundChannelIndex, SoundParams soundParams)
		{
			soundCue.Clear();
			soundCue.SetSoundCueId(cueId);
			PlaySoundCue(soundCue, soundChannel, soundChannelIndex, soundParams);
		}
		/// <summary>
		/// Look up a SoundAsset by SoundCue Id and play it.
		/// </summary>
		/// <param name="cueId"></param>
		/// <param name="soundChannel"></param>
		public void PlaySoundCue(string cueId, EntitySoundChannelKey soundChannel, SoundParams soundParams) => PlaySoundCue(cueId, soundChannel.SoundChannel, soundChannel.SoundChannelIndex, soundParams);

		/// <summary>
		/// Look up a SoundAsset by SoundCue Id and play it.
		/// </summary>
		/// <param name="soundCueParams"></param>
		public void PlaySoundCue(EntitySoundCueParams soundCueParams)
		{
			// Routes through the string-id overloads, which set only the cue id. The overloads
			// that take SoundParams also pass SoundCuePropertyName.
			PlaySoundCue(soundCueParams.SoundCueId, soundCueParams.SoundChannel, soundCueParams.SoundChannelIndex, SoundParams.Default);
		}

		public void PlaySoundCue(EntitySoundCueParams soundCueParams, GameObject instigator)
		{
			PlaySoundCue(soundCueParams.SoundCueId, soundCueParams.SoundChannel, soundCueParams.SoundChannelIndex, instigator);
		}

		/// <summary>
		/// Look up a SoundAsset by SoundCue Id and play it.
		/// </summary>
		/// <param name="soundCueParams"></param>
		/// <param name="soundParams"></param>
		public void PlaySoundCue(EntitySoundCueParams soundCueParams, SoundParams soundParams)
		{
			soundCue.Clear();
			soundCue.SetSoundCueId(soundCueParams.SoundCueId, soundCueParams.SoundCuePropertyName);
			PlaySoundCue(soundCue, soundCueParams.SoundChannel, soundCueParams.SoundChannelIndex, soundParams);
		}

		/// <summary>
		/// Look up a SoundAsset by SoundCue Id and play it.
		/// </summary>
		/// <param name="soundCueParams"></param>
		/// <param name="soundParams"></param>
		public void PlaySoundCue(EntitySoundCueParams soundCueParams, SoundParams soundParams, GameObject instigator)
		{
			soundCue.Clear();
			soundCue.SetSoundCueId(soundCueParams.SoundCueId, soundCueParams.SoundCuePropertyName);
			// Here the instigator travels inside soundParams rather than as its own argument.
			soundParams.instigator = instigator;
			PlaySoundCue(soundCue, soundCueParams.SoundChannel, soundCueParams.SoundChannelIndex, soundParams);
		}

		/// <summary>
		/// Cue overloads without a channel default to Vocal index 0, whereas PlaySound defaults to
		/// SFX.
		/// </summary>
		public void PlaySoundCue(EntitySoundCue soundCue) => PlaySoundCue(soundCue, EntitySoundChannels.Vocal, 0, SoundParams.Default);
		public void PlaySoundCue(EntitySoundCue soundCue, GameObject instigator) => PlaySoundCue(soundCue, EntitySoundChannels.Vocal, 0, instigator);
		public void PlaySoundCue(EntitySoundCue soundCue, SoundParams soundParams) => PlaySoundCue(soundCue, EntitySoundChannels.Vocal, 0, soundParams);
		public void PlaySoundCue(EntitySoundCue soundCue, EntitySoundChannels soundChannel) => PlaySoundCue(soundCue, soundChannel, 0, SoundParams.Default);
		public void PlaySoundCue(EntitySoundCue soundCue, EntitySoundChannels soundChannel, int soundChannelIndex) => PlaySoundCue(soundCue, soundChannel, soundChannelIndex, SoundParams.Default);
		public void PlaySoundCue(EntitySoundCue soundCue, EntitySoundChannelKey soundChannelKey) => PlaySoundCue(soundCue, soundChannelKey.SoundChannel, soundChannelKey.SoundChannelIndex, SoundParams.Default);
		public void PlaySoundCue(EntitySoundCue soundCue, EntitySoundChannelKey soundChannelKey, GameObject instigator) => PlaySoundCue(soundCue, soundChannelKey.SoundChannel, soundChannelKey.SoundChannelIndex, instigator);
		public void PlaySoundCue(EntitySoundCue soundCue, EntitySoundChannelKey soundChannelKey, SoundParams soundParams) => PlaySoundCue(soundCue, soundChannelKey.SoundChannel, soundChannelKey.SoundChannelIndex, soundParams);
		public void PlaySoundCue(EntitySoundCue soundCue, EntitySoundChannels soundChannel, GameObject instigator) => PlaySoundCue(soundCue, soundChannel, 0, instigator);
		public void PlaySoundCue(EntitySoundCue soundCue, EntitySoundChannels soundChannel, SoundParams soundParams) => PlaySoundCue(soundCue, soundChannel, 0, soundParams);
		/// <summary>
		/// A missing channel makes this a silent no-op.
		/// </summary>
		public void PlaySoundCue(EntitySoundCue soundCue, EntitySoundChannels soundChannel, int soundChannelIndex, GameObject instigator)
		{
			if (isMuted)
				return;

			if (TryGetChannelSource(soundChannel, soundChannelIndex, out SoundSource channelSource))
				PlaySoundCue(soundCue, channelSource, instigator);
		}
		public void PlaySoundCue(EntitySoundCue soundCue, EntitySoundChannels soundChannel, int soundChannelIndex, SoundParams soundParams)
		{
			if (isMuted)
				return;

			if (TryGetChannelSource(soundChannel, soundChannelIndex, out SoundSource channelSource))
				PlaySoundCue(soundCue, channelSource, soundParams);
		}

		/// <summary>
		/// Plays only if CanPlaySoundCue allows it for the source's current playing state and
		/// priority, and the active library resolves the cue to an asset.
		/// </summary>
		private void PlaySoundCue(EntitySoundCue soundCue, SoundSource channelSource, GameObject instigator)
		{
			if (isMuted)
				return;

			if (CanPlaySoundCue(soundCue, channelSource.IsPlaying, channelSource.Priority) && 
				TryGetSound(soundCue, out SoundAsset soundAsset))
			{
				channelSource.Play(soundAsset, instigator);
				OnPlaySoundCue(soundCue, channelSource, Time.time);
			}
		}

		/// <summary>
		/// The same as the instigator variant above, except the source receives the full
		/// SoundParams.
		/// </summary>
		private void PlaySoundCue(EntitySoundCue soundCue, SoundSource channelSource, SoundParams soundParams)
		{
			if (isMuted)
				return;

			if (CanPlaySoundCue(soundCue, channelSource.IsPlaying, channelSource.Priority) &&
				TryGetSound(soundCue, out SoundAsset soundAsset))
			{
				channelSource.Play(soundAsset, soundParams);
				OnPlaySoundCue(soundCue, channelSource, Time.time);
			}
		}

		#endregion
		#region play

		/// <summary>
		/// Play sound on the default sound channel.
		/// </summary>
		/// <param name="soundAsset"></param>
		public void PlaySound(SoundAsset soundAsset) => PlaySound(soundAsset, EntitySoundChannels.SFX, 0, SoundParams.Default);
		/// <summary>
		/// Play sound on the default sound channel.
		/// </summary>
		/// <param name="soundAsset"></param>
		public void PlaySound(SoundAsset soundAsset, SoundParams soundParams) => PlaySound(soundAsset, EntitySoundChannels.SFX, 0, soundParams);

		/// <summary>
		/// Play sound on a specific sound channel.
		/// </summary>
		/// <param name="soundAsset"></param>
		/// <param name="soundChannelKey"></param>
		public void PlaySound(SoundAsset soundAsset, EntitySoundChannelKey soundChannelKey) => PlaySound(soundAsset, soundChannelKey.SoundChannel, soundChannelKey.SoundChannelIndex);
		public void PlaySound(SoundAsset soundAsset, EntitySoundChannelKey soundChannelKey, GameObject instigator) => PlaySound(soundAsset, soundChannelKey.SoundChannel, soundChannelKey.SoundChannelIndex, instigator);
		public void PlaySound(SoundAsset soundAsset, EntitySoundChannelKey soundChannelKey, SoundParams soundParams) => PlaySound(soundAsset, soundChannelKey.SoundChannel, soundChannelKey.SoundChannelIndex, soundParams);

		/// <summary>
		/// Play sound on a specific sound channel.
		/// </summary>
		/// <param name="soundAsset"></param>
		/// <param name="soundChannel"></param>
		public void PlaySound(SoundAsset soundAsset, EntitySoundChannels soundChannel) => PlaySound(soundAsset, soundChannel, 0, SoundParams.Default);
		/// <summary>
		/// Play sound on a specific sound channel.
		/// </summary>
		/// <param name="soundAsset"></param>
		/// <param name="soundChannel"></param>
		/// <param name="soundParams"></param>
		public void PlaySound(SoundAsset soundAsset, EntitySoundChannels soundChannel, SoundParams soundParams) => PlaySound(soundAsset, soundChannel, 0, soundParams);
		/// <summary>
		/// Play sound on a specific sound channel.
		/// </summary>
		/// <param name="soundAsset"></param>
		/// <param name="soundChannel"></param>
		/// <param name="soundParams"></param>
		/// <param name="instigator"></param>
		public void PlaySound(SoundAsset soundAsset, EntitySoundChannels soundChannel, SoundParams soundParams, GameObject instigator)
		{
			// The instigator is stored in soundParams before forwarding, and the sound always goes
			// to channel index 0.
			soundParams.instigator = instigator;
			PlaySound(soundAsset, soundChannel, 0, soundParams);
		}
		/// <summary>
		/// Play sound on a specific sound channel.
		/// </summary>
		/// <param name="soundAsset"></param>
		/// <param name="soundChannel"></param>
		/// <param name="soundChannelIndex"></param>
		public void PlaySound(SoundAsset soundAsset, EntitySoundChannels soundChannel, int soundChannelIndex ) => PlaySound(soundAsset, soundChannel, soundChannelIndex, SoundParams.Default);
		/// <summary>
		/// Play sound on a specific sound channel.
		/// </summary>
		/// <param name="soundAsset"></param>
		/// <param name="soundChannel"></param>
		/// <param name="instigator"></param>
		public void PlaySound(SoundAsset soundAsset, EntitySoundChannels soundChannel, GameObject instigator) => PlaySound(soundAsset, soundChannel, 0, instigator);

		/// <summary>
		/// A call with four arguments whose last is an int binds here, and the int is treated as a
		/// clip index, not as a channel index.
		/// </summary>
		public void PlaySound(SoundAsset soundAsset, EntitySoundChannels soundChannel, int soundChannelIndex, int clipIndex)
		{
			if (isMuted)
				return;

			if (!HasChannels)
				CreateChannels();

			if (TryGetChannelSource(soundChannel, soundChannelIndex, out SoundSource soundSource))
				soundSource.Play(soundAsset, clipIndex);
		}
		public void PlaySound(SoundAsset soundAsset, EntitySoundChannels soundChannel, int soundChannelIndex, GameObject instigator )
		{
			if (isMuted)
				return;

			if (!HasChannels)
				CreateChannels();

			if (TryGetChannelSource(soundChannel, soundChannelIndex, out SoundSource soundSource))
				soundSource.Play(soundAsset, instigator);
		}
		public void PlaySound(SoundAsset soundAsset, EntitySoundChannels soundChannel, int soundChannelIndex, SoundParams soundParams)
		{
			if (isMuted)
				return;

			if (!HasChannels)
				CreateChannels();

			if (TryGetChannelSource(soundChannel, soundChannelIndex, out SoundSource soundSource))
				soundSource.Play(soundAsset, soundParams);
		}
		/// <summary>
		/// Plays directly on the given source, with no channel lookup, dictionary build or priority
		/// check. PlayChannelAction uses this path.
		/// </summary>
		public void PlaySound(SoundAsset soundAsset, SoundSource channelSource, GameObject instigator)
		{
			if (isMuted)
				return;

			channelSource.Play(soundAsset, instigator);
		}

		#endregion

		/// <summary>
		/// An asset takes precedence over a cue id. With neither one set, nothing plays.
		/// </summary>
		public void PlaySoundEvent(SoundAssetEvent ev, SoundParams soundParams)
		{
			if (ev.SoundAsset)
			{
				PlaySound(ev.SoundAsset, ev.SoundChannel, soundParams);
			}
			else if (!string.IsNullOrEmpty(ev.SoundCueId))
			{
				PlaySoundCue(ev.SoundCueId, ev.SoundChannel, soundParams);
			}
		}


		#region stop and mute

		/// <summary>
		/// This method and the mute, unmute, reset and stop overloads below that take only a
		/// channel act on index 0 of that channel.
		/// </summary>
		public void MuteChannel(EntitySoundChannels soundChannel)
		{
			if (!HasChannels)
				CreateChannels();

			if (TryGetChannelSource(soundChannel, out SoundSource soundSource))
				soundSource.Mute();
		}
		public void MuteChannel(EntitySoundChannels soundChannel, float duration)
		{
			if (!HasChannels)
				CreateChannels();

			if (TryGetChannelSource(soundChannel, out SoundSource soundSource))
				soundSource.Mute(duration);
		}
		public void UnmuteChannel(EntitySoundChannels soundChannel)
		{
			if (!HasChannels)
				CreateChannels();

			if (TryGetChannelSource(soundChannel, out SoundSource soundSource))
				soundSource.SetMute(false);
		}
		/// <summary>
		/// Clears the mute as well as stopping, so the next play on this channel is audible.
		/// </summary>
		public void ResetChannel(EntitySoundChannels soundChannel)
		{
			if (!HasChannels)
				CreateChannels();

			if (TryGetChannelSource(soundChannel, out SoundSource soundSource))
			{
				soundSource.SetMute(false);
				soundSource.Stop(true);
			}
		}
		public void StopChannel(EntitySoundChannelKey soundChannelKey)
		{
			if (!HasChannels)
				CreateChannels();

			if (TryGetChannelSource(soundChannelKey, out SoundSource soundSource))
				soundSource.Stop();
		}
		public void StopChannel(EntitySoundChannels soundChannel)
		{
			if (!HasChannels)
				CreateChannels();

			if (TryGetChannelSource(soundChannel, out SoundSource soundSource))
				soundSource.Stop();
		}

		public void StopChannel(EntitySoundChannels soundChannel, float fadeTimer)
		{
			if (!HasChannels)
				CreateChannels();

			if (TryGetChannelSource(soundChannel, out SoundSource soundSource))
				soundSource.Stop(fadeTimer);
		}
		/// <summary>
		/// The only stop overload with a fade that also selects a channel index.
		/// </summary>
		public void StopChannel(EntitySoundChannels soundChannel, int soundChannelIndex, float fadeTimer)
		{
			if (!HasChannels)
				CreateChannels();

			if (TryGetChannelSource(soundChannel, soundChannelIndex, out SoundSource soundSource))
				soundSource.Stop(fadeTimer);
		}
		/// <summary>
		/// Iterates the serialized array, so channels added only from the model are not stopped. It
		/// does nothing while HasChannels is false.
		/// </summary>
		public void StopChannels()
		{
			if (HasChannels)
			{
				for (int i = 0; i < ChannelCount; i++)
				{
					channels[i].Stop();
				}
			}
		}
		/// <summary>
		/// Muting stops the serialized channels and blocks new plays. Unmuting only clears the flag
		/// and restarts nothing. Cues queued while muted still reach their turn, but the play call
		/// returns early and they are dequeued unheard.
		/// </summary>
		public void SetMuted(bool muted)
		{
			isMuted = muted;
			if (isMuted)
				StopChannels();
		}

		/// <summary>
		/// Only sources in the serialized array are rerouted, so model-added channels keep their
		/// mixer group.
		/// </summary>
		public void SetAudioGroupMixer(AudioMixerGroup mixerGroup)
		{
			if (HasChannels)
			{
				for (int i = 0; i < ChannelCount; i++)
				{
					// A serialized channel with no SoundSource is skipped, as in CreateChannels.
					if (channels[i].SoundSource)
						channels[i].SoundSource.SetOutputMixerGroup(mixerGroup);
				}
			}
		}

		#endregion

		#region SoundCue queue

		/// <summary>
		/// Queues the cue for index 0 of the channel.
		/// </summary>
		public void AddToSoundQueue(EntitySoundCue soundCue, EntitySoundChannels soundChannel, float delay, GameObject instigator)
		{
			AddToSoundQueue(soundCue, soundChannel, 0, delay, instigator);
		}

		/// <summary>
		/// Each call adds a new entry and wakes the component so that OnUpdate drains the queue.
		/// The delay is counted down with OnUpdate's deltaTime.
		/// </summary>
		public void AddToSoundQueue(EntitySoundCue soundCue, EntitySoundChannels soundChannel, int soundChannelIndex, float delay, GameObject instigator)
		{
			if (!HasSoundQueue)
				CreateSoundQueue();

			EntitySoundCueData cueData = new EntitySoundCueData();
			cueData.cue = soundCue;
			cueData.channel = soundChannel;
			cueData.channelIndex = soundChannelIndex;
			cueData.delay = delay;
			cueData.instigator = instigator;
			soundCueQueue.Enqueue(cueData);
			SoundCueQueueCount++;
			Wake();
		}

		/// <summary>
		/// Handles one cue at a time. The head is peeked, waits while its channel is playing,
		/// counts down its delay only on silent frames, and is played and dequeued on the first
		/// silent frame after the delay reaches zero or below. For example, a delay of 0.5 with 0.2
		/// frames goes to 0.3, 0.1 and -0.1, and the cue plays on the fourth silent frame. At most
		/// one cue starts per frame.
		/// </summary>
		protected void UpdateSoundCueQueue(float deltaTime)
		{
			if (SoundCueQueueCount > 0 && !HasNextSoundCue)
			{
				nextSoundCue = soundCueQueue.Peek();
				HasNextSoundCue = true;
			}

			if (HasNextSoundCue && !IsChannelPlaying(nextSoundCue.channel))
			{
				if (nextSoundCue.delay > 0f)
				{
					nextSoundCue.delay -= deltaTime;
				}
				else
				{
					PlaySoundCue(nextSoundCue.cue, nextSoundCue.channel, nextSoundCue.channelIndex, nextSoundCue.instigator);
					soundCueQueue.Dequeue();
					SoundCueQueueCount--;
					HasNextSoundCue = false;
				}
			}
		}

		/// <summary>
		/// Drops every pending cue, including one mid-countdown, and forces sleep. Sounds already
		/// playing continue, and the next AddToSoundQueue wakes the component again.
		/// </summary>
		public void ClearSoundQueue()
		{
			if (!HasSoundQueue)
				return;

			soundCueQueue.Clear();
			HasNextSoundCue = false;
			SoundCueQueueCount = 0;
			SetSleeping(true);
		}

		#endregion

		#region damage sound logic

		/// <summary>
		/// Some sound related to damage have a variant defined on the damage table.
		/// This is where we can play those sounds.
		/// </summary>
		/// <param name="damageEvent"></param>
		public virtual bool TryPlayDamageSound(DamageEventInfo damageEvent) { return false; }

		#endregion
	}
}
