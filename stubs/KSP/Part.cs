// Stand-in for the game's Part: one part of a vessel, with its modules and its place in the part tree.
using System.Collections.Generic;
using UnityEngine;

public class Part : MonoBehaviour
{
    static uint nextFlightID = 1000;

    public uint flightID;
    public AvailablePart partInfo;
    public Vessel vessel;
    public Part parent;
    public List<Part> children = new List<Part>();
    public PartModuleList Modules = new PartModuleList();
    /// <summary>Tonnes; weighs the part in Vessel.CoM.</summary>
    public float mass;

    /// <summary>
    /// Stand-in factory: a new part on its own GameObject (named after the part type) under the
    /// vessel's transform, attached to parent in the part tree (null: the vessel's root part).
    /// Place it with part.transform afterwards.
    /// </summary>
    public static Part Create(Vessel vessel, AvailablePart partInfo, Part parent)
    {
        var go = new GameObject(partInfo.name);
        go.transform.parent = vessel.transform;
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        var part = go.AddComponent<Part>();
        part.flightID = nextFlightID++;
        part.partInfo = partInfo;
        part.vessel = vessel;
        part.parent = parent;
        if (parent != null)
            parent.children.Add(part);
        vessel.parts.Add(part);
        if (vessel.rootPart == null)
            vessel.rootPart = part;
        return part;
    }

    /// <summary>Adds a module of type T to this part's GameObject and to Modules.</summary>
    public T AddModule<T>() where T : PartModule
    {
        T module = gameObject.AddComponent<T>();
        module.part = this;
        Modules.Add(module);
        return module;
    }

    public T FindModuleImplementing<T>() where T : class
    {
        for (int i = 0; i < Modules.Count; i++)
            if (Modules[i] is T found)
                return found;
        return null;
    }

    public List<T> FindModulesImplementing<T>() where T : class
    {
        var list = new List<T>();
        for (int i = 0; i < Modules.Count; i++)
            if (Modules[i] is T found)
                list.Add(found);
        return list;
    }

    void OnDestroy()
    {
        if (vessel != null)
        {
            vessel.parts.Remove(this);
            if (vessel.rootPart == this)
                vessel.rootPart = null;
        }
        if (parent != null)
            parent.children.Remove(this);
    }
}
