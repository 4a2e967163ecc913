// Stand-in for Unity's coroutines and Invoke (Unity engine): yield instructions and their scheduling in HostLoop, written from src's calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class YieldInstruction { }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction { }

    public sealed partial class WaitForFixedUpdate : YieldInstruction { }

    // Waits while keepWaiting is true; the scheduler asks once a frame.
    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public virtual void Reset() { }
    }

    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private double m_Until = -1;
        public float waitTime { get; set; }

        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public override bool keepWaiting
        {
            get
            {
                if (m_Until < 0) m_Until = Time.Realtime() + waitTime;
                if (Time.Realtime() < m_Until) return true;
                // Ready for reuse, as Unity's is.
                m_Until = -1;
                return false;
            }
        }

        public override void Reset() { m_Until = -1; }
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Root;
        internal string m_MethodName;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;
        internal HostLoop.WaitKind m_Kind;
        internal object m_WaitOn;
        internal float m_Until;
        internal int m_YieldFrame;
    }

    public static partial class HostLoop
    {
        internal enum WaitKind
        {
            Frame,
            Fixed,
            EndOfFrame
        }

        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            if (owner.m_Destroyed) return null;
            if (!owner.m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.m_GameObject.m_Name + "' is inactive!");
                return null;
            }
            Coroutine co = new Coroutine { m_Owner = owner, m_Root = routine, m_MethodName = methodName };
            co.m_Stack.Push(routine);
            s_Coroutines.Add(co);
            // A coroutine runs at once up to its first yield.
            Step(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner, IEnumerator routine, Coroutine handle, string methodName)
        {
            foreach (Coroutine co in s_Coroutines.ToArray())
            {
                if (co.m_Owner != owner || co.m_Done) continue;
                if (routine != null && co.m_Root != routine) continue;
                if (handle != null && co != handle) continue;
                if (methodName != null && co.m_MethodName != methodName) continue;
                Finish(co);
            }
        }

        private static void Finish(Coroutine co)
        {
            co.m_Done = true;
            co.m_Stack.Clear();
            s_Coroutines.Remove(co);
        }

        // Advances a coroutine until it yields something that needs waiting, or ends.
        private static void Step(Coroutine co)
        {
            EnsureContext();
            while (!co.m_Done)
            {
                if (co.m_Owner.m_Destroyed) { Finish(co); return; }
                if (co.m_Stack.Count == 0) { Finish(co); return; }
                IEnumerator top = co.m_Stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish(co);
                    return;
                }
                if (co.m_Done) return;
                if (!more)
                {
                    co.m_Stack.Pop();
                    continue;
                }
                object y = top.Current;
                co.m_YieldFrame = Time.s_FrameCount;
                co.m_WaitOn = null;
                co.m_Kind = WaitKind.Frame;
                if (y == null) return;
                if (y is WaitForSeconds ws)
                {
                    co.m_WaitOn = ws;
                    co.m_Until = Time.s_Time + ws.m_Seconds;
                    return;
                }
                if (y is WaitForEndOfFrame) { co.m_Kind = WaitKind.EndOfFrame; return; }
                if (y is WaitForFixedUpdate) { co.m_Kind = WaitKind.Fixed; return; }
                if (y is Coroutine other)
                {
                    if (other.m_Done) continue;
                    co.m_WaitOn = other;
                    return;
                }
                if (y is AsyncOperation op)
                {
                    if (op.isDone) continue;
                    co.m_WaitOn = op;
                    return;
                }
                if (y is CustomYieldInstruction cy)
                {
                    if (!cy.keepWaiting) continue;
                    co.m_WaitOn = cy;
                    return;
                }
                if (y is IEnumerator nested)
                {
                    co.m_Stack.Push(nested);
                    continue;
                }
                // Anything else waits one frame, as Unity does.
                return;
            }
        }

        private static bool Ready(Coroutine co)
        {
            object w = co.m_WaitOn;
            if (w == null) return true;
            if (w is WaitForSeconds) return Time.s_Time >= co.m_Until;
            if (w is Coroutine other) return other.m_Done;
            if (w is AsyncOperation op) return op.isDone;
            if (w is CustomYieldInstruction cy) return !cy.keepWaiting;
            return true;
        }

        internal static void ResumeCoroutines(WaitKind kind)
        {
            foreach (Coroutine co in s_Coroutines.ToArray())
            {
                if (co.m_Done || co.m_Kind != kind) continue;
                // What yielded during this frame's update waits for the next frame; end-of-frame and fixed waits don't.
                if (kind == WaitKind.Frame && co.m_YieldFrame >= Time.s_FrameCount) continue;
                if (kind == WaitKind.EndOfFrame && co.m_YieldFrame > Time.s_FrameCount) continue;
                if (co.m_Owner.m_Destroyed) { Finish(co); continue; }
                if (!Ready(co)) continue;
                Step(co);
            }
        }

        // ---- Invoke ----

        private sealed class InvokeEntry
        {
            public MonoBehaviour Owner;
            public string Method;
            public float At;
            public float Repeat;
        }

        private static readonly List<InvokeEntry> s_Invokes = new List<InvokeEntry>();

        internal static void AddInvoke(MonoBehaviour owner, string method, float delay, float repeat)
        {
            if (repeat == 0f) repeat = -1f;
            s_Invokes.Add(new InvokeEntry { Owner = owner, Method = method, At = Time.s_Time + Math.Max(0f, delay), Repeat = repeat });
        }

        internal static void CancelInvoke(MonoBehaviour owner, string method)
        {
            s_Invokes.RemoveAll(e => e.Owner == (object)owner && (method == null || e.Method == method));
        }

        private static void RunInvokes()
        {
            foreach (InvokeEntry e in s_Invokes.ToArray())
            {
                if (!s_Invokes.Contains(e)) continue;
                if (e.Owner.m_Destroyed) { s_Invokes.Remove(e); continue; }
                if (Time.s_Time < e.At) continue;
                if (e.Repeat > 0f) e.At += e.Repeat;
                else s_Invokes.Remove(e);
                CallByName(e.Owner, e.Method, null, false);
            }
        }
    }
}
