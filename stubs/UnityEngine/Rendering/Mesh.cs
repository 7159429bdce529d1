// Stand-in for Unity's Mesh: vertices, triangles and bounds as set (readable until UploadMeshData(true)).
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        Vector3[] norms = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        int[] tris = new int[0];

        public Mesh()
        {
            name = "";
        }

        public bool isReadable { get; private set; } = true;
        public Bounds bounds { get; set; }
        public int vertexCount => verts.Length;
        public int subMeshCount => 1;

        /// <summary>Setting vertices recalculates the bounds, as the engine does.</summary>
        public Vector3[] vertices
        {
            get => isReadable ? (Vector3[])verts.Clone() : new Vector3[0];
            set
            {
                verts = (Vector3[])value.Clone();
                RecalculateBounds();
            }
        }

        public Vector3[] normals
        {
            get => isReadable ? (Vector3[])norms.Clone() : new Vector3[0];
            set => norms = (Vector3[])value.Clone();
        }

        public Vector2[] uv
        {
            get => isReadable ? (Vector2[])uvs.Clone() : new Vector2[0];
            set => uvs = (Vector2[])value.Clone();
        }

        public int[] triangles
        {
            get => isReadable ? (int[])tris.Clone() : new int[0];
            set
            {
                foreach (int i in value)
                    if (i < 0 || i >= verts.Length) throw new ArgumentException("Mesh.triangles: index " + i + " is out of the vertex range");
                tris = (int[])value.Clone();
            }
        }

        public int[] GetTriangles(int submesh) => triangles;

        public void SetTriangles(int[] triangles, int submesh) => this.triangles = triangles;

        public MeshTopology GetTopology(int submesh) => MeshTopology.Triangles;

        public void RecalculateBounds()
        {
            if (verts.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }

        public void Clear()
        {
            verts = new Vector3[0];
            norms = new Vector3[0];
            uvs = new Vector2[0];
            tris = new int[0];
            bounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        /// <summary>With markNoLongerReadable the CPU copy goes: the arrays read back empty.</summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (!markNoLongerReadable) return;
            isReadable = false;
            verts = new Vector3[0];
            norms = new Vector3[0];
            uvs = new Vector2[0];
            tris = new int[0];
        }
    }
}
