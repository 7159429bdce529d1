// Stand-in helper behind Unity's shader property storage: the values a Material, a MaterialPropertyBlock or the
// shader globals were given, keyed by Shader.PropertyToID, read back by their Get* members.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    internal sealed class PropertyStore
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public int Count => values.Count;

        public void Clear() => values.Clear();

        public void CopyFrom(PropertyStore other)
        {
            values.Clear();
            foreach (var pair in other.values) values[pair.Key] = pair.Value;
        }

        public IEnumerable<KeyValuePair<int, object>> Entries => values;

        public bool Has(int id) => values.ContainsKey(id);

        public void SetFloat(int id, float value) => values[id] = value;
        public void SetVector(int id, Vector4 value) => values[id] = value;
        public void SetMatrix(int id, Matrix4x4 value) => values[id] = value;
        public void SetTexture(int id, Texture value) => values[id] = value;
        public void SetBuffer(int id, ComputeBuffer value) => values[id] = value;
        public void SetFloatArray(int id, float[] value) => values[id] = (float[])value.Clone();
        public void SetVectorArray(int id, Vector4[] value) => values[id] = (Vector4[])value.Clone();
        public void SetMatrixArray(int id, Matrix4x4[] value) => values[id] = (Matrix4x4[])value.Clone();

        public float GetFloat(int id) => values.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public Vector4 GetVector(int id) => values.TryGetValue(id, out var v) && v is Vector4 f ? f : Vector4.zero;
        public Matrix4x4 GetMatrix(int id) => values.TryGetValue(id, out var v) && v is Matrix4x4 m ? m : Matrix4x4.zero;
        public Texture GetTexture(int id) => values.TryGetValue(id, out var v) ? v as Texture : null;
        public ComputeBuffer GetBuffer(int id) => values.TryGetValue(id, out var v) ? v as ComputeBuffer : null;
        public float[] GetFloatArray(int id) => values.TryGetValue(id, out var v) && v is float[] a ? (float[])a.Clone() : null;
        public Vector4[] GetVectorArray(int id) => values.TryGetValue(id, out var v) && v is Vector4[] a ? (Vector4[])a.Clone() : null;
        public Matrix4x4[] GetMatrixArray(int id) => values.TryGetValue(id, out var v) && v is Matrix4x4[] a ? (Matrix4x4[])a.Clone() : null;
    }
}
