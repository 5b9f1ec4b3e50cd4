// Stand-in for UnityEngine.Component, Behaviour, MonoBehaviour and ScriptableObject (Unity engine).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class Component : Object
    {
        [ThreadStatic] internal static GameObject s_PendingOwner;
        internal GameObject m_GameObject;

        /// <summary>
        /// A component created with new here takes whatever GameObject s_PendingOwner holds on the
        /// current thread, or null if nothing is pending; in Unity a component made with new gets
        /// no GameObject, and Unity warns when a MonoBehaviour is made that way.
        /// </summary>
        public Component() { m_GameObject = s_PendingOwner; }

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        internal override string GetObjectName() => m_GameObject != null ? m_GameObject.name : base.GetObjectName();
        internal override void SetObjectName(string value) { if (m_GameObject != null) m_GameObject.name = value; else base.SetObjectName(value); }
        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(string type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => m_GameObject.TryGetComponent(type, out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => m_GameObject.GetComponents(type);
        public void GetComponents(Type type, List<Component> results) => m_GameObject.GetComponents(type, results);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type t) => m_GameObject.GetComponentInChildren(t);
        public Component GetComponentInChildren(Type t, bool includeInactive) => m_GameObject.GetComponentInChildren(t, includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_GameObject.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type t) => m_GameObject.GetComponentsInChildren(t);
        public Component[] GetComponentsInChildren(Type t, bool includeInactive) => m_GameObject.GetComponentsInChildren(t, includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type t) => m_GameObject.GetComponentInParent(t);
        public Component GetComponentInParent(Type t, bool includeInactive) => m_GameObject.GetComponentInParent(t, includeInactive);
        public T[] GetComponentsInParent<T>() => m_GameObject.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_GameObject.GetComponentsInParent<T>(includeInactive);
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInParent(includeInactive, results);
        public Component[] GetComponentsInParent(Type t, bool includeInactive = false) => m_GameObject.GetComponentsInParent(t, includeInactive);

        public void SendMessage(string methodName) => m_GameObject.SendMessage(methodName);
        public void SendMessage(string methodName, object value) => m_GameObject.SendMessage(methodName, value);
        public void SendMessage(string methodName, SendMessageOptions options) => m_GameObject.SendMessage(methodName, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options) => m_GameObject.SendMessage(methodName, value, options);

        internal override void DestroyNow()
        {
            if (this is Transform && m_GameObject != null && !m_GameObject.m_Destroyed)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            DestroyComponent(false);
        }

        /// <summary>Runs the component's goodbye (OnDisable/OnDestroy for scripts) and takes it off its object.</summary>
        internal virtual void DestroyComponent(bool withGameObject)
        {
            OnComponentDestroying();
            m_Destroyed = true;
            if (!withGameObject) m_GameObject?.RemoveComponent(this);
        }

        /// <summary>Hook for stand-in components that keep registries (colliders, agents, sources...).</summary>
        internal virtual void OnComponentDestroying() { }
    }

    public partial class Behaviour : Component
    {
        internal bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                OnEnabledChanged();
            }
        }
        public bool isActiveAndEnabled => m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy && !m_Destroyed;
        internal virtual void OnEnabledChanged() { }
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken, m_Started, m_EnabledState;
        internal int m_Order;
        internal long m_Sequence;

        public static void print(object message) => Debug.Log(message);

        internal void OnHostActivated()
        {
            if (m_Destroyed) return;
            if (!m_Awoken && SceneManagement.SceneManager.s_Deferred != null)
            {
                if (!SceneManagement.SceneManager.s_Deferred.Contains(this)) SceneManagement.SceneManager.s_Deferred.Add(this);
                return;
            }
            if (!m_Awoken)
            {
                m_Awoken = true;
                EngineLoop.Register(this);
                Messages.Call(this, "Awake");
                if (m_Destroyed || !m_GameObject.activeInHierarchy) return;
            }
            if (m_Enabled && !m_EnabledState)
            {
                m_EnabledState = true;
                Messages.Call(this, "OnEnable");
            }
        }

        internal void OnHostDeactivated()
        {
            if (m_EnabledState)
            {
                m_EnabledState = false;
                Messages.Call(this, "OnDisable");
            }
            StopAllCoroutines();
        }

        internal override void OnEnabledChanged()
        {
            if (m_Destroyed || m_GameObject == null || !m_GameObject.activeInHierarchy || m_GameObject.m_Creating) return;
            if (m_Enabled) OnHostActivated();
            else if (m_EnabledState)
            {
                m_EnabledState = false;
                Messages.Call(this, "OnDisable");
            }
        }

        internal override void DestroyComponent(bool withGameObject)
        {
            if (m_EnabledState)
            {
                m_EnabledState = false;
                Messages.Call(this, "OnDisable");
            }
            StopAllCoroutines();
            CancelInvoke();
            if (m_Awoken) Messages.Call(this, "OnDestroy");
            EngineLoop.Unregister(this);
            base.DestroyComponent(withGameObject);
        }

        // ---- coroutines ----
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_Destroyed || m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutine.Start(this, routine, null);
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            MethodInfo m = Messages.Find(GetType(), methodName, value != null ? 1 : 0);
            if (m == null || !typeof(IEnumerator).IsAssignableFrom(m.ReturnType))
            {
                Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
                return null;
            }
            var routine = (IEnumerator)m.Invoke(this, m.GetParameters().Length == 1 ? new[] { value } : null);
            if (m_Destroyed || !m_GameObject.activeInHierarchy) return null;
            return Coroutine.Start(this, routine, methodName);
        }
        [Obsolete] public Coroutine StartCoroutine_Auto(IEnumerator routine) => StartCoroutine(routine);
        public void StopCoroutine(IEnumerator routine) => Coroutine.StopWhere(c => c.m_Owner == this && c.m_Root == routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null && routine.m_Owner == this) routine.Stop(); }
        public void StopCoroutine(string methodName) => Coroutine.StopWhere(c => c.m_Owner == this && c.m_MethodName == methodName);
        public void StopAllCoroutines() => Coroutine.StopWhere(c => c.m_Owner == this);

        // ---- invoke ----
        public void Invoke(string methodName, float time) => EngineLoop.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => EngineLoop.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => EngineLoop.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => EngineLoop.CancelInvoke(this, methodName);
        public bool IsInvoking() => EngineLoop.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => EngineLoop.IsInvoking(this, methodName);
    }

    public partial class ScriptableObject : Object
    {
        internal bool m_EnabledState;
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)CreateBlank(type);
            so.RunCreateMessages();
            return so;
        }
        public static ScriptableObject CreateInstance(string className)
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                foreach (Type t in SafeTypes(a))
                    if ((t.Name == className || t.FullName == className) && typeof(ScriptableObject).IsAssignableFrom(t))
                        return CreateInstance(t);
            return null;
        }
        private static Type[] SafeTypes(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return Array.FindAll(e.Types, t => t != null); }
        }
        internal void RunCreateMessages()
        {
            Messages.Call(this, "Awake");
            if (m_Destroyed) return;
            m_EnabledState = true;
            Messages.Call(this, "OnEnable");
        }
        internal override void DestroyNow()
        {
            if (m_EnabledState) { m_EnabledState = false; Messages.Call(this, "OnDisable"); }
            Messages.Call(this, "OnDestroy");
            base.DestroyNow();
        }
        /// <summary>
        /// The body is empty in this stub, so nothing is marked; Unity's ScriptableObject.SetDirty
        /// marks the object dirty for the editor.
        /// </summary>
        public void SetDirty() { }
    }

    /// <summary>Finds Unity's message methods by name (private and inherited ones too) and calls them.</summary>
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string, int), MethodInfo> s_Cache = new Dictionary<(Type, string, int), MethodInfo>();

        internal static MethodInfo Find(Type type, string name, int argCount)
        {
            var key = (type, name, argCount);
            lock (s_Cache)
            {
                if (s_Cache.TryGetValue(key, out MethodInfo cached)) return cached;
                MethodInfo found = null;
                for (Type t = type; t != null && found == null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                {
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (m.Name != name || m.IsGenericMethodDefinition) continue;
                        int n = m.GetParameters().Length;
                        if (n == argCount) { found = m; break; }
                        if (argCount == 1 && n == 0 && found == null) found = m;   // Unity calls a parameterless receiver too
                    }
                }
                s_Cache[key] = found;
                return found;
            }
        }

        internal static bool Has(Object target, string name) => Find(target.GetType(), name, 0) != null;

        /// <summary>Calls a lifecycle message; an exception is logged, as Unity does, and the frame goes on.</summary>
        internal static void Call(Object target, string name) => Invoke(target, name, null, false);

        internal static bool Invoke(Object target, string name, object arg, bool withArg)
        {
            MethodInfo m = Find(target.GetType(), name, withArg ? 1 : 0);
            if (m == null && withArg && arg == null) m = Find(target.GetType(), name, 0);
            if (m == null) return false;
            object[] args = m.GetParameters().Length == 1 ? new[] { arg } : null;
            try
            {
                object result = m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);
                if (result is IEnumerator routine && target is MonoBehaviour mb && Object.IsAlive(mb) && mb.gameObject.activeInHierarchy)
                    Coroutine.Start(mb, routine, name);
            }
            catch (Exception e)
            {
                Debug.LogException(e, target);
            }
            return true;
        }
    }
}
