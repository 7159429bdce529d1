// Stand-in for Unity's MaterialPropertyBlock: per-draw property values, kept as set until Clear.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyStore Properties = new PropertyStore();

        public void Clear() => Properties.Clear();

        public bool HasProperty(string name) => Properties.Has(Shader.PropertyToID(name));

        public void SetFloat(string name, float value) => Properties.Set(Shader.PropertyToID(name), value);
        public void SetInt(string name, int value) => Properties.Set(Shader.PropertyToID(name), (float)value);
        public void SetVector(string name, Vector4 value) => Properties.Set(Shader.PropertyToID(name), value);
        public void SetColor(string name, Color value) => Properties.Set(Shader.PropertyToID(name), (Vector4)value);
        public void SetMatrix(string name, Matrix4x4 value) => Properties.Set(Shader.PropertyToID(name), value);
        public void SetBuffer(string name, ComputeBuffer value) => Properties.Set(Shader.PropertyToID(name), value);
        /// <summary>
        /// This stub stores each new array whole, unlike Unity, which fixes a property's array
        /// length at its first set and caps longer arrays set later to that length.
        /// </summary>
        public void SetVectorArray(string name, Vector4[] values) => Properties.Set(Shader.PropertyToID(name), values);

        public float GetFloat(string name) => Properties.Get<float>(Shader.PropertyToID(name));
        public int GetInt(string name) => (int)GetFloat(name);
        public Vector4 GetVector(string name) => Properties.Get<Vector4>(Shader.PropertyToID(name));
        public Color GetColor(string name) => GetVector(name);
        public ComputeBuffer GetBuffer(string name) => Properties.Get<ComputeBuffer>(Shader.PropertyToID(name));
        public Vector4[] GetVectorArray(string name) => Properties.Get<Vector4[]>(Shader.PropertyToID(name));
    }
}
