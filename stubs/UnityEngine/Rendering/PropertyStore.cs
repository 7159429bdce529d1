// Stand-in helper behind Unity's shader property storage: the values a Material, a MaterialPropertyBlock or the
// shader globals were given, keyed by Shader.PropertyToID, read back by their Get* members.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    internal sealed class PropertyStore
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void Clear() => values.Clear();

        public void CopyFrom(PropertyStore other)
        {
            values.Clear();
            foreach (var pair in other.values) values[pair.Key] = pair.Value;
        }

        public bool Has(int id) => values.ContainsKey(id);

        /// <summary>Arrays are copied in and out; ints are given as floats.</summary>
        public void Set(int id, object value) => values[id] = value is Array a ? a.Clone() : value;

        public T Get<T>(int id) => values.TryGetValue(id, out var v) && v is T t ? (t is Array a ? (T)a.Clone() : t) : default;
    }
}
