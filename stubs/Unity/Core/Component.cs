// Stand-in for UnityEngine.Component / Behaviour / MonoBehaviour (Unity engine): a component's tie to its GameObject, enabling, coroutines and Invoke, written from src's calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Component : Object
    {
        // Lets a component reach its GameObject from its own constructor (AddComponent sets it before construction).
        [ThreadStatic] internal static GameObject s_Owner;
        [NonSerialized] internal GameObject m_GameObject;

        public Component()
        {
            m_GameObject = s_Owner;
            s_Owner = null;
        }

        public GameObject gameObject
        {
            get { ThrowIfDestroyed(); return m_GameObject; }
        }

        public Transform transform
        {
            get { ThrowIfDestroyed(); return m_GameObject.transform; }
        }

        internal override string NameOf() { return m_GameObject != null ? m_GameObject.m_Name : m_Name; }
        internal override void SetName(string value) { if (m_GameObject != null) m_GameObject.m_Name = value ?? ""; else m_Name = value ?? ""; }

        public bool CompareTag(string tag) { return gameObject.CompareTag(tag); }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return gameObject.GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return gameObject.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(false); }
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) { gameObject.GetComponentsInParent(includeInactive, results); }
    }

    public enum SendMessageOptions
    {
        RequireReceiver = 0,
        DontRequireReceiver = 1
    }

    public partial class Behaviour : Component
    {
        [NonSerialized] internal bool m_Enabled = true;
        [NonSerialized] internal bool m_Awoken;
        [NonSerialized] internal bool m_EnableCalled;
        [NonSerialized] internal bool m_Started;
        [NonSerialized] internal int m_Seq;
        [NonSerialized] internal HostLoop.Messages m_Msg;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                HostLoop.EnabledChanged(this);
            }
        }

        public bool isActiveAndEnabled
        {
            get { return !m_Destroyed && m_Enabled && m_EnableCalled && m_GameObject != null && m_GameObject.activeInHierarchy; }
        }
    }

    public partial class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            return HostLoop.StartCoroutine(this, routine, null);
        }

        /// <summary>
        /// A null handle sets no filter in StopCoroutines, so here every coroutine of this
        /// behaviour stops, while Unity's StopCoroutine throws a NullReferenceException for a null
        /// routine.
        /// </summary>
        public void StopCoroutine(Coroutine routine) { HostLoop.StopCoroutines(this, null, routine, null); }
        public void StopAllCoroutines() { HostLoop.StopCoroutines(this, null, null, null); }

        public void Invoke(string methodName, float time) { HostLoop.AddInvoke(this, methodName, time, -1f); }
    }

    public partial class ScriptableObject : Object
    {
        public ScriptableObject()
        {
            lock (s_LiveOther) s_LiveOther.Add(this);
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.m_Name = "";
            HostLoop.AwakeScriptable(so);
            return so;
        }

        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }
    }
}
