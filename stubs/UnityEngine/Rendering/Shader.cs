// Stand-in for Unity's Shader: a named shader with a pass count (loaded from an AssetBundle placeholder), the
// property name to id table and the global shader properties, all kept as set.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> idNames = new List<string>();
        internal static readonly PropertyStore Globals = new PropertyStore();

        internal Shader(string shaderName, int passes)
        {
            name = shaderName;
            passCount = passes;
        }

        public int passCount { get; }

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id))
            {
                id = idNames.Count;
                ids.Add(name, id);
                idNames.Add(name);
            }
            return id;
        }

        /// <summary>The property name behind an id (stand-in only, for logs).</summary>
        internal static string IdToName(int id) => id >= 0 && id < idNames.Count ? idNames[id] : "#" + id;

        public static void SetGlobalFloat(string name, float value) => Globals.Set(PropertyToID(name), value);
        public static void SetGlobalFloat(int nameID, float value) => Globals.Set(nameID, value);
        public static void SetGlobalVector(string name, Vector4 value) => Globals.Set(PropertyToID(name), value);
        public static void SetGlobalVector(int nameID, Vector4 value) => Globals.Set(nameID, value);
        public static void SetGlobalMatrix(string name, Matrix4x4 value) => Globals.Set(PropertyToID(name), value);
        public static void SetGlobalTexture(string name, Texture value) => Globals.Set(PropertyToID(name), value);
        public static void SetGlobalTexture(int nameID, Texture value) => Globals.Set(nameID, value);

        public static float GetGlobalFloat(string name) => Globals.Get<float>(PropertyToID(name));
        public static Vector4 GetGlobalVector(string name) => Globals.Get<Vector4>(PropertyToID(name));
        public static Matrix4x4 GetGlobalMatrix(string name) => Globals.Get<Matrix4x4>(PropertyToID(name));
        public static Texture GetGlobalTexture(string name) => Globals.Get<Texture>(PropertyToID(name));
    }
}
