// Stand-in for Unity's Material: a shader plus the property values and render queue set on it.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Material : Object
    {
        internal readonly PropertyStore Properties = new PropertyStore();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        /// <summary>A copy of another material: its shader, values and queue.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            Properties.CopyFrom(source.Properties);
            renderQueue = source.renderQueue;
        }

        public Shader shader { get; }
        public int passCount => shader != null ? shader.passCount : 0;
        public int renderQueue { get; set; } = 2000;

        /// <summary>
        /// Unity's Material.HasProperty asks whether the shader declares the property; this stub
        /// gives true only once a value has been set on this material.
        /// </summary>
        public bool HasProperty(string name) => Properties.Has(Shader.PropertyToID(name));

        public void SetFloat(string name, float value) => Properties.Set(Shader.PropertyToID(name), value);
        public void SetInt(string name, int value) => Properties.Set(Shader.PropertyToID(name), (float)value);
        public void SetVector(string name, Vector4 value) => Properties.Set(Shader.PropertyToID(name), value);
        public void SetColor(string name, Color value) => Properties.Set(Shader.PropertyToID(name), (Vector4)value);
        public void SetVectorArray(string name, Vector4[] values) => Properties.Set(Shader.PropertyToID(name), values);

        public Color GetColor(string name) => Properties.Get<Vector4>(Shader.PropertyToID(name));
    }
}
