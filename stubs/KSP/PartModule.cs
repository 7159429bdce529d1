// Stand-in for the game's PartModule and PartModuleList: behaviours attached to a part, listed on it.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PartModule : MonoBehaviour
{
    public Part part;
    public bool isEnabled = true;

    public string moduleName => GetType().Name;

    public Vessel vessel => part != null ? part.vessel : null;
}

public class PartModuleList : IEnumerable<PartModule>
{
    readonly List<PartModule> modules = new List<PartModule>();

    public int Count => modules.Count;

    public PartModule this[int index] => modules[index];

    /// <summary>The first module of that class name, or null.</summary>
    public PartModule this[string className] => modules.Find(m => m != null && m.moduleName == className);

    internal void Add(PartModule module)
    {
        modules.Add(module);
    }

    public bool Contains(string className)
    {
        return this[className] != null;
    }

    public T GetModule<T>() where T : PartModule
    {
        foreach (PartModule m in modules)
            if (m is T t)
                return t;
        return null;
    }

    public List<T> GetModules<T>() where T : class
    {
        var list = new List<T>();
        foreach (PartModule m in modules)
            if (m is T t)
                list.Add(t);
        return list;
    }

    public IEnumerator<PartModule> GetEnumerator() => modules.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => modules.GetEnumerator();
}
