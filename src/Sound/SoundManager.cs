/*
 * Keeps the game's sound state in static fields: channel volumes, a focus counter, the registered
 * listeners and a cache of ambient clips. SoundSources register through AddSoundSource, which
 * subscribes their handlers to the static events according to each source's flags, and later
 * focus, propagation, pause and pitch broadcasts reach them through those events. Listeners are
 * kept in a list guarded by a set of instance IDs and are queried per room by TryGetListeners.
 * Registration calls TryInitialize first, while the remove methods return early until the manager
 * has initialized.
 */
using Elnevel.AI;
using Elnevel.Players;
using Elnevel.World.Rooms;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace Elnevel.Sound
{
    public class SoundManager : GameBaseManager
	{
		#region Events

		/// <summary>
		/// Static, so subscriptions outlive any one manager instance; sources are attached in
		/// AddSoundSource.
		/// </summary>
		public static Action<SoundChannels> OnChannelUpdate;
		public static Action<bool> OnPropagationUpdate;
		public static Action<bool> OnPauseUpdate;
		public static Action<bool> OnFocusUpdate;
		public static Action<float> OnTimePitchUpdate;

		#endregion

		#region Core

        public SoundLibrary library;
		
		[Serializable]
		public class PropagationSettings
		{
            public LayerMask obstructLayer;
            public LayerMask blockerLayer;
            public LayerMask floorLayer;

            public bool enabled = true;
            public float distanceMax = 80.0f;
            public float heightMax = 25.0f;

            [Header("Pathing")]
            public bool createPaths = true;
            public float pathLengthMax = 45.0f;
            public float pathHeightOffset = 1.0f;
            public float floorCheckHeight = 15.0f;
        }
		
		[Serializable]
		public class MixerPresets
		{
			public AudioMixer master;
			public AudioMixerGroup sfx;
			public AudioMixerGroup occluded;
			public AudioMixerGroup muffled;
			public AudioMixerGroup underwater;
		}

		[Serializable]
		public class PathSettings
		{
			public bool enabled;
			public bool logPath;
			public AISoundType soundTypeMin = AISoundType.Major;
			public Color pathColor = Color.white;
		}

		public MixerPresets mixers;

        [SerializeField] private SoundPropagation propagation;

		/// <summary>
		/// Channel getters multiply these by masterVolume, for example SFX 0.5 with master 0.8
		/// reads 0.4.
		/// </summary>
		private static float masterVolume = 1;
		private static float sfxVolume = 1;
		private static float vocalVolume = 1;
		private static float ambienceVolume = 1;
		private static float musicVolume = 1;

		public bool IsFocused => focusCount > 0;
		public int FocusCount => focusCount;
		public int ListenerCount => listenerList.Count;

		public float MasterVolume
		{
			get { return masterVolume; }
			// Only the Master channel is announced here, not each channel whose reading depends on
			// it.
			set { masterVolume = value; OnChannelUpdate?.Invoke(SoundChannels.Master); }
		}

		public float SFXVolume
		{
			get { return sfxVolume * masterVolume; }
			set { sfxVolume = value; OnChannelUpdate?.Invoke(SoundChannels.SFX); }
		}

		public float VocalVolume
		{
			get { return vocalVolume * masterVolume; }
			set { vocalVolume = value; OnChannelUpdate?.Invoke(SoundChannels.Vocal); }
		}

		public float AmbienceVolume
		{
			get { return ambienceVolume * masterVolume; }
			set { ambienceVolume = value; OnChannelUpdate?.Invoke(SoundChannels.Ambience); }
		}

		public float MusicVolume
		{
			get { return musicVolume * masterVolume; }
			set { musicVolume = value; OnChannelUpdate?.Invoke(SoundChannels.Music); }
		}

		public SoundPropagation Propagation => propagation;
		/// <summary>
		/// Changed by source registration and removal, and gates the focus, propagation and pitch
		/// broadcasts.
		/// </summary>
		private static int SoundSourceCount	{ get; set; }
		/// <summary>
		/// Mirrors listenerList.Count after each change and bounds the loop in TryGetListeners.
		/// </summary>
		private static int SoundListenerCount { get; set; }

		public Transform SoundTransform => soundTransform;

        private static int focusCount = 0;

		private static Transform soundTransform;
		private static List<SoundListener> listenerList;
		/// <summary>
		/// Gives a constant-time duplicate check before a listener is appended to listenerList.
		/// </summary>
		private static HashSet<int> listenerIdHash;

		private static Dictionary<AmbientTracks, AudioClip> ambientTrackCache;
		private static Dictionary<MusicTracks, AudioClip> musicTrackCache;

		private static AudioMixerGroup fxMixer;
		private static AudioMixerGroup muffledMixer;
		private static AudioMixerGroup underwaterMixer;
		public static AudioMixerGroup UnderwaterMixer => underwaterMixer;

		private static SoundLibrary loadedLibrary;

		private static Players.PlayerEntity player => GameManager.Player;
		private static SoundManager Instance => GameManager.SoundManager;

		private void Awake()
		{
			if (!HasInitialized)
			{
				Initialize();
			}
		}
		
		protected override void OnInitialize()
		{
			// Read through GameManager.SoundManager rather than through this component.
			muffledMixer	= Instance.mixers.muffled;
			underwaterMixer	= Instance.mixers.underwater;

			Instance.propagation.Initialize();

			listenerList = new List<SoundListener>();
			listenerIdHash = new HashSet<int>();

			// Ambient tracks are looked up in the library by the track's name.
			loadedLibrary = Instance.library;
			ambientTrackCache = new Dictionary<AmbientTracks, AudioClip>();
			if (loadedLibrary)
			{
				Dictionary<string, SoundAsset> assets = loadedLibrary.LoadAssets();
				foreach (AmbientTracks track in Enum.GetValues(typeof(AmbientTracks)))
				{
					// Only the first clip of each asset is cached; a track whose name has no
					// asset, or whose asset has no clips, gets no entry and GetAmbientTrack
					// returns null for it.
					if (assets.TryGetValue(track.ToString(), out SoundAsset asset) && asset.ClipCount > 0)
					{
						ambientTrackCache[track] = asset.Clips[0];
					}
				}
			}
		}

		public override void OnSceneSetup()
		{
			TryInitialize();
			propagation.OnSceneSetup();

			// A new root object is made on each scene setup and replaces the static reference.
			soundTransform = new GameObject("Sounds").transform;

		}
		
		public void SetPause(bool pause)
		{
			OnPauseUpdate?.Invoke(pause);
		}

		public float GetChannelVolume(SoundChannels channel)
		{
			float channelVol;

			switch (channel)
			{
				case SoundChannels.SFX:		channelVol = sfxVolume; break;
				case SoundChannels.Vocal:	channelVol = vocalVolume; break;
				case SoundChannels.Ambience: channelVol = ambienceVolume; break;
				case SoundChannels.Music:	channelVol = musicVolume; break;

				// Master and any unlisted channel fall back to the SFX volume, so
				// GetChannelVolume(Master) returns sfxVolume times masterVolume.
				default: channelVol = sfxVolume; break;
			}

			return channelVol * masterVolume;
		}

		public static bool ComparePriority(int priorityA, int priorityB)
		{
			// True when A is numerically at most B, ties included, so priorities 2 and 2 compare
			// true both ways.
			return priorityA <= priorityB;
		}

		#endregion

		#region Options

		public void SetSpeakerMode(SoundSpeakerMode speakerMode)
		{
			AudioConfiguration config = AudioSettings.GetConfiguration();
			AudioSpeakerMode unityMode = GetAudioSpeakerMode(speakerMode);

			// AudioSettings.Reset reinitializes the audio output, so it is skipped when the mode
			// already matches.
			if (config.speakerMode != unityMode)
			{
				config.speakerMode = unityMode;
				AudioSettings.Reset(config);
			}
		}

		private AudioSpeakerMode GetAudioSpeakerMode(SoundSpeakerMode speakerMode)
		{
			switch (speakerMode)
			{
				case SoundSpeakerMode.Stereo: return AudioSpeakerMode.Stereo;
				case SoundSpeakerMode.Quad: return AudioSpeakerMode.Quad;
				case SoundSpeakerMode.Surround: return AudioSpeakerMode.Surround;
				case SoundSpeakerMode.Surround5point1: return AudioSpeakerMode.Mode5point1;
				case SoundSpeakerMode.Surround7point1: return AudioSpeakerMode.Mode7point1;
				
				// Unknown modes map to Stereo.
				default: return AudioSpeakerMode.Stereo;
			}
		}

		#endregion

		#region Sound Sources

		public static void AddSoundSource(SoundSource soundSource)
		{
			Instance.TryInitialize();

			OnChannelUpdate += soundSource.OnChannelUpdate;
			OnFocusUpdate += soundSource.OnFocusUpdate;

			// Subscriptions depend on the source's flags; RemoveSoundSource reads the same flags,
			// so they must not change between the two calls or a handler stays attached.
			if (soundSource.CanPropagate)
			{
				OnPropagationUpdate += soundSource.OnPropagateUpdate;
			}

			if (!soundSource.IgnoreGlobalPause)
			{
				OnPauseUpdate += soundSource.SetPause;
			}

			if (soundSource.ScalePitchWithTime)
			{
				OnTimePitchUpdate += soundSource.SetTimeScalePitch;
			}

			SoundSourceCount++;
		}

		public static void RemoveSoundSource(SoundSource soundSource)
		{
			// Before initialization nothing is unsubscribed and the counter is left as is.
			if (!Instance.HasInitialized)
			{
				return;
			}

			OnChannelUpdate -= soundSource.OnChannelUpdate;
			OnFocusUpdate -= soundSource.OnFocusUpdate;

			if (soundSource.CanPropagate)
			{
				OnPropagationUpdate -= soundSource.OnPropagateUpdate;
			}

			if (!soundSource.IgnoreGlobalPause)
			{
				OnPauseUpdate -= soundSource.SetPause;
			}

			if (soundSource.ScalePitchWithTime)
			{
				OnTimePitchUpdate -= soundSource.SetTimeScalePitch;
			}

			SoundSourceCount--;
		}

		public void AddFocusCount()
		{
			focusCount++;

			// Raises focus true on every increment while sources exist, not only on the first.
			if (focusCount > 0 && SoundSourceCount > 0)
			{
				OnFocusUpdate(true);
			}
		}

		public void RemoveFocusCount()
		{
			// The counter never goes below zero, and false is raised only when it reaches zero.
			if (focusCount > 0)
			{
				focusCount--;

				if (focusCount <= 0 && SoundSourceCount > 0)
				{
					OnFocusUpdate(false);
				}
			}
		}

		public void UpdatePropagation()
		{
			if (SoundSourceCount > 0)
			{
				// Only sources with CanPropagate are subscribed, so only they receive this.
				OnPropagationUpdate?.Invoke(true);
			}
		}

		public void SetSourceTimePitch(float pitch)
		{
			if (SoundSourceCount > 0)
			{
				OnTimePitchUpdate?.Invoke(pitch);
			}
		}

		#endregion

		#region Sound Events

		public static void LogSourceEvent(SoundSource source, SoundInfo soundInfo)
		{
			// Time is rounded to two decimals, and a missing owner prints as none.
			Console.Log($"Sound source event: '{soundInfo.source.name}' coming from '{(soundInfo.owner ? soundInfo.owner.name : "none")}' at time '{MathHelper.Round(Time.time, 2)}'.");
		}

		#endregion

		#region Sound Listeners

		public static int TryGetListeners(Room room, HashSet<SoundListener> listeners)
		{
			int totalFound = 0;
			// The caller's set is emptied first, so it holds only this call's matches.
			listeners.Clear();

			if (SoundListenerCount > 0)
			{
				for (int i = 0; i < SoundListenerCount; i++)
				{
					SoundListener listener = listenerList[i];

					// Reading Room may initialize a listener lazily and falls back to the global
					// room.
					if (listener.Room == room)
					{
						listeners.Add(listener);
						totalFound++;
					}
				}
			}

			return totalFound;
		}

		public static void AddSoundListener(SoundListener soundListener)
		{
			Instance.TryInitialize();

			int id = soundListener.GetInstanceID();

			// Re-adding a registered listener is ignored, so repeated registration cannot
			// duplicate it.
			if (!listenerIdHash.Contains(id))
			{
				listenerIdHash.Add(id);
				listenerList.Add(soundListener);
				SoundListenerCount = listenerList.Count;
			}
		}

		public static void RemoveSoundListener(SoundListener soundListener)
		{
			if (!Instance.HasInitialized)
			{
				return;
			}

			int id = soundListener.GetInstanceID();

			if (listenerIdHash.Contains(id))
			{
				listenerIdHash.Remove(id);
				// List.Remove searches linearly; the hash check avoids calling it for unregistered
				// listeners.
				listenerList.Remove(soundListener);
				SoundListenerCount = listenerList.Count;
			}
		}

		private static void LogListenerEvent(SoundListener listener, SoundInfo soundInfo)
		{
			Console.Log($"Sound listener event: '{soundInfo.source.name}' coming from '{(soundInfo.owner ? soundInfo.owner.name : "none")}' heard by '{(listener.Owner ? listener.Owner.name : "none")}' at volume '{soundInfo.volume}' at time '{MathHelper.Round(Time.time, 2)}'.");
		}

		#endregion

		#region Music

		public static AudioClip GetAmbientTrack(AmbientTracks track)
		{
			// None and any track without a cached clip both yield null.
			if (track == AmbientTracks.None)
			{
				return null;
			}

			AudioClip clip = null;
			ambientTrackCache.TryGetValue(track, out clip);

			if (clip != null)
			{
				return clip;
			}
			else
			{
				return null;
			}
		}

		#endregion
	}
}
