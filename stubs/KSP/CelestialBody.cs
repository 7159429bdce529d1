// Stand-in for the game's CelestialBody: a round body with gravity and an atmosphere whose pressure, temperature and density follow altitude.
using System;
using UnityEngine;

public class CelestialBody : MonoBehaviour
{
    /// <summary>J/(mol·K).</summary>
    public const double GasConstant = 8.31446261815324;

    public string bodyName;
    /// <summary>m, sea level.</summary>
    public double Radius;
    /// <summary>m³/s².</summary>
    public double gravParameter;
    public int flightGlobalsIndex;

    public bool rotates;
    /// <summary>s per turn about the body's up (north) axis; the stand-in does not turn the body.</summary>
    public double rotationPeriod;

    public bool atmosphere;
    /// <summary>m: no air above this altitude.</summary>
    public double atmosphereDepth;
    public bool atmosphereContainsOxygen;
    /// <summary>kg/mol.</summary>
    public double atmosphereMolarMass = 0.0289644;
    /// <summary>kPa.</summary>
    public double atmospherePressureSeaLevel = 101.325;
    /// <summary>K.</summary>
    public double atmosphereTemperatureSeaLevel = 288.15;
    /// <summary>Stand-in: K lost per metre of altitude, down to atmosphereTemperatureMin.</summary>
    public double atmosphereTemperatureLapseRate = 0.0065;
    /// <summary>Stand-in: K, the temperature floor above the lapse layer.</summary>
    public double atmosphereTemperatureMin = 216.65;

    /// <summary>Stand-in: the body has no terrain map; its ground lies this high above sea level everywhere.</summary>
    public double groundAltitude;

    Vector3d worldPosition;

    /// <summary>Stand-in factory: a body on its own GameObject, listed in FlightGlobals.Bodies.</summary>
    public static CelestialBody Create(string bodyName, double radius, double gravParameter, Vector3d position)
    {
        var go = new GameObject(bodyName);
        var body = go.AddComponent<CelestialBody>();
        body.bodyName = bodyName;
        body.Radius = radius;
        body.gravParameter = gravParameter;
        body.position = position;
        body.flightGlobalsIndex = FlightGlobals.Bodies.Count;
        FlightGlobals.Bodies.Add(body);
        return body;
    }

    /// <summary>World position of the centre; setting it moves bodyTransform.</summary>
    public Vector3d position
    {
        get => worldPosition;
        set
        {
            worldPosition = value;
            transform.position = new Vector3((float)value.x, (float)value.y, (float)value.z);
        }
    }

    public Transform bodyTransform => transform;

    /// <summary>kg/m³ at sea level.</summary>
    public double atmDensityASL => atmosphere ? GetDensity(GetPressure(0.0), GetTemperature(0.0)) : 0.0;

    public double GetAltitude(Vector3d worldPos)
    {
        double dx = worldPos.x - worldPosition.x, dy = worldPos.y - worldPosition.y, dz = worldPos.z - worldPosition.z;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz) - Radius;
    }

    /// <summary>kPa: sea-level pressure falling exponentially with the isothermal scale height R·T0/(M·g0).</summary>
    public double GetPressure(double altitude)
    {
        if (!atmosphere || altitude > atmosphereDepth)
            return 0.0;
        double g0 = Radius > 0.0 ? gravParameter / (Radius * Radius) : 0.0;
        if (g0 <= 0.0)
            return atmospherePressureSeaLevel;
        double scaleHeight = GasConstant * atmosphereTemperatureSeaLevel / (atmosphereMolarMass * g0);
        return atmospherePressureSeaLevel * Math.Exp(-altitude / scaleHeight);
    }

    /// <summary>K: sea-level temperature falling with the lapse rate down to the floor.</summary>
    public double GetTemperature(double altitude)
    {
        return Math.Max(atmosphereTemperatureSeaLevel - atmosphereTemperatureLapseRate * altitude, atmosphereTemperatureMin);
    }

    /// <summary>kg/m³ from pressure (kPa) and temperature (K), ideal gas of the body's molar mass.</summary>
    public double GetDensity(double pressure, double temperature)
    {
        if (pressure <= 0.0 || temperature <= 0.0)
            return 0.0;
        return pressure * 1000.0 * atmosphereMolarMass / (GasConstant * temperature);
    }

    public double GetLatitude(Vector3d worldPos)
    {
        Vector3 local = LocalDirection(worldPos);
        return Math.Asin(Math.Max(-1.0, Math.Min(1.0, local.y))) * 180.0 / Math.PI;
    }

    public double GetLongitude(Vector3d worldPos)
    {
        Vector3 local = LocalDirection(worldPos);
        return Math.Atan2(local.z, local.x) * 180.0 / Math.PI;
    }

    Vector3 LocalDirection(Vector3d worldPos)
    {
        double dx = worldPos.x - worldPosition.x, dy = worldPos.y - worldPosition.y, dz = worldPos.z - worldPosition.z;
        double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        if (len <= 0.0)
            return Vector3.up;
        return Quaternion.Inverse(transform.rotation) * new Vector3((float)(dx / len), (float)(dy / len), (float)(dz / len));
    }

    /// <summary>m above sea level of the ground at (lat, lon).</summary>
    public double TerrainAltitude(double lat, double lon)
    {
        return groundAltitude;
    }

    void OnDestroy()
    {
        FlightGlobals.Bodies.Remove(this);
    }
}
