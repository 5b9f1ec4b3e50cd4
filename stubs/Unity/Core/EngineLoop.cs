// Stand-in for the Unity player loop and UnityEngine.Time (Unity engine): the host's frame entry.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The host calls <see cref="RunFrame"/> once per frame; it runs one frame in Unity's order.</summary>
    public static partial class EngineLoop
    {
        public const float FrameTime = 1f / 60f;
        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static bool s_OrderDirty;
        private static long s_Sequence;
        private static readonly List<(Object obj, float time)> s_DestroyQueue = new List<(Object, float)>();
        private static readonly List<InvokeEntry> s_Invokes = new List<InvokeEntry>();
        private static readonly List<Action> s_EndOfFrameActions = new List<Action>();

        private sealed class InvokeEntry
        {
            public MonoBehaviour owner; public string method; public float time; public float repeat; public bool cancelled;
        }

        public static bool QuitRequested { get; internal set; }
        public static event Action FrameStarted;
        public static event Action AfterFixedUpdate;
        public static event Action AfterUpdate;

        public static void RunFrame()
        {
            RunInitializeOnLoadMethods(afterSceneLoad: false);
            RunInitializeOnLoadMethods(afterSceneLoad: true);
            Time.BeginFrame();
            FrameStarted?.Invoke();
            RunPendingStarts();

            // fixed steps
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time && Time.fixedDeltaTime > 0f)
            {
                Time.BeginFixedStep();
                foreach (MonoBehaviour mb in Ordered())
                    if (Runnable(mb)) { EnsureStarted(mb); if (Runnable(mb)) Messages.Call(mb, "FixedUpdate"); }
                AfterFixedUpdate?.Invoke();
                Coroutine.Run(Coroutine.Phase.FixedUpdate);
                Time.EndFixedStep();
            }

            foreach (MonoBehaviour mb in Ordered())
                if (Runnable(mb)) { EnsureStarted(mb); if (Runnable(mb)) Messages.Call(mb, "Update"); }
            RunInvokes();
            Coroutine.Run(Coroutine.Phase.Update);
            AfterUpdate?.Invoke();
            foreach (MonoBehaviour mb in Ordered())
                if (Runnable(mb) && mb.m_Started) Messages.Call(mb, "LateUpdate");

            Coroutine.Run(Coroutine.Phase.EndOfFrame);
            if (s_EndOfFrameActions.Count > 0)
            {
                Action[] actions = s_EndOfFrameActions.ToArray();
                s_EndOfFrameActions.Clear();
                foreach (Action a in actions) a();
            }
            FlushDestroyQueue();
            SceneManagement.SceneManager.ProcessPendingLoads();
            if (QuitRequested) Shutdown();
        }

        /// <summary>Runs an action at the end of the current frame (stand-in hook for other stand-in parts).</summary>
        internal static void AtEndOfFrame(Action action) => s_EndOfFrameActions.Add(action);

        /// <summary>Calls OnApplicationQuit on every live script, as Unity does when the player stops.</summary>
        public static void Shutdown()
        {
            if (s_ShutDown) return;
            s_ShutDown = true;
            QuitRequested = true;
            foreach (MonoBehaviour mb in Ordered())
                if (Object.IsAlive(mb)) Messages.Call(mb, "OnApplicationQuit");
            Application.RaiseQuitting();
        }
        private static bool s_ShutDown;

        internal static void RequestQuit()
        {
            QuitRequested = true;
        }

        // ---- registry ----
        internal static void Register(MonoBehaviour mb)
        {
            var attr = mb.GetType().GetCustomAttribute<DefaultExecutionOrder>(true);
            mb.m_Order = attr != null ? attr.order : 0;
            mb.m_Sequence = s_Sequence++;
            s_Behaviours.Add(mb);
            s_OrderDirty = true;
        }
        internal static void Unregister(MonoBehaviour mb) => s_Behaviours.Remove(mb);

        internal static MonoBehaviour[] Ordered()
        {
            if (s_OrderDirty)
            {
                s_Behaviours.Sort((a, b) => a.m_Order != b.m_Order ? a.m_Order.CompareTo(b.m_Order) : a.m_Sequence.CompareTo(b.m_Sequence));
                s_OrderDirty = false;
            }
            return s_Behaviours.ToArray();
        }

        private static bool Runnable(MonoBehaviour mb) => Object.IsAlive(mb) && mb.m_EnabledState && mb.m_Enabled && mb.gameObject.activeInHierarchy;

        private static void EnsureStarted(MonoBehaviour mb)
        {
            if (mb.m_Started) return;
            mb.m_Started = true;
            Messages.Call(mb, "Start");
        }

        private static void RunPendingStarts()
        {
            foreach (MonoBehaviour mb in Ordered())
                if (!mb.m_Started && Runnable(mb)) EnsureStarted(mb);
        }

        // ---- destroy queue ----
        internal static void QueueDestroy(Object obj, float delay)
        {
            float at = Time.time + Math.Max(0f, delay);
            foreach (var e in s_DestroyQueue)
                if (ReferenceEquals(e.obj, obj) && e.time <= at) return;
            s_DestroyQueue.Add((obj, at));
        }

        private static void FlushDestroyQueue()
        {
            while (true)
            {
                var due = s_DestroyQueue.FindAll(e => e.time <= Time.time);
                if (due.Count == 0) return;
                s_DestroyQueue.RemoveAll(e => e.time <= Time.time);
                foreach (var e in due)
                    if (Object.IsAlive(e.obj)) e.obj.DestroyNow();
            }
        }

        // ---- Invoke ----
        internal static void AddInvoke(MonoBehaviour owner, string method, float delay, float repeat)
        {
            if (repeat == 0f) repeat = -1f;
            s_Invokes.Add(new InvokeEntry { owner = owner, method = method, time = Time.time + Math.Max(0f, delay), repeat = repeat });
        }
        internal static void CancelInvoke(MonoBehaviour owner, string method)
        {
            foreach (InvokeEntry e in s_Invokes)
                if (e.owner == (object)owner && (method == null || e.method == method)) e.cancelled = true;
            s_Invokes.RemoveAll(e => e.cancelled);
        }
        internal static bool IsInvoking(MonoBehaviour owner, string method)
        {
            foreach (InvokeEntry e in s_Invokes)
                if (!e.cancelled && e.owner == (object)owner && (method == null || e.method == method)) return true;
            return false;
        }
        private static void RunInvokes()
        {
            foreach (InvokeEntry e in s_Invokes.ToArray())
            {
                if (e.cancelled) continue;
                if (!Object.IsAlive(e.owner)) { e.cancelled = true; continue; }
                if (Time.time < e.time) continue;
                if (!e.owner.gameObject.activeInHierarchy && e.repeat < 0f) continue;
                if (e.repeat > 0f) e.time += e.repeat; else e.cancelled = true;
                if (e.owner.gameObject.activeInHierarchy) Messages.Call(e.owner, e.method);
            }
            s_Invokes.RemoveAll(e => e.cancelled);
        }
    }

    public static partial class Time
    {
        private static float s_Time, s_FixedTime, s_UnscaledTime, s_DeltaTime, s_SmoothDelta = EngineLoop.FrameTime;
        private static float s_TimeScale = 1f;
        private static float s_LevelLoadTime;
        private static bool s_InFixed;

        public static float time => s_InFixed ? s_FixedTime : s_Time;
        public static float deltaTime => s_InFixed ? fixedDeltaTime : s_DeltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime => s_FixedTime;
        public static float unscaledTime => s_UnscaledTime;
        public static double unscaledTimeAsDouble => s_UnscaledTime;
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get => s_TimeScale; set => s_TimeScale = Math.Max(0f, value); }
        public static int frameCount { get; private set; }
        /// <summary>
        /// Advances only in whole-frame steps taken in BeginFrame. In Unity it reads the wall clock
        /// and changes even within a frame.
        /// </summary>
        public static float realtimeSinceStartup => s_UnscaledTime;
        public static float timeSinceLevelLoad => s_Time - s_LevelLoadTime;
        public static float smoothDeltaTime => s_SmoothDelta;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;

        internal static void BeginFrame()
        {
            frameCount++;
            // Every frame counts as exactly 1/60 s here, whatever time really passed. Unity
            // measures the real frame duration instead.
            unscaledDeltaTime = EngineLoop.FrameTime;
            s_UnscaledTime += unscaledDeltaTime;
            s_DeltaTime = Math.Min(EngineLoop.FrameTime, maximumDeltaTime) * s_TimeScale;
            s_Time += s_DeltaTime;
            s_SmoothDelta = s_SmoothDelta + (s_DeltaTime - s_SmoothDelta) * 0.2f;
        }
        internal static void BeginFixedStep() { s_FixedTime += fixedDeltaTime; s_InFixed = true; }
        internal static void EndFixedStep() { s_InFixed = false; }
        internal static void MarkLevelLoad() { s_LevelLoadTime = s_Time; }
    }
}
