// Stand-in for UnityEngine.AudioSource, AudioClip, AudioListener, AudioSettings, AudioConfiguration, the audio enums and UnityEngine.Audio (AudioMixer, AudioMixerGroup) (Unity engine): nothing is heard, playback time is kept.
using System;
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public partial class AudioMixer : Object
    {
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
    }

    public partial class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    using UnityEngine.Audio;

    public enum AudioSpeakerMode { Mono = 1, Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6, Prologic = 7 }
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioSourceCurveType { CustomRolloff = 0, SpatialBlend = 1, ReverbZoneMix = 2, Spread = 3 }

    public partial struct AudioConfiguration
    {
        public AudioSpeakerMode speakerMode;
    }

    public static partial class AudioSettings
    {
        private static AudioConfiguration s_Config = new AudioConfiguration { speakerMode = AudioSpeakerMode.Stereo };

        public static AudioConfiguration GetConfiguration() => s_Config;
        /// <summary>Restarts the (silent) audio system with the configuration; playing sources stop, as in Unity.</summary>
        public static bool Reset(AudioConfiguration config)
        {
            s_Config = config;
            AudioSource.StopAll();
            return true;
        }
    }

    public sealed partial class AudioListener : Behaviour
    {
        /// <summary>Pauses every source.</summary>
        public static bool pause { get; set; }
    }

    /// <summary>A clip's shape (samples, channels, frequency) and so its length; no sample data is kept.</summary>
    public sealed partial class AudioClip : Object
    {
        private int m_Samples, m_Channels = 1, m_Frequency = 44100;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            // The stream flag is ignored.
            return new AudioClip { name = name, m_Samples = lengthSamples, m_Channels = channels, m_Frequency = frequency };
        }

        public float length => m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f;
        public int samples => m_Samples;
        public int channels => m_Channels;
        public int frequency => m_Frequency;
    }

    /// <summary>Keeps its settings and its playback position: playing lasts the clip's length at its pitch (in real
    /// time, as audio runs), looping wraps, pausing (its own or the listener's) holds the position.</summary>
    public partial class AudioSource : Behaviour
    {
        private static readonly List<AudioSource> s_All = new List<AudioSource>();

        private bool m_Playing, m_Paused, m_WasActive;
        private double m_Time, m_Delay;
        [NonSerialized] private Dictionary<AudioSourceCurveType, AnimationCurve> m_Curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();
        private float m_Volume = 1f, m_Pitch = 1f, m_SpatialBlend, m_Doppler = 1f;

        static AudioSource() { EngineLoop.AfterUpdate += TickAll; }
        public AudioSource() { lock (s_All) s_All.Add(this); }
        internal override void OnComponentDestroying() { lock (s_All) s_All.Remove(this); base.OnComponentDestroying(); }

        public AudioClip clip { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
        public float pitch { get => m_Pitch; set => m_Pitch = Mathf.Clamp(value, -3f, 3f); }
        public float spatialBlend { get => m_SpatialBlend; set => m_SpatialBlend = Mathf.Clamp01(value); }
        public float dopplerLevel { get => m_Doppler; set => m_Doppler = Mathf.Clamp(value, 0f, 5f); }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;

        private float Length => clip != null ? clip.length : 0f;

        /// <summary>The playback position in seconds; set it to seek (before Play too).</summary>
        public float time
        {
            get => (float)m_Time;
            set { m_Time = Math.Max(0.0, Length > 0f ? Math.Min(value, Length) : value); }
        }

        /// <summary>True from Play until the clip has played through (never while paused or disabled).</summary>
        public bool isPlaying => m_Playing && clip != null && !m_Paused && isActiveAndEnabled;

        public void Play() => Play(0.0);
        public void PlayDelayed(float delay) => Play(Math.Max(0f, delay));
        private void Play(double delay)
        {
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            if (m_Playing || (Length > 0f && m_Time >= Length)) m_Time = 0.0;
            m_Playing = clip != null;
            m_Paused = false;
            m_Delay = delay;
        }
        public void Stop()
        {
            m_Playing = false; m_Paused = false; m_Time = 0.0; m_Delay = 0.0;
        }
        public void Pause() { if (m_Playing) m_Paused = true; }
        public void UnPause() => m_Paused = false;

        /// <summary>
        /// The curve is only stored and nothing reads it; Unity applies it to the source's rolloff,
        /// spatial blend, reverb zone mix or spread.
        /// </summary>
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => m_Curves[type] = curve;

        internal static void StopAll()
        {
            AudioSource[] all;
            lock (s_All) all = s_All.ToArray();
            foreach (AudioSource s in all) if (IsAlive(s)) s.Stop();
        }

        private static void TickAll()
        {
            AudioSource[] all;
            lock (s_All) all = s_All.ToArray();
            float dt = Time.unscaledDeltaTime;
            foreach (AudioSource s in all) if (IsAlive(s)) s.Tick(dt);
        }

        private void Tick(float dt)
        {
            bool active = isActiveAndEnabled;
            if (active != m_WasActive)
            {
                m_WasActive = active;
                // Play on awake starts here, in the engine's after-update pass once the source has
                // become active, not at the moment the component is enabled as in Unity.
                if (active) { if (playOnAwake && clip != null && !m_Playing) Play(); }
                else { m_Playing = false; m_Paused = false; m_Time = 0.0; }
            }
            if (!active || m_Paused || AudioListener.pause || !m_Playing) return;

            // Position advances by the unscaled frame time times the absolute pitch, so a negative
            // pitch moves forward here, whereas Unity plays the clip backwards.
            double step = dt * Math.Abs(m_Pitch);
            if (clip == null) { m_Playing = false; return; }
            if (m_Delay > 0.0) { m_Delay -= dt; if (m_Delay > 0.0) return; step = -m_Delay * Math.Abs(m_Pitch); m_Delay = 0.0; }

            double len = clip.length;
            m_Time += step;
            if (m_Time >= len)
            {
                if (loop && len > 0.0) m_Time %= len;
                else { m_Playing = false; m_Time = 0.0; }
            }
        }
    }
}
