// Stand-in for Unity's Mesh: vertices, triangles and bounds as set (readable until UploadMeshData(true)).
using System;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        int[] tris = new int[0];

        public Mesh()
        {
            name = "";
        }

        public Bounds bounds { get; set; }

        /// <summary>Setting vertices recalculates the bounds, as the engine does.</summary>
        public Vector3[] vertices
        {
            get => (Vector3[])verts.Clone();
            set
            {
                verts = (Vector3[])value.Clone();
                var b = new Bounds(verts.Length > 0 ? verts[0] : Vector3.zero, Vector3.zero);
                foreach (var v in verts) b.Encapsulate(v);
                bounds = b;
            }
        }

        public int[] triangles
        {
            get => (int[])tris.Clone();
            set
            {
                foreach (int i in value)
                    if (i < 0 || i >= verts.Length) throw new ArgumentException("Mesh.triangles: index " + i + " is out of the vertex range");
                tris = (int[])value.Clone();
            }
        }

        /// <summary>With markNoLongerReadable the CPU copy goes: the arrays read back empty.</summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (!markNoLongerReadable) return;
            verts = new Vector3[0];
            tris = new int[0];
        }
    }
}
