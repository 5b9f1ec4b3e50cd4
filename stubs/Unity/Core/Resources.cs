// Stand-in for UnityEngine.Resources, TextAsset, and the namespaces UnityEngine.Pool and UnityEngine.Networking (Unity engine).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public partial class TextAsset : Object
    {
        private readonly byte[] m_Bytes;
        public TextAsset() : this("") { }
        public TextAsset(string text) { m_Bytes = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes, string name) { m_Bytes = bytes; this.name = name; }
        public string text
        {
            get
            {
                // drop a UTF-8 byte order mark, as Unity does
                int skip = m_Bytes.Length >= 3 && m_Bytes[0] == 0xEF && m_Bytes[1] == 0xBB && m_Bytes[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(m_Bytes, skip, m_Bytes.Length - skip);
            }
        }
        public byte[] bytes => (byte[])m_Bytes.Clone();
        public override string ToString() => text;
    }

    public static partial class Resources
    {
        /// <summary>Stand-in hook: the folder that plays Unity's Resources folders (files under it load by path).</summary>
        public static string RootFolder { get; set; } = Path.Combine(AppContext.BaseDirectory, "Resources");

        private static readonly Dictionary<string, Object> s_Registered = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Stand-in hook: makes an object (a config, shader...) loadable under a Resources path.</summary>
        public static void Register(string path, Object asset) => s_Registered[Normalize(path)] = asset;

        private static string Normalize(string path) => (path ?? "").Replace('\\', '/').Trim('/');

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type systemTypeInstance)
        {
            string key = Normalize(path);
            if (s_Registered.TryGetValue(key, out Object reg) && Object.IsAlive(reg) && systemTypeInstance.IsInstanceOfType(reg)) return reg;
            if (systemTypeInstance.IsAssignableFrom(typeof(TextAsset)))
            {
                string file = FindFile(key);
                if (file != null) return new TextAsset(File.ReadAllBytes(file), Path.GetFileNameWithoutExtension(key));
            }
            return null;
        }

        private static string FindFile(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            string full = Path.Combine(RootFolder, key);
            string dir = Path.GetDirectoryName(full);
            if (!Directory.Exists(dir)) return null;
            if (File.Exists(full)) return full;
            string stem = Path.GetFileName(full);
            foreach (string f in Directory.GetFiles(dir))
                if (string.Equals(Path.GetFileNameWithoutExtension(f), stem, StringComparison.OrdinalIgnoreCase)) return f;
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var list = new List<T>();
            foreach (Object o in LoadAll(path, typeof(T))) list.Add((T)o);
            return list.ToArray();
        }
        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            string key = Normalize(path);
            var list = new List<Object>();
            foreach (var kv in s_Registered)
                if ((key.Length == 0 || kv.Key.StartsWith(key + "/", StringComparison.OrdinalIgnoreCase) || kv.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
                    && Object.IsAlive(kv.Value) && systemTypeInstance.IsInstanceOfType(kv.Value)) list.Add(kv.Value);
            if (systemTypeInstance.IsAssignableFrom(typeof(TextAsset)))
            {
                string dir = Path.Combine(RootFolder, key);
                if (Directory.Exists(dir))
                    foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                        list.Add(new TextAsset(File.ReadAllBytes(f), Path.GetFileNameWithoutExtension(f)));
            }
            return list.ToArray();
        }
        /// <summary>
        /// This does nothing, unlike Unity, which releases the asset's loaded data from memory.
        /// </summary>
        public static void UnloadAsset(Object assetToUnload) { }
        /// <summary>
        /// This returns an operation that is already done and frees nothing. Unity looks for assets
        /// with no remaining references and unloads them over later frames.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }
    }
}

namespace UnityEngine.Pool
{
    /// <summary>Declares the namespace that src/ imports (no member of it is called yet).</summary>
    public partial class ObjectPool<T> where T : class { }
}

namespace UnityEngine.Networking
{
    /// <summary>Declares the namespace that src/Languages/LanguageManager.cs imports (no member of it is called).</summary>
    public partial class UnityWebRequest { }
}
