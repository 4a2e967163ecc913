// Stand-in for Colyseus.Schema (Colyseus client): schema classes, [Type] fields, MapSchema and ArraySchema, filled from the stand-in server's JSON state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace Colyseus.Schema
{
    // Marks a synchronised field; the wire here is JSON keyed by field name, so the index only orders the fields
    // and the child types the attribute names are not needed (the field's own type says how to read it).
    [AttributeUsage(AttributeTargets.Field)]
    public partial class TypeAttribute : Attribute
    {
        public int Index;
        public string FieldType;

        public TypeAttribute(int index, string type, System.Type childType = null, string childPrimitiveType = null)
        {
            Index = index;
            FieldType = type;
        }
    }

    // Collections decode themselves in place so that references held by the game stay valid across patches.
    internal interface ISchemaCollection
    {
        void Apply(JsonElement json);
    }

    public partial class Schema
    {
        private static readonly Dictionary<System.Type, List<FieldInfo>> fieldCache = new Dictionary<System.Type, List<FieldInfo>>();

        private static List<FieldInfo> FieldsOf(System.Type type)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(type, out var list)) return list;
                list = new List<FieldInfo>();
                foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    if (field.GetCustomAttribute<TypeAttribute>() != null) list.Add(field);
                list.Sort((a, b) => a.GetCustomAttribute<TypeAttribute>().Index.CompareTo(b.GetCustomAttribute<TypeAttribute>().Index));
                fieldCache[type] = list;
                return list;
            }
        }

        // A property missing from the JSON leaves the field as it is, so the server may send only what changed.
        internal void Apply(JsonElement json)
        {
            if (json.ValueKind != JsonValueKind.Object) return;
            foreach (var field in FieldsOf(GetType()))
            {
                if (!json.TryGetProperty(field.Name, out var value)) continue;
                field.SetValue(this, Read(value, field.FieldType, field.GetValue(this)));
            }
        }

        internal static object Read(JsonElement json, System.Type type, object existing)
        {
            if (json.ValueKind == JsonValueKind.Null || json.ValueKind == JsonValueKind.Undefined)
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(string))
                return json.ValueKind == JsonValueKind.String ? json.GetString() : json.GetRawText();
            if (type == typeof(bool))
                return json.ValueKind == JsonValueKind.True || (json.ValueKind == JsonValueKind.Number && json.GetDouble() != 0);
            if (type.IsPrimitive)
            {
                double number = json.ValueKind == JsonValueKind.String
                    ? double.Parse(json.GetString(), CultureInfo.InvariantCulture) : json.GetDouble();
                return Convert.ChangeType(number, type, CultureInfo.InvariantCulture);
            }
            if (typeof(Schema).IsAssignableFrom(type) || typeof(ISchemaCollection).IsAssignableFrom(type))
            {
                object target = existing ?? Activator.CreateInstance(type);
                if (target is Schema schema) schema.Apply(json);
                else ((ISchemaCollection)target).Apply(json);
                return target;
            }
            return JsonSerializer.Deserialize(json.GetRawText(), type);
        }
    }

    public partial class MapSchema<T> : IEnumerable<KeyValuePair<string, T>>, ISchemaCollection
    {
        public Dictionary<string, T> items = new Dictionary<string, T>();

        public int Count => items.Count;

        public bool TryGetValue(string key, out T value) => items.TryGetValue(key, out value);

        public IEnumerator<KeyValuePair<string, T>> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();

        // The JSON object is the whole map: keys it lacks are removed, existing entries are patched in place.
        void ISchemaCollection.Apply(JsonElement json)
        {
            if (json.ValueKind != JsonValueKind.Object) return;
            var seen = new HashSet<string>();
            foreach (var property in json.EnumerateObject())
            {
                seen.Add(property.Name);
                items.TryGetValue(property.Name, out var current);
                items[property.Name] = (T)Schema.Read(property.Value, typeof(T), current);
            }
            foreach (var key in new List<string>(items.Keys))
                if (!seen.Contains(key)) items.Remove(key);
        }
    }

    public partial class ArraySchema<T> : ISchemaCollection
    {
        public List<T> items = new List<T>();

        // Elements are matched by position, so schema elements at the same index are reused.
        void ISchemaCollection.Apply(JsonElement json)
        {
            if (json.ValueKind != JsonValueKind.Array) return;
            int index = 0;
            foreach (var element in json.EnumerateArray())
            {
                object current = index < items.Count ? items[index] : null;
                var value = (T)Schema.Read(element, typeof(T), current);
                if (index < items.Count) items[index] = value; else items.Add(value);
                index++;
            }
            if (items.Count > index) items.RemoveRange(index, items.Count - index);
        }
    }
}
