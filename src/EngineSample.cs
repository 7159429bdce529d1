using UnityEngine;

namespace RaymarchedPlumeTrails
{
    /// <summary>
    /// One firing nozzle in one physics tick, as gathered by EngineClusterUtils.GatherEngineSamples.
    /// </summary>
    public struct EngineSample
    {
        public uint partId;              // the part's flightID
        public int nozzleId;             // the thrust transform's instance ID
        public Vector3 position;         // nozzle exit, world space
        public Vector3 forward;          // exhaust direction (the thrust transform's forward)
        public PlumeKind kind;
        public float isp;                // current Isp, s
        public float thrustKN;           // this nozzle's share of the engine's current thrust
        public float thrustFraction;     // current over maximum thrust of the engine, 0..1
        public float throttle;           // the engine's current throttle, 0..1
        public float nozzleDiameter;     // exit diameter, m

        // The engine profile's scales.
        public float sizeScale, densityScale, visibility, waterFrac, dilution;

        // Waterfall's flame for this nozzle: zero length when there is none.
        public float flameLength, flameWidth;
        public Color flameColor;         // Waterfall's start tint, else the propellant's flame colour
        public bool waterfallColor;      // flameColor came from Waterfall
    }
}
