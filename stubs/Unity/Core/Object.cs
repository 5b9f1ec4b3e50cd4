// Stand-in for UnityEngine.Object, HideFlags, SendMessageOptions and PropertyName (Unity engine).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

#pragma warning disable SYSLIB0050 // the NotSerialized / Serializable flags are what Unity's serializer reads

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }


    public partial class Object
    {
        private static int s_NextId = 1;
        private static readonly List<Object> s_Assets = new List<Object>();   // live objects that are not part of a GameObject
        private readonly int m_InstanceID;
        private string m_Name = "";
        internal bool m_Destroyed;

        public Object()
        {
            m_InstanceID = s_NextId++;
            if (!(this is GameObject) && !(this is Component)) s_Assets.Add(this);
        }

        public string name { get => GetObjectName(); set => SetObjectName(value); }
        internal virtual string GetObjectName() => m_Name;
        internal virtual void SetObjectName(string value) => m_Name = value ?? "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_InstanceID;
        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other) => other is Object o ? this == o : (other == null && !IsAlive(this));
        public override string ToString() => name + " (" + GetType().FullName + ")";

        internal static bool IsAlive(Object o) => (object)o != null && !o.m_Destroyed;

        public static implicit operator bool(Object exists) => IsAlive(exists);
        public static bool operator ==(Object x, Object y)
        {
            bool xAlive = IsAlive(x), yAlive = IsAlive(y);
            if (!xAlive && !yAlive) return true;
            if (!xAlive || !yAlive) return false;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);

        // ---- Destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            EngineLoop.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// The allowDestroyingAssets argument is ignored in this stub, so any live object is
        /// destroyed at once. Unity refuses to destroy an asset unless that argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!IsAlive(obj)) return;
            obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            m_Destroyed = true;
            s_Assets.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            Transform root = go.transform.root;
            SceneManagement.SceneManager.MoveToDontDestroy(root.gameObject);
        }

        // ---- Find ----
        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T), false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindObjectOfType(typeof(T), includeInactive);
        public static Object FindObjectOfType(Type type) => FindObjectOfType(type, false);
        public static Object FindObjectOfType(Type type, bool includeInactive)
        {
            foreach (Object o in EnumerateObjects(type, includeInactive)) return o;
            return null;
        }
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var list = new List<T>();
            foreach (Object o in EnumerateObjects(typeof(T), includeInactive)) list.Add((T)o);
            return list.ToArray();
        }
        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            var list = new List<Object>();
            foreach (Object o in EnumerateObjects(type, includeInactive)) list.Add(o);
            return list.ToArray();
        }

        internal static IEnumerable<Object> EnumerateObjects(Type type, bool includeInactive)
        {
            if (type.IsAssignableFrom(typeof(GameObject)) || typeof(Component).IsAssignableFrom(type) || type.IsInterface)
            {
                foreach (GameObject go in GameObject.AllLive())
                {
                    if (!includeInactive && !go.activeInHierarchy) continue;
                    if (type.IsInstanceOfType(go)) yield return go;
                    if (type == typeof(GameObject)) continue;
                    foreach (Component c in go.ComponentsSnapshot())
                        if (IsAlive(c) && type.IsInstanceOfType(c)) yield return c;
                }
            }
            if (!typeof(Component).IsAssignableFrom(type) && type != typeof(GameObject))
            {
                foreach (Object o in s_Assets.ToArray())
                    if (IsAlive(o) && type.IsInstanceOfType(o)) yield return o;
            }
        }

        // ---- Instantiate ----
        public static Object Instantiate(Object original) => InstantiateCore(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => InstantiateCore(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => InstantiateCore(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => InstantiateCore(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => InstantiateCore(original, parent, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)InstantiateCore(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)InstantiateCore(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)InstantiateCore(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)InstantiateCore(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)InstantiateCore(original, parent, true, position, rotation);

        private static Object InstantiateCore(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                // a plain object (ScriptableObject, asset): copy its serialized fields
                var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                Object copy = (Object)CreateBlank(original.GetType());
                map[original] = copy;
                ObjectCloner.CopyFields(original, copy, map);
                copy.name = original.name + "(Clone)";
                if (copy is ScriptableObject so) so.RunCreateMessages();
                return copy;
            }

            GameObject clone = GameObject.CloneHierarchy(srcGo, out Dictionary<object, object> objMap);
            clone.name = srcGo.name + "(Clone)";
            Transform t = clone.transform;
            Transform srcT = srcGo.transform;
            if (position.HasValue)
            {
                if (parent != null) t.SetParentRaw(parent);
                t.SetPositionAndRotation(position.Value, rotation.Value);
                t.localScale = srcT.localScale;
            }
            else if (parent != null)
            {
                t.localPosition = srcT.localPosition; t.localRotation = srcT.localRotation; t.localScale = srcT.localScale;
                if (worldStays)
                {
                    Vector3 p = srcT.position; Quaternion r = srcT.rotation;
                    t.SetParentRaw(parent);
                    t.SetPositionAndRotation(p, r);
                }
                else t.SetParentRaw(parent);
            }
            else
            {
                t.localPosition = srcT.position; t.localRotation = srcT.rotation; t.localScale = srcT.localScale;
            }
            clone.ActivateCreated();
            if (original is Component comp) return (Object)objMap[comp];
            return clone;
        }

        internal static object CreateBlank(Type type)
        {
            try { return Activator.CreateInstance(type, true); }
            catch (MissingMethodException) { return System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type); }
        }
    }

    /// <summary>A name turned into an id; equal names give equal ids, the empty name id 0.</summary>
    public partial struct PropertyName : IEquatable<PropertyName>
    {
        private static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        private static readonly Dictionary<int, string> s_Names = new Dictionary<int, string>();
        internal readonly int id;
        public static readonly PropertyName Empty = default;
        public PropertyName(string name)
        {
            if (string.IsNullOrEmpty(name)) { id = 0; return; }
            lock (s_Ids)
            {
                if (!s_Ids.TryGetValue(name, out id))
                {
                    id = s_Ids.Count + 1;
                    s_Ids[name] = id;
                    s_Names[id] = name;
                }
            }
        }
        public PropertyName(int id) { this.id = id; }
        public PropertyName(PropertyName other) { id = other.id; }
        public static implicit operator PropertyName(string name) => new PropertyName(name);
        public static implicit operator PropertyName(int id) => new PropertyName(id);
        public static bool IsNullOrEmpty(PropertyName prop) => prop.id == 0;
        public static bool operator ==(PropertyName a, PropertyName b) => a.id == b.id;
        public static bool operator !=(PropertyName a, PropertyName b) => a.id != b.id;
        public bool Equals(PropertyName o) => id == o.id;
        public override bool Equals(object obj) => obj is PropertyName p && Equals(p);
        public override int GetHashCode() => id;
        public override string ToString()
        {
            lock (s_Ids) return s_Names.TryGetValue(id, out string n) ? n + ":" + id : "Unknown:" + id;
        }
    }

    /// <summary>Copies serialized fields the way Unity's Instantiate does: object references inside the copied
    /// hierarchy are remapped to the copies; lists, arrays and [Serializable] classes are copied deeply;
    /// fields Unity does not serialize keep the values the new instance was constructed with.</summary>
    internal static class ObjectCloner
    {
        private static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        internal static FieldInfo[] SerializedFields(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out FieldInfo[] cached)) return cached;
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component)
                     && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Transform); t = t.BaseType)
                {
                    bool builtIn = t.Assembly == typeof(Object).Assembly;
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if ((f.Attributes & FieldAttributes.NotSerialized) != 0 || f.IsInitOnly) continue;
                        if (builtIn) { if (!typeof(Delegate).IsAssignableFrom(f.FieldType)) list.Add(f); continue; }
                        // In this stub, a field marked [SerializeField] is copied whatever its
                        // type, except delegates. Unity skips a marked field whose type it cannot
                        // serialize, such as a Dictionary, and leaves it at its constructed value.
                        bool marked = f.IsDefined(typeof(SerializeField), true) ;
                        if (!f.IsPublic && !marked) continue;
                        if (!marked && !IsSerializableType(f.FieldType)) continue;
                        if (marked && typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                        list.Add(f);
                    }
                }
                FieldInfo[] arr = list.ToArray();
                s_Fields[type] = arr;
                return arr;
            }
        }

        private static bool IsSerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableType(t.GetGenericArguments()[0]);
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract) return false;
            if (t.Namespace != null && t.Namespace.StartsWith("UnityEngine") && t.IsValueType) return true;
            if (t.IsGenericType && t.Namespace != null && t.Namespace.StartsWith("System")) return false;
            return (t.Attributes & TypeAttributes.Serializable) != 0 || t.IsDefined(typeof(SerializableAttribute), false);
        }

        internal static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in SerializedFields(src.GetType()))
                f.SetValue(dst, CopyValue(f.GetValue(src), map));
        }

        internal static object CopyValue(object value, Dictionary<object, object> map)
        {
            // A null value stays null in the copy here. Unity's serializer stores a null
            // [Serializable] class field as an instance with default values, so the clone gets a
            // non-null object there.
            if (value == null) return null;
            if (value is Object uo) return map.TryGetValue(uo, out object mapped) ? mapped : uo;
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string || value is Delegate) return value;
            // The map lets two fields that shared one plain [Serializable] instance or list share
            // one copy again. Unity serializes such custom classes inline, so after its
            // Instantiate they become separate instances.
            if (map.TryGetValue(value, out object done)) return done;
            if (value is Array arr)
            {
                Array copy = Array.CreateInstance(t.GetElementType(), arr.Length);
                if (!t.IsValueType) map[value] = copy;
                for (int i = 0; i < arr.Length; i++) copy.SetValue(CopyValue(arr.GetValue(i), map), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(t);
                map[value] = copy;
                foreach (object item in (IList)value) copy.Add(CopyValue(item, map));
                return copy;
            }
            if (t.IsValueType)
            {
                if (t.Namespace != null && t.Namespace.StartsWith("UnityEngine")) return value;
                FieldInfo[] fs = SerializedFields(t);
                if (fs.Length == 0) return value;
                object boxed = value; // boxed copy of the struct
                object copy = RuntimeBoxCopy(boxed);
                foreach (FieldInfo f in fs) f.SetValue(copy, CopyValue(f.GetValue(value), map));
                return copy;
            }
            if (IsSerializableType(t))
            {
                object copy = Object.CreateBlank(t);
                map[value] = copy;
                CopyFields(value, copy, map);
                return copy;
            }
            return value;
        }

        private static readonly MethodInfo s_MemberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static object RuntimeBoxCopy(object boxed) => s_MemberwiseClone.Invoke(boxed, null);
    }
}
