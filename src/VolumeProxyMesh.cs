/*
 * Builds a unit cube centred on the origin once, on first access, and returns that same instance
 * to every later caller.
 */
using UnityEngine;

namespace RaymarchedPlumeTrails
{
    // Unit cube shared by every trail: a proxy whose set of covered pixels is exactly the
    // volume's projection, so the shader only ever runs on pixels that can be inside it.
    internal static class VolumeProxyMesh
    {
        static Mesh cube;

        public static Mesh Cube
        {
            get
            {
                // Unity's overloaded null check also matches a destroyed mesh, so a destroyed cube
                // is rebuilt.
                if (cube != null) return cube;
                var m = new Mesh { name = "PlumeTrails volume proxy" };
                m.vertices = new[]
                {
                    new Vector3(-.5f,-.5f,-.5f), new Vector3( .5f,-.5f,-.5f), new Vector3( .5f, .5f,-.5f), new Vector3(-.5f, .5f,-.5f),
                    new Vector3(-.5f,-.5f, .5f), new Vector3( .5f,-.5f, .5f), new Vector3( .5f, .5f, .5f), new Vector3(-.5f, .5f, .5f),
                };
                // Two triangles per face index the eight corners above.
                m.triangles = new[]
                {
                    0,2,1, 0,3,2,   4,5,6, 4,6,7,   0,4,7, 0,7,3,
                    1,2,6, 1,6,5,   0,1,5, 0,5,4,   3,7,6, 3,6,2,
                };
                // Size one matches the corners at plus or minus half.
                m.bounds = new Bounds(Vector3.zero, Vector3.one);
                // Passing true frees the CPU copy, so scripts can no longer read or edit the mesh.
                m.UploadMeshData(true);
                cube = m;
                return cube;
            }
        }
    }
}
