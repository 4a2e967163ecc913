// Stand-in for UnityEngine.JsonUtility (Unity engine): Unity's serialization rules over JSON text, written from src's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static partial class JsonUtility
    {
        public static string ToJson(object obj) { return ToJson(obj, false); }

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            Type t = obj.GetType();
            // Unity only writes objects; a bare value or a collection gives an empty object.
            if (IsLeaf(t) || t.IsArray || IsList(t)) return "{}";
            var sb = new StringBuilder();
            WriteObject(sb, obj, prettyPrint, 0);
            return sb.ToString();
        }

        public static T FromJson<T>(string json) { return (T)FromJson(json, typeof(T)); }

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            using (JsonDocument doc = Parse(json))
            {
                object target = Activator.CreateInstance(type, true);
                return ReadObject(doc.RootElement, target, type);
            }
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrWhiteSpace(json)) return;
            using (JsonDocument doc = Parse(json))
            {
                ReadObject(doc.RootElement, objectToOverwrite, objectToOverwrite.GetType());
            }
        }

        private static JsonDocument Parse(string json)
        {
            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            }
            catch (JsonException)
            {
                throw new ArgumentException("JSON parse error: Invalid value.");
            }
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                doc.Dispose();
                throw new ArgumentException("JSON must represent an object type.");
            }
            return doc;
        }

        // ---- which fields ----

        private static readonly Dictionary<Type, List<(string, Func<object, object>, Action<object, object>, Type)>> s_Members = new Dictionary<Type, List<(string, Func<object, object>, Action<object, object>, Type)>>();

        // Engine value types that keep their parts in private fields are written by their public parts, as Unity does.
        private static readonly Dictionary<string, string[]> s_EngineParts = new Dictionary<string, string[]>
        {
            { "Vector2Int", new[] { "x", "y" } },
            { "Vector3Int", new[] { "x", "y", "z" } },
            { "Rect", new[] { "x", "y", "width", "height" } }
        };

        // Base class fields first, each class in declaration order.
        private static List<(string, Func<object, object>, Action<object, object>, Type)> Members(Type type)
        {
            lock (s_Members)
            {
                if (s_Members.TryGetValue(type, out var found)) return found;
                var list = new List<(string, Func<object, object>, Action<object, object>, Type)>();
                Assembly engine = typeof(Object).Assembly;
                if (type.Assembly == engine && type.IsValueType && s_EngineParts.TryGetValue(type.Name, out string[] parts))
                {
                    foreach (string p in parts)
                    {
                        PropertyInfo pi = type.GetProperty(p);
                        list.Add((p, o => pi.GetValue(o), (o, v) => pi.SetValue(o, v), pi.PropertyType));
                    }
                    s_Members[type] = list;
                    return list;
                }
                var chain = new List<Type>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
                foreach (Type t in chain)
                {
                    // The engine's own bookkeeping in Object-derived types is not data.
                    if (t.Assembly == engine && typeof(Object).IsAssignableFrom(t)) continue;
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) continue;
                        bool engineStruct = t.Assembly == engine && t.IsValueType;
                        if (!f.IsPublic && !engineStruct && !f.IsDefined(typeof(SerializeField), true)) continue;
                        if (!Serializable(f.FieldType)) continue;
                        FieldInfo fi = f;
                        list.Add((f.Name, o => fi.GetValue(o), (o, v) => fi.SetValue(o, v), f.FieldType));
                    }
                }
                s_Members[type] = list;
                return list;
            }
        }

        private static bool IsLeaf(Type t)
        {
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal);
        }

        private static bool IsList(Type t)
        {
            return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        }

        private static Type ElementOf(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 ? t.GetElementType() : null;
            if (IsList(t)) return t.GetGenericArguments()[0];
            return null;
        }

        // What Unity would serialize in a field: plain values, [Serializable] classes and structs, engine structs, and
        // one-level arrays or lists of those. Object references, dictionaries, delegates and interfaces are left out.
        private static bool Serializable(Type t)
        {
            Type e = ElementOf(t);
            if (e != null) return ElementOf(e) == null && Single(e);
            return Single(t);
        }

        private static bool Single(Type t)
        {
            if (IsLeaf(t)) return t != typeof(IntPtr) && t != typeof(UIntPtr);
            // Fields that hold a UnityEngine.Object are left out of both writing and reading in
            // this stub, unlike Unity, whose ToJson writes such a reference as an object holding
            // its instance ID.
            if (typeof(Object).IsAssignableFrom(t)) return false;
            // Runtime types beyond plain values (object, DateTime, ...) are not Unity-serializable.
            if (t.Assembly == typeof(object).Assembly && !IsList(t)) return false;
            if (t.IsInterface || t.IsAbstract || typeof(Delegate).IsAssignableFrom(t) || t.IsPointer) return false;
            if (t.IsGenericType && !IsList(t) && t.GetGenericTypeDefinition() == typeof(Nullable<>)) return false;
            if (t.Assembly == typeof(Object).Assembly && t.IsValueType) return true;
            if (IsList(t) || t.IsArray) return false;
            return t.IsSerializable && !typeof(IDictionary).IsAssignableFrom(t);
        }

        // ---- writing ----

        private static void WriteObject(StringBuilder sb, object obj, bool pretty, int depth)
        {
            var members = Members(obj.GetType());
            sb.Append('{');
            bool first = true;
            foreach (var m in members)
            {
                if (!first) sb.Append(',');
                first = false;
                Newline(sb, pretty, depth + 1);
                WriteString(sb, m.Item1);
                sb.Append(pretty ? ": " : ":");
                WriteValue(sb, m.Item2(obj), m.Item4, pretty, depth + 1);
            }
            if (!first) Newline(sb, pretty, depth);
            sb.Append('}');
        }

        private static void WriteValue(StringBuilder sb, object v, Type t, bool pretty, int depth)
        {
            if (t == typeof(string)) { WriteString(sb, (string)v ?? ""); return; }
            if (t.IsEnum) { sb.Append(Convert.ToInt64(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); return; }
            if (t == typeof(bool)) { sb.Append((bool)v ? "true" : "false"); return; }
            if (t == typeof(float)) { WriteNumber(sb, ((float)v).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (t == typeof(double)) { WriteNumber(sb, ((double)v).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (t == typeof(char)) { sb.Append(((int)(char)v).ToString(CultureInfo.InvariantCulture)); return; }
            if (t.IsPrimitive || t == typeof(decimal)) { sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); return; }
            Type e = ElementOf(t);
            if (e != null)
            {
                sb.Append('[');
                bool first = true;
                if (v is IList list)
                {
                    foreach (object item in list)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        Newline(sb, pretty, depth + 1);
                        WriteValue(sb, item, e, pretty, depth + 1);
                    }
                }
                if (!first) Newline(sb, pretty, depth);
                sb.Append(']');
                return;
            }
            // Unity never writes null for a nested serializable object; it writes one with default values.
            if (v == null) v = Activator.CreateInstance(t, true);
            WriteObject(sb, v, pretty, depth);
        }

        // Non-finite floats are not JSON; Unity writes them as these words.
        private static void WriteNumber(StringBuilder sb, string s)
        {
            if (s == "NaN" || s.Contains("Infinity") || s.Contains("∞")) { WriteString(sb, s.Replace("∞", "Infinity")); return; }
            sb.Append(s);
        }

        private static void Newline(StringBuilder sb, bool pretty, int depth)
        {
            if (!pretty) return;
            sb.Append('\n');
            sb.Append(' ', depth * 4);
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ---- reading ----

        // Fields the text names are set; the rest keep what the object already held.
        private static object ReadObject(JsonElement el, object target, Type type)
        {
            if (el.ValueKind != JsonValueKind.Object) return target;
            foreach (var m in Members(type))
            {
                if (!el.TryGetProperty(m.Item1, out JsonElement v)) continue;
                object current = m.Item2(target);
                if (TryRead(v, m.Item4, current, out object value)) m.Item3(target, value);
            }
            return target;
        }

        private static bool TryRead(JsonElement v, Type t, object current, out object value)
        {
            value = null;
            try
            {
                if (t == typeof(string))
                {
                    if (v.ValueKind == JsonValueKind.String) { value = v.GetString(); return true; }
                    if (v.ValueKind == JsonValueKind.Number || v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) { value = v.GetRawText(); return true; }
                    return false;
                }
                if (t == typeof(bool))
                {
                    if (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) { value = v.GetBoolean(); return true; }
                    if (v.ValueKind == JsonValueKind.Number) { value = v.GetDouble() != 0; return true; }
                    return false;
                }
                if (t.IsEnum || t.IsPrimitive || t == typeof(decimal))
                {
                    double d;
                    if (v.ValueKind == JsonValueKind.Number) d = v.GetDouble();
                    else if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)) d = parsed;
                    else return false;
                    if (t.IsEnum) { value = Enum.ToObject(t, (long)d); return true; }
                    if (t == typeof(float)) { value = (float)d; return true; }
                    if (t == typeof(double)) { value = v.ValueKind == JsonValueKind.Number ? v.GetDouble() : d; return true; }
                    if (t == typeof(long) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long l)) { value = l; return true; }
                    if (t == typeof(ulong) && v.ValueKind == JsonValueKind.Number && v.TryGetUInt64(out ulong ul)) { value = ul; return true; }
                    if (t == typeof(char)) { value = (char)(int)d; return true; }
                    value = Convert.ChangeType(Math.Truncate(d), t, CultureInfo.InvariantCulture);
                    return true;
                }
                Type e = ElementOf(t);
                if (e != null)
                {
                    if (v.ValueKind != JsonValueKind.Array) return false;
                    var items = new List<object>();
                    foreach (JsonElement item in v.EnumerateArray())
                    {
                        object fresh = IsLeaf(e) ? null : e == typeof(string) ? "" : Activator.CreateInstance(e, true);
                        if (TryRead(item, e, fresh, out object read)) items.Add(read);
                        else items.Add(e.IsValueType ? Activator.CreateInstance(e) : fresh);
                    }
                    if (t.IsArray)
                    {
                        Array arr = Array.CreateInstance(e, items.Count);
                        for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                        value = arr;
                    }
                    else
                    {
                        IList list = (IList)Activator.CreateInstance(t);
                        foreach (object o in items) list.Add(o);
                        value = list;
                    }
                    return true;
                }
                if (v.ValueKind != JsonValueKind.Object) return false;
                object target = current ?? Activator.CreateInstance(t, true);
                value = ReadObject(v, target, t);
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is InvalidOperationException)
            {
                return false;
            }
        }
    }
}
