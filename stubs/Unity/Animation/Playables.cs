// Stand-in for UnityEngine.Playables (PlayableGraph, Playable, PlayableHandle, PlayableOutput, ScriptPlayable<T>, PlayableBehaviour, FrameData, PlayableExtensions...) (Unity engine).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Playables
{
    public enum PlayState { Paused = 0, Playing = 1, Delayed = 2 }
    public enum DirectorUpdateMode { DSPClock = 0, GameTime = 1, UnscaledGameTime = 2, Manual = 3 }

    public interface IPlayable { PlayableHandle GetHandle(); }
    public interface IPlayableOutput { PlayableOutputHandle GetHandle(); }

    /// <summary>
    /// Only PrepareFrame is declared, so it is the only callback any behaviour receives here. Unity
    /// also calls OnPlayableCreate and OnPlayableDestroy, OnGraphStart and OnGraphStop,
    /// OnBehaviourPlay and OnBehaviourPause, and ProcessFrame.
    /// </summary>
    public interface IPlayableBehaviour
    {
        void PrepareFrame(Playable playable, FrameData info);
    }

    [Serializable]
    public abstract partial class PlayableBehaviour : IPlayableBehaviour
    {
        public PlayableBehaviour() { }
        /// <summary>Called each evaluation, before the playable's inputs, after its time has advanced.</summary>
        public virtual void PrepareFrame(Playable playable, FrameData info) { }
    }

    public partial struct FrameData
    {
        /// <summary>The graph's time step for this evaluation.</summary>
        public float deltaTime { get; internal set; }
        /// <summary>The playable's speed times its parents' speeds.</summary>
        public float effectiveSpeed { get; internal set; }
        /// <summary>The product of the input weights from the output down to the playable.</summary>
        internal float effectiveWeight { get; set; }
    }

    // ---------------------------------------------------------------- internal model
    internal sealed class PlayableNode
    {
        internal GraphData graph;
        internal bool destroyed;
        internal Type type;
        internal readonly List<PlayableNode> inputs = new List<PlayableNode>();
        internal readonly List<float> weights = new List<float>();
        /// <summary>
        /// Every node has exactly one output port, and nothing in this stub changes that count.
        /// Unity lets a playable's output count be set.
        /// </summary>
        internal PlayableNode[] outputs = new PlayableNode[1];
        internal double time, prevTime, duration = double.MaxValue, speed = 1.0;
        internal PlayState state = PlayState.Playing;
        internal bool done;
        internal IPlayableBehaviour behaviour;
        internal AnimationClip clip;
        internal readonly Dictionary<uint, bool> layerAdditive = new Dictionary<uint, bool>();
        internal readonly Dictionary<uint, AvatarMask> layerMasks = new Dictionary<uint, AvatarMask>();
        internal FrameData lastInfo;

        internal Playable AsPlayable => new Playable(new PlayableHandle(this));
        internal bool Valid => !destroyed && graph != null && !graph.destroyed;
    }

    internal sealed class OutputNode
    {
        internal GraphData graph;
        internal bool destroyed;
        internal string name;
        internal Type type;
        internal PlayableNode source;
        internal Object target;
        internal bool Valid => !destroyed && graph != null && !graph.destroyed;
    }

    internal sealed class GraphData
    {
        private static readonly List<GraphData> s_Live = new List<GraphData>();
        static GraphData() { EngineLoop.AfterUpdate += TickAll; }

        internal string name;
        internal bool destroyed, playing;
        internal DirectorUpdateMode updateMode = DirectorUpdateMode.GameTime;
        internal readonly List<PlayableNode> nodes = new List<PlayableNode>();
        internal readonly List<OutputNode> outputs = new List<OutputNode>();

        internal GraphData(string name) { this.name = name; lock (s_Live) s_Live.Add(this); }

        internal void Destroy()
        {
            if (destroyed) return;
            if (playing) Stop();
            foreach (PlayableNode n in nodes.ToArray()) DestroyNode(n);
            foreach (OutputNode o in outputs) o.destroyed = true;
            outputs.Clear();
            destroyed = true;
            lock (s_Live) s_Live.Remove(this);
        }

        internal PlayableNode AddNode(Type type)
        {
            var n = new PlayableNode { graph = this, type = type };
            nodes.Add(n);
            return n;
        }

        internal void DestroyNode(PlayableNode n)
        {
            if (n.destroyed) return;
            for (int i = 0; i < n.inputs.Count; i++) Disconnect(n, i);
            for (int p = 0; p < n.outputs.Length; p++)
            {
                PlayableNode dst = n.outputs[p];
                if (dst == null) continue;
                int idx = dst.inputs.IndexOf(n);
                if (idx >= 0) dst.inputs[idx] = null;
                n.outputs[p] = null;
            }
            foreach (OutputNode o in outputs) if (o.source == n) o.source = null;
            n.destroyed = true;
            nodes.Remove(n);
        }

        internal static void Disconnect(PlayableNode dst, int inputIndex)
        {
            if (inputIndex < 0 || inputIndex >= dst.inputs.Count) return;
            PlayableNode src = dst.inputs[inputIndex];
            dst.inputs[inputIndex] = null;
            if (src == null) return;
            for (int p = 0; p < src.outputs.Length; p++) if (src.outputs[p] == dst) { src.outputs[p] = null; break; }
        }

        internal static bool Connect(PlayableNode src, int srcPort, PlayableNode dst, int dstIndex)
        {
            if (src == null || dst == null || !src.Valid || !dst.Valid) { Debug.LogError("Connecting invalid input"); return false; }
            if (src.graph != dst.graph) { Debug.LogError("Cannot connect playables of different graphs"); return false; }
            if (srcPort < 0 || srcPort >= src.outputs.Length) { Debug.LogError("Connecting to an invalid output port"); return false; }
            if (src.outputs[srcPort] != null) { Debug.LogError("Cannot connect: the source output port is already connected"); return false; }
            if (dstIndex < 0) { Debug.LogError("Connecting to an invalid input port"); return false; }
            while (dst.inputs.Count <= dstIndex) { dst.inputs.Add(null); dst.weights.Add(0f); }
            if (dst.inputs[dstIndex] != null) { Debug.LogError("Cannot connect: the input port is already connected"); return false; }
            dst.inputs[dstIndex] = src;
            src.outputs[srcPort] = dst;
            return true;
        }

        internal void Play() { if (!destroyed) playing = true; }
        internal void Stop() => playing = false;

        /// <summary>One evaluation: each output's tree top-down — time advances by deltaTime times the effective
        /// speed for playing playables, then PrepareFrame runs — then clip events reach the Animator.</summary>
        internal void Evaluate(float deltaTime)
        {
            // Evaluation here only advances times, runs PrepareFrame and sends clip events. No
            // pose is computed or written to the Animator's object, unlike Unity, which applies
            // the clip's curves.
            if (destroyed) return;
            var order = new List<(PlayableNode node, OutputNode output)>();
            var seen = new HashSet<PlayableNode>();
            foreach (OutputNode o in outputs.ToArray())
                if (o.Valid && o.source != null && o.source.Valid) Prepare(o.source, o, 1f, 1f, false, deltaTime, seen, order);
            foreach (var (node, output) in order)
                if (node.Valid && node.clip != null && output.target is Animator animator && IsAlive(animator))
                    FireClipEvents(node, animator);
        }

        private static bool IsAlive(Object o) => o;

        private void Prepare(PlayableNode n, OutputNode output, float parentSpeed, float weight, bool parentPaused, float dt,
                             HashSet<PlayableNode> seen, List<(PlayableNode, OutputNode)> order)
        {
            if (!seen.Add(n)) return;
            float effSpeed = parentSpeed * (float)n.speed;
            bool playing = !parentPaused && n.state == PlayState.Playing;
            var info = new FrameData { deltaTime = dt, effectiveSpeed = effSpeed, effectiveWeight = weight };
            n.lastInfo = info;

            n.prevTime = n.time;
            if (playing)
            {
                n.time += dt * effSpeed;
                if (n.duration < double.MaxValue && n.time >= n.duration) n.done = true;
            }
            order.Add((n, output));
            n.behaviour?.PrepareFrame(n.AsPlayable, info);
            if (!n.Valid) return;

            for (int i = 0; i < n.inputs.Count; i++)
            {
                PlayableNode input = n.inputs[i];
                if (input == null || !input.Valid) continue;
                float w = weight * n.weights[i];
                Prepare(input, output, effSpeed, w, !playing, dt, seen, order);
            }
        }

        /// <summary>Sends the clip's events whose times the playable passed this evaluation (looping clips wrap)
        /// to the scripts on the Animator's object, as Unity does.</summary>
        private static void FireClipEvents(PlayableNode n, Animator animator)
        {
            AnimationEvent[] events = n.clip.EventsRaw;
            if (events.Length == 0 || n.lastInfo.effectiveWeight <= 0f) return;
            double a = n.prevTime, b = n.time;
            if (b <= a) return;
            double len = n.clip.length;
            var info = new AnimatorClipInfo(n.clip, n.lastInfo.effectiveWeight);
            if (n.clip.isLooping && len > 0.0)
            {
                long first = (long)Math.Floor(a / len), last = (long)Math.Floor(b / len);
                if (last - first > 100) first = last - 100;
                for (long c = first; c <= last; c++)
                    foreach (AnimationEvent e in events)
                    {
                        double t = c * len + e.time;
                        if ((t > a || (a == 0.0 && t == 0.0)) && t <= b) Send(animator, e.CopyFor(info));
                    }
            }
            else
            {
                foreach (AnimationEvent e in events)
                    if ((e.time > a || (a == 0.0 && e.time == 0f)) && e.time <= b) Send(animator, e.CopyFor(info));
            }
        }

        internal static void Send(Animator animator, AnimationEvent e)
        {
            if (animator.gameObject == null || string.IsNullOrEmpty(e.functionName)) return;
            bool received = false;
            foreach (MonoBehaviour mb in animator.gameObject.GetComponents<MonoBehaviour>())
            {
                if (!IsAlive(mb) || !mb.isActiveAndEnabled) continue;
                MethodInfo m = Messages.Find(mb.GetType(), e.functionName, 1);
                if (m == null) continue;
                ParameterInfo[] ps = m.GetParameters();
                object[] args = null;
                if (ps.Length == 1)
                {
                    Type t = ps[0].ParameterType;
                    if (t == typeof(AnimationEvent)) args = new object[] { e };
                    else if (t == typeof(float)) args = new object[] { e.floatParameter };
                    else if (t == typeof(int) || t.IsEnum) args = new object[] { t.IsEnum ? Enum.ToObject(t, e.intParameter) : e.intParameter };
                    else if (t == typeof(string)) args = new object[] { e.stringParameter };
                    else if (typeof(Object).IsAssignableFrom(t)) args = new object[] { e.objectReferenceParameter };
                    else continue;
                }
                received = true;
                try { m.Invoke(mb, BindingFlags.DoNotWrapExceptions, null, args, null); }
                catch (Exception ex) { Debug.LogException(ex, mb); }
            }
            if (!received && e.messageOptions == SendMessageOptions.RequireReceiver)
                Debug.LogError("'" + animator.gameObject.name + "' AnimationEvent '" + e.functionName + "' on animation '" + e.animatorClipInfo.clip?.name + "' has no receiver! Are you missing a component?");
        }

        private static void TickAll()
        {
            GraphData[] all;
            lock (s_Live) all = s_Live.ToArray();
            foreach (GraphData g in all)
            {
                if (g.destroyed || !g.playing || g.updateMode == DirectorUpdateMode.Manual) continue;
                // DSPClock graphs advance by Time.unscaledDeltaTime here, not by the audio DSP
                // clock that Unity uses for that mode.
                g.Evaluate(g.updateMode == DirectorUpdateMode.GameTime ? Time.deltaTime : Time.unscaledDeltaTime);
            }
        }
    }

    // ---------------------------------------------------------------- handles
    public partial struct PlayableHandle : IEquatable<PlayableHandle>
    {
        internal readonly PlayableNode m_Node;
        internal PlayableHandle(PlayableNode node) { m_Node = node; }

        public static PlayableHandle Null => default;
        public bool IsValid() => m_Node != null && m_Node.Valid;
        internal Type GetPlayableType() => m_Node?.type;

        internal PlayableNode Node
        {
            get
            {
                if (m_Node == null || !m_Node.Valid) throw new InvalidOperationException("This PlayableHandle is invalid. The playable may have been destroyed.");
                return m_Node;
            }
        }

        public bool Equals(PlayableHandle other) => ReferenceEquals(m_Node, other.m_Node);
        public override bool Equals(object obj) => obj is PlayableHandle h && Equals(h);
        public override int GetHashCode() => m_Node?.GetHashCode() ?? 0;
        public static bool operator ==(PlayableHandle x, PlayableHandle y) => x.Equals(y);
        public static bool operator !=(PlayableHandle x, PlayableHandle y) => !x.Equals(y);
    }

    public partial struct PlayableOutputHandle : IEquatable<PlayableOutputHandle>
    {
        internal readonly OutputNode m_Node;
        internal PlayableOutputHandle(OutputNode node) { m_Node = node; }
        public static PlayableOutputHandle Null => default;
        public bool IsValid() => m_Node != null && m_Node.Valid;
        internal OutputNode Node
        {
            get
            {
                if (m_Node == null || !m_Node.Valid) throw new InvalidOperationException("This PlayableOutput is invalid.");
                return m_Node;
            }
        }
        public bool Equals(PlayableOutputHandle other) => ReferenceEquals(m_Node, other.m_Node);
        public override bool Equals(object obj) => obj is PlayableOutputHandle h && Equals(h);
        public override int GetHashCode() => m_Node?.GetHashCode() ?? 0;
        public static bool operator ==(PlayableOutputHandle x, PlayableOutputHandle y) => x.Equals(y);
        public static bool operator !=(PlayableOutputHandle x, PlayableOutputHandle y) => !x.Equals(y);
    }

    public partial struct Playable : IPlayable, IEquatable<Playable>
    {
        private readonly PlayableHandle m_Handle;
        internal Playable(PlayableHandle handle) { m_Handle = handle; }

        public static Playable Null => default;
        public PlayableHandle GetHandle() => m_Handle;
        public Type GetPlayableType() => m_Handle.GetPlayableType();



        public bool Equals(Playable other) => m_Handle == other.m_Handle;
        public override bool Equals(object obj) => obj is Playable p && Equals(p);
        public override int GetHashCode() => m_Handle.GetHashCode();
    }

    public partial struct PlayableOutput : IPlayableOutput, IEquatable<PlayableOutput>
    {
        private readonly PlayableOutputHandle m_Handle;
        internal PlayableOutput(PlayableOutputHandle handle) { m_Handle = handle; }
        public static PlayableOutput Null => default;
        public PlayableOutputHandle GetHandle() => m_Handle;
        public bool Equals(PlayableOutput other) => m_Handle == other.m_Handle;
        public override bool Equals(object obj) => obj is PlayableOutput p && Equals(p);
        public override int GetHashCode() => m_Handle.GetHashCode();
    }

    /// <summary>A playable whose behaviour is a <typeparamref name="T"/> instance.</summary>
    public partial struct ScriptPlayable<T> : IPlayable, IEquatable<ScriptPlayable<T>> where T : class, IPlayableBehaviour, new()
    {
        private readonly PlayableHandle m_Handle;
        internal ScriptPlayable(PlayableHandle handle) { m_Handle = handle; }

        public static ScriptPlayable<T> Null => default;
        public PlayableHandle GetHandle() => m_Handle;

        public static ScriptPlayable<T> Create(PlayableGraph graph, int inputCount = 0)
        {
            PlayableNode n = graph.Data.AddNode(typeof(T));
            for (int i = 0; i < inputCount; i++) { n.inputs.Add(null); n.weights.Add(0f); }
            n.behaviour = new T();
            return new ScriptPlayable<T>(new PlayableHandle(n));
        }

        public T GetBehaviour() => m_Handle.IsValid() ? m_Handle.m_Node.behaviour as T : null;

        public static implicit operator Playable(ScriptPlayable<T> playable) => new Playable(playable.m_Handle);
        public static explicit operator ScriptPlayable<T>(Playable playable)
        {
            PlayableHandle h = playable.GetHandle();
            if (h.IsValid() && !typeof(T).IsAssignableFrom(h.GetPlayableType()))
                throw new InvalidCastException("Can't set handle: the playable is not an ScriptPlayable<" + typeof(T).Name + ">");
            return new ScriptPlayable<T>(h);
        }

        public bool Equals(ScriptPlayable<T> other) => m_Handle == other.m_Handle;
        public override bool Equals(object obj) => obj is ScriptPlayable<T> p && Equals(p);
        public override int GetHashCode() => m_Handle.GetHashCode();
    }

    // ---------------------------------------------------------------- graph
    public partial struct PlayableGraph
    {
        private readonly GraphData m_Data;
        internal PlayableGraph(GraphData data) { m_Data = data; }

        internal GraphData Data
        {
            get
            {
                if (m_Data == null || m_Data.destroyed) throw new InvalidOperationException("The PlayableGraph is invalid. It has either been destroyed or was never created.");
                return m_Data;
            }
        }

        public static PlayableGraph Create() => Create(null);
        public static PlayableGraph Create(string name) => new PlayableGraph(new GraphData(name));

        public bool IsValid() => m_Data != null && !m_Data.destroyed;
        public void Destroy() => Data.Destroy();
        public bool IsPlaying() => IsValid() && m_Data.playing;
        public void Play() => Data.Play();
        public void Stop() => Data.Stop();
        public void Evaluate(float deltaTime) => Data.Evaluate(deltaTime);
        public void SetTimeUpdateMode(DirectorUpdateMode value) => Data.updateMode = value;

        public void DestroyPlayable<U>(U playable) where U : struct, IPlayable
        {
            PlayableHandle h = playable.GetHandle();
            if (!h.IsValid()) throw new InvalidOperationException("Cannot destroy an invalid playable.");
            Data.DestroyNode(h.m_Node);
        }

        internal OutputNode AddOutput(Type type, string name, Object target)
        {
            var o = new OutputNode { graph = Data, type = type, name = name, target = target };
            Data.outputs.Add(o);
            return o;
        }
    }

    // ---------------------------------------------------------------- extensions
    public static partial class PlayableExtensions
    {
        private static PlayableNode N<U>(U p) where U : struct, IPlayable => p.GetHandle().Node;

        public static bool IsValid<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().IsValid();

        public static PlayState GetPlayState<U>(this U playable) where U : struct, IPlayable => N(playable).state;
        public static void Play<U>(this U playable) where U : struct, IPlayable => N(playable).state = PlayState.Playing;
        public static void Pause<U>(this U playable) where U : struct, IPlayable => N(playable).state = PlayState.Paused;

        public static void SetSpeed<U>(this U playable, double value) where U : struct, IPlayable => N(playable).speed = value;
        public static double GetSpeed<U>(this U playable) where U : struct, IPlayable => N(playable).speed;

        /// <summary>Sets the local time.</summary>
        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable => SetTime(N(playable), value);
        private static void SetTime(PlayableNode n, double value)
        {
            n.time = n.prevTime = value;
            n.done = n.duration < double.MaxValue && value >= n.duration;
        }
        public static double GetTime<U>(this U playable) where U : struct, IPlayable => N(playable).time;

        public static int GetInputCount<U>(this U playable) where U : struct, IPlayable => N(playable).inputs.Count;
        public static void SetInputCount<U>(this U playable, int value) where U : struct, IPlayable
        {
            PlayableNode n = N(playable);
            if (value < 0) value = 0;
            for (int i = n.inputs.Count - 1; i >= value; i--) { GraphData.Disconnect(n, i); n.inputs.RemoveAt(i); n.weights.RemoveAt(i); }
            while (n.inputs.Count < value) { n.inputs.Add(null); n.weights.Add(0f); }
        }
        public static int GetOutputCount<U>(this U playable) where U : struct, IPlayable => N(playable).outputs.Length;

        public static Playable GetInput<U>(this U playable, int inputPort) where U : struct, IPlayable
        {
            PlayableNode n = N(playable);
            if (inputPort < 0 || inputPort >= n.inputs.Count) return Playable.Null;
            PlayableNode i = n.inputs[inputPort];
            return i != null && i.Valid ? i.AsPlayable : Playable.Null;
        }
        public static Playable GetOutput<U>(this U playable, int outputPort) where U : struct, IPlayable
        {
            PlayableNode n = N(playable);
            if (outputPort < 0 || outputPort >= n.outputs.Length) return Playable.Null;
            PlayableNode o = n.outputs[outputPort];
            return o != null && o.Valid ? o.AsPlayable : Playable.Null;
        }

        public static void SetInputWeight<U>(this U playable, int inputIndex, float weight) where U : struct, IPlayable
        {
            PlayableNode n = N(playable);
            if (inputIndex < 0 || inputIndex >= n.weights.Count) throw new ArgumentOutOfRangeException(nameof(inputIndex), "Input index " + inputIndex + " is out of range (" + n.weights.Count + " inputs)");
            n.weights[inputIndex] = weight;
        }

        public static void ConnectInput<U, V>(this U playable, int inputIndex, V sourcePlayable, int sourceOutputIndex) where U : struct, IPlayable where V : struct, IPlayable
            => ConnectInput(playable, inputIndex, sourcePlayable, sourceOutputIndex, 0f);
        public static void ConnectInput<U, V>(this U playable, int inputIndex, V sourcePlayable, int sourceOutputIndex, float weight) where U : struct, IPlayable where V : struct, IPlayable
        {
            PlayableNode dst = N(playable);
            if (GraphData.Connect(sourcePlayable.GetHandle().m_Node, sourceOutputIndex, dst, inputIndex)) dst.weights[inputIndex] = weight;
        }
        public static void DisconnectInput<U>(this U playable, int inputPort) where U : struct, IPlayable => GraphData.Disconnect(N(playable), inputPort);

        /// <summary>Adds an input port and connects the source to it; returns the new port's index.</summary>
        public static int AddInput<U, V>(this U playable, V sourcePlayable, int sourceOutputIndex, float weight = 0f) where U : struct, IPlayable where V : struct, IPlayable
        {
            PlayableNode dst = N(playable);
            int index = dst.inputs.Count;
            dst.inputs.Add(null); dst.weights.Add(0f);
            if (GraphData.Connect(sourcePlayable.GetHandle().m_Node, sourceOutputIndex, dst, index)) dst.weights[index] = weight;
            return index;
        }
    }

    public static partial class PlayableOutputExtensions
    {
        public static void SetSourcePlayable<U, V>(this U output, V value) where U : struct, IPlayableOutput where V : struct, IPlayable
        {
            OutputNode o = output.GetHandle().Node;
            o.source = value.GetHandle().m_Node;
        }
    }
}
