// Stand-in for the game's PartModule and PartModuleList: behaviours attached to a part, listed on it.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PartModule : MonoBehaviour
{
    public Part part;
}

public class PartModuleList : IEnumerable<PartModule>
{
    readonly List<PartModule> modules = new List<PartModule>();

    public int Count => modules.Count;

    public PartModule this[int index] => modules[index];

    internal void Add(PartModule module)
    {
        modules.Add(module);
    }

    public IEnumerator<PartModule> GetEnumerator() => modules.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => modules.GetEnumerator();
}
