// Stand-in for UnityEngine.Animator, RuntimeAnimatorController, AnimatorOverrideController, AnimatorControllerParameter, AnimatorClipInfo, AnimatorCullingMode and AvatarMask (Unity engine).
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine.Playables;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    public partial class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public int nameHash => Animator.StringToHash(name);
    }

    public partial struct AnimatorClipInfo
    {
        private readonly AnimationClip m_Clip;
        private readonly float m_Weight;
        internal AnimatorClipInfo(AnimationClip clip, float weight) { m_Clip = clip; m_Weight = weight; }
        public AnimationClip clip => m_Clip;
        public float weight => m_Weight;
    }

    /// <summary>A controller asset: the clips it uses and the parameters it declares.
    /// Unity builds these in the editor; the host makes them with the stand-in constructor.</summary>
    public partial class RuntimeAnimatorController : Object
    {
        internal AnimationClip[] m_Clips = new AnimationClip[0];
        internal AnimatorControllerParameter[] m_Parameters = new AnimatorControllerParameter[0];

        protected RuntimeAnimatorController() { }
        /// <summary>Stand-in constructor for the host: the controller's clips and declared parameters.</summary>
        public RuntimeAnimatorController(AnimationClip[] clips, params AnimatorControllerParameter[] parameters)
        {
            m_Clips = clips ?? new AnimationClip[0];
            m_Parameters = parameters ?? new AnimatorControllerParameter[0];
        }

        public virtual AnimationClip[] animationClips => (AnimationClip[])m_Clips.Clone();
        internal virtual AnimatorControllerParameter[] Parameters => m_Parameters;

        internal AnimationClip FindClip(int stateHash)
        {
            foreach (AnimationClip c in animationClips)
                if (c != null && Animator.StringToHash(c.name) == stateHash) return c;
            return null;
        }
    }

    /// <summary>Swaps clips of a base controller by the original clip's name.</summary>
    public partial class AnimatorOverrideController : RuntimeAnimatorController
    {
        [NonSerialized] private Dictionary<AnimationClip, AnimationClip> m_Overrides = new Dictionary<AnimationClip, AnimationClip>();

        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        private AnimationClip[] BaseClips => runtimeAnimatorController != null ? runtimeAnimatorController.animationClips : new AnimationClip[0];
        private Dictionary<AnimationClip, AnimationClip> Map => m_Overrides ??= new Dictionary<AnimationClip, AnimationClip>();

        /// <summary>The clip standing in for the base controller's clip of that name (null when none does).</summary>
        public AnimationClip this[string name]
        {
            get { AnimationClip orig = Array.Find(BaseClips, c => c != null && c.name == name); return orig != null && Map.TryGetValue(orig, out AnimationClip o) ? o : null; }
            set
            {
                AnimationClip orig = Array.Find(BaseClips, c => c != null && c.name == name);
                if (orig == null) return;
                if (value == null) Map.Remove(orig); else Map[orig] = value;
            }
        }

        /// <summary>The base controller's clips with the overrides in their places.</summary>
        public override AnimationClip[] animationClips
        {
            get
            {
                AnimationClip[] clips = BaseClips;
                for (int i = 0; i < clips.Length; i++) if (clips[i] != null && Map.TryGetValue(clips[i], out AnimationClip o)) clips[i] = o;
                return clips;
            }
        }
        internal override AnimatorControllerParameter[] Parameters => runtimeAnimatorController != null ? runtimeAnimatorController.Parameters : m_Parameters;
    }

    public sealed partial class AvatarMask : Object
    {
        public AvatarMask() { }
    }

    /// <summary>Holds parameters and, per layer, the state last played and how far it has run; its own state
    /// machine is not modelled. Time advances each frame while enabled (and on Update(dt)).</summary>
    public partial class Animator : Behaviour
    {
        private static readonly List<Animator> s_All = new List<Animator>();

        private sealed class LayerState
        {
            public int stateHash;
            public float normalizedTime;
            public float weight;
        }

        [NonSerialized] private Dictionary<int, float> m_Floats = new Dictionary<int, float>();
        [NonSerialized] private Dictionary<int, int> m_Ints = new Dictionary<int, int>();
        [NonSerialized] private Dictionary<int, bool> m_Bools = new Dictionary<int, bool>();
        [NonSerialized] private HashSet<int> m_Triggers = new HashSet<int>();
        [NonSerialized] private List<LayerState> m_Layers = new List<LayerState>();

        static Animator() { EngineLoop.AfterUpdate += TickAll; }
        public Animator() { lock (s_All) s_All.Add(this); }
        internal override void OnComponentDestroying() { lock (s_All) s_All.Remove(this); base.OnComponentDestroying(); }

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.AlwaysAnimate;
        /// <summary>
        /// Never read here: the layer states and parameters stay as they are across disable,
        /// whereas Unity resets the animator's state on disable when this is false.
        /// </summary>
        public bool keepAnimatorStateOnDisable { get; set; }
        internal PlayableGraph playableGraph { get; set; }

        // ---- hashes ----
        private static readonly uint[] s_Crc = MakeCrcTable();
        private static uint[] MakeCrcTable()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[n] = c; }
            return t;
        }
        /// <summary>CRC-32 of the UTF-8 name: the same id for the same name, always.</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? "")) crc = s_Crc[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return (int)(crc ^ 0xFFFFFFFFu);
        }

        // ---- parameters ----
        private AnimatorControllerParameter[] Declared => runtimeAnimatorController != null ? runtimeAnimatorController.Parameters : new AnimatorControllerParameter[0];
        public int parameterCount => Declared.Length;
        public AnimatorControllerParameter GetParameter(int index)
        {
            AnimatorControllerParameter[] p = Declared;
            if (index < 0 || index >= p.Length) throw new IndexOutOfRangeException("Index must be between 0 and " + p.Length);
            return p[index];
        }

        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        /// <summary>
        /// Any id is stored, whether the controller declares it or not, whereas Unity keeps only
        /// declared parameters and logs a warning for an unknown name or id.
        /// </summary>
        public void SetFloat(int id, float value) => m_Floats[id] = value;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        /// <summary>
        /// An id that was never set gives 0 with no warning, where Unity logs that the parameter
        /// does not exist.
        /// </summary>
        public float GetFloat(int id) => m_Floats.TryGetValue(id, out float v) ? v : 0f;

        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);
        public void SetInteger(int id, int value) => m_Ints[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => m_Ints.TryGetValue(id, out int v) ? v : 0;

        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) => m_Bools[id] = value;

        /// <summary>A trigger stays set until reset (the state machine that would consume it is not modelled), except that a
        /// trigger named as one of the controller's clips enters that clip's state from its start, as an Any State
        /// transition on the trigger would.</summary>
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        public void SetTrigger(int id)
        {
            if (StateClip(id) != null) Play(id, 0, 0f);
            else m_Triggers.Add(id);
        }
        public void ResetTrigger(string name) => ResetTrigger(StringToHash(name));
        public void ResetTrigger(int id) => m_Triggers.Remove(id);
        internal bool IsTriggerSet(int id) => m_Triggers.Contains(id);

        // ---- layers and states ----
        private LayerState Layer(int index)
        {
            // A negative layer, including the -1 the shorter Play overloads pass, always means
            // layer 0 here, whereas Unity's -1 plays the first state of that name found on any
            // layer.
            if (index < 0) index = 0;
            while (m_Layers.Count <= index) m_Layers.Add(new LayerState { weight = m_Layers.Count == 0 ? 1f : 0f });
            return m_Layers[index];
        }
        public void SetLayerWeight(int layerIndex, float weight) => Layer(layerIndex).weight = weight;

        public void Play(string stateName) => Play(StringToHash(stateName), -1, float.NegativeInfinity);
        public void Play(string stateName, int layer) => Play(StringToHash(stateName), layer, float.NegativeInfinity);
        public void Play(string stateName, int layer, float normalizedTime) => Play(StringToHash(stateName), layer, normalizedTime);
        public void Play(int stateNameHash) => Play(stateNameHash, -1, float.NegativeInfinity);
        public void Play(int stateNameHash, int layer) => Play(stateNameHash, layer, float.NegativeInfinity);
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            LayerState s = Layer(layer);
            bool same = s.stateHash == stateNameHash;
            s.stateHash = stateNameHash;
            s.normalizedTime = float.IsNegativeInfinity(normalizedTime) ? (same ? s.normalizedTime : 0f) : normalizedTime;
        }
        public void PlayInFixedTime(string stateName) => PlayInFixedTime(StringToHash(stateName), -1, float.NegativeInfinity);
        public void PlayInFixedTime(int stateNameHash) => PlayInFixedTime(stateNameHash, -1, float.NegativeInfinity);
        public void PlayInFixedTime(int stateNameHash, int layer) => PlayInFixedTime(stateNameHash, layer, float.NegativeInfinity);
        public void PlayInFixedTime(int stateNameHash, int layer, float fixedTime)
        {
            float length = StateLength(stateNameHash);
            Play(stateNameHash, layer, float.IsNegativeInfinity(fixedTime) ? fixedTime : fixedTime / length);
        }

        private AnimationClip StateClip(int stateHash) => runtimeAnimatorController != null ? runtimeAnimatorController.FindClip(stateHash) : null;
        /// <summary>The state's clip length when a controller clip carries the state's name; 1 s otherwise.</summary>
        private float StateLength(int stateHash)
        {
            AnimationClip c = StateClip(stateHash);
            return c != null && c.length > 0f ? c.length : 1f;
        }

        public void GetCurrentAnimatorClipInfo(int layerIndex, List<AnimatorClipInfo> clips)
        {
            clips.Clear();
            AnimationClip c = StateClip(Layer(layerIndex).stateHash);
            // The weight is always 1 here, whereas Unity reports each clip's blend weight within
            // the state and transition.
            if (c != null) clips.Add(new AnimatorClipInfo(c, 1f));
        }
        /// <summary>No transitions run here, so there is never a next state.</summary>
        public void GetNextAnimatorClipInfo(int layerIndex, List<AnimatorClipInfo> clips) => clips.Clear();

        /// <summary>Advances every layer's state by deltaTime at the animator's speed, sending the events of the state's
        /// clip whose times it passed to the scripts on the Animator's object.</summary>
        public void Update(float deltaTime)
        {
            foreach (LayerState s in m_Layers)
                if (s.stateHash != 0)
                {
                    float before = s.normalizedTime;
                    s.normalizedTime += deltaTime * speed / StateLength(s.stateHash);
                    AnimationClip clip = StateClip(s.stateHash);
                    if (clip == null || s.weight <= 0f) continue;
                    float a = before * StateLength(s.stateHash), b = s.normalizedTime * StateLength(s.stateHash);
                    // Event times are compared with the unwrapped clip time, so after the first
                    // cycle no event fires again, unlike Unity, which fires a looping clip's
                    // events on every cycle.
                    foreach (AnimationEvent e in clip.EventsRaw)
                        if ((e.time > a || (a == 0f && e.time == 0f)) && e.time <= b) GraphData.Send(this, e.CopyFor(new AnimatorClipInfo(clip, s.weight)));
                }
        }


        private static void TickAll()
        {
            Animator[] all;
            lock (s_All) all = s_All.ToArray();
            foreach (Animator a in all)
            {
                // cullingMode is not checked, so every active and enabled animator advances each
                // frame, whereas Unity stops an animator set to CullCompletely while its renderers
                // are off screen.
                if (!IsAlive(a) || !a.isActiveAndEnabled) continue;
                a.Update(Time.deltaTime);
            }
        }
    }
}
