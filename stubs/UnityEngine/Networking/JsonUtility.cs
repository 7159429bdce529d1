// Stand-in for Unity's JsonUtility: fills the public fields of an object from JSON (System.Text.Json does the parsing).
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            using (var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true }))
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    throw new ArgumentException("JSON must represent an object type.");
                return (T)Fill(typeof(T), doc.RootElement);
            }
        }

        static object Fill(Type type, JsonElement json)
        {
            var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            object obj = ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(type);
            // Only public fields are filled in this stub; Unity also fills non-public fields
            // marked with SerializeField.
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
                if (!f.IsInitOnly && json.TryGetProperty(f.Name, out var value) && TryRead(value, f.FieldType, out var v)) f.SetValue(obj, v);
            return obj;
        }

        static bool TryRead(JsonElement e, Type type, out object value)
        {
            value = null;
            switch (e.ValueKind)
            {
                case JsonValueKind.Null:
                    return !type.IsValueType;
                case JsonValueKind.String when type == typeof(string):
                    value = e.GetString();
                    return true;
                case JsonValueKind.True when type == typeof(bool):
                case JsonValueKind.False when type == typeof(bool):
                    value = e.GetBoolean();
                    return true;
                // Numbers reach only int, long, float and double fields here, and JSON arrays only
                // reach array fields; Unity also reads enums, the other numeric types and List<T>
                // fields.
                case JsonValueKind.Number:
                    double d = e.GetDouble();
                    if (type == typeof(int)) value = e.TryGetInt32(out var i) ? i : (int)d;
                    else if (type == typeof(long)) value = e.TryGetInt64(out var l) ? l : (long)d;
                    else if (type == typeof(float)) value = (float)d;
                    else if (type == typeof(double)) value = d;
                    return value != null;
                case JsonValueKind.Array when type.IsArray:
                    Type item = type.GetElementType();
                    var arr = Array.CreateInstance(item, e.GetArrayLength());
                    int n = 0;
                    foreach (var x in e.EnumerateArray())
                        arr.SetValue(TryRead(x, item, out var v) ? v : item.IsValueType ? Activator.CreateInstance(item) : null, n++);
                    value = arr;
                    return true;
                case JsonValueKind.Object when type.IsDefined(typeof(SerializableAttribute), false) && !type.IsPrimitive && type != typeof(string):
                    value = Fill(type, e);
                    return true;
            }
            return false;
        }
    }
}
