using UnityEngine;
using UnityEngine.Rendering;

namespace RaymarchedPlumeTrails
{
    /// <summary>
    /// Every tunable of the mod with its default. SmokeTuningConfig saves, loads and resets the
    /// public static float / int / bool fields by reflection, and the settings window edits them.
    /// </summary>
    public static class SmokeTuning
    {
        /// <summary>The layout of the tuning file these fields belong to.</summary>
        public const int ConfigVersion = SmokeTuningConfig.Layout;

        public static bool ModEnabled = true;
        public static bool DebugLogging = false;

        // Launch smoke emission
        /// <summary>Smoke radius in metres at the release point for a reference-sized nozzle.</summary>
        public static float StartSize = 2f;
        /// <summary>Nozzle diameter in metres that counts as size factor 1.</summary>
        public static float NozzleReferenceDiameter = 1.25f;
        /// <summary>Time constant in seconds of the group's size factor.</summary>
        public static float NozzleFactorEase = 0.5f;
        /// <summary>Jet length in metres before the exhaust turns into drifting smoke.</summary>
        public static float SpawnOffset = 20f;
        /// <summary>Seconds of exhaust one released puff stands for.</summary>
        public static float SpawnInterval = 0.1f;
        /// <summary>Up to this surface speed (m/s) the smoke billows at full size.</summary>
        public static float SpeedBillowMin = 50f;
        /// <summary>From this surface speed (m/s) on the smoke is a thin trail.</summary>
        public static float SpeedThinTrailMax = 400f;
        public static float ThinTrailSizeMult = 0.5f;
        public static float SrbCrossflowBend = 1f;
        /// <summary>Time constant in seconds (0.01 to 0.12) of the jet's turn.</summary>
        public static float SrbTurnSmoothing = 0.05f;
        public static bool PhysicalJetBend = true;
        /// <summary>Smoke also on bodies without an atmosphere.</summary>
        public static bool AirlessBodyPlume = false;

        // Physical jet size
        public static bool PhysicsMode = true;
        /// <summary>Exhaust temperature in kelvin at the nozzle.</summary>
        public static float PhysExhaustTemp = 2000f;
        /// <summary>Upper limit of ambient air mixed into the exhaust, as a mass ratio.</summary>
        public static float PhysMaxDilution = 30f;
        public static float PhysRadiusScale = 1f;

        // Trail
        public static bool NewTrail = true;
        /// <summary>Only solid rocket motors leave a trail.</summary>
        public static bool TrailOnlySolid = false;
        public static bool NewTrailRoot = true;
        public static bool NewTrailMergeNozzles = true;
        /// <summary>Altitude in km where the trail has faded out.</summary>
        public static float NewTrailEndAltitude = 70f;
        /// <summary>Height in km of the fade below the end altitude.</summary>
        public static float NewTrailFadeLength = 10f;
        /// <summary>Seconds a trail lives, before the per-kind persistence.</summary>
        public static float NewTrailLife = 90f;
        /// <summary>Radius in metres a trail grows to, before the per-kind spread.</summary>
        public static float NewTrailMaxRadius = 30f;
        /// <summary>Time constant in seconds of the trail's growth.</summary>
        public static float NewTrailGrowTau = 4f;
        public static float NewTrailWobble = 1f;
        public static float NewTrailLively = 1f;
        /// <summary>Buoyant rise in m/s.</summary>
        public static float NewTrailRise = 0.5f;
        public static float NewTrailRootWidth = 1f;
        public static float NewTrailJetPush = 1f;
        /// <summary>Seconds a burnt-out solid motor keeps smoking.</summary>
        public static float NewTrailTailSeconds = 6f;
        public static float NewTrailTailDensity = 0.5f;
        public static float NewTrailLod = 1f;

        // Per kind of engine: density, size, spread and persistence of its trail
        public static float TrailDensitySolid = 1f;
        public static float TrailDensityKerolox = 0.45f;
        public static float TrailDensityHydrolox = 0.3f;
        public static float TrailDensityMethalox = 0.35f;
        public static float TrailDensityHypergolic = 0.4f;
        public static float TrailDensityNuclear = 0f;
        public static float TrailSizeSolid = 1f;
        public static float TrailSizeKerolox = 0.8f;
        public static float TrailSizeHydrolox = 0.7f;
        public static float TrailSizeMethalox = 0.75f;
        public static float TrailSizeHypergolic = 0.7f;
        public static float TrailSizeNuclear = 0.6f;
        public static float TrailSpreadSolid = 1f;
        public static float TrailSpreadKerolox = 0.8f;
        public static float TrailSpreadHydrolox = 0.6f;
        public static float TrailSpreadMethalox = 0.7f;
        public static float TrailSpreadHypergolic = 0.7f;
        public static float TrailSpreadNuclear = 0.5f;
        public static float TrailPersistenceSolid = 1f;
        public static float TrailPersistenceKerolox = 0.6f;
        public static float TrailPersistenceHydrolox = 0.35f;
        public static float TrailPersistenceMethalox = 0.45f;
        public static float TrailPersistenceHypergolic = 0.6f;
        public static float TrailPersistenceNuclear = 0.2f;

