// Stand-in for UnityEngine.Object (Unity engine): identity, the destroyed-is-null rule, Instantiate, Destroy and the Find family, written from src's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the engine's base object: each instance gets a unique id from a shared decrementing
    /// counter, a destroyed flag makes equality, the bool conversion and ToString treat the object
    /// as null, and Instantiate, Destroy and DontDestroyOnLoad hand their work to Cloner, HostLoop
    /// and SceneManager. The Find methods all go through FindAll, which scans GameObject.s_Live for
    /// scene objects and components and s_LiveOther for everything else.
    /// </summary>
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1
    }

    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }

    public partial class Object
    {
        [NonSerialized] private static int s_NextId;
        [NonSerialized] internal string m_Name = "";
        [NonSerialized] internal bool m_Destroyed;
        [NonSerialized] internal readonly int m_InstanceId;
        [NonSerialized] private HideFlags m_HideFlags;

        public Object()
        {
            // Unity hands out distinct ids; assets positive, scene objects negative. Only uniqueness matters here.
            m_InstanceId = System.Threading.Interlocked.Decrement(ref s_NextId);
        }

        public string name
        {
            get { ThrowIfDestroyed(); return NameOf(); }
            set { ThrowIfDestroyed(); SetName(value); }
        }

        // Components share their GameObject's name, so they override these.
        internal virtual string NameOf() { return m_Name; }
        internal virtual void SetName(string value) { m_Name = value ?? ""; }

        public HideFlags hideFlags
        {
            get { return m_HideFlags; }
            set { m_HideFlags = value; }
        }

        public int GetInstanceID() { return m_InstanceId; }

        public override int GetHashCode() { return m_InstanceId; }

        public override bool Equals(object other)
        {
            Object o = other as Object;
            if (o == null && other != null && !(other is Object)) return false;
            return CompareBaseObjects(this, o);
        }

        public override string ToString()
        {
            if (m_Destroyed) return "null";
            return NameOf() + " (" + GetType().FullName + ")";
        }

        internal void ThrowIfDestroyed()
        {
            // Unity throws when a destroyed object is used; the game relies on the == null check instead.
            if (m_Destroyed) throw new MissingReferenceException("The object of type '" + GetType().Name + "' has been destroyed but you are still trying to access it.");
        }

        internal static bool IsAlive(Object o) { return !ReferenceEquals(o, null) && !o.m_Destroyed; }

        private static bool CompareBaseObjects(Object a, Object b)
        {
            bool aNull = !IsAlive(a);
            bool bNull = !IsAlive(b);
            if (aNull && bNull) return true;
            if (aNull || bNull) return false;
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object x, Object y) { return CompareBaseObjects(x, y); }
        public static bool operator !=(Object x, Object y) { return !CompareBaseObjects(x, y); }
        public static implicit operator bool(Object exists) { return IsAlive(exists); }

        // ---- Destroy ----

        public static void Destroy(Object obj) { Destroy(obj, 0f); }

        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            HostLoop.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) { DestroyImmediate(obj, false); }

        /// <summary>
        /// allowDestroyingAssets is ignored in this stub, so assets are destroyed like anything
        /// else, unlike Unity, which refuses to destroy an asset unless this argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!IsAlive(obj)) return;
            HostLoop.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject;
            if (ReferenceEquals(go, null) && target is Component c) go = c.gameObject;
            if (!IsAlive(go)) return;
            if (go.Tr.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            SceneManagement.SceneManager.MoveToDontDestroy(go);
        }

        // ---- Instantiate ----

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Cloner.Clone(original, null, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Cloner.Clone(original, parent, false, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Cloner.Clone(original, null, true, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Cloner.Clone(original, parent, true, position, rotation);
        }

        // ---- Find family: scene objects only (assets such as Resources prefabs are not found, as in Unity) ----

        internal static List<Object> FindAll(Type type, bool includeInactive)
        {
            List<Object> result = new List<Object>();
            if (typeof(Component).IsAssignableFrom(type) || type.IsInterface)
            {
                foreach (GameObject go in GameObject.s_Live)
                {
                    if (go.m_Destroyed || go.m_IsAsset) continue;
                    if (!includeInactive && !go.activeInHierarchy) continue;
                    foreach (Component c in go.m_Components)
                    {
                        if (c.m_Destroyed || !type.IsInstanceOfType(c)) continue;
                        result.Add(c);
                    }
                }
            }
            else if (type == typeof(GameObject))
            {
                foreach (GameObject go in GameObject.s_Live)
                {
                    if (go.m_Destroyed || go.m_IsAsset) continue;
                    if (!includeInactive && !go.activeInHierarchy) continue;
                    result.Add(go);
                }
            }
            else
            {
                // Asking for Object itself, or for any base type that is neither Component nor
                // GameObject, searches only s_LiveOther in this stub, so scene GameObjects and
                // components are left out, unlike Unity, which returns every loaded scene object
                // of that type.
                foreach (Object o in s_LiveOther)
                {
                    if (!o.m_Destroyed && type.IsInstanceOfType(o)) result.Add(o);
                }
            }
            return result;
        }

        // Non-scene objects made at run time (ScriptableObjects) so FindObjectsByType can see them.
        [NonSerialized] internal static readonly List<Object> s_LiveOther = new List<Object>();

        private static T[] Typed<T>(List<Object> list) where T : Object
        {
            T[] arr = new T[list.Count];
            for (int i = 0; i < arr.Length; i++) arr[i] = (T)list[i];
            return arr;
        }

        private static List<Object> Sorted(List<Object> list, FindObjectsSortMode mode)
        {
            if (mode == FindObjectsSortMode.InstanceID) list.Sort((a, b) => a.m_InstanceId.CompareTo(b.m_InstanceId));
            return list;
        }

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            List<Object> all = FindAll(typeof(T), includeInactive);
            return all.Count > 0 ? (T)all[0] : null;
        }

        public static Object FindObjectOfType(Type type, bool includeInactive)
        {
            List<Object> all = FindAll(type, includeInactive);
            return all.Count > 0 ? all[0] : null;
        }

        public static T FindAnyObjectByType<T>() where T : Object { return FindObjectOfType<T>(false); }
        public static Object FindAnyObjectByType(Type type) { return FindObjectOfType(type, false); }

        public static T[] FindObjectsByType<T>() where T : Object { return Typed<T>(FindAll(typeof(T), false)); }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object { return Typed<T>(Sorted(FindAll(typeof(T), false), sortMode)); }
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object { return Typed<T>(FindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include)); }
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object { return Typed<T>(Sorted(FindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include), sortMode)); }
    }

    public partial class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }
}
