// Stand-in for UnityEngine.Coroutine, YieldInstruction, WaitForSeconds(Realtime), WaitForEndOfFrame, WaitForFixedUpdate, WaitUntil, WaitWhile, CustomYieldInstruction (Unity engine).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class YieldInstruction { }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float m_WaitUntilTime = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntilTime < 0f) m_WaitUntilTime = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_WaitUntilTime;
                if (!wait) m_WaitUntilTime = -1f;
                return wait;
            }
        }
        public override void Reset() { m_WaitUntilTime = -1f; }
    }

    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }
    public sealed partial class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => m_Predicate();
    }

    /// <summary>A running coroutine: a stack of enumerators (nested IEnumerators run inside their caller) and what it waits for.</summary>
    public sealed partial class Coroutine : YieldInstruction
    {
        internal enum Phase { Update, FixedUpdate, EndOfFrame }
        private static readonly List<Coroutine> s_Running = new List<Coroutine>();

        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Root;
        internal string m_MethodName;
        internal bool m_Done;
        private readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        private Phase m_Phase = Phase.Update;
        private float m_ResumeTime;       // for WaitForSeconds (scaled time)
        private object m_WaitObject;      // Coroutine, CustomYieldInstruction, AsyncOperation
        private int m_ResumeFrame;        // yield null resumes on a later frame

        private Coroutine() { }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            var c = new Coroutine { m_Owner = owner, m_Root = routine, m_MethodName = methodName };
            c.m_Stack.Push(routine);
            s_Running.Add(c);
            c.Step();
            return c;
        }

        internal void Stop()
        {
            m_Done = true;
            s_Running.Remove(this);
        }

        // A coroutine that ran to its end lets the ones waiting on it go on in the same frame.
        private void Finish()
        {
            Stop();
            foreach (Coroutine c in s_Running.ToArray())
                if (!c.m_Done && c.m_WaitObject == this && Object.IsAlive(c.m_Owner) && c.m_Owner.gameObject.activeInHierarchy) c.Step();
        }

        internal static void StopWhere(Predicate<Coroutine> match)
        {
            foreach (Coroutine c in s_Running.ToArray())
                if (match(c)) c.Stop();
        }

        /// <summary>Resumes every coroutine waiting in the given phase whose wait is over.</summary>
        internal static void Run(Phase phase)
        {
            foreach (Coroutine c in s_Running.ToArray())
            {
                if (c.m_Done) continue;
                if (!Object.IsAlive(c.m_Owner) || !c.m_Owner.gameObject.activeInHierarchy) { c.Stop(); continue; }
                if (c.m_Phase != phase) continue;
                if (c.Ready()) c.Step();
            }
        }

        private bool Ready()
        {
            if (m_Phase != Phase.Update) return true;
            if (Time.frameCount < m_ResumeFrame) return false;
            switch (m_WaitObject)
            {
                case null: return Time.time >= m_ResumeTime;
                case Coroutine co: return co.m_Done;
                case CustomYieldInstruction cy: return !cy.keepWaiting;
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }

        private void Step()
        {
            m_WaitObject = null;
            m_ResumeTime = 0f;
            m_Phase = Phase.Update;
            while (!m_Done)
            {
                if (m_Stack.Count == 0) { Finish(); return; }
                IEnumerator top = m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e, m_Owner);
                    Stop();
                    return;
                }
                if (m_Done) return;
                if (!more) { m_Stack.Pop(); continue; }
                object y = top.Current;
                switch (y)
                {
                    case null:
                        m_ResumeFrame = Time.frameCount + 1;
                        return;
                    case WaitForSeconds w:
                        m_ResumeTime = Time.time + w.m_Seconds;
                        m_ResumeFrame = Time.frameCount + 1;
                        return;
                    case WaitForEndOfFrame _:
                        m_Phase = Phase.EndOfFrame;
                        return;
                    case WaitForFixedUpdate _:
                        m_Phase = Phase.FixedUpdate;
                        return;
                    case Coroutine co:
                        if (co.m_Done) continue;
                        m_WaitObject = co;
                        return;
                    case CustomYieldInstruction cy:
                        if (!cy.keepWaiting) continue;
                        m_WaitObject = cy;
                        return;
                    case AsyncOperation op:
                        if (op.isDone) continue;
                        m_WaitObject = op;
                        return;
                    case IEnumerator nested:
                        m_Stack.Push(nested);
                        continue;
                    default:
                        m_ResumeFrame = Time.frameCount + 1;
                        return;
                }
            }
        }
    }
}
