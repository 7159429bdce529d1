// Stand-in for the game's engine modules (ModuleEngines, ModuleEnginesFX) and their Propellant: the host, playing the game, sets their state each physics step.
using System.Collections.Generic;
using UnityEngine;

public class ModuleEngines : PartModule
{
    /// <summary>Tells apart several engine modules on one part.</summary>
    public string engineID = "basicEngine";
    public string thrustVectorTransformName = "thrustTransform";
    /// <summary>The nozzles: exhaust leaves along each one's forward axis.</summary>
    public List<Transform> thrustTransforms = new List<Transform>();
    /// <summary>Each nozzle's share of the thrust, in the order of thrustTransforms.</summary>
    public List<float> thrustTransformMultipliers = new List<float>();
    /// <summary>kN.</summary>
    public float maxThrust;
    /// <summary>kN, this step.</summary>
    public float finalThrust;
    /// <summary>s, this step.</summary>
    public float realIsp;
    /// <summary>Isp (s) by static pressure (atmospheres).</summary>
    public FloatCurve atmosphereCurve = new FloatCurve();
    public List<Propellant> propellants = new List<Propellant>();
    /// <summary>Thrust limiter, percent.</summary>
    public float thrustPercentage = 100f;
    public float currentThrottle;
    public float requestedThrottle;
    public bool EngineIgnited;
    public bool flameout;
}

public class ModuleEnginesFX : ModuleEngines
{
    /// <summary>The part effect driven by thrust, e.g. a solid's smoke.</summary>
    public string powerEffectName = "";
}

public class Propellant
{
    /// <summary>Resource name, e.g. LiquidFuel, Oxidizer, SolidFuel.</summary>
    public string name;
    public float ratio;

    public Propellant(string name, float ratio)
    {
        this.name = name;
        this.ratio = ratio;
    }
}
