// Stand-in for UnityEngine.Animations (AnimationClipPlayable, AnimationMixerPlayable, AnimationLayerMixerPlayable, AnimationPlayableOutput, ParentConstraint, AimConstraint, ConstraintSource) (Unity engine).
using System;
using System.Collections.Generic;
using UnityEngine.Playables;

namespace UnityEngine.Animations
{
    public partial struct AnimationClipPlayable : IPlayable, IEquatable<AnimationClipPlayable>
    {
        private readonly PlayableHandle m_Handle;
        internal AnimationClipPlayable(PlayableHandle handle) { m_Handle = handle; }
        public PlayableHandle GetHandle() => m_Handle;

        /// <summary>Plays the clip; its duration is the clip's length.</summary>
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            PlayableNode n = graph.Data.AddNode(typeof(AnimationClipPlayable));
            n.clip = clip;
            if (clip != null && clip.length > 0f) n.duration = clip.length;
            return new AnimationClipPlayable(new PlayableHandle(n));
        }

        public AnimationClip GetAnimationClip() => m_Handle.Node.clip;

        public static implicit operator Playable(AnimationClipPlayable playable) => new Playable(playable.m_Handle);
        public static explicit operator AnimationClipPlayable(Playable playable)
        {
            PlayableHandle h = playable.GetHandle();
            if (h.IsValid() && h.GetPlayableType() != typeof(AnimationClipPlayable)) throw new InvalidCastException("Can't set handle: the playable is not an AnimationClipPlayable.");
            return new AnimationClipPlayable(h);
        }
        public bool Equals(AnimationClipPlayable other) => m_Handle == other.m_Handle;
        public override bool Equals(object obj) => obj is AnimationClipPlayable p && Equals(p);
        public override int GetHashCode() => m_Handle.GetHashCode();
    }

    public partial struct AnimationMixerPlayable : IPlayable, IEquatable<AnimationMixerPlayable>
    {
        private readonly PlayableHandle m_Handle;
        internal AnimationMixerPlayable(PlayableHandle handle) { m_Handle = handle; }
        public PlayableHandle GetHandle() => m_Handle;

        /// <summary>
        /// normalizeWeights is ignored, and input weights are kept as set. In Unity, passing true
        /// makes the mixer normalize its input weights.
        /// </summary>
        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0, bool normalizeWeights = false)
        {
            PlayableNode n = graph.Data.AddNode(typeof(AnimationMixerPlayable));
            for (int i = 0; i < inputCount; i++) { n.inputs.Add(null); n.weights.Add(0f); }
            return new AnimationMixerPlayable(new PlayableHandle(n));
        }

        public static implicit operator Playable(AnimationMixerPlayable playable) => new Playable(playable.m_Handle);
        public static explicit operator AnimationMixerPlayable(Playable playable)
        {
            PlayableHandle h = playable.GetHandle();
            if (h.IsValid() && h.GetPlayableType() != typeof(AnimationMixerPlayable)) throw new InvalidCastException("Can't set handle: the playable is not an AnimationMixerPlayable.");
            return new AnimationMixerPlayable(h);
        }
        public bool Equals(AnimationMixerPlayable other) => m_Handle == other.m_Handle;
        public override bool Equals(object obj) => obj is AnimationMixerPlayable p && Equals(p);
        public override int GetHashCode() => m_Handle.GetHashCode();
    }

    public partial struct AnimationLayerMixerPlayable : IPlayable, IEquatable<AnimationLayerMixerPlayable>
    {
        private readonly PlayableHandle m_Handle;
        internal AnimationLayerMixerPlayable(PlayableHandle handle) { m_Handle = handle; }
        public PlayableHandle GetHandle() => m_Handle;

        public static AnimationLayerMixerPlayable Create(PlayableGraph graph, int inputCount = 0)
        {
            PlayableNode n = graph.Data.AddNode(typeof(AnimationLayerMixerPlayable));
            for (int i = 0; i < inputCount; i++) { n.inputs.Add(null); n.weights.Add(0f); }
            return new AnimationLayerMixerPlayable(new PlayableHandle(n));
        }

        /// <summary>
        /// The additive flag and the layer masks are only stored and never read during evaluation,
        /// because no pose is blended here. Unity applies both when it blends the layers.
        /// </summary>
        public void SetLayerAdditive(uint layerIndex, bool value) => m_Handle.Node.layerAdditive[layerIndex] = value;
        public void SetLayerMaskFromAvatarMask(uint layerIndex, AvatarMask mask)
        {
            if (mask == null) throw new ArgumentNullException(nameof(mask));
            m_Handle.Node.layerMasks[layerIndex] = mask;
        }

        public static implicit operator Playable(AnimationLayerMixerPlayable playable) => new Playable(playable.m_Handle);
        public static explicit operator AnimationLayerMixerPlayable(Playable playable)
        {
            PlayableHandle h = playable.GetHandle();
            if (h.IsValid() && h.GetPlayableType() != typeof(AnimationLayerMixerPlayable)) throw new InvalidCastException("Can't set handle: the playable is not an AnimationLayerMixerPlayable.");
            return new AnimationLayerMixerPlayable(h);
        }
        public bool Equals(AnimationLayerMixerPlayable other) => m_Handle == other.m_Handle;
        public override bool Equals(object obj) => obj is AnimationLayerMixerPlayable p && Equals(p);
        public override int GetHashCode() => m_Handle.GetHashCode();
    }

    public partial struct AnimationPlayableOutput : IPlayableOutput
    {
        private readonly PlayableOutputHandle m_Handle;
        internal AnimationPlayableOutput(PlayableOutputHandle handle) { m_Handle = handle; }
        public PlayableOutputHandle GetHandle() => m_Handle;

        /// <summary>An output onto the animator: the graph's clip events reach its object's scripts.</summary>
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            OutputNode o = graph.AddOutput(typeof(AnimationPlayableOutput), name, target);
            if (target != null) target.playableGraph = graph;
            return new AnimationPlayableOutput(new PlayableOutputHandle(o));
        }

        public static implicit operator PlayableOutput(AnimationPlayableOutput output) => new PlayableOutput(output.m_Handle);
    }

    // ---------------------------------------------------------------- constraints (values held)
    public partial struct ConstraintSource
    {
        public Transform sourceTransform { get; set; }
        public float weight { get; set; }
    }

    /// <summary>Holds its sources and offsets; the constrained transform is not driven here.</summary>
    public abstract partial class ConstraintBase : Behaviour
    {
        private List<ConstraintSource> m_Sources = new List<ConstraintSource>();

        public float weight { get; set; } = 1f;
        public bool constraintActive { get; set; }
        public int sourceCount => Sources.Count;
        private List<ConstraintSource> Sources => m_Sources ??= new List<ConstraintSource>();

        public int AddSource(ConstraintSource source) { Sources.Add(source); OnSourceAdded(); return Sources.Count - 1; }
        public ConstraintSource GetSource(int index) { CheckIndex(index); return Sources[index]; }
        public void SetSource(int index, ConstraintSource source) { CheckIndex(index); Sources[index] = source; }
        internal void CheckIndex(int index)
        {
            if (index < 0 || index >= Sources.Count) throw new ArgumentOutOfRangeException(nameof(index), "Constraint source index " + index + " is out of range");
        }
        internal virtual void OnSourceAdded() { }
    }

    public sealed partial class ParentConstraint : ConstraintBase
    {
        private List<Vector3> m_Translation = new List<Vector3>();

        private List<Vector3> T => m_Translation ??= new List<Vector3>();

        internal override void OnSourceAdded() { while (T.Count < sourceCount) T.Add(Vector3.zero); }

        public Vector3 GetTranslationOffset(int index) { CheckIndex(index); OnSourceAdded(); return T[index]; }
        public void SetTranslationOffset(int index, Vector3 value) { CheckIndex(index); OnSourceAdded(); T[index] = value; }
    }

    public sealed partial class AimConstraint : ConstraintBase
    {
        public Vector3 rotationOffset { get; set; }
    }
}
