// Stand-in for the game's VesselModule: a behaviour the game adds to every vessel, one of each kind found in the loaded assemblies.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public abstract class VesselModule : MonoBehaviour
{
    public Vessel vessel;

    protected virtual void Awake()
    {
        vessel = GetComponent<Vessel>();
    }

    /// <summary>
    /// Adds one of each concrete VesselModule class, from this assembly and the loaded ones, to
    /// the vessel's GameObject (Vessel.Create calls it).
    /// </summary>
    public static void AddModules(Vessel target)
    {
        var assemblies = new List<Assembly> { typeof(VesselModule).Assembly };
        foreach (AssemblyLoader.LoadedAssembly loaded in AssemblyLoader.loadedAssemblies)
            if (!assemblies.Contains(loaded.assembly))
                assemblies.Add(loaded.assembly);
        foreach (Assembly assembly in assemblies)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = Array.FindAll(e.Types, t => t != null);
            }
            foreach (Type type in types)
            {
                if (!type.IsSubclassOf(typeof(VesselModule)) || type.IsAbstract)
                    continue;
                var module = (VesselModule)target.gameObject.AddComponent(type);
                module.vessel = target;
            }
        }
    }
}
