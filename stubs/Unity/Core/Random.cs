// Stand-in for UnityEngine.Random and LayerMask (Unity engine).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Random
    {
        [Serializable]
        public partial struct State { internal uint s0, s1, s2, s3; }

        private static State s_State = Seeded((int)DateTime.Now.Ticks);

        /// <summary>
        /// The seed is spread over the state with a splitmix-style mix. Unity's InitState fills its
        /// xorshift128 state with a different recurrence, so a seed passed to InitState here yields
        /// a different sequence from the one Unity would give.
        /// </summary>
        private static State Seeded(int seed)
        {
            // splitmix-style expansion of the seed into xorshift128 state
            uint x = (uint)seed;
            uint Next() { x += 0x9E3779B9u; uint z = x; z = (z ^ (z >> 16)) * 0x85EBCA6Bu; z = (z ^ (z >> 13)) * 0xC2B2AE35u; return z ^ (z >> 16); }
            var s = new State { s0 = Next(), s1 = Next(), s2 = Next(), s3 = Next() };
            if ((s.s0 | s.s1 | s.s2 | s.s3) == 0) s.s0 = 1;
            return s;
        }

        private static uint NextUInt()
        {
            uint t = s_State.s0 ^ (s_State.s0 << 11);
            s_State.s0 = s_State.s1; s_State.s1 = s_State.s2; s_State.s2 = s_State.s3;
            s_State.s3 = s_State.s3 ^ (s_State.s3 >> 19) ^ t ^ (t >> 8);
            return s_State.s3;
        }

        public static void InitState(int seed) { s_State = Seeded(seed); }
        [Obsolete] public static int seed { get => (int)s_State.s0; set => InitState(value); }
        public static State state { get => s_State; set => s_State = value; }

        /// <summary>A float in [0, 1], both ends included.</summary>
        public static float value => (NextUInt() & 0x7FFFFF) / (float)0x7FFFFF;

        /// <summary>A float in [min, max] (both included).</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        /// <summary>An int in [min, max) (max excluded); min when the range is empty.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            if (minInclusive > maxExclusive)
            {
                long span2 = (long)minInclusive - maxExclusive;
                return (int)(minInclusive - (long)(NextUInt() % (ulong)span2));
            }
            long span = (long)maxExclusive - minInclusive;
            return (int)(minInclusive + (long)(NextUInt() % (ulong)span));
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 d = onUnitSphere;
                return d * (float)Math.Pow(value, 1.0 / 3.0);
            }
        }
        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = value * 2f * Mathf.PI;
                float r = (float)Math.Sqrt(value);
                return new Vector2((float)Math.Cos(angle) * r, (float)Math.Sin(angle) * r);
            }
        }
        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f);
                float a = value * 2f * Mathf.PI;
                float r = (float)Math.Sqrt(Math.Max(0f, 1f - z * z));
                return new Vector3(r * (float)Math.Cos(a), r * (float)Math.Sin(a), z);
            }
        }
        public static Quaternion rotation
        {
            get
            {
                // uniform random rotation (Shoemake)
                float u1 = value, u2 = value * 2f * Mathf.PI, u3 = value * 2f * Mathf.PI;
                float a = (float)Math.Sqrt(1f - u1), b = (float)Math.Sqrt(u1);
                return new Quaternion(a * (float)Math.Sin(u2), a * (float)Math.Cos(u2), b * (float)Math.Sin(u3), b * (float)Math.Cos(u3));
            }
        }

        public static Color ColorHSV() => ColorHSV(0f, 1f, 0f, 1f, 0f, 1f, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax) => ColorHSV(hueMin, hueMax, 0f, 1f, 0f, 1f, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax) => ColorHSV(hueMin, hueMax, saturationMin, saturationMax, 0f, 1f, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax) => ColorHSV(hueMin, hueMax, saturationMin, saturationMax, valueMin, valueMax, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax, float alphaMin, float alphaMax)
        {
            Color c = Color.HSVToRGB(Mathf.Lerp(hueMin, hueMax, value), Mathf.Lerp(saturationMin, saturationMax, value), Mathf.Lerp(valueMin, valueMax, value), true);
            c.a = Mathf.Lerp(alphaMin, alphaMax, value);
            return c;
        }
    }

    [Serializable]
    public partial struct LayerMask
    {
        private int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        // The project's layer table (src/PhysicsLayers.cs LayerTypes; Unity's built-in names at 0-5).
        private static readonly string[] s_Names = BuildNames();
        private static string[] BuildNames()
        {
            string[] names = new string[32];
            // Layer names come only from this fixed table. Unity reads them from the project's tag
            // and layer settings, so names defined in a project's settings are not seen here.
            string[] table =
            {
                "Default", "TransparentFX", "Ignore Raycast", "IgnoreFlare", "Water", "UI", "Placement", "Fire", "Skybox",
                "Interactive", "AI", "World", "Occluder", "Platform", "Viewmodel", "LightFX", "Projectile", "Trigger",
                "Climbable", "Clipping", "PassThrough", "Player", "Hitbox", "Hurtbox", "Translucent", "PhysicsSmall",
                "PhysicsMedium", "PhysicsLarge", "WorldUI", "Room", "Door", "Submodel"
            };
            for (int i = 0; i < 32; i++) names[i] = i < table.Length ? table[i] : "";
            return names;
        }
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_Names[layer] : "";
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            for (int i = 0; i < 32; i++) if (s_Names[i] == layerName) return i;
            return -1;
        }
        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) throw new ArgumentNullException(nameof(layerNames));
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
        public override string ToString() => m_Mask.ToString();
    }
}
