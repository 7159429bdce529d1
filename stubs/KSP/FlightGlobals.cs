// Stand-in for the game's FlightGlobals: the vessels and bodies of the flight, and the active vessel.
using System.Collections.Generic;
using UnityEngine;

public static class FlightGlobals
{
    public static List<Vessel> Vessels = new List<Vessel>();
    public static List<CelestialBody> Bodies = new List<CelestialBody>();

    static readonly List<Vessel> loadedVessels = new List<Vessel>();

    public static Vessel ActiveVessel { get; private set; }

    /// <summary>The vessels with loaded set, refreshed on each read.</summary>
    public static List<Vessel> VesselsLoaded
    {
        get
        {
            loadedVessels.Clear();
            foreach (Vessel v in Vessels)
                if (v != null && v.loaded)
                    loadedVessels.Add(v);
            return loadedVessels;
        }
    }

    /// <summary>The body the active vessel is at, or null without one.</summary>
    public static CelestialBody currentMainBody => ActiveVessel != null ? ActiveVessel.mainBody : null;

    public static void SetActiveVessel(Vessel vessel)
    {
        ActiveVessel = vessel;
    }
}
