// Stand-in for Unity's AssetBundle: reads the text placeholder that stands in for a built bundle. After `#`
// comment lines, each line is one asset, `<Type> <name> [numbers]`: `Shader <name> [passCount]`,
// `Texture2D <name> [width height]`, `Texture3D <name> [width height depth]`.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        static readonly List<AssetBundle> loadedBundles = new List<AssetBundle>();

        readonly string path;
        readonly List<Object> assets = new List<Object>();
        bool unloaded;

        AssetBundle(string path)
        {
            this.path = path;
            name = Path.GetFileName(path);
        }

        /// <summary>Null, with an error logged, when the file is missing or the same file is already loaded.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            string full = Path.GetFullPath(path);
            if (!File.Exists(full))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            if (loadedBundles.Any(b => string.Equals(b.path, full, StringComparison.OrdinalIgnoreCase)))
            {
                Debug.LogError("The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }
            var bundle = new AssetBundle(full);
            int lineNo = 0;
            foreach (string raw in File.ReadAllLines(full))
            {
                lineNo++;
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                var asset = parts.Length >= 2 ? Create(parts) : null;
                if (asset == null)
                {
                    Debug.LogWarning("AssetBundle " + bundle.name + " line " + lineNo + ": cannot read asset '" + line + "'");
                    continue;
                }
                bundle.assets.Add(asset);
            }
            loadedBundles.Add(bundle);
            return bundle;
        }

        static Object Create(string[] parts)
        {
            var numbers = new List<int>();
            for (int i = 2; i < parts.Length; i++)
            {
                if (!int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) || n < 1) return null;
                numbers.Add(n);
            }
            int At(int i, int fallback) => i < numbers.Count ? numbers[i] : fallback;
            switch (parts[0])
            {
                case "Shader":
                    return new Shader(parts[1], At(0, 1));
                case "Texture2D":
                {
                    var t = new Texture2D(At(0, 1), At(1, 1), TextureFormat.RGBA32, false) { name = parts[1] };
                    t.Apply(false, false);
                    return t;
                }
                case "Texture3D":
                {
                    var t = new Texture3D(At(0, 1), At(1, 1), At(2, 1), TextureFormat.RGBA32, false) { name = parts[1] };
                    t.Apply(false, false);
                    return t;
                }
                default:
                    return null;
            }
        }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => loadedBundles.ToArray();

        public string[] GetAllAssetNames() => unloaded ? new string[0] : assets.Select(a => a.name.ToLowerInvariant()).ToArray();

        public bool Contains(string name) => Find(name, typeof(Object)) != null;

        Object Find(string assetName, Type type)
        {
            if (unloaded || assetName == null) return null;
            foreach (var a in assets)
            {
                if (a == null || !type.IsInstanceOfType(a)) continue;
                string n = a.name;
                string shortName = n.Substring(n.LastIndexOf('/') + 1);
                if (string.Equals(n, assetName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(shortName, assetName, StringComparison.OrdinalIgnoreCase))
                    return Loaded(a);
            }
            return null;
        }

        /// <summary>A loaded shader becomes visible to Shader.Find.</summary>
        static Object Loaded(Object asset)
        {
            if (asset is Shader s && !Shader.Loaded.Contains(s)) Shader.Loaded.Add(s);
            return asset;
        }

        public T LoadAsset<T>(string name) where T : Object => Find(name, typeof(T)) as T;

        public Object LoadAsset(string name) => Find(name, typeof(Object));

        public Object LoadAsset(string name, Type type) => Find(name, type);

        public T[] LoadAllAssets<T>() where T : Object => LoadAllAssets(typeof(T)).Cast<T>().ToArray();

        public Object[] LoadAllAssets() => LoadAllAssets(typeof(Object));

        public Object[] LoadAllAssets(Type type)
        {
            if (unloaded) return new Object[0];
            return assets.Where(a => a != null && type.IsInstanceOfType(a)).Select(Loaded).ToArray();
        }

        /// <summary>Frees the bundle; with unloadAllLoadedObjects its assets are destroyed too.</summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloaded) return;
            unloaded = true;
            loadedBundles.Remove(this);
            if (unloadAllLoadedObjects)
                foreach (var a in assets)
                    if (a != null) DestroyImmediate(a, true);
            assets.Clear();
            DestroyImmediate(this);
        }

        public static void UnloadAllAssetBundles(bool unloadAllObjects)
        {
            foreach (var b in loadedBundles.ToArray()) b.Unload(unloadAllObjects);
        }
    }
}
