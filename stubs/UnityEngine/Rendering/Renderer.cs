// Stand-in for Unity's Renderer, MeshRenderer, ParticleSystemRenderer and MeshFilter: what a renderer would draw
// with (materials, its property block) and where (bounds); the stand-in draws nothing by itself.
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        bool hasBlock;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";

        /// <summary>Enabled on an active object.</summary>
        public bool isVisible => enabled && gameObject != null && gameObject.activeInHierarchy;

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set
            {
                if (shared.Length == 0) shared = new Material[1];
                shared[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set => shared = value != null ? (Material[])value.Clone() : new Material[0];
        }

        /// <summary>The renderer's own copy of its first material, made on first use.</summary>
        public Material material
        {
            get
            {
                var m = sharedMaterial;
                if (m == null || owned.Contains(m)) return m;
                var copy = new Material(m) { name = m.name + " (Instance)" };
                owned = owned.Append(copy).ToArray();
                sharedMaterial = copy;
                return copy;
            }
            set => sharedMaterial = value;
        }

        Material[] owned = new Material[0];

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < shared.Length; i++)
                {
                    var m = shared[i];
                    if (m == null || owned.Contains(m)) continue;
                    shared[i] = new Material(m) { name = m.name + " (Instance)" };
                    owned = owned.Append(shared[i]).ToArray();
                }
                return (Material[])shared.Clone();
            }
            set => sharedMaterials = value;
        }

        /// <summary>Copies the block's values onto the renderer; null removes them.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                block.Clear();
                hasBlock = false;
                return;
            }
            block.Properties.CopyFrom(properties.Properties);
            hasBlock = true;
        }

        /// <summary>Fills dest with the renderer's values (empty when none were set).</summary>
        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.Properties.CopyFrom(block.Properties);

        public bool HasPropertyBlock() => hasBlock;

        /// <summary>World-space box around the local bounds turned by the transform.</summary>
        public Bounds bounds
        {
            get
            {
                var local = localBounds;
                var m = transform.localToWorldMatrix;
                var c = local.center;
                var e = local.extents;
                var result = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3(c.x + ((i & 1) != 0 ? e.x : -e.x), c.y + ((i & 2) != 0 ? e.y : -e.y), c.z + ((i & 4) != 0 ? e.z : -e.z));
                    result.Encapsulate(m.MultiplyPoint3x4(corner));
                }
                return result;
            }
        }

        /// <summary>The mesh's bounds for a mesh renderer; a particle renderer has none of its own here.</summary>
        public virtual Bounds localBounds
        {
            get
            {
                var filter = gameObject.GetComponent<MeshFilter>();
                return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class ParticleSystemRenderer : Renderer
    {
        /// <summary>No particles are simulated here, so the bounds are a point at the renderer.</summary>
        public override Bounds localBounds => new Bounds(Vector3.zero, Vector3.zero);
    }

    public sealed class MeshFilter : Component
    {
        Mesh own;

        public Mesh sharedMesh { get; set; }

        /// <summary>The filter's own copy of its mesh, made on first use.</summary>
        public Mesh mesh
        {
            get
            {
                if (sharedMesh == null || sharedMesh == own) return sharedMesh;
                var copy = new Mesh { name = sharedMesh.name + " Instance" };
                copy.vertices = sharedMesh.vertices;
                copy.normals = sharedMesh.normals;
                copy.uv = sharedMesh.uv;
                copy.triangles = sharedMesh.triangles;
                copy.bounds = sharedMesh.bounds;
                own = copy;
                sharedMesh = copy;
                return copy;
            }
            set => sharedMesh = value;
        }
    }
}