        // Trail look
        public static float NewTrailDensityK = 8f;
        public static bool NewTrailSoftDensity = true;
        public static float NewTrailErosion = 0.5f;
        public static float NewTrailSharpness = 1f;
        /// <summary>Noise frequency per metre.</summary>
        public static float NewTrailNoiseFreq = 0.04f;
        public static float NewTrailNoiseMip = 1f;
        public static float NewTrailFill = 0.3f;
        public static float NewTrailLightSoft = 0.5f;
        public static float NewTrailSilver = 0.4f;
        public static float NewTrailDetail = 0.5f;
        public static bool NewTrailPowder = true;
        public static float NewTrailDust = 0.5f;
        public static float NewTrailRoundLobes = 0.5f;
        public static float NewTrailBillow = 0.5f;
        public static float NewTrailBillowFreq = 1f;
        /// <summary>How much of the light's colour the trail keeps, 0 to 1.</summary>
        public static float NewTrailTint = 0.5f;
        public static float NewTrailExposure = 1f;
        public static float NewTrailGamma = 1f;

        // Trail lighting
        public static float NewTrailSun = 1f;
        public static float NewTrailAmbient = 1f;
        public static float NewTrailDarkEdge = 0.3f;
        public static float NewTrailLightGain = 1f;
        public static bool NewTrailLightEverySample = true;
        public static float NewTrailLightReach = 1f;
        public static float NewTrailSkyOcc = 0.5f;
        public static bool NewTrailShadow = true;
        public static float NewTrailShadowExt = 1f;
        public static bool NewTrailShadowMap = true;
        public static float NewTrailFarShadow = 1f;
        public static bool NewTrailPhysicalLight = true;
        public static float NewTrailSunBright = 1f;
        public static float NewTrailSkyBright = 1f;
        public static float NewTrailEngineLight = 1f;
        public static float NewTrailGlow = 1f;
        public static bool NewTrailAerial = true;
        public static float AerialStrength = 0.6f;
        /// <summary>Distance in metres over which aerial haze builds up.</summary>
        public static float AerialDistance = 20000f;
        public static bool NewTrailCloudShadow = true;
        public static float NewTrailCloudShadowStrength = 0.8f;
        /// <summary>Bits picking how the cloud light volume is mapped.</summary>
        public static int NewTrailEveMapVariant = 0;

        // Trail rendering
        public static bool TemporalUpscale = true;
        public static bool TrailSpatialIndex = true;
        public static bool TrailLightRayCulling = true;
        public static bool TrailDepthSlices = true;
        /// <summary>Screen resolution the smoke is drawn at, 0.25 to 1.</summary>
        public static float RenderScale = 0.5f;
        /// <summary>Raymarch step count relative to the default.</summary>
        public static float MarchScale = 1f;
        /// <summary>Light march steps for samples near the camera.</summary>
        public static float LightStepsNear = 6f;
        /// <summary>Light march steps for the rest of the trail.</summary>
        public static float LightStepsFull = 3f;

        // Light colours of the smoke
        public static float SunlitGain = 1f;
        public static float ShadowGain = 0.35f;
        public static float AmbientSkyGain = 1f;
        public static float AmbientGroundGain = 1f;
        public static float SmokeTintR = 0.92f;
        public static float SmokeTintG = 0.9f;
        public static float SmokeTintB = 0.87f;
        public static bool ScattererSunTint = true;
        public static float ScattererTintStrength = 1f;

        // Engine plumes
        public static bool PhysicalPlumes = true;
        public static int PlumeMaxEngines = 8;
        public static int PlumeSteps = 96;
        public static float PlumeScale = 1f;
        public static float PlumeWidthScale = 1f;
        public static float PlumeExposure = 1f;
        public static float PlumeSootScale = 1f;
        public static float PlumeStreak = 1f;
        public static bool PlumeDeflect = true;
        public static float PlumeDeflectSpread = 1f;

        // Waterfall
        public static bool WaterfallIntegration = true;
        public static bool PlumeFromWaterfall = true;
        public static bool PlumeHideWaterfall = true;
        /// <summary>Release point as a multiple of Waterfall's flame length.</summary>
        public static float WaterfallHandoff = 1.1f;
        public static bool WaterfallLight = true;
        public static float WaterfallLightGain = 1f;
        /// <summary>Heat haze length as a multiple of Waterfall's flame length.</summary>
        public static float WaterfallHazeLength = 1.5f;

