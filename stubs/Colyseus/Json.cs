// Stand-in for GameDevWare.Serialization (the JSON library bundled with the Colyseus client): plain object trees over System.Text.Json.
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace GameDevWare.Serialization
{
    public static partial class Json
    {
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            IncludeFields = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals,
        };

        // Objects become Dictionary<string, object> and arrays List<object>, as the code expects to edit them.
        public static T Deserialize<T>(string json)
        {
            using (var document = JsonDocument.Parse(json))
            {
                object tree = ToObject(document.RootElement);
                if (tree == null || tree is T) return (T)tree;
                return JsonSerializer.Deserialize<T>(json, options);
            }
        }

        public static string SerializeToString(object value)
        {
            return JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), options);
        }

        private static object ToObject(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    var map = new Dictionary<string, object>();
                    foreach (var property in element.EnumerateObject()) map[property.Name] = ToObject(property.Value);
                    return map;
                case JsonValueKind.Array:
                    var list = new List<object>();
                    foreach (var item in element.EnumerateArray()) list.Add(ToObject(item));
                    return list;
                case JsonValueKind.String: return element.GetString();
                case JsonValueKind.Number: return element.TryGetInt64(out long whole) ? whole : element.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                default: return null;
            }
        }
    }
}
