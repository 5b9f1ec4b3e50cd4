// Stand-in for UnityEngine.AnimationCurve, Keyframe, WrapMode, Gradient, GradientColorKey, GradientAlphaKey (Unity engine).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8, Clamp = 1 }

    [Serializable]
    public partial struct Keyframe
    {
        /// <summary>
        /// Keyframe weights and weighted mode are not modelled here. Every segment is evaluated as
        /// an unweighted Hermite curve, which Unity does only for keys whose weighted mode is off.
        /// </summary>
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
    }

    [Serializable]
    public partial class AnimationCurve : IEquatable<AnimationCurve>
    {
        [SerializeField] private List<Keyframe> m_Keys = new List<Keyframe>();
        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;
        public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;
        public Keyframe[] keys
        {
            get => m_Keys.ToArray();
            set { m_Keys = new List<Keyframe>(value ?? Array.Empty<Keyframe>()); m_Keys.Sort((a, b) => a.time.CompareTo(b.time)); }
        }
        public int length => m_Keys.Count;
        public Keyframe this[int index] => m_Keys[index];

        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));
        public int AddKey(Keyframe key)
        {
            for (int i = 0; i < m_Keys.Count; i++) if (m_Keys[i].time == key.time) return -1;
            int idx = 0;
            while (idx < m_Keys.Count && m_Keys[idx].time < key.time) idx++;
            m_Keys.Insert(idx, key);
            return idx;
        }
        public void RemoveKey(int index) => m_Keys.RemoveAt(index);
        public float Evaluate(float time)
        {
            int n = m_Keys.Count;
            if (n == 0) return 0f;
            if (n == 1) return m_Keys[0].value;
            float start = m_Keys[0].time, end = m_Keys[n - 1].time, len = end - start;
            if (time < start) time = Wrap(time, start, len, preWrapMode, true);
            else if (time > end) time = Wrap(time, start, len, postWrapMode, false);
            if (time <= start) return m_Keys[0].value;
            if (time >= end) return m_Keys[n - 1].value;
            int i = 0;
            while (i < n - 2 && time >= m_Keys[i + 1].time) i++;
            Keyframe a = m_Keys[i], b = m_Keys[i + 1];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value; // stepped
            float t = (time - a.time) / dt;
            float t2 = t * t, t3 = t2 * t;
            float h00 = 2f * t3 - 3f * t2 + 1f, h10 = t3 - 2f * t2 + t, h01 = -2f * t3 + 3f * t2, h11 = t3 - t2;
            return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
        }

        private static float Wrap(float time, float start, float len, WrapMode mode, bool before)
        {
            if (len <= 0f) return start;
            switch (mode)
            {
                case WrapMode.Loop: return start + Mathf.Repeat(time - start, len);
                case WrapMode.PingPong: return start + Mathf.PingPong(time - start, len);
                default: return before ? start : start + len;
            }
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0f));
        }
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }
        public void CopyFrom(AnimationCurve other) { m_Keys = new List<Keyframe>(other.m_Keys); preWrapMode = other.preWrapMode; postWrapMode = other.postWrapMode; }

        public bool Equals(AnimationCurve other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            if (m_Keys.Count != other.m_Keys.Count) return false;
            for (int i = 0; i < m_Keys.Count; i++) if (!m_Keys[i].Equals(other.m_Keys[i])) return false;
            return true;
        }
        public override bool Equals(object obj) => obj is AnimationCurve c && Equals(c);
        public override int GetHashCode() => m_Keys.Count;
    }

    [Serializable]
    public partial struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }
    [Serializable]
    public partial struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public partial class Gradient : IEquatable<Gradient>
    {
        [SerializeField] private GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        [SerializeField] private GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])m_ColorKeys.Clone(); set => m_ColorKeys = Sorted(value); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])m_AlphaKeys.Clone(); set => m_AlphaKeys = Sorted(value); }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }

        private static GradientColorKey[] Sorted(GradientColorKey[] keys)
        {
            var arr = (GradientColorKey[])(keys ?? Array.Empty<GradientColorKey>()).Clone();
            Array.Sort(arr, (a, b) => a.time.CompareTo(b.time));
            return arr;
        }
        private static GradientAlphaKey[] Sorted(GradientAlphaKey[] keys)
        {
            var arr = (GradientAlphaKey[])(keys ?? Array.Empty<GradientAlphaKey>()).Clone();
            Array.Sort(arr, (a, b) => a.time.CompareTo(b.time));
            return arr;
        }

        /// <summary>
        /// Only blended interpolation is modelled here. Unity's Fixed gradient mode, which steps
        /// from key to key, has no counterpart.
        /// </summary>
        public Color Evaluate(float time)
        {
            time = Mathf.Clamp01(time);
            Color c = Color.white;
            if (m_ColorKeys.Length > 0)
            {
                int i = 0;
                while (i < m_ColorKeys.Length - 1 && m_ColorKeys[i + 1].time <= time) i++;
                GradientColorKey a = m_ColorKeys[i];
                if (time <= m_ColorKeys[0].time) c = m_ColorKeys[0].color;
                else if (i == m_ColorKeys.Length - 1) c = a.color;
                else
                {
                    GradientColorKey b = m_ColorKeys[i + 1];
                    c = Color.LerpUnclamped(a.color, b.color, (time - a.time) / Math.Max(1e-6f, b.time - a.time));
                }
            }
            float alpha = 1f;
            if (m_AlphaKeys.Length > 0)
            {
                int i = 0;
                while (i < m_AlphaKeys.Length - 1 && m_AlphaKeys[i + 1].time <= time) i++;
                GradientAlphaKey a = m_AlphaKeys[i];
                if (time <= m_AlphaKeys[0].time) alpha = m_AlphaKeys[0].alpha;
                else if (i == m_AlphaKeys.Length - 1) alpha = a.alpha;
                else
                {
                    GradientAlphaKey b = m_AlphaKeys[i + 1];
                    alpha = Mathf.LerpUnclamped(a.alpha, b.alpha, (time - a.time) / Math.Max(1e-6f, b.time - a.time));
                }
            }
            c.a = alpha;
            return c;
        }

        public bool Equals(Gradient other) => other != null
            && ((IStructuralEquatable)m_ColorKeys).Equals(other.m_ColorKeys, EqualityComparer<GradientColorKey>.Default)
            && ((IStructuralEquatable)m_AlphaKeys).Equals(other.m_AlphaKeys, EqualityComparer<GradientAlphaKey>.Default);
        public override bool Equals(object obj) => obj is Gradient g && Equals(g);
        public override int GetHashCode() => m_ColorKeys.Length * 31 + m_AlphaKeys.Length;
    }
}
