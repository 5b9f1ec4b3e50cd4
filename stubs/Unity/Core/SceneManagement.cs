// Stand-in for UnityEngine.SceneManagement (SceneManager, Scene, LoadSceneMode) and UnityEngine.AsyncOperation (Unity engine).
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    public partial class AsyncOperation : YieldInstruction
    {
        private bool m_IsDone;
        internal Action m_OnActivate;
        public bool isDone => m_IsDone;
        public float progress { get; internal set; }
        /// <summary>
        /// This is stored but never read here, whereas Unity uses it to order queued asynchronous
        /// operations.
        /// </summary>
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed
        {
            add { if (m_IsDone) value(this); else m_Completed += value; }
            remove { m_Completed -= value; }
        }
        private Action<AsyncOperation> m_Completed;

        internal void Complete()
        {
            if (m_IsDone) return;
            progress = 1f;
            m_IsDone = true;
            m_Completed?.Invoke(this);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }
    public enum UnloadSceneOptions { None = 0, UnloadAllEmbeddedSceneObjects = 1 }

    public partial struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        public int handle => m_Handle;
        public string name { get => SceneManager.Data(m_Handle)?.name; set { var d = SceneManager.Data(m_Handle); if (d != null) d.name = value; } }
        /// <summary>
        /// The path is built from the scene's name under Assets/Scenes, unlike Unity, which gives
        /// the scene asset's real project path. A scene whose asset lives in another folder
        /// therefore reports a wrong path here.
        /// </summary>
        public string path => SceneManager.Data(m_Handle) is SceneManager.SceneData d ? "Assets/Scenes/" + d.name + ".unity" : "";
        public int buildIndex => SceneManager.Data(m_Handle)?.buildIndex ?? -1;
        public bool isLoaded => SceneManager.Data(m_Handle)?.loaded ?? false;
        public bool IsValid() => SceneManager.Data(m_Handle) != null;
        public GameObject[] GetRootGameObjects()
        {
            var list = new List<GameObject>();
            GetRootGameObjects(list);
            return list.ToArray();
        }
        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            foreach (GameObject go in GameObject.AllLive())
                if (go.transform.parentInternal == null && go.m_Scene.m_Handle == m_Handle) rootGameObjects.Add(go);
        }
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static partial class SceneManager
    {
        internal sealed class SceneData { public int handle; public string name; public int buildIndex; public bool loaded; }

        private static readonly List<SceneData> s_Scenes = new List<SceneData>();
        private static readonly List<string> s_BuildList = new List<string>();
        private static readonly Dictionary<string, Action> s_Builders = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<(string name, LoadSceneMode mode, AsyncOperation op, int frame)> s_Pending = new List<(string, LoadSceneMode, AsyncOperation, int)>();
        private static int s_NextHandle = 1;
        private static SceneData s_Active;
        private static SceneData s_DontDestroy;
        internal static List<MonoBehaviour> s_Deferred;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        /// <summary>Stand-in hook: the host registers a scene by name with the code that builds its objects; the
        /// registration order gives the build index.</summary>
        public static void RegisterScene(string name, Action build)
        {
            s_Builders[name] = build;
            if (!s_BuildList.Exists(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase))) s_BuildList.Add(name);
        }

        /// <summary>Stand-in hook: loads a registered scene at once (the host's first scene), as Unity does at start.</summary>
        public static void LoadSceneNow(string name) => DoLoad(name, LoadSceneMode.Single);

        /// <summary>Stand-in hook: names the scene in use when the host builds objects itself without a registered builder.</summary>
        public static void SetActiveSceneName(string name) => Active().name = name;

        public static int sceneCount { get { int n = 0; foreach (var s in s_Scenes) if (s.loaded && s != s_DontDestroy) n++; return Math.Max(n, 1); } }
        public static int sceneCountInBuildSettings => s_BuildList.Count;

        internal static SceneData Data(int handle)
        {
            Active();
            foreach (SceneData d in s_Scenes) if (d.handle == handle) return d;
            return null;
        }

        private static SceneData Active()
        {
            if (s_Active == null)
            {
                s_Active = new SceneData { handle = s_NextHandle++, name = "Main", buildIndex = -1, loaded = true };
                s_Scenes.Add(s_Active);
            }
            return s_Active;
        }

        public static Scene GetActiveScene() => new Scene(Active().handle);
        public static Scene GetSceneAt(int index)
        {
            int i = 0;
            foreach (var s in s_Scenes)
            {
                if (!s.loaded || s == s_DontDestroy) continue;
                if (i++ == index) return new Scene(s.handle);
            }
            throw new ArgumentException("Index out of range");
        }
        public static Scene GetSceneByName(string name)
        {
            foreach (var s in s_Scenes) if (s.loaded && string.Equals(s.name, name, StringComparison.OrdinalIgnoreCase)) return new Scene(s.handle);
            return default;
        }
        public static Scene GetSceneByBuildIndex(int buildIndex)
        {
            foreach (var s in s_Scenes) if (s.loaded && s.buildIndex == buildIndex) return new Scene(s.handle);
            return default;
        }
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) { if (Resolve(sceneName) != null) s_Pending.Add((Resolve(sceneName), mode, null, -1)); else NotFound(sceneName); }
        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) { if (ByIndex(sceneBuildIndex) != null) s_Pending.Add((ByIndex(sceneBuildIndex), mode, null, -1)); else NotFound("#" + sceneBuildIndex); }

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => QueueAsync(Resolve(sceneName), mode, sceneName);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(sceneBuildIndex, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode) => QueueAsync(ByIndex(sceneBuildIndex), mode, "#" + sceneBuildIndex);

        private static AsyncOperation QueueAsync(string name, LoadSceneMode mode, string asked)
        {
            if (name == null) { NotFound(asked); return null; }
            var op = new AsyncOperation { progress = 0f };
            s_Pending.Add((name, mode, op, Time.frameCount));
            return op;
        }

        private static void NotFound(string name) =>
            Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");

        private static string Resolve(string sceneName)
        {
            if (sceneName == null) return null;
            foreach (string n in s_BuildList)
            {
                if (string.Equals(n, sceneName, StringComparison.OrdinalIgnoreCase)) return n;
                string shortName = System.IO.Path.GetFileNameWithoutExtension(sceneName);
                if (string.Equals(n, shortName, StringComparison.OrdinalIgnoreCase)) return n;
            }
            return null;
        }
        private static string ByIndex(int index) => index >= 0 && index < s_BuildList.Count ? s_BuildList[index] : null;

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) => UnloadSceneAsync(GetSceneByBuildIndex(sceneBuildIndex));
        public static AsyncOperation UnloadSceneAsync(Scene scene) => UnloadSceneAsync(scene, UnloadSceneOptions.None);
        /// <summary>
        /// The options argument is ignored, and the scene is unloaded at once, with the operation
        /// completing before it is returned. Unity unloads over later frames and refuses to unload
        /// the last loaded scene, which this stub allows.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene, UnloadSceneOptions options)
        {
            SceneData d = Data(scene.handle);
            if (d == null || !d.loaded) return null;
            var op = new AsyncOperation();
            Unload(d);
            op.Complete();
            return op;
        }

        /// <summary>Runs the loads asked for: LoadScene at the end of its frame, LoadSceneAsync one frame later.</summary>
        internal static void ProcessPendingLoads()
        {
            if (s_Pending.Count == 0) return;
            foreach (var p in s_Pending.ToArray())
            {
                if (p.op != null)
                {
                    if (p.frame >= Time.frameCount) continue;
                    // Progress jumps straight from 0 to 0.9 on the first pass after the request's
                    // frame, with no values in between. Unity raises it gradually as loading goes
                    // on.
                    p.op.progress = 0.9f;
                    if (!p.op.allowSceneActivation) continue;
                }
                s_Pending.Remove(p);
                DoLoad(p.name, p.mode);
                p.op?.Complete();
            }
        }

        private static void DoLoad(string name, LoadSceneMode mode)
        {
            EngineLoop.RunInitializeOnLoadMethods(afterSceneLoad: false);
            string resolved = Resolve(name) ?? name;
            s_Builders.TryGetValue(resolved, out Action build);
            if (mode == LoadSceneMode.Single)
                foreach (SceneData d in s_Scenes.ToArray())
                    if (d.loaded && d != s_DontDestroy) Unload(d);
            var data = new SceneData { handle = s_NextHandle++, name = resolved, buildIndex = s_BuildList.IndexOf(resolved), loaded = true };
            s_Scenes.Add(data);
            Scene oldActive = s_Active != null && s_Active.loaded ? new Scene(s_Active.handle) : default;
            SceneData previous = s_Active;
            s_Active = data;   // objects the builder makes belong to the new scene
            BuildDeferred(build);
            if (mode == LoadSceneMode.Additive && previous != null && previous.loaded) s_Active = previous;
            else activeSceneChanged?.Invoke(oldActive, new Scene(data.handle));
            Time.MarkLevelLoad();
            sceneLoaded?.Invoke(new Scene(data.handle), mode);
        }

        /// <summary>Runs a builder as a scene load does: every object is made first, then Awake/OnEnable run for all.</summary>
        public static void BuildDeferred(Action build)
        {
            if (build == null) return;
            bool outer = s_Deferred == null;
            if (outer) s_Deferred = new List<MonoBehaviour>();
            try { build(); }
            finally
            {
                if (outer)
                {
                    List<MonoBehaviour> list = s_Deferred;
                    s_Deferred = null;
                    foreach (MonoBehaviour mb in list)
                        if (Object.IsAlive(mb) && mb.gameObject.activeInHierarchy) mb.OnHostActivated();
                }
            }
        }

        private static void Unload(SceneData d)
        {
            foreach (GameObject go in new Scene(d.handle).GetRootGameObjects()) go.DestroyNow();
            d.loaded = false;
            s_Scenes.Remove(d);
            sceneUnloaded?.Invoke(new Scene(d.handle));
        }

        internal static void MoveToDontDestroy(GameObject root)
        {
            if (s_DontDestroy == null)
            {
                s_DontDestroy = new SceneData { handle = s_NextHandle++, name = "DontDestroyOnLoad", buildIndex = -1, loaded = true };
                s_Scenes.Add(s_DontDestroy);
            }
            root.m_Scene = new Scene(s_DontDestroy.handle);
        }

        internal static void NoteRootChange() { }
        internal static int RootIndex(Transform t)
        {
            int i = 0;
            foreach (GameObject go in GameObject.AllLive())
            {
                if (go.transform.parentInternal != null || go.m_Scene != t.gameObject.m_Scene) continue;
                if (go.transform == t) return i;
                i++;
            }
            return 0;
        }
    }
}
