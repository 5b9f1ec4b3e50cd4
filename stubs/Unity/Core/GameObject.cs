// Stand-in for UnityEngine.GameObject (Unity engine).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        private static readonly List<GameObject> s_All = new List<GameObject>();
        internal readonly List<Component> m_Components = new List<Component>();
        private bool m_ActiveSelf = true;
        private bool m_EverActive;
        private int m_Layer;
        private string m_Tag = "Untagged";
        internal Scene m_Scene;
        internal bool m_Creating;  // while being built by Instantiate: no messages yet

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Array.Empty<Type>()) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_Scene = SceneManager.GetActiveScene();
            s_All.Add(this);
            AddComponentInternal(typeof(Transform), false);
            m_EverActive = true;
            foreach (Type t in components) AddComponent(t);
        }

        private GameObject(string name, bool blank)
        {
            this.name = name;
            m_Scene = SceneManager.GetActiveScene();
            s_All.Add(this);
            m_Creating = true;
        }

        internal static IEnumerable<GameObject> AllLive()
        {
            foreach (GameObject go in s_All.ToArray())
                if (!go.m_Destroyed) yield return go;
        }
        internal Component[] ComponentsSnapshot() => m_Components.ToArray();

        public GameObject gameObject => this;
        public Transform transform => (Transform)m_Components[0];
        /// <summary>
        /// Any integer is stored as the layer in this stub, unlike Unity, which reports an error
        /// for a layer outside 0 to 31 and does not change it.
        /// </summary>
        public int layer { get => m_Layer; set => m_Layer = value; }
        /// <summary>
        /// Any string is accepted as a tag here, and null or empty becomes "Untagged", unlike
        /// Unity, which throws when the tag is not defined in the project's tag list.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        /// <summary>
        /// This is a plain string comparison, so an undefined tag simply gives false in this stub,
        /// unlike Unity, which also logs an error when the tag is not defined.
        /// </summary>
        public bool CompareTag(string tag) => m_Tag == tag;
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed || m_Creating) return false;
                for (Transform t = transform; t != null; t = t.parentInternal)
                    if (!t.gameObject.m_ActiveSelf) return false;
                return true;
            }
        }
        public bool isStatic { get; set; }
        public Scene scene => transform.root.gameObject.m_Scene;

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            var before = ActiveStates();
            m_ActiveSelf = value;
            ApplyActiveChanges(before);
        }

        // ---- activation bookkeeping ----
        internal List<KeyValuePair<GameObject, bool>> ActiveStates()
        {
            var list = new List<KeyValuePair<GameObject, bool>>();
            CollectStates(transform, list);
            return list;
        }
        private static void CollectStates(Transform t, List<KeyValuePair<GameObject, bool>> list)
        {
            list.Add(new KeyValuePair<GameObject, bool>(t.gameObject, t.gameObject.activeInHierarchy));
            foreach (Transform c in t.childrenInternal.ToArray()) CollectStates(c, list);
        }
        internal static void ApplyActiveChanges(List<KeyValuePair<GameObject, bool>> before)
        {
            // deactivations first (children before parents, as Unity does), then activations (parents first)
            for (int i = before.Count - 1; i >= 0; i--)
            {
                GameObject go = before[i].Key;
                if (before[i].Value && !go.activeInHierarchy && !go.m_Destroyed) go.OnBecameInactive();
            }
            for (int i = 0; i < before.Count; i++)
            {
                GameObject go = before[i].Key;
                if (!before[i].Value && go.activeInHierarchy) go.OnBecameActive();
            }
        }
        private void OnBecameActive()
        {
            foreach (Component c in m_Components.ToArray())
                if (c is MonoBehaviour mb && IsAlive(mb)) mb.OnHostActivated();
        }
        private void OnBecameInactive()
        {
            foreach (Component c in m_Components.ToArray())
                if (c is MonoBehaviour mb && IsAlive(mb)) mb.OnHostDeactivated();
        }

        // Called once a cloned hierarchy is complete: runs Awake/OnEnable of everything active.
        internal void ActivateCreated()
        {
            var all = new List<GameObject>();
            Collect(transform, all);
            foreach (GameObject go in all) go.m_Creating = false;
            foreach (GameObject go in all)
                if (go.activeInHierarchy) go.OnBecameActive();
        }
        private static void Collect(Transform t, List<GameObject> list)
        {
            list.Add(t.gameObject);
            foreach (Transform c in t.childrenInternal) Collect(c, list);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            return AddComponentInternal(componentType, true);
        }

        internal Component AddComponentInternal(Type type, bool runMessages)
        {
            if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type))
                throw new ArgumentException("Cannot add component of type " + type.Name);
            // When a component type with this attribute is already present, this stub silently
            // returns the existing component, unlike Unity, which logs an error and returns null.
            if (type.IsDefined(typeof(DisallowMultipleComponent), true))
            {
                foreach (Component existing in m_Components)
                    if (existing.GetType() == type) return existing;
            }
            if (runMessages)
            {
                foreach (RequireComponent req in type.GetCustomAttributes<RequireComponent>(true))
                    foreach (Type rt in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                        if (rt != null && !rt.IsAbstract && GetComponent(rt) == null) AddComponentInternal(rt, true);
            }
            Component c = (Component)CreateComponentObject(type);
            AttachComponent(c);
            if (runMessages && !m_Creating && activeInHierarchy && c is MonoBehaviour mb) mb.OnHostActivated();
            return c;
        }

        internal object CreateComponentObject(Type type)
        {
            Component.s_PendingOwner = this;
            try { return CreateBlank(type); }
            finally { Component.s_PendingOwner = null; }
        }

        internal void AttachComponent(Component c)
        {
            c.m_GameObject = this;
            if (c is Transform t)
            {
                if (m_Components.Count > 0 && m_Components[0] is Transform old)
                {
                    // a Transform subclass (e.g. RectTransform) replaces the object's transform
                    t.TakeOver(old);
                    m_Components[0] = t;
                    old.m_Destroyed = true;
                }
                else m_Components.Insert(0, t);
            }
            else m_Components.Add(c);
        }

        internal void RemoveComponent(Component c) => m_Components.Remove(c);

        public Component GetComponent(Type type)
        {
            if (type == null) return null;
            foreach (Component c in m_Components)
                if (IsAlive(c) && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
                if (IsAlive(c) && c is T t) return t;
            return default;
        }
        public Component GetComponent(string type)
        {
            foreach (Component c in m_Components)
                if (IsAlive(c) && (c.GetType().Name == type || c.GetType().FullName == type)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && !(component is Object o && !IsAlive(o));
        }
        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component != null;
        }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_Components)
                if (IsAlive(c) && c is T t) results.Add(t);
        }
        public Component[] GetComponents(Type type)
        {
            var list = new List<Component>();
            foreach (Component c in m_Components)
                if (IsAlive(c) && type.IsInstanceOfType(c)) list.Add(c);
            return list.ToArray();
        }
        public void GetComponents(Type type, List<Component> results)
        {
            results.Clear();
            results.AddRange(GetComponents(type));
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (T c in EnumerateInChildren<T>(transform, includeInactive)) return c;
            return default;
        }
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            foreach (Component c in EnumerateInChildren<Component>(transform, includeInactive))
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => new List<T>(EnumerateInChildren<T>(transform, includeInactive)).ToArray();
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(EnumerateInChildren<T>(transform, includeInactive));
        }
        public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var list = new List<Component>();
            foreach (Component c in EnumerateInChildren<Component>(transform, includeInactive))
                if (type.IsInstanceOfType(c)) list.Add(c);
            return list.ToArray();
        }

        private static IEnumerable<T> EnumerateInChildren<T>(Transform t, bool includeInactive)
        {
            GameObject go = t.gameObject;
            if (!includeInactive && !go.activeInHierarchy) yield break;
            foreach (Component c in go.m_Components.ToArray())
                if (IsAlive(c) && c is T tc) yield return tc;
            foreach (Transform child in t.childrenInternal.ToArray())
                foreach (T r in EnumerateInChildren<T>(child, includeInactive)) yield return r;
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parentInternal)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parentInternal)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                Component c = t.gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var list = new List<T>();
            GetComponentsInParent(includeInactive, list);
            return list.ToArray();
        }
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            for (Transform t = transform; t != null; t = t.parentInternal)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                foreach (Component c in t.gameObject.m_Components)
                    if (IsAlive(c) && c is T tc) results.Add(tc);
            }
        }
        public Component[] GetComponentsInParent(Type type, bool includeInactive = false)
        {
            var list = new List<Component>();
            foreach (Component c in GetComponentsInParent<Component>(includeInactive))
                if (type.IsInstanceOfType(c)) list.Add(c);
            return list.ToArray();
        }

        // ---- messages ----
        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            if (!activeInHierarchy) return;   // Unity sends no messages to inactive objects
            bool received = false;
            foreach (Component c in m_Components.ToArray())
                if (c is MonoBehaviour mb && IsAlive(mb) && Messages.Invoke(mb, methodName, value, true)) received = true;
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }
        // ---- find ----
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (name.Contains("/"))
            {
                bool absolute = name.StartsWith("/");
                string path = name.TrimStart('/');
                int slash = path.IndexOf('/');
                string first = slash < 0 ? path : path.Substring(0, slash);
                foreach (GameObject go in AllLive())
                {
                    if (go.transform.parentInternal != null || go.name != first || !go.activeInHierarchy) continue;
                    if (slash < 0) return go;
                    Transform found = go.transform.Find(path.Substring(slash + 1));
                    if (found != null && found.gameObject.activeInHierarchy) return found.gameObject;
                }
                if (absolute) return null;
                foreach (GameObject go in AllLive())
                {
                    if (!go.activeInHierarchy) continue;
                    Transform found = go.transform.Find(path);
                    if (found != null && found.gameObject.activeInHierarchy) return found.gameObject;
                }
                return null;
            }
            foreach (GameObject go in AllLive())
                if (go.name == name && go.activeInHierarchy) return go;
            return null;
        }
        public static GameObject FindWithTag(string tag)
        {
            // A tag that is not defined gives null in this stub, unlike Unity, which throws.
            foreach (GameObject go in AllLive())
                if (go.m_Tag == tag && go.activeInHierarchy) return go;
            return null;
        }
        // ---- destruction / cloning ----
        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            bool wasActive = activeInHierarchy;
            Transform t = transform;
            foreach (Transform child in t.childrenInternal.ToArray())
                child.gameObject.DestroyNow();
            if (wasActive) OnBecameInactive();
            foreach (Component c in m_Components.ToArray())
                if (IsAlive(c)) c.DestroyComponent(true);
            m_Destroyed = true;
            t.m_Destroyed = true;
            t.SetParentRaw(null);
            s_All.Remove(this);
        }

        internal static GameObject CloneHierarchy(GameObject src, out Dictionary<object, object> map)
        {
            map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = CloneShell(src, null, map, pairs);
            foreach (var p in pairs)
                ObjectCloner.CopyFields(p.Key, p.Value, map);
            return root;
        }

        private static GameObject CloneShell(GameObject src, Transform parent, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var go = new GameObject(src.name, true);
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.m_Layer = src.m_Layer;
            go.m_Tag = src.m_Tag;
            go.isStatic = src.isStatic;
            go.hideFlags = src.hideFlags;
            map[src] = go;
            foreach (Component c in src.m_Components)
            {
                if (!IsAlive(c)) continue;
                Component copy = (Component)go.CreateComponentObject(c.GetType());
                go.AttachComponent(copy);
                map[c] = copy;
                if (c is Transform st)
                {
                    Transform ct = (Transform)copy;
                    ct.CopyLocalFrom(st);
                    if (parent != null) ct.SetParentRaw(parent);
                }
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
                if (c is Behaviour b) ((Behaviour)copy).m_Enabled = b.m_Enabled;
            }
            foreach (Transform child in src.transform.childrenInternal)
                CloneShell(child.gameObject, go.transform, map, pairs);
            return go;
        }
    }

    public partial class MissingReferenceException : Exception
    {
        public MissingReferenceException() { }
        public MissingReferenceException(string message) : base(message) { }
    }
}
