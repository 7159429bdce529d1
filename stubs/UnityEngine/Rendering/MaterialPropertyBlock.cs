// Stand-in for Unity's MaterialPropertyBlock: per-draw property values, kept as set until Clear.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyStore Properties = new PropertyStore();

        public bool isEmpty => Properties.Count == 0;

        public void Clear() => Properties.Clear();

        public bool HasProperty(string name) => Properties.Has(Shader.PropertyToID(name));

        public void SetFloat(string name, float value) => Properties.SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => Properties.SetFloat(nameID, value);
        public void SetInt(string name, int value) => Properties.SetFloat(Shader.PropertyToID(name), value);
        public void SetInt(int nameID, int value) => Properties.SetFloat(nameID, value);
        public void SetInteger(string name, int value) => Properties.SetFloat(Shader.PropertyToID(name), value);
        public void SetInteger(int nameID, int value) => Properties.SetFloat(nameID, value);
        public void SetVector(string name, Vector4 value) => Properties.SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => Properties.SetVector(nameID, value);
        public void SetColor(string name, Color value) => Properties.SetVector(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => Properties.SetVector(nameID, value);
        public void SetMatrix(string name, Matrix4x4 value) => Properties.SetMatrix(Shader.PropertyToID(name), value);
        public void SetMatrix(int nameID, Matrix4x4 value) => Properties.SetMatrix(nameID, value);
        public void SetTexture(string name, Texture value) => Properties.SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => Properties.SetTexture(nameID, value);
        public void SetBuffer(string name, ComputeBuffer value) => Properties.SetBuffer(Shader.PropertyToID(name), value);
        public void SetBuffer(int nameID, ComputeBuffer value) => Properties.SetBuffer(nameID, value);
        public void SetFloatArray(string name, float[] values) => Properties.SetFloatArray(Shader.PropertyToID(name), values);
        public void SetFloatArray(int nameID, float[] values) => Properties.SetFloatArray(nameID, values);
        public void SetFloatArray(string name, List<float> values) => Properties.SetFloatArray(Shader.PropertyToID(name), values.ToArray());
        public void SetVectorArray(string name, Vector4[] values) => Properties.SetVectorArray(Shader.PropertyToID(name), values);
        public void SetVectorArray(int nameID, Vector4[] values) => Properties.SetVectorArray(nameID, values);
        public void SetVectorArray(string name, List<Vector4> values) => Properties.SetVectorArray(Shader.PropertyToID(name), values.ToArray());
        public void SetMatrixArray(string name, Matrix4x4[] values) => Properties.SetMatrixArray(Shader.PropertyToID(name), values);
        public void SetMatrixArray(int nameID, Matrix4x4[] values) => Properties.SetMatrixArray(nameID, values);

        public float GetFloat(string name) => Properties.GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => Properties.GetFloat(nameID);
        public int GetInt(string name) => (int)Properties.GetFloat(Shader.PropertyToID(name));
        public int GetInt(int nameID) => (int)Properties.GetFloat(nameID);
        public int GetInteger(string name) => (int)Properties.GetFloat(Shader.PropertyToID(name));
        public int GetInteger(int nameID) => (int)Properties.GetFloat(nameID);
        public Vector4 GetVector(string name) => Properties.GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => Properties.GetVector(nameID);
        public Color GetColor(string name) => Properties.GetVector(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => Properties.GetVector(nameID);
        public Matrix4x4 GetMatrix(string name) => Properties.GetMatrix(Shader.PropertyToID(name));
        public Matrix4x4 GetMatrix(int nameID) => Properties.GetMatrix(nameID);
        public Texture GetTexture(string name) => Properties.GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => Properties.GetTexture(nameID);
        public ComputeBuffer GetBuffer(string name) => Properties.GetBuffer(Shader.PropertyToID(name));
        public float[] GetFloatArray(string name) => Properties.GetFloatArray(Shader.PropertyToID(name));
        public float[] GetFloatArray(int nameID) => Properties.GetFloatArray(nameID);
        public Vector4[] GetVectorArray(string name) => Properties.GetVectorArray(Shader.PropertyToID(name));
        public Vector4[] GetVectorArray(int nameID) => Properties.GetVectorArray(nameID);
        public Matrix4x4[] GetMatrixArray(string name) => Properties.GetMatrixArray(Shader.PropertyToID(name));
        public Matrix4x4[] GetMatrixArray(int nameID) => Properties.GetMatrixArray(nameID);
    }
}
