// Stand-in for the game's Vessel: a craft's parts and its flight figures, derived each physics step from its position, its velocity and its body.
using System;
using System.Collections.Generic;
using UnityEngine;

// Derives its figures before the vessel modules and flight addons read them in the same step.
[DefaultExecutionOrder(-100)]
public class Vessel : MonoBehaviour
{
    static uint nextPersistentId = 1;

    public string vesselName;
    public VesselType vesselType = VesselType.Ship;
    public uint persistentId;
    public bool loaded;
    public bool packed;
    public CelestialBody mainBody;
    public Part rootPart;
    public List<Part> parts = new List<Part>();

    public List<Part> Parts => parts;

    /// <summary>m above sea level.</summary>
    public double altitude;
    /// <summary>m above sea level of the ground below.</summary>
    public double terrainAltitude;
    public double latitude;
    public double longitude;
    /// <summary>Velocity relative to the surface.</summary>
    public Vector3d srf_velocity;
    public double srfSpeed;
    public double verticalSpeed;
    public double staticPressurekPa;
    /// <summary>kg/m³.</summary>
    public double atmDensity;
    /// <summary>K.</summary>
    public double atmosphericTemperature;
    /// <summary>Centre of mass of the parts (their positions weighted by Part.mass).</summary>
    public Vector3 CoM;

    Vector3d worldVelocity;

    /// <summary>
    /// Stand-in factory: a loaded, unpacked vessel on its own GameObject at a world position, listed
    /// in FlightGlobals.Vessels, with one of each VesselModule kind added. Add parts with Part.Create
    /// and make it active with FlightGlobals.SetActiveVessel.
    /// </summary>
    public static Vessel Create(string vesselName, CelestialBody body, Vector3d position)
    {
        var go = new GameObject(vesselName);
        go.transform.position = new Vector3((float)position.x, (float)position.y, (float)position.z);
        var vessel = go.AddComponent<Vessel>();
        vessel.vesselName = vesselName;
        vessel.mainBody = body;
        vessel.persistentId = nextPersistentId++;
        vessel.loaded = true;
        vessel.packed = false;
        FlightGlobals.Vessels.Add(vessel);
        vessel.UpdatePosVel();
        VesselModule.AddModules(vessel);
        return vessel;
    }

    public Vector3d GetWorldPos3D()
    {
        Vector3 p = transform.position;
        return new Vector3d(p.x, p.y, p.z);
    }

    /// <summary>Moves the vessel and derives its figures at once.</summary>
    public void SetPosition(Vector3d position)
    {
        transform.position = new Vector3((float)position.x, (float)position.y, (float)position.z);
        UpdatePosVel();
    }

    /// <summary>Sets the velocity in the world frame (which turns with the body) and derives the figures.</summary>
    public void SetWorldVelocity(Vector3d velocity)
    {
        worldVelocity = velocity;
        UpdatePosVel();
    }

    void FixedUpdate()
    {
        UpdatePosVel();
    }

    /// <summary>Position, velocities and the air at the vessel, from its transform, velocity and body.</summary>
    void UpdatePosVel()
    {
        UpdateCoM();
        if (mainBody == null)
            return;
        Vector3d pos = GetWorldPos3D();
        altitude = mainBody.GetAltitude(pos);
        latitude = mainBody.GetLatitude(pos);
        longitude = mainBody.GetLongitude(pos);
        terrainAltitude = mainBody.TerrainAltitude(latitude, longitude);

        Vector3d c = mainBody.position;
        double ux = pos.x - c.x, uy = pos.y - c.y, uz = pos.z - c.z;
        double r = Math.Sqrt(ux * ux + uy * uy + uz * uz);
        if (r > 0.0)
        {
            ux /= r;
            uy /= r;
            uz /= r;
        }
        srf_velocity = worldVelocity;
        srfSpeed = Math.Sqrt(worldVelocity.x * worldVelocity.x + worldVelocity.y * worldVelocity.y + worldVelocity.z * worldVelocity.z);
        verticalSpeed = worldVelocity.x * ux + worldVelocity.y * uy + worldVelocity.z * uz;

        staticPressurekPa = mainBody.GetPressure(altitude);
        atmosphericTemperature = mainBody.GetTemperature(altitude);
        atmDensity = mainBody.GetDensity(staticPressurekPa, atmosphericTemperature);
    }

    void UpdateCoM()
    {
        double mass = 0.0;
        Vector3 sum = Vector3.zero;
        foreach (Part p in parts)
        {
            if (p == null)
                continue;
            sum += p.transform.position * p.mass;
            mass += p.mass;
        }
        CoM = mass > 0.0 ? sum / (float)mass : transform.position;
    }

    void OnDestroy()
    {
        FlightGlobals.Vessels.Remove(this);
        if (FlightGlobals.ActiveVessel == this)
            FlightGlobals.SetActiveVessel(null);
    }
}
