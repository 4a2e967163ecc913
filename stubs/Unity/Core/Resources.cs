// Stand-in for UnityEngine.Resources, ResourceRequest and TextAsset (Unity engine): loads read the game's Resources folder (object references in an asset's JSON, written {"type": ..., "name": ...}, become placeholder objects of that type), written from src's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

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

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (s_Cache.TryGetValue((path, systemTypeInstance), out Object cached) && Object.IsAlive(cached)) return cached;
            Object o = null;
            // Only the one Root folder is searched here, whereas Unity merges every Resources
            // folder in the project into one set of load paths.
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
                // Only the width and height from the PNG header are read, and the file's pixels
                // never reach the texture, unlike Unity, which loads the image content as it was
                // imported.
                Texture2D tex = new Texture2D(w, h);
                tex.name = name;
                if (type != typeof(Sprite)) return tex;
                // Any PNG loads as a sprite here, with a centred pivot and the whole texture as
                // its rect, whereas in Unity only a texture imported as a Sprite loads as one,
                // with its import settings.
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
                // A component load ignores the file's content and gives a fresh component on a new
                // empty asset object, whereas Unity returns the matching component on the prefab's
                // root, or null if the prefab has none.
                GameObject prefab = new GameObject(name, true);
                return HostLoop.AddComponent(prefab, type);
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                ScriptableObject so = ScriptableObject.CreateInstance(type);
                so.name = name;
                string text = File.ReadAllText(file).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
                // Unity reads a ScriptableObject from its serialized asset; here only a file whose
                // text starts with a brace sets any fields, and any other file leaves the type's
                // defaults.
                if (text.StartsWith("{"))
                {
                    // A ScriptableObject asset whose file holds JSON gets its fields from it, and its object references.
                    JsonUtility.FromJsonOverwrite(text, so);
                    FillReferences(so, text);
                }
                return so;
            }
            if (type.IsAbstract || !typeof(Object).IsAssignableFrom(type)) return null;
            Object o;
            // Any other Object type is made empty and only named after the file, so none of the
            // file's data reaches it, unlike Unity, which loads the asset's content, such as a
            // clip's samples or a material's properties.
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

        public static ResourceRequest LoadAsync(string path, Type type)
        {
            ResourceRequest r = new ResourceRequest();
            // The asset is loaded in full before this returns, and only isDone and completed wait
            // for the start of the next frame, whereas Unity loads in the background.
            r.m_Asset = Load(path, type);
            HostLoop.CompleteNextFrame(r);
            return r;
        }

        // Built-in resources (the default font) exist in every player; they are made by name.
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (s_Cache.TryGetValue(("builtin:" + path, typeof(T)), out Object cached) && Object.IsAlive(cached)) return (T)cached;
            T o;
            // Any path gives an object here, made empty and named after the path, whereas Unity
            // hands back the built-in asset with its data, such as the default font's glyphs.
            try { o = (T)Activator.CreateInstance(typeof(T), true); }
            catch (MissingMethodException) { o = (T)RuntimeHelpers.GetUninitializedObject(typeof(T)); }
            o.m_Name = Path.GetFileNameWithoutExtension(path);
            s_Cache[("builtin:" + path, typeof(T))] = o;
            return o;
        }

        // One placeholder per (type, name), so two references to the same asset meet the same object.
        private static readonly Dictionary<(Type, string), Object> s_Placeholders = new Dictionary<(Type, string), Object>();

        internal static void FillReferences(ScriptableObject so, string json)
        {
            using (JsonDocument doc = JsonDocument.Parse(json)) FillReferences(so, doc.RootElement);
        }

        // JsonUtility leaves Object fields alone; this walks the same fields (and nested serializable data) to set them.
        private static void FillReferences(object target, JsonElement el)
        {
            if (target == null || el.ValueKind != JsonValueKind.Object) return;
            for (Type t = target.GetType(); t != null && t.Assembly != typeof(Object).Assembly; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!el.TryGetProperty(f.Name, out JsonElement v)) continue;
                    Type ft = f.FieldType;
                    if (typeof(Object).IsAssignableFrom(ft))
                    {
                        Object o = Placeholder(v, ft);
                        if (o != null) f.SetValue(target, o);
                    }
                    else if (ft.IsArray && v.ValueKind == JsonValueKind.Array)
                    {
                        Type et = ft.GetElementType();
                        Array arr = f.GetValue(target) as Array;
                        if (typeof(Object).IsAssignableFrom(et))
                        {
                            arr = Array.CreateInstance(et, v.GetArrayLength());
                            f.SetValue(target, arr);
                        }
                        FillList(arr, v, et);
                    }
                    else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>) && v.ValueKind == JsonValueKind.Array)
                    {
                        Type et = ft.GetGenericArguments()[0];
                        IList list = f.GetValue(target) as IList;
                        if (typeof(Object).IsAssignableFrom(et))
                        {
                            list = (IList)Activator.CreateInstance(ft);
                            foreach (JsonElement item in v.EnumerateArray()) list.Add(Placeholder(item, et));
                            f.SetValue(target, list);
                        }
                        else FillList(list, v, et);
                    }
                    else if (!ft.IsPrimitive && ft != typeof(string) && !ft.IsEnum && ft.Assembly != typeof(Object).Assembly && v.ValueKind == JsonValueKind.Object)
                    {
                        object inner = f.GetValue(target);
                        FillReferences(inner, v);
                        if (ft.IsValueType) f.SetValue(target, inner);
                    }
                }
        }

        private static void FillList(IList list, JsonElement v, Type et)
        {
            if (list == null) return;
            int i = 0;
            foreach (JsonElement item in v.EnumerateArray())
            {
                if (i >= list.Count) break;
                if (typeof(Object).IsAssignableFrom(et)) list[i] = Placeholder(item, et);
                else if (!et.IsPrimitive && et != typeof(string) && !et.IsEnum)
                {
                    object inner = list[i];
                    FillReferences(inner, item);
                    if (et.IsValueType) list[i] = inner;
                }
                i++;
            }
        }

        // A type of an assembly not yet loaded is looked for among the loaded ones' references.
        private static Type FindType(string typeName)
        {
            Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly asm in loaded)
                if (asm.GetType(typeName) is Type found) return found;
            foreach (Assembly asm in loaded)
                foreach (AssemblyName reference in asm.GetReferencedAssemblies())
                {
                    try { if (Assembly.Load(reference).GetType(typeName) is Type found) return found; }
                    catch (Exception) { }
                }
            return null;
        }

        // An imported model lists its components ("components": [type names]); its MeshFilter gets a
        // placeholder mesh (a unit cube) named after the model, as the import would give it one.
        // A .prefab file that holds the same notation gives the named children the code looks up
        // ("children": [{"name": ..., "components": [...]}]); a blank file gives an empty prefab.
        internal static GameObject PrefabFromFile(string file, string name)
        {
            string text = File.ReadAllText(file).Trim();
            if (!text.StartsWith("{")) return new GameObject(name, true);
            using (JsonDocument doc = JsonDocument.Parse(text)) return PlaceholderPrefab(name, doc.RootElement);
        }

        private static GameObject PlaceholderPrefab(string name, JsonElement v)
        {
            GameObject prefab = new GameObject(name, true);
            if (v.TryGetProperty("children", out JsonElement children) && children.ValueKind == JsonValueKind.Array)
                foreach (JsonElement child in children.EnumerateArray())
                {
                    GameObject part = PlaceholderPrefab(child.TryGetProperty("name", out JsonElement n) ? n.GetString() : "", child);
                    part.transform.SetParent(prefab.transform, false);
                }
            if (!v.TryGetProperty("components", out JsonElement list) || list.ValueKind != JsonValueKind.Array) return prefab;
            foreach (JsonElement c in list.EnumerateArray())
            {
                Type t = FindType(c.GetString());
                if (t == null || !typeof(Component).IsAssignableFrom(t)) continue;
                Component added = HostLoop.AddComponent(prefab, t);
                if (added is MeshFilter filter)
                {
                    Mesh mesh = Object.Instantiate(PrimitiveMeshes.Get(PrimitiveType.Cube));
                    mesh.name = name;
                    filter.sharedMesh = mesh;
                }
            }
            return prefab;
        }

        private static Object Placeholder(JsonElement v, Type fieldType)
        {
            if (v.ValueKind != JsonValueKind.Object || !v.TryGetProperty("name", out JsonElement n)) return null;
            string name = n.GetString() ?? "";
            Type type = fieldType;
            if (v.TryGetProperty("type", out JsonElement tn))
            {
                string typeName = tn.GetString();
                type = FindType(typeName) ?? fieldType;
            }
            if (!fieldType.IsAssignableFrom(type) || type.IsAbstract) return null;
            if (s_Placeholders.TryGetValue((type, name), out Object cached) && Object.IsAlive(cached)) return cached;
            Object o;
            if (type == typeof(GameObject)) o = PlaceholderPrefab(name, v);
            else if (typeof(Component).IsAssignableFrom(type)) o = HostLoop.AddComponent(new GameObject(name, true), type);
            else if (type == typeof(Shader)) o = Shader.Find(name);
            else if (typeof(ScriptableObject).IsAssignableFrom(type)) { o = ScriptableObject.CreateInstance(type); o.name = name; }
            else
            {
                try { o = (Object)Activator.CreateInstance(type, true); }
                catch (MissingMethodException) { o = (Object)RuntimeHelpers.GetUninitializedObject(type); }
                o.m_Name = name;
            }
            s_Placeholders[(type, name)] = o;
            return o;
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
