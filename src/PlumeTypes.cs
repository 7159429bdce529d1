namespace RaymarchedPlumeTrails
{
    /// <summary>
    /// What an engine burns, as far as its plume and trail look are concerned. None draws nothing.
    /// </summary>
    public enum PlumeKind
    {
        None,
        Solid,
        Kerolox,
        Hydrolox,
        Methalox,
        Hypergolic,
        Nuclear
    }

    /// <summary>
    /// Propellant families of the plume gas model (ExhaustChem, PlumeLook, PlumeSpectrum).
    /// </summary>
    public enum PropellantKind
    {
        Kerolox,
        Hydrolox,
        Methalox,
        Solid,
        Hypergolic,
        NuclearH2
    }

    public enum NozzleType
    {
        Bell,
        Conical,
        Aerospike
    }

    /// <summary>
    /// One nozzle as the plume model sees it. Values of zero or below mean "the propellant's
    /// default".
    /// </summary>
    public struct EngineSpec
    {
        public PropellantKind kind;
        public NozzleType nozzle;
        public double thrust;            // this nozzle's vacuum thrust, N
        public double mdot;              // mass flow, kg/s
        public double throttle;          // 0..1
        public double chamberPressure;   // Pa
        public double expansionRatio;    // Ae/At
        public double exitDiameter;      // m
        public double exitHalfAngleDeg;  // nozzle wall angle at the exit
        public double ispVac, ispSL;     // s
        public double ambientTemp;       // K
        public double ambientMolarWeight; // g/mol
        public bool noOxygen;            // the surrounding air holds no oxygen
    }

    /// <summary>
    /// The jet resolved by PlumePhysics.Compute: exit and fully expanded states, shock structure
    /// and the chemistry figures the shader reads.
    /// </summary>
    public struct PlumeState
    {
        public double gamma, Tc, sootLoading, afterburn, gasEmission, spread;
        public double Pc, PcFull;        // throttled and full-throttle chamber pressure, Pa
        public bool separated;           // over-expanded bell with separated flow
        public double Me, Te, ve, De, Pe, rhoe;
        public double Pa, PR;            // ambient pressure and Pe/Pa
        public double Mj, Dj, Uj, Uc;    // fully expanded jet
        public double lipAngle, tanLip;
        public double ambientTemp, oxygen;
        public double Ls, shockStrength, machDiskX, machDiskR;
        public double coreLength;
    }

    /// <summary>
    /// An engine's plume settings: the classification of its propellants, overridden per part by
    /// RPT_ENGINE nodes. Physical values of zero leave PlumePhysics the propellant's default.
    /// </summary>
    public class EnginePlumeProfile
    {
        public PlumeKind kind = PlumeKind.Kerolox;
        public bool enabled = true;
        public float sizeScale = 1f;
        public float densityScale = 1f;
        public float visibilityMul = 1f;
        public float waterFrac;
        public float dilution;
        public float chamberPressure;    // Pa
        public float expansionRatio;
        public float exitDiameter;       // m
        public float exitHalfAngle;      // degrees
        public NozzleType nozzle = NozzleType.Bell;
    }
}
