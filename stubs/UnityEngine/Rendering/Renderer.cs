// Stand-in for Unity's Renderer, MeshRenderer, ParticleSystemRenderer and MeshFilter: what a renderer would draw
// with (materials, its property block) and where (bounds); the stand-in draws nothing by itself.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        Material own;
        readonly PropertyStore block = new PropertyStore();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set
            {
                if (shared.Length == 0) shared = new Material[1];
                shared[0] = value;
            }
        }

        public Material[] sharedMaterials => (Material[])shared.Clone();

        /// <summary>The renderer's own copy of its first material, made on first use.</summary>
        public Material material
        {
            get
            {
                var m = sharedMaterial;
                if (m == null || m == own) return m;
                return sharedMaterial = own = new Material(m) { name = m.name + " (Instance)" };
            }
            set => sharedMaterial = value;
        }

        /// <summary>Copies the block's values onto the renderer.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block.CopyFrom(properties.Properties);

        /// <summary>Fills dest with the renderer's values (empty when none were set).</summary>
        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.Properties.CopyFrom(block);

        /// <summary>World-space box around the mesh's bounds turned by the transform (a point without a mesh).</summary>
        public Bounds bounds
        {
            get
            {
                var filter = gameObject.GetComponent<MeshFilter>();
                var local = filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                var m = transform.localToWorldMatrix;
                var c = local.center;
                var e = local.extents;
                var result = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    result.Encapsulate(m.MultiplyPoint3x4(new Vector3(c.x + ((i & 1) != 0 ? e.x : -e.x), c.y + ((i & 2) != 0 ? e.y : -e.y), c.z + ((i & 4) != 0 ? e.z : -e.z))));
                return result;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
