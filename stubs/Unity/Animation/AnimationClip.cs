// Stand-in for UnityEngine.AnimationClip, AnimationEvent and Motion (Unity engine).
using System;

namespace UnityEngine
{

    public partial class Motion : Object { }

    /// <summary>A clip's timing and events; its curves are not modelled. length is set by whoever makes the clip
    /// (Unity computes it from the curves).</summary>
    public sealed partial class AnimationClip : Motion
    {
        private AnimationEvent[] m_Events = new AnimationEvent[0];

        public AnimationClip() { }

        public float length { get; set; }
        public WrapMode wrapMode { get; set; }
        /// <summary>Events repeat each cycle when the clip loops.</summary>
        internal bool isLooping => wrapMode == WrapMode.Loop || wrapMode == WrapMode.PingPong;

        /// <summary>Events sorted by time; fired when the clip plays through an animation graph onto an Animator.</summary>
        public AnimationEvent[] events
        {
            get => (AnimationEvent[])m_Events.Clone();
            set { m_Events = value != null ? (AnimationEvent[])value.Clone() : new AnimationEvent[0]; Array.Sort(m_Events, (a, b) => a.time.CompareTo(b.time)); }
        }
        internal AnimationEvent[] EventsRaw => m_Events;
    }

    public sealed partial class AnimationEvent
    {
        public AnimationEvent() { }

        public string functionName { get; set; } = "";
        public string stringParameter { get; set; } = "";
        public float floatParameter { get; set; }
        public int intParameter { get; set; }
        public Object objectReferenceParameter { get; set; }
        public SendMessageOptions messageOptions { get; set; } = SendMessageOptions.RequireReceiver;
        public float time { get; set; }
        public AnimatorClipInfo animatorClipInfo { get; internal set; }

        internal AnimationEvent CopyFor(AnimatorClipInfo info) => new AnimationEvent
        {
            functionName = functionName, stringParameter = stringParameter, floatParameter = floatParameter, intParameter = intParameter,
            objectReferenceParameter = objectReferenceParameter, messageOptions = messageOptions, time = time, animatorClipInfo = info
        };
    }
}
