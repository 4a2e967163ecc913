// Stand-in for UnityEngine.Resources (Unity engine): object references in an asset's JSON, written {"type": ..., "name": ...}, become placeholder objects of that type.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace UnityEngine
{
    public static partial class Resources
    {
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
}
