// Stand-in for UnityEngine.Events (Unity engine): UnityEvent and UnityAction with run-time listeners, written from src's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    [Serializable]
    public abstract partial class UnityEventBase
    {
        // Listeners added from code are not serialized, so a copied object starts without them (as in Unity).
        [NonSerialized] internal List<Delegate> m_Listeners = new List<Delegate>();

        internal List<Delegate> Listeners { get { return m_Listeners ?? (m_Listeners = new List<Delegate>()); } }

        public void RemoveAllListeners() { Listeners.Clear(); }

        // Each listener runs even if an earlier one throws; the throw is logged, as Unity does.
        protected void InvokeAll(Action<Delegate> call)
        {
            foreach (Delegate d in Listeners.ToArray())
            {
                try { call(d); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    [Serializable]
    public partial class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { Listeners.Add(call); }
        public void Invoke() { InvokeAll(d => ((UnityAction)d)()); }
    }

    [Serializable]
    public partial class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { Listeners.Add(call); }
        public void Invoke(T0 arg0) { InvokeAll(d => ((UnityAction<T0>)d)(arg0)); }
    }

    [Serializable]
    public partial class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) { Listeners.Add(call); }
        public void Invoke(T0 arg0, T1 arg1) { InvokeAll(d => ((UnityAction<T0, T1>)d)(arg0, arg1)); }
    }
}
