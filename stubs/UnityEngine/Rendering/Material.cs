// Stand-in for Unity's Material: a shader plus the property values, keywords and render queue set on it.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Material : Object
    {
        internal readonly PropertyStore Properties = new PropertyStore();
        readonly List<string> keywords = new List<string>();
        int queue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        /// <summary>A copy of another material: its shader, values, keywords and queue.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }
        public int passCount => shader != null ? shader.passCount : 0;

        /// <summary>-1 (the default) means the shader's own queue.</summary>
        public int renderQueue
        {
            get => queue >= 0 ? queue : (shader != null ? shader.renderQueue : 2000);
            set => queue = value;
        }

        public string[] shaderKeywords
        {
            get => keywords.ToArray();
            set
            {
                keywords.Clear();
                if (value != null) foreach (var k in value) if (!keywords.Contains(k)) keywords.Add(k);
            }
        }

        public void EnableKeyword(string keyword) { if (!keywords.Contains(keyword)) keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        public void CopyPropertiesFromMaterial(Material source)
        {
            Properties.CopyFrom(source.Properties);
            shaderKeywords = source.shaderKeywords;
            queue = source.queue;
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        /// <summary>Whether the material carries a value for the property (a material made from a shader carries
        /// every property its shader declares).</summary>
        public bool HasProperty(string name) => Properties.Has(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => Properties.Has(nameID);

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
        public float[] GetFloatArray(string name) => Properties.GetFloatArray(Shader.PropertyToID(name));
        public float[] GetFloatArray(int nameID) => Properties.GetFloatArray(nameID);
        public Vector4[] GetVectorArray(string name) => Properties.GetVectorArray(Shader.PropertyToID(name));
        public Vector4[] GetVectorArray(int nameID) => Properties.GetVectorArray(nameID);
        public Matrix4x4[] GetMatrixArray(string name) => Properties.GetMatrixArray(Shader.PropertyToID(name));
        public Matrix4x4[] GetMatrixArray(int nameID) => Properties.GetMatrixArray(nameID);
    }
}
