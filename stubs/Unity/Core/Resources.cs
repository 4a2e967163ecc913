// Stand-in for UnityEngine.Resources, ResourceRequest and TextAsset (Unity engine): loads read the game's Resources folder, written from src's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace UnityEngine
{
    public partial class TextAsset : Object
    {
        private readonly byte[] m_Bytes;

        public TextAsset() : this("") { }

        public TextAsset(string text)
        {
            m_Bytes = Encoding.UTF8.GetBytes(text ?? "");
        }

        internal TextAsset(byte[] bytes, string name)
        {
            m_Bytes = bytes;
            m_Name = name;
        }

        public string text
        {
            get
            {
                // A UTF-8 byte-order mark is not part of the text.
                int skip = m_Bytes.Length >= 3 && m_Bytes[0] == 0xEF && m_Bytes[1] == 0xBB && m_Bytes[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(m_Bytes, skip, m_Bytes.Length - skip);
            }
        }

        public byte[] bytes { get { return (byte[])m_Bytes.Clone(); } }
        public long dataSize { get { return m_Bytes.Length; } }

        public override string ToString() { return text; }
    }

    public partial class ResourceRequest : AsyncOperation
    {
        internal Object m_Asset;
        public Object asset { get { return m_Asset; } }
    }

    public static partial class Resources
    {
        private static readonly Dictionary<(string, Type), Object> s_Cache = new Dictionary<(string, Type), Object>();
        private static readonly string[] TextExtensions = { ".txt", ".json", ".bytes", ".csv", ".xml", ".yaml", ".html", ".htm", ".fnt" };

        // The csproj copies src/Resources next to the program; UNITY_RESOURCES points elsewhere.
        public static string Root
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("UNITY_RESOURCES");
                return string.IsNullOrEmpty(env) ? Path.Combine(AppContext.BaseDirectory, "Resources") : env;
            }
        }

        internal static void ClearCache() { s_Cache.Clear(); }

        // Files named path.* (not .meta), exact name first, then ignoring case as Unity's lookup does.
        private static List<string> Candidates(string path)
        {
            List<string> found = new List<string>();
            if (string.IsNullOrEmpty(path)) return found;
            string rel = path.Replace('\\', '/').Trim('/');
            string dir = Path.Combine(Root, Path.GetDirectoryName(rel) ?? "");
            string file = Path.GetFileName(rel);
            if (!Directory.Exists(dir)) return found;
            foreach (string f in Directory.GetFiles(dir))
            {
                if (f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) continue;
                string stem = Path.GetFileNameWithoutExtension(f);
                if (stem == file) found.Insert(0, f);
                else if (string.Equals(stem, file, StringComparison.OrdinalIgnoreCase)) found.Add(f);
            }
            return found;
        }

        private static bool HasExt(string f, params string[] exts)
        {
            string e = Path.GetExtension(f).ToLowerInvariant();
            return Array.IndexOf(exts, e) >= 0;
        }

        public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }

        public static Object Load(string path) { return Load(path, typeof(Object)); }

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (s_Cache.TryGetValue((path, systemTypeInstance), out Object cached) && Object.IsAlive(cached)) return cached;
            Object o = null;
            foreach (string f in Candidates(path))
            {
                o = FromFile(f, systemTypeInstance);
                if (o != null) break;
            }
            if (o != null) s_Cache[(path, systemTypeInstance)] = o;
            return o;
        }

        private static Object FromFile(string file, Type type)
        {
            string name = Path.GetFileNameWithoutExtension(file);
            if (type == typeof(Object))
            {
                // An untyped load takes the kind the file's extension implies.
                if (HasExt(file, TextExtensions)) type = typeof(TextAsset);
                else if (HasExt(file, ".png")) type = typeof(Texture2D);
                else if (HasExt(file, ".prefab")) type = typeof(GameObject);
                else return null;
            }
            if (type == typeof(TextAsset))
            {
                return HasExt(file, TextExtensions) ? new TextAsset(File.ReadAllBytes(file), name) : null;
            }
            if (type == typeof(Texture2D) || type == typeof(Texture) || type == typeof(Sprite))
            {
                if (!HasExt(file, ".png") || !PngSize(file, out int w, out int h)) return null;
                Texture2D tex = new Texture2D(w, h);
                tex.name = name;
                if (type != typeof(Sprite)) return tex;
                Sprite sprite = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f));
                sprite.name = name;
                return sprite;
            }
            if (type == typeof(GameObject))
            {
                // A prefab asset: outside every scene, never running; Instantiate makes the live copies.
                return PrefabFromFile(file, name);
            }
            if (typeof(Component).IsAssignableFrom(type))
            {
                GameObject prefab = new GameObject(name, true);
                return HostLoop.AddComponent(prefab, type);
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                ScriptableObject so = ScriptableObject.CreateInstance(type);
                so.name = name;
                string text = File.ReadAllText(file).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
                if (text.StartsWith("{")) FillFromJson(so, text);
                return so;
            }
            if (type.IsAbstract || !typeof(Object).IsAssignableFrom(type)) return null;
            Object o;
            try { o = (Object)Activator.CreateInstance(type, true); }
            catch (MissingMethodException) { o = (Object)RuntimeHelpers.GetUninitializedObject(type); }
            o.m_Name = name;
            return o;
        }

        // PNG: the IHDR chunk holds width and height big-endian at bytes 16..23.
        private static bool PngSize(string file, out int w, out int h)
        {
            w = h = 0;
            byte[] head = new byte[24];
            using (FileStream fs = File.OpenRead(file))
            {
                if (fs.Read(head, 0, 24) < 24) return false;
            }
            if (head[0] != 0x89 || head[1] != (byte)'P' || head[2] != (byte)'N' || head[3] != (byte)'G') return false;
            w = (head[16] << 24) | (head[17] << 16) | (head[18] << 8) | head[19];
            h = (head[20] << 24) | (head[21] << 16) | (head[22] << 8) | head[23];
            return w > 0 && h > 0;
        }

        public static ResourceRequest LoadAsync<T>(string path) where T : Object { return LoadAsync(path, typeof(T)); }
        public static ResourceRequest LoadAsync(string path) { return LoadAsync(path, typeof(Object)); }

        public static ResourceRequest LoadAsync(string path, Type type)
        {
            ResourceRequest r = new ResourceRequest();
            r.m_Asset = Load(path, type);
            HostLoop.CompleteNextFrame(r);
            return r;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            List<T> list = new List<T>();
            string dir = Path.Combine(Root, path ?? "");
            if (!Directory.Exists(dir)) return list.ToArray();
            foreach (string f in Directory.GetFiles(dir))
            {
                if (f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) continue;
                string rel = Path.Combine(path ?? "", Path.GetFileNameWithoutExtension(f)).Replace('\\', '/');
                if (Load(rel, typeof(T)) is T t && !list.Contains(t)) list.Add(t);
            }
            return list.ToArray();
        }

        // Built-in resources (the default font) exist in every player; they are made by name.
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (s_Cache.TryGetValue(("builtin:" + path, typeof(T)), out Object cached) && Object.IsAlive(cached)) return (T)cached;
            T o;
            try { o = (T)Activator.CreateInstance(typeof(T), true); }
            catch (MissingMethodException) { o = (T)RuntimeHelpers.GetUninitializedObject(typeof(T)); }
            o.m_Name = Path.GetFileNameWithoutExtension(path);
            s_Cache[("builtin:" + path, typeof(T))] = o;
            return o;
        }

        // Filled in by JsonUtility when the file holds JSON (see ResourcesJson.cs).
        static partial void FillFromJson(ScriptableObject so, string json);

        public static void UnloadAsset(Object assetToUnload) { }

        public static AsyncOperation UnloadUnusedAssets()
        {
            AsyncOperation op = new AsyncOperation();
            HostLoop.CompleteNextFrame(op);
            return op;
        }
    }

    public static partial class HostLoop
    {
        private static readonly List<AsyncOperation> s_CompleteNext = new List<AsyncOperation>();

        // Operations that finish at the start of the next frame (resource loads, work handed back to the loop).
        internal static void CompleteNextFrame(AsyncOperation op)
        {
            lock (s_CompleteNext) s_CompleteNext.Add(op);
        }

        internal static void CompletePending()
        {
            AsyncOperation[] ops;
            lock (s_CompleteNext)
            {
                ops = s_CompleteNext.ToArray();
                s_CompleteNext.Clear();
            }
            foreach (AsyncOperation op in ops) op.Complete();
        }
    }
}
