// Stand-in for Unity's JsonUtility: fills the serialized fields of an object from JSON (System.Text.Json does the parsing).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static T FromJson<T>(string json)
        {
            return (T)FromJson(json, typeof(T));
        }

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (type == null) throw new ArgumentNullException(nameof(type));
            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true });
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    throw new ArgumentException("JSON must represent an object type.");
                var obj = Create(type);
                Fill(obj, doc.RootElement);
                return obj;
            }
        }

        static object Create(Type type)
        {
            var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(type);
        }

        static void Fill(object obj, JsonElement json)
        {
            for (var t = obj.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerialized(f)) continue;
                    if (!json.TryGetProperty(f.Name, out var value)) continue;
                    if (TryRead(value, f.FieldType, out var v)) f.SetValue(obj, v);
                }
            }
        }

        static bool IsSerialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            if (f.IsPublic) return true;
            foreach (var a in f.CustomAttributes)
                if (a.AttributeType.Name == "SerializeField") return true;
            return false;
        }

        static bool TryRead(JsonElement e, Type type, out object value)
        {
            value = null;
            switch (e.ValueKind)
            {
                case JsonValueKind.Null:
                    if (type.IsValueType) return false;
                    return true;
                case JsonValueKind.String:
                    if (type == typeof(string)) { value = e.GetString(); return true; }
                    return false;
                case JsonValueKind.True:
                case JsonValueKind.False:
                    if (type == typeof(bool)) { value = e.GetBoolean(); return true; }
                    return false;
                case JsonValueKind.Number:
                    return TryNumber(e, type, out value);
                case JsonValueKind.Array:
                    return TryArray(e, type, out value);
                case JsonValueKind.Object:
                    if (type.IsPrimitive || type == typeof(string) || type.IsArray || !IsSerializable(type)) return false;
                    value = Create(type);
                    Fill(value, e);
                    return true;
            }
            return false;
        }

        static bool IsSerializable(Type type)
        {
            return type.IsDefined(typeof(SerializableAttribute), false);
        }

        static bool TryNumber(JsonElement e, Type type, out object value)
        {
            value = null;
            double d = e.GetDouble();
            if (type == typeof(int)) value = e.TryGetInt32(out var i) ? i : (int)d;
            else if (type == typeof(long)) value = e.TryGetInt64(out var l) ? l : (long)d;
            else if (type == typeof(float)) value = (float)d;
            else if (type == typeof(double)) value = d;
            else return false;
            return true;
        }

        static bool TryArray(JsonElement e, Type type, out object value)
        {
            value = null;
            Type item;
            if (type.IsArray) item = type.GetElementType();
            else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) item = type.GetGenericArguments()[0];
            else return false;
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(item));
            foreach (var x in e.EnumerateArray())
            {
                if (TryRead(x, item, out var v)) list.Add(v);
                else list.Add(item.IsValueType ? Activator.CreateInstance(item) : null);
            }
            if (type.IsArray)
            {
                var arr = Array.CreateInstance(item, list.Count);
                list.CopyTo(arr, 0);
                value = arr;
            }
            else value = list;
            return true;
        }
    }
}
