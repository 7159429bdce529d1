// Stand-in for Unity's AssetBundle: reads the text placeholder that stands in for a built bundle. After `#`
// comment lines, each line is one asset, `Shader <name> [passCount]`.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        static readonly List<AssetBundle> loadedBundles = new List<AssetBundle>();

        readonly string path;
        readonly List<Object> assets = new List<Object>();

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
                int passes = 1;
                if (parts[0] != "Shader" || parts.Length < 2 || (parts.Length > 2 && (!int.TryParse(parts[2], out passes) || passes < 1)))
                    Debug.LogWarning("AssetBundle " + bundle.name + " line " + lineNo + ": cannot read asset '" + line + "'");
                else
                    bundle.assets.Add(new Shader(parts[1], passes));
            }
            loadedBundles.Add(bundle);
            return bundle;
        }

        public T[] LoadAllAssets<T>() where T : Object => assets.OfType<T>().Where(a => a != null).ToArray();

        /// <summary>Frees the bundle; with unloadAllLoadedObjects its assets are destroyed too.</summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            loadedBundles.Remove(this);
            if (unloadAllLoadedObjects)
                foreach (var a in assets) DestroyImmediate(a, true);
            assets.Clear();
            DestroyImmediate(this);
        }
    }
}
