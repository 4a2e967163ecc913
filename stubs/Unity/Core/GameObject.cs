// Stand-in for UnityEngine.GameObject (Unity engine): components, active state, layer, tag and scene, written from src's calls.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        // Every live GameObject in creation order; the Find family and scenes walk it.
        internal static readonly List<GameObject> s_Live = new List<GameObject>();

        [NonSerialized] internal readonly List<Component> m_Components = new List<Component>();
        [NonSerialized] internal bool m_ActiveSelf = true;
        [NonSerialized] internal int m_Layer;
        [NonSerialized] internal string m_Tag = "Untagged";
        [NonSerialized] internal int m_Scene;
        // Assets (Resources prefabs) live outside every scene and never run.
        [NonSerialized] internal bool m_IsAsset;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, null) { }

        public GameObject(string name, params Type[] components)
        {
            Init(name, false, components);
        }

        internal GameObject(string name, bool asset)
        {
            Init(name, asset, null);
        }

        private void Init(string name, bool asset, Type[] components)
        {
            m_Name = name ?? "";
            m_IsAsset = asset;
            m_Scene = asset ? 0 : SceneManager.SceneForNewObject();
            s_Live.Add(this);
            // A Transform-derived type in the list (RectTransform) takes the place of the plain Transform.
            Type transformType = typeof(Transform);
            if (components != null)
            {
                foreach (Type t in components)
                {
                    if (t != null && typeof(Transform).IsAssignableFrom(t)) transformType = t;
                }
            }
            Component.s_Owner = this;
            Transform tr = (Transform)Activator.CreateInstance(transformType, true);
            tr.m_GameObject = this;
            m_Components.Add(tr);
            if (components != null)
            {
                foreach (Type t in components)
                {
                    if (t != null && !typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
                }
            }
        }

        public Transform transform
        {
            get { ThrowIfDestroyed(); return (Transform)m_Components[0]; }
        }

        // The engine's own access, which works on destroyed objects too.
        internal Transform Tr { get { return (Transform)m_Components[0]; } }

        public int layer
        {
            get { return m_Layer; }
            set { m_Layer = value; }
        }

        public string tag
        {
            get { return m_Tag; }
            // Here any non-empty string is stored as the tag, and null or empty becomes Untagged;
            // Unity accepts only tags declared in the project's tag manager.
            set { m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        }

        public bool isStatic { get; set; }

        public bool CompareTag(string tag) { return m_Tag == tag; }

        public Scene scene
        {
            get
            {
                Transform r = transform.root;
                return new Scene(r.m_GameObject.m_Scene);
            }
        }

        public bool activeSelf { get { return m_ActiveSelf; } }

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed || m_IsAsset || !m_ActiveSelf) return false;
                Transform p = transform.m_Parent;
                return p == null ? true : p.m_GameObject.activeInHierarchy;
            }
        }

        // A prefab asset is never active in a scene, yet its own active objects are searched as Unity does
        // (prefab.GetComponentInChildren<MeshFilter>()); in a scene this is activeInHierarchy.
        internal bool ActiveForSearch
        {
            get
            {
                if (!m_IsAsset) return activeInHierarchy;
                if (m_Destroyed || !m_ActiveSelf) return false;
                Transform p = transform.m_Parent;
                return p == null || p.m_GameObject.ActiveForSearch;
            }
        }

        public void SetActive(bool value)
        {
            ThrowIfDestroyed();
            if (m_ActiveSelf == value) return;
            HostLoop.SetActive(this, value);
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type componentType)
        {
            ThrowIfDestroyed();
            return HostLoop.AddComponent(this, componentType);
        }

        public T GetComponent<T>()
        {
            Component c = GetComponent(typeof(T));
            // A missing component gives null (src tests the result).
            return c is T t ? t : default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
            {
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            List<T> list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_Components)
            {
                if (!c.m_Destroyed && c is T t) results.Add(t);
            }
        }

        // Depth-first over this object and its children; inactive ones only when asked.
        private void Collect<T>(bool includeInactive, List<T> results, bool firstOnly)
        {
            if (!includeInactive && !ActiveForSearch) return;
            foreach (Component c in m_Components)
            {
                if (!c.m_Destroyed && c is T t)
                {
                    results.Add(t);
                    if (firstOnly) return;
                }
            }
            foreach (Transform child in transform.m_Children.ToArray())
            {
                child.m_GameObject.Collect(includeInactive, results, firstOnly);
                if (firstOnly && results.Count > 0) return;
            }
        }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            Collect(includeInactive, list, true);
            return list.Count > 0 ? list[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            Collect(includeInactive, list, false);
            return list.ToArray();
        }

        private void CollectUp<T>(bool includeInactive, List<T> results, bool firstOnly)
        {
            for (Transform t = transform; t != null; t = t.m_Parent)
            {
                GameObject go = t.m_GameObject;
                if (!includeInactive && !go.ActiveForSearch) continue;
                foreach (Component c in go.m_Components)
                {
                    if (!c.m_Destroyed && c is T x)
                    {
                        results.Add(x);
                        if (firstOnly) return;
                    }
                }
            }
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            CollectUp(includeInactive, list, true);
            return list.Count > 0 ? list[0] : default(T);
        }

        public void GetComponentsInParent<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            CollectUp(includeInactive, results, false);
        }

        // ---- messages ----

        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            foreach (Component c in m_Components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.m_Destroyed && HostLoop.HasMethod(mb, methodName))
                {
                    HostLoop.CallByName(mb, methodName, value, false);
                    received = true;
                }
            }
            if (!received && options == SendMessageOptions.RequireReceiver) Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        // ---- finding ----

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (name.Contains("/"))
            {
                // A path: the first part names a root, the rest is found beneath it.
                bool rooted = name.StartsWith("/");
                string path = name.TrimStart('/');
                int slash = path.IndexOf('/');
                string first = slash < 0 ? path : path.Substring(0, slash);
                foreach (GameObject go in s_Live.ToArray())
                {
                    if (go.m_Destroyed || go.m_IsAsset || !go.activeInHierarchy) continue;
                    if (rooted && go.Tr.m_Parent != null) continue;
                    if (go.m_Name != first) continue;
                    if (slash < 0) return go;
                    Transform t = go.Tr.Find(path.Substring(slash + 1));
                    if (t != null && t.m_GameObject.activeInHierarchy) return t.m_GameObject;
                }
                return null;
            }
            foreach (GameObject go in s_Live)
            {
                if (!go.m_Destroyed && !go.m_IsAsset && go.m_Name == name && go.activeInHierarchy) return go;
            }
            return null;
        }

        /// <summary>
        /// Tags are compared as plain text, so a tag that was never declared gives null here, while
        /// Unity throws a UnityException for a tag not defined in the tag manager.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag)
        {
            foreach (GameObject go in s_Live)
            {
                if (!go.m_Destroyed && !go.m_IsAsset && go.m_Tag == tag && go.activeInHierarchy) return go;
            }
            return null;
        }

        /// <summary>
        /// As with FindGameObjectWithTag, an undeclared tag gives an empty array here, where Unity
        /// throws a UnityException.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            List<GameObject> list = new List<GameObject>();
            foreach (GameObject go in s_Live)
            {
                if (!go.m_Destroyed && !go.m_IsAsset && go.m_Tag == tag && go.activeInHierarchy) list.Add(go);
            }
            return list.ToArray();
        }
    }
}
