// Stand-in for the game's AssemblyLoader: loads the mods' DLLs from GameData/<Mod>/Plugins and keeps the list of them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

public static class AssemblyLoader
{
    public class LoadedAssembly
    {
        /// <summary>The DLL's file name without extension.</summary>
        public string name;
        public Assembly assembly;
        /// <summary>Full path of the DLL.</summary>
        public string path;
        /// <summary>The DLL's folder under GameData, e.g. Mod/Plugins.</summary>
        public string url;
        public string dllName;

        public LoadedAssembly(Assembly assembly, string path, string url)
        {
            this.assembly = assembly;
            this.path = path;
            this.url = url;
            dllName = Path.GetFileName(path);
            name = Path.GetFileNameWithoutExtension(path);
        }

        public override string ToString() => name;
    }

    public static List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();

    static bool instantlyStarted;

    /// <summary>Loads GameData/*/Plugins/*.dll, mod folders in name order.</summary>
    public static void LoadGameData(string gameDataDir)
    {
        var dirs = new List<string>(Directory.GetDirectories(gameDataDir));
        dirs.Sort(StringComparer.Ordinal);
        foreach (string dir in dirs)
            LoadPluginDir(dir);
    }

    /// <summary>Loads one mod folder's Plugins/*.dll.</summary>
    public static void LoadPluginDir(string modDir)
    {
        string plugins = Path.Combine(modDir, "Plugins");
        if (!Directory.Exists(plugins))
            return;
        var dlls = new List<string>(Directory.GetFiles(plugins, "*.dll"));
        dlls.Sort(StringComparer.Ordinal);
        string url = Path.GetFileName(Path.GetFullPath(modDir).TrimEnd(Path.DirectorySeparatorChar)) + "/Plugins";
        foreach (string dll in dlls)
        {
            string full = Path.GetFullPath(dll);
            Assembly assembly = Assembly.LoadFrom(full);
            loadedAssemblies.Add(new LoadedAssembly(assembly, full, url));
            UnityEngine.Debug.Log("[AssemblyLoader] loaded " + url + "/" + Path.GetFileName(full));
        }
    }

    /// <summary>
    /// Starts the Startup.Instantly addons of the loaded assemblies; only the first call does anything
    /// (HighLogic.LoadScene calls it too, for a host that did not).
    /// </summary>
    public static void StartInstantly()
    {
        if (instantlyStarted)
            return;
        instantlyStarted = true;
        AddonLoader.StartAddons(KSPAddon.Startup.Instantly);
    }
}
