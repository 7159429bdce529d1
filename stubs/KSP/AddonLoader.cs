// Stand-in for the game's AddonLoader: creates the [KSPAddon] classes of the loaded assemblies for a scene.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public static class AddonLoader
{
    // `once` addons already created, so they are not created again in a later scene.
    static readonly HashSet<Type> startedOnce = new HashSet<Type>();

    /// <summary>
    /// Creates, each on a new GameObject named after its class, every addon of the loaded
    /// assemblies whose startup is the given one (and for a scene also EveryScene).
    /// </summary>
    public static void StartAddons(KSPAddon.Startup startup)
    {
        foreach (AssemblyLoader.LoadedAssembly loaded in AssemblyLoader.loadedAssemblies.ToArray())
        {
            Type[] types;
            try
            {
                types = loaded.assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = Array.FindAll(e.Types, t => t != null);
            }
            foreach (Type type in types)
            {
                if (!typeof(MonoBehaviour).IsAssignableFrom(type) || type.IsAbstract)
                    continue;
                var attrs = type.GetCustomAttributes(typeof(KSPAddon), false);
                if (attrs.Length == 0)
                    continue;
                var addon = (KSPAddon)attrs[0];
                bool matches = addon.startup == startup
                    || (addon.startup == KSPAddon.Startup.EveryScene && startup != KSPAddon.Startup.Instantly);
                if (!matches)
                    continue;
                if (addon.once && !startedOnce.Add(type))
                    continue;
                Debug.Log("[AddonLoader] starting " + type.FullName + " (" + startup + ")");
                new GameObject(type.Name).AddComponent(type);
            }
        }
    }
}
