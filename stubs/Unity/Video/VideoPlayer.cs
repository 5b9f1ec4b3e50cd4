// Stand-in for UnityEngine.Video.VideoPlayer and VideoClip (Unity engine): nothing is shown, playback time is kept.
using System;
using System.Collections.Generic;

namespace UnityEngine.Video
{
    /// <summary>A clip's timing: frame count and rate, so its length. Made by the host with the stand-in constructor.</summary>
    public sealed partial class VideoClip : Object
    {
        private readonly ulong m_FrameCount;
        private readonly double m_FrameRate = 30.0;
        private readonly uint m_Width = 1920, m_Height = 1080;

        public VideoClip() { }
        /// <summary>Stand-in constructor for the host.</summary>
        public VideoClip(ulong frameCount, double frameRate, uint width, uint height)
        {
            m_FrameCount = frameCount; m_FrameRate = frameRate; m_Width = width; m_Height = height;
        }
        internal double length => m_FrameRate > 0.0 ? m_FrameCount / m_FrameRate : 0.0;
        internal uint width => m_Width;
        internal uint height => m_Height;
    }

    /// <summary>Plays through its clip's length (scaled game time), then raises loopPointReached and
    /// loops or stops. Prepare completes at the next frame.</summary>
    public sealed partial class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        private static readonly List<VideoPlayer> s_All = new List<VideoPlayer>();
        private bool m_Playing, m_Preparing, m_Prepared, m_WasActive;
        private double m_Time;
        private VideoClip m_Clip;
        private RenderTexture m_Texture;

        public event EventHandler loopPointReached;

        static VideoPlayer() { EngineLoop.AfterUpdate += TickAll; }
        public VideoPlayer() { lock (s_All) s_All.Add(this); }
        internal override void OnComponentDestroying() { lock (s_All) s_All.Remove(this); base.OnComponentDestroying(); }

        public VideoClip clip { get => m_Clip; set { if (m_Clip != value) { m_Clip = value; Unprepare(); } } }
        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }

        public bool isPlaying => m_Playing && isActiveAndEnabled;
        public bool isPrepared => m_Prepared;

        private double Length => m_Clip != null ? m_Clip.length : 0.0;

        /// <summary>Where the frames would go once prepared: a texture of the clip's size.</summary>
        public Texture texture => m_Prepared ? m_Texture ??= new RenderTexture((int)(m_Clip?.width ?? 1920), (int)(m_Clip?.height ?? 1080), 0) { name = "VideoTexture" } : null;

        private void Unprepare() { m_Prepared = false; m_Preparing = false; m_Playing = false; m_Time = 0.0; }

        /// <summary>
        /// Nothing is decoded in this stub: the flag set here becomes isPrepared on the next active
        /// Tick, and no prepareCompleted event is raised, whereas Unity prepares the clip
        /// asynchronously and raises prepareCompleted when it is ready.
        /// </summary>
        public void Prepare() { if (!m_Prepared) m_Preparing = true; }
        public void Play()
        {
            if (!isActiveAndEnabled) return;
            if (!m_Prepared) m_Preparing = true;
            m_Playing = true;
        }
        public void Pause() { if (!m_Prepared) m_Preparing = true; m_Playing = false; }
        public void Stop() { m_Playing = false; m_Preparing = false; m_Prepared = false; m_Time = 0.0; }

        private static void TickAll()
        {
            VideoPlayer[] all;
            lock (s_All) all = s_All.ToArray();
            foreach (VideoPlayer v in all) if (IsAlive(v)) v.Tick(Time.deltaTime);
        }

        private void Tick(float dt)
        {
            bool active = isActiveAndEnabled;
            if (active != m_WasActive)
            {
                m_WasActive = active;
                if (active && playOnAwake && !m_Playing && m_Clip != null) Play();
                else if (!active) Stop();
            }
            if (!active) return;
            if (m_Preparing)
            {
                m_Preparing = false;
                if (m_Clip == null) { m_Playing = false; return; }
                m_Prepared = true;
                return;
            }
            if (!m_Playing || !m_Prepared) return;
            double len = Length;
            m_Time += dt;
            if (len > 0.0 && m_Time >= len)
            {
                if (isLooping) m_Time %= len;
                else { m_Time = len; m_Playing = false; }
                loopPointReached?.Invoke(this);
            }
        }
    }
}
