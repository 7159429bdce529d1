// Stand-in for Unity's Shader: a named shader with a pass count (loaded from an AssetBundle placeholder), the
// property name to id table and the global shader properties and keywords, all kept as set.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> idNames = new List<string>();
        static readonly PropertyStore globals = new PropertyStore();
        static readonly HashSet<string> globalKeywords = new HashSet<string>();
        /// <summary>Shaders of the loaded bundles, searched by Find.</summary>
        internal static readonly List<Shader> Loaded = new List<Shader>();

        internal Shader(string shaderName, int passes)
        {
            name = shaderName;
            passCount = passes;
        }

        public int passCount { get; }
        public int renderQueue => 2000;
        public bool isSupported => true;
        public int maximumLOD { get; set; } = -1;

        protected internal override void OnObjectDestroyed()
        {
            Loaded.Remove(this);
        }

        public static Shader Find(string name)
        {
            foreach (var s in Loaded)
                if (s != null && s.name == name) return s;
            return null;
        }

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

        internal static PropertyStore Globals => globals;

        public static void SetGlobalFloat(string name, float value) => globals.SetFloat(PropertyToID(name), value);
        public static void SetGlobalFloat(int nameID, float value) => globals.SetFloat(nameID, value);
        public static void SetGlobalInt(string name, int value) => globals.SetFloat(PropertyToID(name), value);
        public static void SetGlobalInt(int nameID, int value) => globals.SetFloat(nameID, value);
        public static void SetGlobalVector(string name, Vector4 value) => globals.SetVector(PropertyToID(name), value);
        public static void SetGlobalVector(int nameID, Vector4 value) => globals.SetVector(nameID, value);
        public static void SetGlobalColor(string name, Color value) => globals.SetVector(PropertyToID(name), value);
        public static void SetGlobalColor(int nameID, Color value) => globals.SetVector(nameID, value);
        public static void SetGlobalMatrix(string name, Matrix4x4 value) => globals.SetMatrix(PropertyToID(name), value);
        public static void SetGlobalMatrix(int nameID, Matrix4x4 value) => globals.SetMatrix(nameID, value);
        public static void SetGlobalTexture(string name, Texture value) => globals.SetTexture(PropertyToID(name), value);
        public static void SetGlobalTexture(int nameID, Texture value) => globals.SetTexture(nameID, value);
        public static void SetGlobalBuffer(string name, ComputeBuffer value) => globals.SetBuffer(PropertyToID(name), value);
        public static void SetGlobalBuffer(int nameID, ComputeBuffer value) => globals.SetBuffer(nameID, value);
        public static void SetGlobalFloatArray(string name, float[] values) => globals.SetFloatArray(PropertyToID(name), values);
        public static void SetGlobalFloatArray(int nameID, float[] values) => globals.SetFloatArray(nameID, values);
        public static void SetGlobalVectorArray(string name, Vector4[] values) => globals.SetVectorArray(PropertyToID(name), values);
        public static void SetGlobalVectorArray(int nameID, Vector4[] values) => globals.SetVectorArray(nameID, values);
        public static void SetGlobalMatrixArray(string name, Matrix4x4[] values) => globals.SetMatrixArray(PropertyToID(name), values);
        public static void SetGlobalMatrixArray(int nameID, Matrix4x4[] values) => globals.SetMatrixArray(nameID, values);

        public static float GetGlobalFloat(string name) => globals.GetFloat(PropertyToID(name));
        public static float GetGlobalFloat(int nameID) => globals.GetFloat(nameID);
        public static int GetGlobalInt(string name) => (int)globals.GetFloat(PropertyToID(name));
        public static int GetGlobalInt(int nameID) => (int)globals.GetFloat(nameID);
        public static Vector4 GetGlobalVector(string name) => globals.GetVector(PropertyToID(name));
        public static Vector4 GetGlobalVector(int nameID) => globals.GetVector(nameID);
        public static Color GetGlobalColor(string name) => globals.GetVector(PropertyToID(name));
        public static Color GetGlobalColor(int nameID) => globals.GetVector(nameID);
        public static Matrix4x4 GetGlobalMatrix(string name) => globals.GetMatrix(PropertyToID(name));
        public static Matrix4x4 GetGlobalMatrix(int nameID) => globals.GetMatrix(nameID);
        public static Texture GetGlobalTexture(string name) => globals.GetTexture(PropertyToID(name));
        public static Texture GetGlobalTexture(int nameID) => globals.GetTexture(nameID);
        public static float[] GetGlobalFloatArray(string name) => globals.GetFloatArray(PropertyToID(name));
        public static Vector4[] GetGlobalVectorArray(string name) => globals.GetVectorArray(PropertyToID(name));
        public static Vector4[] GetGlobalVectorArray(int nameID) => globals.GetVectorArray(nameID);
        public static Matrix4x4[] GetGlobalMatrixArray(string name) => globals.GetMatrixArray(PropertyToID(name));

        public static void EnableKeyword(string keyword) => globalKeywords.Add(keyword);
        public static void DisableKeyword(string keyword) => globalKeywords.Remove(keyword);
        public static bool IsKeywordEnabled(string keyword) => globalKeywords.Contains(keyword);
    }
}
