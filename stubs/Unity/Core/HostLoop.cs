// Stand-in for Unity's player loop (Unity engine): the frame the host drives, messages found by reflection, activation rules, destroy, written from src's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static partial class HostLoop
    {
        public static float FixedDeltaTime = 0.02f;

        // Hooks for the other parts of the stand-in (input, physics, UI, rendering).
        public static event Action FrameStart;
        public static event Action FixedStep;
        public static event Action AfterLateUpdate;
        public static event Action BeforeOnGUI;
        public static event Action AfterOnGUI;

        // Set by Application.Quit; the host stops running frames.
        public static bool QuitRequested;
        public static int ExitCode;

        // True while Frame runs (scene loads asked for inside a frame wait for its end, as in Unity).
        public static bool InFrame { get; private set; }

        private static float s_FixedAccum;
        private static int s_Seq;

        // ---- messages by reflection ----

        internal sealed class Messages
        {
            public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnGUI, OnDisable, OnDestroy;
            public MethodInfo OnApplicationFocus, OnApplicationPause;
            public int Order;
        }

        private static readonly Dictionary<Type, Messages> s_Messages = new Dictionary<Type, Messages>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_ByName = new Dictionary<(Type, string), MethodInfo>();

        // Most-derived declaration wins, any access level, up to the engine's base classes.
        internal static MethodInfo FindMethod(Type type, string name, int maxParams)
        {
            lock (s_ByName)
            {
                if (s_ByName.TryGetValue((type, name), out MethodInfo cached)) return cached;
                MethodInfo found = null;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object) && t != typeof(ScriptableObject); t = t.BaseType)
                {
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (m.Name != name || m.IsGenericMethodDefinition || m.GetParameters().Length > maxParams) continue;
                        if (found == null || m.GetParameters().Length < found.GetParameters().Length) found = m;
                    }
                    if (found != null) break;
                }
                s_ByName[(type, name)] = found;
                return found;
            }
        }

        private static Messages Msg(Behaviour b)
        {
            return b.m_Msg ?? (b.m_Msg = MessagesOf(b.GetType()));
        }

        internal static Messages MessagesOf(Type type)
        {
            lock (s_Messages)
            {
                if (s_Messages.TryGetValue(type, out Messages m)) return m;
                m = new Messages
                {
                    Awake = FindMethod(type, "Awake", 0),
                    OnEnable = FindMethod(type, "OnEnable", 0),
                    Start = FindMethod(type, "Start", 0),
                    Update = FindMethod(type, "Update", 0),
                    LateUpdate = FindMethod(type, "LateUpdate", 0),
                    FixedUpdate = FindMethod(type, "FixedUpdate", 0),
                    OnGUI = FindMethod(type, "OnGUI", 0),
                    OnDisable = FindMethod(type, "OnDisable", 0),
                    OnDestroy = FindMethod(type, "OnDestroy", 0),
                    OnApplicationFocus = FindMethod(type, "OnApplicationFocus", 1),
                    OnApplicationPause = FindMethod(type, "OnApplicationPause", 1),
                };
                DefaultExecutionOrder attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
                m.Order = attr != null ? attr.order : 0;
                s_Messages[type] = m;
                return m;
            }
        }

        // Calls a message; an exception is logged and the loop goes on, as Unity does.
        public static object Call(MethodInfo m, object target, object arg = null)
        {
            if (m == null) return null;
            EnsureContext();
            try
            {
                ParameterInfo[] ps = m.GetParameters();
                object[] args = ps.Length == 0 ? null : new object[] { arg };
                return m.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            return null;
        }

        internal static bool HasMethod(Object target, string name) { return FindMethod(target.GetType(), name, 1) != null; }

        internal static object CallByName(Object target, string name, object arg, bool quiet)
        {
            MethodInfo m = FindMethod(target.GetType(), name, 1);
            if (m == null)
            {
                if (!quiet) Debug.LogError("Trying to call method " + target.GetType().Name + "." + name + " couldn't be called.");
                return null;
            }
            return Call(m, target, arg);
        }

        // ---- the behaviours, in execution order ----

        private static readonly List<Behaviour> s_Behaviours = new List<Behaviour>();
        private static Behaviour[] s_Snapshot;

        private static void Register(Behaviour b)
        {
            b.m_Seq = ++s_Seq;
            int order = Msg(b).Order;
            int i = s_Behaviours.Count;
            while (i > 0 && MessagesOf(s_Behaviours[i - 1].GetType()).Order > order) i--;
            s_Behaviours.Insert(i, b);
            s_Snapshot = null;
        }

        private static Behaviour[] Behaviours()
        {
            if (s_Snapshot == null) s_Snapshot = s_Behaviours.ToArray();
            return s_Snapshot;
        }

        // ---- activation ----

        private static int s_Defer;
        private static readonly List<Behaviour> s_Deferred = new List<Behaviour>();

        // Scene builds and Instantiate hold activation back until the whole hierarchy is in place.
        internal static void BeginDefer() { s_Defer++; }

        internal static void EndDefer()
        {
            if (--s_Defer > 0) return;
            s_Defer = 0;
            List<Behaviour> list = new List<Behaviour>(s_Deferred);
            s_Deferred.Clear();
            // Stable sort by execution order, like a scene's Awake pass.
            List<(int, int, Behaviour)> keyed = new List<(int, int, Behaviour)>();
            for (int i = 0; i < list.Count; i++) keyed.Add((MessagesOf(list[i].GetType()).Order, i, list[i]));
            keyed.Sort((a, b) => a.Item1 != b.Item1 ? a.Item1.CompareTo(b.Item1) : a.Item2.CompareTo(b.Item2));
            foreach ((int, int, Behaviour) k in keyed)
            {
                Behaviour b = k.Item3;
                if (!b.m_Destroyed && b.m_GameObject.activeInHierarchy) Activate(b);
            }
        }

        private static void Activate(Behaviour b)
        {
            if (s_Defer > 0)
            {
                if (!s_Deferred.Contains(b)) s_Deferred.Add(b);
                return;
            }
            Messages m = Msg(b);
            if (!b.m_Awoken)
            {
                b.m_Awoken = true;
                Call(m.Awake, b);
                if (b.m_Destroyed || !b.m_GameObject.activeInHierarchy) return;
            }
            if (b.m_Enabled && !b.m_EnableCalled)
            {
                b.m_EnableCalled = true;
                Call(m.OnEnable, b);
            }
        }

        private static void Deactivate(Behaviour b)
        {
            if (!b.m_EnableCalled) return;
            b.m_EnableCalled = false;
            Call(Msg(b).OnDisable, b);
        }

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("AddComponent asking for invalid type " + type);
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(type))
            {
                // Asking for a RectTransform swaps the plain Transform for one, keeping place and children.
                Transform old = go.Tr;
                if (type.IsInstanceOfType(old)) return null;
                Component.s_Owner = go;
                Transform tr = (Transform)Activator.CreateInstance(type, true);
                tr.m_GameObject = go;
                tr.m_Parent = old.m_Parent;
                if (old.m_Parent != null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = tr;
                tr.m_Children.AddRange(old.m_Children);
                foreach (Transform c in old.m_Children) c.m_Parent = tr;
                tr.m_LocalPosition = old.m_LocalPosition;
                tr.m_LocalRotation = old.m_LocalRotation;
                tr.m_LocalScale = old.m_LocalScale;
                old.m_Destroyed = true;
                go.m_Components[0] = tr;
                return tr;
            }
            if (Attribute.IsDefined(type, typeof(DisallowMultipleComponent), true))
            {
                foreach (Component c in go.m_Components)
                {
                    if (!c.m_Destroyed && c.GetType() == type)
                    {
                        Debug.LogWarning("The component " + type.Name + " can't be added because " + go.m_Name + " already contains the same component.");
                        return null;
                    }
                }
            }
            // The components it requires come first, as in Unity.
            foreach (RequireComponent rc in (RequireComponent[])Attribute.GetCustomAttributes(type, typeof(RequireComponent), true))
            {
                foreach (Type need in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                {
                    if (need == null || typeof(Transform).IsAssignableFrom(need) && go.Tr.GetType() == need) continue;
                    if (go.GetComponent(need) == null && !need.IsAbstract) AddComponent(go, need);
                }
            }
            Component.s_Owner = go;
            Component comp;
            try
            {
                comp = (Component)Activator.CreateInstance(type, true);
            }
            catch (TargetInvocationException e)
            {
                Component.s_Owner = null;
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
            comp.m_GameObject = go;
            go.m_Components.Add(comp);
            if (comp is Behaviour b)
            {
                Register(b);
                if (go.activeInHierarchy) Activate(b);
            }
            return comp;
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b.m_Destroyed || b.m_GameObject == null || !b.m_GameObject.activeInHierarchy) return;
            if (b.m_Enabled) Activate(b);
            else if (s_Defer == 0 || b.m_EnableCalled) Deactivate(b);
        }

        private static void Subtree(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (Transform c in go.Tr.m_Children) Subtree(c.m_GameObject, into);
        }

        internal static void SetActive(GameObject go, bool value)
        {
            List<GameObject> tree = new List<GameObject>();
            Subtree(go, tree);
            List<GameObject> wasActive = new List<GameObject>();
            foreach (GameObject g in tree) if (g.activeInHierarchy) wasActive.Add(g);
            go.m_ActiveSelf = value;
            ApplyActivity(tree, wasActive);
        }

        // Called after a re-parent that may have changed whether the moved object is active in the hierarchy.
        internal static void HierarchyMoved(GameObject go, bool wasActive)
        {
            if (go.activeInHierarchy == wasActive) return;
            List<GameObject> tree = new List<GameObject>();
            Subtree(go, tree);
            List<GameObject> was = new List<GameObject>();
            if (wasActive)
            {
                // Everything below that was active-self was active before the move.
                foreach (GameObject g in tree) if (ActiveBelow(g, go)) was.Add(g);
            }
            ApplyActivity(tree, was);
        }

        private static bool ActiveBelow(GameObject g, GameObject top)
        {
            for (Transform t = g.Tr; t != null; t = t.m_Parent)
            {
                if (!t.m_GameObject.m_ActiveSelf) return false;
                if (t.m_GameObject == top) return true;
            }
            return true;
        }

        private static void ApplyActivity(List<GameObject> tree, List<GameObject> wasActive)
        {
            foreach (GameObject g in tree)
            {
                if (g.m_Destroyed) continue;
                bool was = wasActive.Contains(g);
                bool now = g.activeInHierarchy;
                if (was == now) continue;
                foreach (Component c in g.m_Components.ToArray())
                {
                    if (!(c is Behaviour b) || b.m_Destroyed) continue;
                    if (now) Activate(b);
                    else
                    {
                        Deactivate(b);
                        // Unity stops a deactivated object's coroutines.
                        if (b is MonoBehaviour mb) StopCoroutines(mb, null, null, null);
                    }
                }
            }
        }

        internal static void AwakeScriptable(ScriptableObject so)
        {
            Messages m = MessagesOf(so.GetType());
            Call(m.Awake, so);
            Call(m.OnEnable, so);
        }

        // ---- destroy ----

        private struct PendingDestroy
        {
            public Object Target;
            public float At;
        }

        private static readonly List<PendingDestroy> s_PendingDestroy = new List<PendingDestroy>();

        internal static void QueueDestroy(Object obj, float delay)
        {
            s_PendingDestroy.Add(new PendingDestroy { Target = obj, At = delay > 0f ? Time.s_Time + delay : float.NegativeInfinity });
            // Outside a frame (the host, a test) there is no end of frame to wait for.
            if (!InFrame && delay <= 0f) ApplyDestroys();
        }

        private static void ApplyDestroys()
        {
            for (int guard = 0; guard < 8; guard++)
            {
                List<Object> due = new List<Object>();
                for (int i = s_PendingDestroy.Count - 1; i >= 0; i--)
                {
                    if (s_PendingDestroy[i].At <= Time.s_Time)
                    {
                        due.Insert(0, s_PendingDestroy[i].Target);
                        s_PendingDestroy.RemoveAt(i);
                    }
                }
                if (due.Count == 0) return;
                foreach (Object o in due) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (!Object.IsAlive(obj)) return;
            if (obj is GameObject go)
            {
                DestroyGameObject(go);
            }
            else if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            }
            else if (obj is Component c)
            {
                DestroyComponent(c);
                c.m_GameObject.m_Components.Remove(c);
            }
            else
            {
                if (obj is ScriptableObject so)
                {
                    Messages m = MessagesOf(so.GetType());
                    Call(m.OnDisable, so);
                    Call(m.OnDestroy, so);
                }
                obj.m_Destroyed = true;
                lock (Object.s_LiveOther) Object.s_LiveOther.Remove(obj);
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (c.m_Destroyed) return;
            if (c is Behaviour b) Deactivate(b);
            NotifyDestroy(c);
            c.m_Destroyed = true;
        }

        // OnDestroy and the end of its coroutines and invokes; the object stays usable until marked.
        private static void NotifyDestroy(Component c)
        {
            if (!(c is Behaviour b)) return;
            if (b.m_Awoken)
            {
                b.m_Awoken = false;
                Call(Msg(b).OnDestroy, b);
            }
            if (b is MonoBehaviour mb)
            {
                StopCoroutines(mb, null, null, null);
                CancelInvoke(mb, null);
            }
            s_Behaviours.Remove(b);
            s_Snapshot = null;
        }

        private static void DestroyGameObject(GameObject go)
        {
            List<GameObject> tree = new List<GameObject>();
            Subtree(go, tree);
            // OnDisable for everything first, then OnDestroy, and only then is anything marked gone,
            // so OnDestroy can still reach its parents and children as in Unity.
            foreach (GameObject g in tree)
            {
                foreach (Component c in g.m_Components.ToArray())
                {
                    if (c is Behaviour b && !b.m_Destroyed) Deactivate(b);
                }
            }
            foreach (GameObject g in tree)
            {
                foreach (Component c in g.m_Components.ToArray())
                {
                    if (!c.m_Destroyed) NotifyDestroy(c);
                }
            }
            foreach (GameObject g in tree)
            {
                foreach (Component c in g.m_Components) c.m_Destroyed = true;
                g.m_Destroyed = true;
            }
            Transform t = go.Tr;
            if (t.m_Parent != null) t.m_Parent.m_Children.Remove(t);
            foreach (GameObject g in tree) GameObject.s_Live.Remove(g);
        }

        // ---- the frame ----

        public static void Frame(float dt = 1f / 60f)
        {
            EnsureContext();
            InFrame = true;
            try
            {
                Raise(FrameStart);
                Time.Advance(dt);
                // Async loads asked for before this frame finish first, so one asked for by a continuation pumped here waits a frame, as in Unity.
                SceneManagement.SceneManager.RunPendingAsync();
                s_Context.Pump();
                CompletePending();
                RunStarts();

                s_FixedAccum += Time.s_DeltaTime;
                int steps = 0;
                while (s_FixedAccum >= FixedDeltaTime && FixedDeltaTime > 0f)
                {
                    s_FixedAccum -= FixedDeltaTime;
                    // Unity caps the catch-up so one slow frame doesn't run a burst of steps.
                    if (++steps > Math.Max(1, (int)(Time.maximumDeltaTime / FixedDeltaTime))) { s_FixedAccum = 0f; break; }
                    Time.s_FixedTime += FixedDeltaTime;
                    Time.s_InFixed = true;
                    try
                    {
                        foreach (Behaviour b in Behaviours())
                        {
                            if (Runs(b)) Call(Msg(b).FixedUpdate, b);
                        }
                        Raise(FixedStep);
                        ResumeCoroutines(WaitKind.Fixed);
                    }
                    finally
                    {
                        Time.s_InFixed = false;
                    }
                }

                RunStarts();
                foreach (Behaviour b in Behaviours())
                {
                    if (Runs(b)) Call(Msg(b).Update, b);
                }
                ResumeCoroutines(WaitKind.Frame);
                RunInvokes();
                foreach (Behaviour b in Behaviours())
                {
                    if (Runs(b)) Call(Msg(b).LateUpdate, b);
                }
                Raise(AfterLateUpdate);

                Raise(BeforeOnGUI);
                foreach (Behaviour b in Behaviours())
                {
                    // OnGUI is called only once per frame here; Unity calls it several times a
                    // frame, once for each GUI event such as layout, repaint and each input event.
                    if (Runs(b)) Call(Msg(b).OnGUI, b);
                }
                Raise(AfterOnGUI);

                ResumeCoroutines(WaitKind.EndOfFrame);
                // Destroys asked for during Update, LateUpdate or OnGUI take effect only here,
                // after OnGUI and the end-of-frame coroutines, so those still see the objects. In
                // Unity, destruction happens after the Update loop and before rendering, so the
                // objects are already gone there.
                ApplyDestroys();
                SceneManagement.SceneManager.RunPendingLoads();
            }
            finally
            {
                InFrame = false;
            }
        }

        private static bool Runs(Behaviour b)
        {
            return b.m_Started && b.m_EnableCalled && b.m_Enabled && !b.m_Destroyed;
        }

        private static void Raise(Action a)
        {
            if (a == null) return;
            foreach (Action d in a.GetInvocationList())
            {
                try { d(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // Start runs once, before the first Update of each enabled behaviour; an IEnumerator Start becomes a coroutine.
        private static void RunStarts()
        {
            foreach (Behaviour b in Behaviours())
            {
                if (b.m_Started || b.m_Destroyed || !b.m_EnableCalled || !b.m_Enabled) continue;
                b.m_Started = true;
                object r = Call(Msg(b).Start, b);
                if (r is IEnumerator e && b is MonoBehaviour mb && !mb.m_Destroyed && mb.m_GameObject.activeInHierarchy) StartCoroutine(mb, e, "Start");
            }
        }

        // Sends a message with one optional argument to every awake behaviour of active objects.
        internal static void Broadcast(string message, object arg)
        {
            foreach (Behaviour b in Behaviours())
            {
                if (b.m_Destroyed || !b.m_Awoken || !b.m_GameObject.activeInHierarchy) continue;
                MethodInfo m = FindMethod(b.GetType(), message, 1);
                if (m != null) Call(m, b, arg);
            }
        }

        // ---- [RuntimeInitializeOnLoadMethod] ----

        public static void RunInitializeHooks(Assembly asm, RuntimeInitializeLoadType when)
        {
            EnsureContext();
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
            foreach (Type t in types)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    RuntimeInitializeOnLoadMethodAttribute a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (a == null || a.loadType != when || m.GetParameters().Length != 0) continue;
                    Call(m, null);
                }
            }
        }

        // ---- reset (tests start clean in one process) ----

        public static void Reset()
        {
            InFrame = false;
            foreach (GameObject go in GameObject.s_Live.ToArray())
            {
                if (!go.m_Destroyed && go.Tr.m_Parent == null) DestroyNow(go);
            }
            GameObject.s_Live.Clear();
            Object[] others;
            lock (Object.s_LiveOther) others = Object.s_LiveOther.ToArray();
            foreach (Object o in others) o.m_Destroyed = true;
            lock (Object.s_LiveOther) Object.s_LiveOther.Clear();
            s_Behaviours.Clear();
            s_Snapshot = null;
            s_Deferred.Clear();
            s_Defer = 0;
            s_PendingDestroy.Clear();
            s_Coroutines.Clear();
            s_Invokes.Clear();
            s_FixedAccum = 0f;
            QuitRequested = false;
            ExitCode = 0;
            Time.ResetClocks();
            FixedDeltaTime = 0.02f;
            s_Context.Clear();
            lock (s_CompleteNext) s_CompleteNext.Clear();
            SceneManagement.SceneManager.ResetScenes();
            Resources.ClearCache();
            Application.ClearHandlers();
        }

        // ---- main-thread synchronization context ----

        private static readonly MainThreadContext s_Context = new MainThreadContext();

        // Installed on whichever thread runs the loop, so awaits made by game code come back in a later frame.
        internal static void EnsureContext()
        {
            if (SynchronizationContext.Current != s_Context)
            {
                s_Context.MainThread = Thread.CurrentThread;
                SynchronizationContext.SetSynchronizationContext(s_Context);
            }
        }

        private sealed class MainThreadContext : SynchronizationContext
        {
            private readonly Queue<(SendOrPostCallback, object)> m_Queue = new Queue<(SendOrPostCallback, object)>();
            public Thread MainThread;

            public override void Post(SendOrPostCallback d, object state)
            {
                lock (m_Queue) m_Queue.Enqueue((d, state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == MainThread)
                {
                    d(state);
                    return;
                }
                using (ManualResetEventSlim done = new ManualResetEventSlim())
                {
                    Post(s => { try { d(s); } finally { done.Set(); } }, state);
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy() { return this; }

            // Runs what was posted before this frame's pump began; later posts wait for the next frame.
            public void Pump()
            {
                int n;
                lock (m_Queue) n = m_Queue.Count;
                for (int i = 0; i < n; i++)
                {
                    (SendOrPostCallback, object) item;
                    lock (m_Queue) item = m_Queue.Dequeue();
                    try { item.Item1(item.Item2); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }

            public void Clear()
            {
                lock (m_Queue) m_Queue.Clear();
            }
        }
    }
}
