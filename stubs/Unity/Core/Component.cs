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

        public string tag
        {
            get { return gameObject.tag; }
            set { gameObject.tag = value; }
        }

        public bool CompareTag(string tag) { return gameObject.CompareTag(tag); }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return gameObject.GetComponent(type); }
        public Component GetComponent(string type) { return gameObject.GetComponent(type); }
        public bool TryGetComponent<T>(out T component) { return gameObject.TryGetComponent(out component); }
        public bool TryGetComponent(Type type, out Component component) { return gameObject.TryGetComponent(type, out component); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
        public void GetComponents<T>(List<T> results) { gameObject.GetComponents(results); }
        public Component[] GetComponents(Type type) { return gameObject.GetComponents(type); }
        public T GetComponentInChildren<T>() { return gameObject.GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public Component GetComponentInChildren(Type type) { return gameObject.GetComponentInChildren(type, false); }
        public Component GetComponentInChildren(Type type, bool includeInactive) { return gameObject.GetComponentInChildren(type, includeInactive); }
        public T[] GetComponentsInChildren<T>() { return gameObject.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public void GetComponentsInChildren<T>(List<T> results) { gameObject.GetComponentsInChildren(false, results); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { gameObject.GetComponentsInChildren(includeInactive, result); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) { return gameObject.GetComponentsInChildren(type, includeInactive); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool includeInactive) { return gameObject.GetComponentInParent<T>(includeInactive); }
        public Component GetComponentInParent(Type type) { return gameObject.GetComponentInParent(type, false); }
        public Component GetComponentInParent(Type type, bool includeInactive) { return gameObject.GetComponentInParent(type, includeInactive); }
        public T[] GetComponentsInParent<T>() { return gameObject.GetComponentsInParent<T>(false); }
        public T[] GetComponentsInParent<T>(bool includeInactive) { return gameObject.GetComponentsInParent<T>(includeInactive); }
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) { gameObject.GetComponentsInParent(includeInactive, results); }

        public void SendMessage(string methodName) { gameObject.SendMessage(methodName, null, SendMessageOptions.RequireReceiver); }
        public void SendMessage(string methodName, object value) { gameObject.SendMessage(methodName, value, SendMessageOptions.RequireReceiver); }
        public void SendMessage(string methodName, object value, SendMessageOptions options) { gameObject.SendMessage(methodName, value, options); }
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) { gameObject.BroadcastMessage(methodName, parameter, options); }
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
        public bool useGUILayout { get; set; } = true;

        public static void print(object message) { Debug.Log(message); }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            return HostLoop.StartCoroutine(this, routine, null);
        }

        public Coroutine StartCoroutine(string methodName) { return StartCoroutine(methodName, null); }

        public Coroutine StartCoroutine(string methodName, object value)
        {
            object r = HostLoop.CallByName(this, methodName, value, true);
            IEnumerator e = r as IEnumerator;
            if (e == null)
            {
                Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
                return null;
            }
            return HostLoop.StartCoroutine(this, e, methodName);
        }

        public void StopCoroutine(IEnumerator routine) { HostLoop.StopCoroutines(this, routine, null, null); }
        public void StopCoroutine(Coroutine routine) { HostLoop.StopCoroutines(this, null, routine, null); }
        public void StopCoroutine(string methodName) { HostLoop.StopCoroutines(this, null, null, methodName); }
        public void StopAllCoroutines() { HostLoop.StopCoroutines(this, null, null, null); }

        public void Invoke(string methodName, float time) { HostLoop.AddInvoke(this, methodName, time, -1f); }
        public void InvokeRepeating(string methodName, float time, float repeatRate) { HostLoop.AddInvoke(this, methodName, time, repeatRate); }
        public void CancelInvoke() { HostLoop.CancelInvoke(this, null); }
        public void CancelInvoke(string methodName) { HostLoop.CancelInvoke(this, methodName); }
        public bool IsInvoking() { return HostLoop.IsInvoking(this, null); }
        public bool IsInvoking(string methodName) { return HostLoop.IsInvoking(this, methodName); }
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
