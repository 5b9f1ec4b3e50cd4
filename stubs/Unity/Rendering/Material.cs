// Stand-in for UnityEngine.Material, MaterialPropertyBlock, Shader, ShaderVariantCollection and UnityEngine.Rendering.GlobalKeyword (Unity engine).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Named shader properties held by id: what a material, a property block or the global shader state keeps.</summary>
    internal sealed class ShaderPropertyStore
    {
        /// <summary>
        /// Keeps shader properties in dictionaries keyed by property id, using one store class for
        /// materials, property blocks and the global shader state alike. Ids come from
        /// Shader.PropertyToID, which gives each new name the next integer under a lock. Setting a
        /// float drops an int under the same id, and setting a colour drops a vector. The getters
        /// fall back to the other kind, so each pair holds one value per id. Copying clones array
        /// values so copies don't share them. Nothing is compiled or drawn, and keywords are only
        /// kept in sets.
        /// </summary>
        internal readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        internal readonly Dictionary<int, int> ints = new Dictionary<int, int>();
        internal readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        internal readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        internal readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        internal readonly Dictionary<int, Matrix4x4> matrices = new Dictionary<int, Matrix4x4>();
        internal readonly Dictionary<int, Vector4> textureST = new Dictionary<int, Vector4>();
        internal readonly Dictionary<int, float[]> floatArrays = new Dictionary<int, float[]>();
        internal readonly Dictionary<int, Vector4[]> vectorArrays = new Dictionary<int, Vector4[]>();

        internal bool IsEmpty => floats.Count + ints.Count + vectors.Count + colors.Count + textures.Count + matrices.Count
                                 + textureST.Count + floatArrays.Count + vectorArrays.Count == 0;

        internal bool Has(int id) => floats.ContainsKey(id) || ints.ContainsKey(id) || vectors.ContainsKey(id) || colors.ContainsKey(id)
                                     || textures.ContainsKey(id) || matrices.ContainsKey(id) || textureST.ContainsKey(id)
                                     || floatArrays.ContainsKey(id) || vectorArrays.ContainsKey(id);

        internal void Clear()
        {
            floats.Clear(); ints.Clear(); vectors.Clear(); colors.Clear(); textures.Clear(); matrices.Clear();
            textureST.Clear(); floatArrays.Clear(); vectorArrays.Clear();
        }

        internal void CopyFrom(ShaderPropertyStore o)
        {
            Clear();
            foreach (var kv in o.floats) floats[kv.Key] = kv.Value;
            foreach (var kv in o.ints) ints[kv.Key] = kv.Value;
            foreach (var kv in o.vectors) vectors[kv.Key] = kv.Value;
            foreach (var kv in o.colors) colors[kv.Key] = kv.Value;
            foreach (var kv in o.textures) textures[kv.Key] = kv.Value;
            foreach (var kv in o.matrices) matrices[kv.Key] = kv.Value;
            foreach (var kv in o.textureST) textureST[kv.Key] = kv.Value;
            foreach (var kv in o.floatArrays) floatArrays[kv.Key] = (float[])kv.Value.Clone();
            foreach (var kv in o.vectorArrays) vectorArrays[kv.Key] = (Vector4[])kv.Value.Clone();
        }

        // A float, an int, a colour and a vector set under one name read back across kinds, as on the GPU.
        internal void SetFloat(int id, float v) { floats[id] = v; ints.Remove(id); }
        internal void SetInt(int id, int v) { ints[id] = v; floats.Remove(id); }
        internal void SetColor(int id, Color c) { colors[id] = c; vectors.Remove(id); }
        internal void SetVector(int id, Vector4 v) { vectors[id] = v; colors.Remove(id); }

        internal float GetFloat(int id)
        {
            if (floats.TryGetValue(id, out float f)) return f;
            if (ints.TryGetValue(id, out int i)) return i;
            return 0f;
        }
        internal int GetInt(int id)
        {
            if (ints.TryGetValue(id, out int i)) return i;
            if (floats.TryGetValue(id, out float f)) return (int)f;
            return 0;
        }
        internal Color GetColor(int id)
        {
            if (colors.TryGetValue(id, out Color c)) return c;
            if (vectors.TryGetValue(id, out Vector4 v)) return new Color(v.x, v.y, v.z, v.w);
            return new Color(0f, 0f, 0f, 0f);
        }
        internal Vector4 GetVector(int id)
        {
            if (vectors.TryGetValue(id, out Vector4 v)) return v;
            if (colors.TryGetValue(id, out Color c)) return new Vector4(c.r, c.g, c.b, c.a);
            return Vector4.zero;
        }
        internal Texture GetTexture(int id) => textures.TryGetValue(id, out Texture t) ? t : null;
        internal Matrix4x4 GetMatrix(int id) => matrices.TryGetValue(id, out Matrix4x4 m) ? m : Matrix4x4.identity;
        internal bool HasFloat(int id) => floats.ContainsKey(id) || ints.ContainsKey(id);
        internal bool HasColor(int id) => colors.ContainsKey(id) || vectors.ContainsKey(id);
        internal bool HasVector(int id) => vectors.ContainsKey(id) || colors.ContainsKey(id);
        internal bool HasTexture(int id) => textures.ContainsKey(id);
    }

    public partial class Shader : Object
    {
        private static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        internal static readonly ShaderPropertyStore s_Globals = new ShaderPropertyStore();
        private static readonly HashSet<string> s_GlobalKeywords = new HashSet<string>();

        internal Shader(string shaderName) { name = shaderName; }

        /// <summary>
        /// Always true here, whereas Unity reports whether the shader can run on the current
        /// hardware.
        /// </summary>
        public bool isSupported => true;

        /// <summary>The same shader object for the same name; a new one the first time a name is asked for.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (s_Shaders)
            {
                // Any non-empty name yields a shader here, made on first request or when the
                // cached one tests false. Unity's Shader.Find returns null for a shader it cannot
                // find.
                if (!s_Shaders.TryGetValue(name, out Shader s) || !s) s_Shaders[name] = s = new Shader(name);
                return s;
            }
        }

        /// <summary>Stable id per property name for the life of the process.</summary>
        public static int PropertyToID(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            lock (s_Ids)
            {
                if (!s_Ids.TryGetValue(name, out int id)) s_Ids[name] = id = s_Ids.Count + 1;
                return id;
            }
        }

        public static void SetGlobalFloat(string name, float value) => s_Globals.SetFloat(PropertyToID(name), value);
        public static void SetGlobalFloat(int nameID, float value) => s_Globals.SetFloat(nameID, value);
        public static void SetGlobalColor(string name, Color value) => s_Globals.SetColor(PropertyToID(name), value);
        public static void SetGlobalColor(int nameID, Color value) => s_Globals.SetColor(nameID, value);
        public static void SetGlobalVector(string name, Vector4 value) => s_Globals.SetVector(PropertyToID(name), value);
        public static void SetGlobalVector(int nameID, Vector4 value) => s_Globals.SetVector(nameID, value);
        public static void SetGlobalTexture(string name, Texture value) => s_Globals.textures[PropertyToID(name)] = value;
        public static void SetGlobalTexture(int nameID, Texture value) => s_Globals.textures[nameID] = value;

        public static void EnableKeyword(string keyword) { lock (s_GlobalKeywords) s_GlobalKeywords.Add(keyword ?? ""); }
        public static void DisableKeyword(string keyword) { lock (s_GlobalKeywords) s_GlobalKeywords.Remove(keyword ?? ""); }
        public static void EnableKeyword(ref Rendering.GlobalKeyword keyword) => EnableKeyword(keyword.name);
        public static void DisableKeyword(ref Rendering.GlobalKeyword keyword) => DisableKeyword(keyword.name);

        /// <summary>Nothing is compiled here; kept so callers can ask for it.</summary>
        public static void WarmupAllShaders() { }
    }

    public partial class ShaderVariantCollection : Object
    {
        /// <summary>Nothing is compiled here; kept so callers can ask for it.</summary>
        public void WarmUp() { }
    }

    public partial class Material : Object
    {
        internal readonly ShaderPropertyStore props = new ShaderPropertyStore();
        private readonly HashSet<string> m_Keywords = new HashSet<string>();
        private int m_RenderQueue = -1;

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }

        /// <summary>-1 until set: the shader's queue, which is Geometry (2000) here.</summary>
        public int renderQueue { get => m_RenderQueue < 0 ? 2000 : m_RenderQueue; set => m_RenderQueue = value; }

        private void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null) throw new ArgumentNullException(nameof(mat));
            props.CopyFrom(mat.props);
            m_Keywords.Clear();
            foreach (string k in mat.m_Keywords) m_Keywords.Add(k);
            m_RenderQueue = mat.m_RenderQueue;
        }

        private static readonly int s_Color = Shader.PropertyToID("_Color");
        private static readonly int s_BaseColor = Shader.PropertyToID("_BaseColor");
        private static readonly int s_MainTex = Shader.PropertyToID("_MainTex");

        public Color color
        {
            get => !props.HasColor(s_Color) && props.HasColor(s_BaseColor) ? props.GetColor(s_BaseColor) : props.GetColor(s_Color);
            set { props.SetColor(props.HasColor(s_BaseColor) && !props.HasColor(s_Color) ? s_BaseColor : s_Color, value); }
        }
        public Vector2 mainTextureOffset { get => GetTextureOffset(s_MainTex); set => SetTextureOffset(s_MainTex, value); }
        public Vector2 mainTextureScale { get => GetTextureScale(s_MainTex); set => SetTextureScale(s_MainTex, value); }

        /// <summary>
        /// Looks only at values set on this material, whereas Unity's Material.HasProperty asks
        /// whether the material's shader declares the property, set or not.
        /// </summary>
        public bool HasProperty(string name) => props.Has(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => props.Has(nameID);
        public bool HasColor(string name) => props.HasColor(Shader.PropertyToID(name));
        public bool HasColor(int nameID) => props.HasColor(nameID);

        public void SetFloat(string name, float value) => props.SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => props.SetFloat(nameID, value);
        public void SetInt(string name, int value) => props.SetInt(Shader.PropertyToID(name), value);
        public void SetInt(int nameID, int value) => props.SetInt(nameID, value);
        public void SetInteger(string name, int value) => props.SetInt(Shader.PropertyToID(name), value);
        public void SetInteger(int nameID, int value) => props.SetInt(nameID, value);
        public void SetColor(string name, Color value) => props.SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => props.SetColor(nameID, value);
        public void SetVector(string name, Vector4 value) => props.SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => props.SetVector(nameID, value);
        public void SetTexture(string name, Texture value) => props.textures[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => props.textures[nameID] = value;

        public float GetFloat(string name) => props.GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => props.GetFloat(nameID);
        public int GetInt(string name) => props.GetInt(Shader.PropertyToID(name));
        public int GetInt(int nameID) => props.GetInt(nameID);
        public int GetInteger(string name) => props.GetInt(Shader.PropertyToID(name));
        public int GetInteger(int nameID) => props.GetInt(nameID);
        public Color GetColor(string name) => props.GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => props.GetColor(nameID);
        public Vector4 GetVector(string name) => props.GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => props.GetVector(nameID);

        // Texture scale (xy) and offset (zw), kept per texture property; unset is scale 1, offset 0.
        private Vector4 GetST(int id) => props.textureST.TryGetValue(id, out Vector4 st) ? st : new Vector4(1f, 1f, 0f, 0f);
        public void SetTextureOffset(string name, Vector2 value) => SetTextureOffset(Shader.PropertyToID(name), value);
        public void SetTextureOffset(int nameID, Vector2 value) { Vector4 st = GetST(nameID); st.z = value.x; st.w = value.y; props.textureST[nameID] = st; }
        public void SetTextureScale(string name, Vector2 value) => SetTextureScale(Shader.PropertyToID(name), value);
        public void SetTextureScale(int nameID, Vector2 value) { Vector4 st = GetST(nameID); st.x = value.x; st.y = value.y; props.textureST[nameID] = st; }
        private Vector2 GetTextureOffset(string name) => GetTextureOffset(Shader.PropertyToID(name));
        private Vector2 GetTextureOffset(int nameID) { Vector4 st = GetST(nameID); return new Vector2(st.z, st.w); }
        private Vector2 GetTextureScale(int nameID) { Vector4 st = GetST(nameID); return new Vector2(st.x, st.y); }

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword ?? "");
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword ?? "");
    }

    public sealed partial class MaterialPropertyBlock
    {
        internal readonly ShaderPropertyStore props = new ShaderPropertyStore();

        public void Clear() => props.Clear();
        internal void CopyFrom(MaterialPropertyBlock other) => props.CopyFrom(other.props);

        public bool HasProperty(string name) => props.Has(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => props.Has(nameID);
        public bool HasColor(int nameID) => props.HasColor(nameID);

        public void SetFloat(string name, float value) => props.SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => props.SetFloat(nameID, value);
        public void SetInt(string name, int value) => props.SetInt(Shader.PropertyToID(name), value);
        public void SetInt(int nameID, int value) => props.SetInt(nameID, value);
        public void SetInteger(string name, int value) => props.SetInt(Shader.PropertyToID(name), value);
        public void SetInteger(int nameID, int value) => props.SetInt(nameID, value);
        public void SetColor(string name, Color value) => props.SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => props.SetColor(nameID, value);
        public void SetVector(string name, Vector4 value) => props.SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => props.SetVector(nameID, value);
        public void SetTexture(string name, Texture value) => props.textures[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => props.textures[nameID] = value;

        public float GetFloat(string name) => props.GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => props.GetFloat(nameID);
        public int GetInt(int nameID) => props.GetInt(nameID);
        public int GetInteger(string name) => props.GetInt(Shader.PropertyToID(name));
        public int GetInteger(int nameID) => props.GetInt(nameID);
        public Color GetColor(string name) => props.GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => props.GetColor(nameID);
        public Vector4 GetVector(string name) => props.GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => props.GetVector(nameID);
    }
}

namespace UnityEngine.Rendering
{
    public partial struct GlobalKeyword
    {
        internal readonly string name;
    }

}
