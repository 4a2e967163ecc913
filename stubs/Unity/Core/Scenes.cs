// Stand-in for UnityEngine.SceneManagement and AsyncOperation (Unity engine): scenes are what the host registers by name or path, written from src's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class AsyncOperation : YieldInstruction
    {
        private bool m_IsDone;
        private float m_Progress;
        private Action<AsyncOperation> m_Completed;

        public bool isDone { get { return m_IsDone; } }
        public float progress { get { return m_IsDone ? 1f : m_Progress; } internal set { m_Progress = value; } }
        public bool allowSceneActivation { get; set; } = true;

        // Raised when the operation finishes; a handler added afterwards runs at once, as in Unity.
        public event Action<AsyncOperation> completed
        {
            add
            {
                if (m_IsDone) value?.Invoke(this);
                else m_Completed += value;
            }
            remove { m_Completed -= value; }
        }

        internal void Complete()
        {
            if (m_IsDone) return;
            m_IsDone = true;
            m_Progress = 1f;
            Action<AsyncOperation> c = m_Completed;
            m_Completed = null;
            if (c == null) return;
            try { c(this); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public partial struct Scene : IEquatable<Scene>
    {
        internal readonly int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }

        private SceneManager.SceneData Data { get { return SceneManager.DataOf(m_Handle); } }

        public string name { get { return Data?.Name; } }
        public string path { get { return Data?.Path; } }
        public bool isLoaded { get { SceneManager.SceneData d = Data; return d != null && d.Loaded; } }
        public bool IsValid() { return Data != null; }

        public GameObject[] GetRootGameObjects()
        {
            List<GameObject> list = new List<GameObject>();
            GetRootGameObjects(list);
            return list.ToArray();
        }

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            // An invalid scene gives an empty list here, whereas Unity throws an ArgumentException
            // for a scene that is not loaded.
            if (m_Handle == 0) return;
            foreach (GameObject go in GameObject.s_Live)
            {
                if (!go.m_Destroyed && !go.m_IsAsset && go.Tr.m_Parent == null && go.m_Scene == m_Handle) rootGameObjects.Add(go);
            }
        }

        public static bool operator ==(Scene a, Scene b) { return a.m_Handle == b.m_Handle; }
        public static bool operator !=(Scene a, Scene b) { return a.m_Handle != b.m_Handle; }
        public bool Equals(Scene other) { return m_Handle == other.m_Handle; }
        public override bool Equals(object other) { return other is Scene s && s.m_Handle == m_Handle; }
        public override int GetHashCode() { return m_Handle; }
    }

    public static partial class SceneManager
    {
        internal sealed class SceneData
        {
            public int Handle;
            public string Name;
            public string Path;
            public int BuildIndex = -1;
            public bool Loaded;
        }

        private sealed class Entry
        {
            public string Name;
            public string Path;
            public int BuildIndex;
            public Action Build;
        }

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;

        // Registered scenes survive HostLoop.Reset; loaded ones don't.
        private static readonly List<Entry> s_Registry = new List<Entry>();
        private static readonly Dictionary<int, SceneData> s_Scenes = new Dictionary<int, SceneData>();
        private static readonly List<SceneData> s_Loaded = new List<SceneData>();
        private static int s_NextHandle = 1;
        private static int s_Active;
        private static int s_Building;
        private const int DontDestroyHandle = -1;

        private sealed class Pending
        {
            public Entry Entry;
            public LoadSceneMode Mode;
            public AsyncOperation Op;
            public SceneData Unload;
        }

        private static readonly List<Pending> s_PendingAsync = new List<Pending>();
        private static readonly List<Pending> s_PendingLoads = new List<Pending>();

        // ---- host API ----

        // A path ("Assets/.../X.unity") registers both the path and its file name X.
        public static void Register(string nameOrPath, Action build)
        {
            string name = nameOrPath;
            string path = nameOrPath;
            if (nameOrPath.Contains("/") || nameOrPath.EndsWith(".unity", StringComparison.OrdinalIgnoreCase))
            {
                name = System.IO.Path.GetFileNameWithoutExtension(nameOrPath);
            }
            Entry existing = s_Registry.Find(e => e.Path == path);
            if (existing != null)
            {
                existing.Build = build;
                return;
            }
            s_Registry.Add(new Entry { Name = name, Path = path, BuildIndex = s_Registry.Count, Build = build });
        }

        internal static bool IsRegistered(string nameOrPath) { return Lookup(nameOrPath) != null; }

        private static Entry Lookup(string nameOrPath)
        {
            if (string.IsNullOrEmpty(nameOrPath)) return null;
            Entry e = s_Registry.Find(x => x.Path == nameOrPath);
            if (e != null) return e;
            string n = nameOrPath.EndsWith(".unity", StringComparison.OrdinalIgnoreCase) ? System.IO.Path.GetFileNameWithoutExtension(nameOrPath) : nameOrPath;
            return s_Registry.Find(x => string.Equals(x.Name, n, StringComparison.OrdinalIgnoreCase));
        }

        internal static SceneData DataOf(int handle)
        {
            if (handle == 0) return null;
            s_Scenes.TryGetValue(handle, out SceneData d);
            return d;
        }

        // New objects go into the scene being built, else the active one (an empty one is made if none is loaded).
        internal static int SceneForNewObject()
        {
            if (s_Building != 0) return s_Building;
            if (s_Active == 0 || DataOf(s_Active) == null)
            {
                SceneData d = NewScene("Untitled", "", -1);
                d.Loaded = true;
                s_Loaded.Add(d);
                s_Active = d.Handle;
            }
            return s_Active;
        }

        private static SceneData NewScene(string name, string path, int buildIndex)
        {
            SceneData d = new SceneData { Handle = s_NextHandle++, Name = name, Path = path, BuildIndex = buildIndex };
            s_Scenes[d.Handle] = d;
            return d;
        }

        internal static void MoveToDontDestroy(GameObject go)
        {
            if (DataOf(DontDestroyHandle) == null) s_Scenes[DontDestroyHandle] = new SceneData { Handle = DontDestroyHandle, Name = "DontDestroyOnLoad", Path = "", Loaded = true };
            go.m_Scene = DontDestroyHandle;
        }

        // ---- queries ----

        public static int sceneCount { get { return s_Loaded.Count; } }

        public static Scene GetActiveScene()
        {
            return new Scene(DataOf(s_Active) != null ? s_Active : 0);
        }

        public static Scene GetSceneAt(int index)
        {
            if (index < 0 || index >= s_Loaded.Count) throw new ArgumentException("Invalid scene index " + index);
            return new Scene(s_Loaded[index].Handle);
        }

        public static Scene GetSceneByName(string name)
        {
            foreach (SceneData d in s_Loaded)
            {
                if (d.Name == name || d.Path == name) return new Scene(d.Handle);
            }
            return new Scene(0);
        }

        public static Scene GetSceneByPath(string scenePath)
        {
            foreach (SceneData d in s_Loaded)
            {
                if (d.Path == scenePath) return new Scene(d.Handle);
            }
            return new Scene(0);
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null) throw new ArgumentException("gameObject is null");
            if (go.Tr.m_Parent != null) throw new ArgumentException("Gameobject is not a root in a scene");
            if (DataOf(scene.m_Handle) == null) throw new ArgumentException("Scene is invalid");
            go.m_Scene = scene.m_Handle;
        }

        // ---- loading ----

        private static Entry Resolve(string nameOrPath)
        {
            Entry e = Lookup(nameOrPath);
            if (e == null) Debug.LogError("Scene '" + nameOrPath + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
            return e;
        }

        public static void LoadScene(string sceneName) { LoadScene(sceneName, LoadSceneMode.Single); }
        public static void LoadScene(string sceneName, LoadSceneMode mode) { Load(Resolve(sceneName), mode); }

        // Inside a frame the load happens at the frame's end (Unity: next frame); from the host, at once.
        private static void Load(Entry e, LoadSceneMode mode)
        {
            if (e == null) return;
            if (HostLoop.InFrame) s_PendingLoads.Add(new Pending { Entry = e, Mode = mode });
            else LoadNow(e, mode);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) { return LoadSceneAsync(sceneName, LoadSceneMode.Single); }
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) { return QueueAsync(Resolve(sceneName), mode); }

        private static AsyncOperation QueueAsync(Entry e, LoadSceneMode mode)
        {
            if (e == null) return null;
            AsyncOperation op = new AsyncOperation();
            s_PendingAsync.Add(new Pending { Entry = e, Mode = mode, Op = op });
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene) { return QueueUnload(scene); }

        private static AsyncOperation QueueUnload(Scene scene)
        {
            SceneData d = DataOf(scene.m_Handle);
            if (d == null || !d.Loaded || !s_Loaded.Contains(d))
            {
                throw new ArgumentException("Scene to unload is invalid");
            }
            if (s_Loaded.Count <= 1)
            {
                Debug.LogWarning("Unloading the last loaded scene " + d.Path + "(build index: " + d.BuildIndex + "), is not supported. Please use SceneManager.LoadScene()/EditorSceneManager.OpenScene() to switch to another scene.");
                return null;
            }
            AsyncOperation op = new AsyncOperation();
            s_PendingAsync.Add(new Pending { Unload = d, Op = op });
            return op;
        }

        // Called by HostLoop at the start of a frame: async loads and unloads asked for earlier finish now.
        internal static void RunPendingAsync()
        {
            foreach (Pending p in s_PendingAsync.ToArray())
            {
                if (p.Unload != null)
                {
                    s_PendingAsync.Remove(p);
                    UnloadNow(p.Unload);
                    p.Op.Complete();
                    continue;
                }
                if (!p.Op.allowSceneActivation)
                {
                    // Unity holds a load at 0.9 until activation is allowed; later ones wait behind it.
                    p.Op.progress = 0.9f;
                    break;
                }
                s_PendingAsync.Remove(p);
                // The whole scene is built in one step at the start of a later frame, and progress
                // jumps straight to 1, whereas Unity loads in the background and raises progress
                // as the load goes on.
                LoadNow(p.Entry, p.Mode);
                p.Op.Complete();
            }
        }

        // Called by HostLoop at the end of a frame for LoadScene calls made during it.
        internal static void RunPendingLoads()
        {
            Pending[] list = s_PendingLoads.ToArray();
            s_PendingLoads.Clear();
            foreach (Pending p in list) LoadNow(p.Entry, p.Mode);
        }

        private static void LoadNow(Entry e, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (SceneData d in s_Loaded.ToArray()) UnloadNow(d);
                Time.s_LevelLoadTime = Time.s_Time;
            }
            SceneData scene = NewScene(e.Name, e.Path, e.BuildIndex);
            s_Loaded.Add(scene);
            bool activate = mode == LoadSceneMode.Single || DataOf(s_Active) == null;
            if (activate) s_Active = scene.Handle;
            int previous = s_Building;
            s_Building = scene.Handle;
            // Awake/OnEnable wait until the build has set its fields, as a scene file's objects do.
            HostLoop.BeginDefer();
            try
            {
                e.Build?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
            finally
            {
                s_Building = previous;
                scene.Loaded = true;
                HostLoop.EndDefer();
            }
            Action<Scene, LoadSceneMode> cb = sceneLoaded;
            if (cb != null)
            {
                foreach (Action<Scene, LoadSceneMode> d in cb.GetInvocationList())
                {
                    try { d(new Scene(scene.Handle), mode); }
                    catch (Exception ex) { Debug.LogException(ex); }
                }
            }
        }

        private static void UnloadNow(SceneData d)
        {
            Scene s = new Scene(d.Handle);
            foreach (GameObject go in s.GetRootGameObjects()) HostLoop.DestroyNow(go);
            s_Loaded.Remove(d);
            Action<Scene> cb = sceneUnloaded;
            if (cb != null)
            {
                foreach (Action<Scene> h in cb.GetInvocationList())
                {
                    try { h(s); }
                    catch (Exception ex) { Debug.LogException(ex); }
                }
            }
            d.Loaded = false;
            s_Scenes.Remove(d.Handle);
            if (s_Active == d.Handle) s_Active = s_Loaded.Count > 0 ? s_Loaded[0].Handle : 0;
        }

        internal static void ResetScenes()
        {
            s_Scenes.Clear();
            s_Loaded.Clear();
            s_PendingAsync.Clear();
            s_PendingLoads.Clear();
            s_Active = 0;
            s_Building = 0;
            sceneLoaded = null;
            sceneUnloaded = null;
        }
    }
}