        // Heat haze
        public static bool HeatHaze = true;
        public static float HeatHazeStrength = 1f;
        public static float HeatHazeAmount = 0.6f;
        public static float HeatHazeScale = 1.5f;
        public static float HeatHazeSpeed = 2f;
        /// <summary>Largest screen shift of the shimmer, in UV units.</summary>
        public static float HeatHazeMaxShift = 0.02f;
        /// <summary>Haze length in nozzle diameters.</summary>
        public static float HeatHazeLengthDiameters = 12f;

        // Other
        public static bool EngineLights = true;
        public static bool HideStockSmoke = true;
        public static bool EveCalibOverlay = false;
        public static bool TrailCostDebug = false;
        public static float ShadowCastDebug = 0f;

        /// <summary>Trail density of an engine kind; 0 means it leaves no trail.</summary>
        public static float TrailDensity(PlumeKind kind) => TrailOnlySolid && kind != PlumeKind.Solid ? 0f
            : PerKind(kind, TrailDensitySolid, TrailDensityKerolox, TrailDensityHydrolox, TrailDensityMethalox, TrailDensityHypergolic, TrailDensityNuclear, 0f);

        /// <summary>Trail radius of an engine kind, relative to a solid motor's.</summary>
        public static float TrailSize(PlumeKind kind) =>
            PerKind(kind, TrailSizeSolid, TrailSizeKerolox, TrailSizeHydrolox, TrailSizeMethalox, TrailSizeHypergolic, TrailSizeNuclear, 1f);

        /// <summary>How far an engine kind's trail spreads, as a share of NewTrailMaxRadius.</summary>
        public static float TrailSpread(PlumeKind kind) =>
            PerKind(kind, TrailSpreadSolid, TrailSpreadKerolox, TrailSpreadHydrolox, TrailSpreadMethalox, TrailSpreadHypergolic, TrailSpreadNuclear, 1f);

        /// <summary>How long an engine kind's trail lasts, as a share of NewTrailLife.</summary>
        public static float TrailPersistence(PlumeKind kind) =>
            PerKind(kind, TrailPersistenceSolid, TrailPersistenceKerolox, TrailPersistenceHydrolox, TrailPersistenceMethalox, TrailPersistenceHypergolic, TrailPersistenceNuclear, 1f);

        /// <summary>The value for an engine kind; other is for None.</summary>
        static float PerKind(PlumeKind kind, float solid, float kerolox, float hydrolox, float methalox, float hypergolic, float nuclear, float other)
        {
            switch (kind)
            {
                case PlumeKind.Solid: return solid;
                case PlumeKind.Kerolox: return kerolox;
                case PlumeKind.Hydrolox: return hydrolox;
                case PlumeKind.Methalox: return methalox;
                case PlumeKind.Hypergolic: return hypergolic;
                case PlumeKind.Nuclear: return nuclear;
                default: return other;
            }
        }

        /// <summary>The sun light of the scene: the Sun's own light, else the first active
        /// directional light; null when there is none.</summary>
        public static Light SunLight()
        {
            Light sun = Sun.Instance != null ? Sun.Instance.GetComponent<Light>() : null;
            if (sun != null && sun.isActiveAndEnabled)
                return sun;
            foreach (Light light in UnityEngine.Object.FindObjectsOfType<Light>())
                if (light.type == LightType.Directional && light.isActiveAndEnabled)
                    return light;
            return null;
        }

        /// <summary>
        /// Writes the smoke's light colours: sunlit side from the sun light, shadowed side and
        /// sky / ground ambient from the scene's ambient light, all tinted by the smoke colour.
        /// </summary>
        public static void Apply(MaterialPropertyBlock block)
        {
            Color tint = new Color(SmokeTintR, SmokeTintG, SmokeTintB, 1f);
            Light sun = SunLight();
            Color sunlit = sun != null ? sun.color * sun.intensity : Color.black;

            Color sky = RenderSettings.ambientSkyColor;
            // A flat ambient has no ground colour of its own; the sky colour stands for both.
            Color ground = RenderSettings.ambientMode == AmbientMode.Flat ? sky : RenderSettings.ambientGroundColor;
            sky *= AmbientSkyGain;
            ground *= AmbientGroundGain;
            Color shadow = Color.Lerp(ground, sky, 0.5f) * ShadowGain;

            block.SetColor("_SunlitColor", Opaque(sunlit * SunlitGain * tint));
            block.SetColor("_ShadowColor", Opaque(shadow * tint));
            block.SetColor("_AmbientSkyColor", Opaque(sky * tint));
            block.SetColor("_AmbientGroundColor", Opaque(ground * tint));
        }

        static Color Opaque(Color c)
        {
            c.a = 1f;
            return c;
        }
    }
}
