using System;
using System.Collections.Generic;
using UnityEngine;

namespace RaymarchedPlumeTrails
{
    /// <summary>
    /// A vessel's engines as the smoke sees them: per-nozzle samples of the firing ones, the
    /// structural groups they emit from, and the group figures the emitters read.
    /// </summary>
    public static class EngineClusterUtils
    {
        private static readonly Dictionary<PlumeKind, Color> flameColors = new Dictionary<PlumeKind, Color>();

        /// <summary>
        /// A stock solid motor: it burns SolidFuel.
        /// </summary>
        public static bool IsSolidRocket(ModuleEngines engine)
        {
            if (engine == null || engine.propellants == null) return false;
            for (int i = 0; i < engine.propellants.Count; i++)
            {
                Propellant p = engine.propellants[i];
                if (p != null && p.name != null
                    && p.name.IndexOf("SolidFuel", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        public static bool HasEngine(Vessel v)
        {
            if (v == null || v.parts == null) return false;
            for (int i = 0; i < v.parts.Count; i++)
                if (IsEnginePart(v.parts[i])) return true;
            return false;
        }

        private static bool IsEnginePart(Part part)
            => part != null && part.FindModulesImplementing<ModuleEngines>().Count > 0;

        /// <summary>
        /// Visits every engine module of every part with its plume profile and its Waterfall
        /// module (null without Waterfall).
        /// </summary>
        public static void EnumerateEngines(Vessel v, Action<Part, ModuleEngines, EnginePlumeProfile, PartModule> visit)
        {
            if (v == null || v.parts == null || visit == null) return;
            bool waterfall = WaterfallBridge.Available;
            for (int i = 0; i < v.parts.Count; i++)
            {
                Part part = v.parts[i];
                if (part == null) continue;
                List<ModuleEngines> engines = part.FindModulesImplementing<ModuleEngines>();
                for (int e = 0; e < engines.Count; e++)
                {
                    ModuleEngines engine = engines[e];
                    if (engine == null) continue;
                    visit(part, engine, EnginePlumeProfiles.For(part, engine),
                        waterfall ? WaterfallBridge.FindModule(part, engine) : null);
                }
            }
        }

        /// <summary>
        /// One sample per nozzle of every firing engine whose profile is on, into the buffer
        /// (cleared first). With includeIdle, nozzles of engines that are not firing are
        /// sampled too.
        /// </summary>
        public static List<EngineSample> GatherEngineSamples(Vessel v, bool includeIdle, List<EngineSample> buffer)
        {
            List<EngineSample> samples = buffer ?? new List<EngineSample>();
            samples.Clear();
            bool measure = SmokeTuning.WaterfallIntegration && WaterfallBridge.Available;
            EnumerateEngines(v, delegate (Part part, ModuleEngines engine, EnginePlumeProfile prof, PartModule fx)
            {
                if (prof == null || !prof.enabled || prof.kind == PlumeKind.None) return;
                bool firing = engine.EngineIgnited && !engine.flameout && engine.finalThrust > 0f;
                if (!firing && !includeIdle) return;
                List<Transform> nozzles = engine.thrustTransforms;
                if (nozzles == null || nozzles.Count == 0) return;

                float fraction = engine.maxThrust > 0f ? Mathf.Clamp01(engine.finalThrust / engine.maxThrust) : 0f;
                Color color = FlameColor(prof.kind);
                bool fromWaterfall = false;
                if (measure && fx != null)
                {
                    WaterfallBridge.FlameLook look = WaterfallBridge.ReadLook(fx);
                    if (look.valid)
                    {
                        color = Normalised(look.start);
                        fromWaterfall = true;
                    }
                }

                for (int k = 0; k < nozzles.Count; k++)
                {
                    Transform t = nozzles[k];
                    if (t == null) continue;
                    float share = Share(engine, k, nozzles.Count);
                    EngineSample s = new EngineSample
                    {
                        partId = part.flightID,
                        nozzleId = t.GetInstanceID(),
                        position = t.position,
                        forward = t.forward,
                        kind = prof.kind,
                        isp = engine.realIsp,
                        thrustKN = engine.finalThrust * share,
                        thrustFraction = fraction,
                        throttle = Mathf.Clamp01(engine.currentThrottle),
                        nozzleDiameter = NozzleDiameter(engine, prof, engine.maxThrust * 1000f * share),
                        sizeScale = prof.sizeScale,
                        densityScale = prof.densityScale,
                        visibility = prof.visibilityMul,
                        waterFrac = prof.waterFrac,
                        dilution = prof.dilution,
                        flameColor = color,
                        waterfallColor = fromWaterfall
                    };
                    if (measure && fx != null
                        && WaterfallBridge.Measure(fx, s.position, s.forward, out float length, out float width))
                    {
                        s.flameLength = length;
                        s.flameWidth = width;
                    }
                    samples.Add(s);
                }
            });
            return samples;
        }

        /// <summary>
        /// This nozzle's part of the engine's thrust: its thrust transform multiplier, else an
        /// even split.
        /// </summary>
        private static float Share(ModuleEngines engine, int index, int count)
        {
            List<float> multipliers = engine.thrustTransformMultipliers;
            if (multipliers != null && multipliers.Count == count)
            {
                float total = 0f;
                for (int i = 0; i < multipliers.Count; i++) total += multipliers[i];
                if (total > 0f) return multipliers[index] / total;
            }
            return 1f / count;
        }

        /// <summary>
        /// Exit diameter of one nozzle: the profile's when set, else the plume model's exit for
        /// this nozzle's vacuum thrust and the engine's Isp curve, else the reference diameter.
        /// </summary>
        private static float NozzleDiameter(ModuleEngines engine, EnginePlumeProfile prof, float vacuumThrustN)
        {
            if (prof.exitDiameter > 0f) return prof.exitDiameter;
            double ispVac = engine.atmosphereCurve != null ? engine.atmosphereCurve.Evaluate(0f) : 300.0;
            if (ispVac < 50.0) ispVac = 300.0;
            EngineSpec spec = new EngineSpec
            {
                kind = PlumeCore.Kind(prof.kind),
                thrust = vacuumThrustN,
                mdot = vacuumThrustN / (ispVac * PuffPhysics.G0),
                throttle = 1.0,
                chamberPressure = prof.chamberPressure,
                expansionRatio = prof.expansionRatio,
                ispVac = ispVac,
                ispSL = engine.atmosphereCurve != null ? engine.atmosphereCurve.Evaluate(1f) : 0.0,
                nozzle = prof.nozzle,
                exitHalfAngleDeg = prof.exitHalfAngle
            };
            double d = PlumePhysics.Compute(spec, 0.0).De;
            if (double.IsNaN(d) || double.IsInfinity(d) || d <= 0.0) return SmokeTuning.NozzleReferenceDiameter;
            return (float)d;
        }

        /// <summary>
        /// The propellant's flame core colour in sea-level air, brightest channel 1.
        /// </summary>
        private static Color FlameColor(PlumeKind kind)
        {
            if (!flameColors.TryGetValue(kind, out Color c))
            {
                PlumeSpectrum.Palette(PlumeCore.Kind(kind), 1.0, out float[] core, out _, out _, out _);
                c = Normalised(new Color(core[0], core[1], core[2], 1f));
                flameColors[kind] = c;
            }
            return c;
        }

        private static Color Normalised(Color c)
        {
            float m = Mathf.Max(0.001f, Mathf.Max(c.r, c.g, c.b));
            return new Color(c.r / m, c.g / m, c.b / m, 1f);
        }

        /// <summary>
        /// Mass fraction of water in the exhaust when the profile gives none.
        /// </summary>
        private static float DefaultWaterFraction(PlumeKind kind)
        {
            switch (kind)
            {
                case PlumeKind.Hydrolox: return 0.9f;
                case PlumeKind.Methalox: return 0.45f;
                case PlumeKind.Kerolox: return 0.3f;
                case PlumeKind.Hypergolic: return 0.3f;
                case PlumeKind.Solid: return 0.1f;
                default: return 0f;
            }
        }

        /// <summary>
        /// Engine parts grouped as sets of flightIDs: two engines join when they hang off the same
        /// mount (the nearest ancestor that is not itself an engine) and their parts lie within the
        /// distance threshold; groups chain through shared members.
        /// </summary>
        public static List<HashSet<uint>> GroupEnginePartsStructurally(Vessel v, float distanceThreshold, bool logComputation = false)
        {
            List<HashSet<uint>> groups = new List<HashSet<uint>>();
            if (v == null || v.parts == null) return groups;
            List<Part> engines = new List<Part>();
            for (int i = 0; i < v.parts.Count; i++)
                if (IsEnginePart(v.parts[i])) engines.Add(v.parts[i]);

            int n = engines.Count;
            int[] root = new int[n];
            Part[] mounts = new Part[n];
            for (int i = 0; i < n; i++)
            {
                root[i] = i;
                mounts[i] = Mount(engines[i]);
            }
            float limit2 = distanceThreshold * distanceThreshold;
            for (int i = 0; i < n; i++)
            {
                for (int j = i + 1; j < n; j++)
                {
                    if (mounts[i] != mounts[j]) continue;
                    if ((engines[i].transform.position - engines[j].transform.position).sqrMagnitude > limit2) continue;
                    int a = Find(root, i), b = Find(root, j);
                    if (a != b) root[Math.Max(a, b)] = Math.Min(a, b);
                }
            }

            // Groups come out in part order, each led by its first engine part.
            Dictionary<int, HashSet<uint>> byRoot = new Dictionary<int, HashSet<uint>>();
            for (int i = 0; i < n; i++)
            {
                int r = Find(root, i);
                if (!byRoot.TryGetValue(r, out HashSet<uint> set))
                {
                    set = new HashSet<uint>();
                    byRoot[r] = set;
                    groups.Add(set);
                }
                set.Add(engines[i].flightID);
            }

            if (logComputation)
            {
                List<string> lines = new List<string>();
                foreach (HashSet<uint> set in groups) lines.Add("{" + string.Join(", ", set) + "}");
                Debug.Log($"[PlumeTrails] engine groups of {v.vesselName}: {n} engine parts in {groups.Count} groups (threshold {distanceThreshold:F1} m): {string.Join(" ", lines)}");
            }
            return groups;
        }

        private static Part Mount(Part part)
        {
            Part p = part.parent;
            while (p != null && IsEnginePart(p)) p = p.parent;
            return p;
        }

        private static int Find(int[] root, int i)
        {
            while (root[i] != i)
            {
                root[i] = root[root[i]];
                i = root[i];
            }
            return i;
        }

        /// <summary>
        /// The samples of the given parts, into the output list (cleared first).
        /// </summary>
        public static void FilterSamplesByPartIds(List<EngineSample> samples, HashSet<uint> partIds, List<EngineSample> output)
        {
            output.Clear();
            if (samples == null || partIds == null) return;
            for (int i = 0; i < samples.Count; i++)
                if (partIds.Contains(samples[i].partId)) output.Add(samples[i]);
        }

        public static float ComputeMaxThrottle(List<EngineSample> samples)
        {
            float max = 0f;
            for (int i = 0; i < samples.Count; i++) max = Mathf.Max(max, samples[i].throttle);
            return max;
        }

        public static Vector3 ComputeCentroid(List<EngineSample> samples)
        {
            if (samples.Count == 0) return Vector3.zero;
            Vector3 sum = Vector3.zero;
            for (int i = 0; i < samples.Count; i++) sum += samples[i].position;
            return sum / samples.Count;
        }

        /// <summary>
        /// Mean exhaust direction of the nozzles, unit length.
        /// </summary>
        public static Vector3 ComputeAverageForward(List<EngineSample> samples)
        {
            Vector3 sum = Vector3.zero;
            for (int i = 0; i < samples.Count; i++) sum += samples[i].forward.normalized;
            if (sum.sqrMagnitude > 1e-8f) return sum.normalized;
            // Opposed nozzles cancel out; the first one's axis stands in.
            return samples.Count > 0 ? samples[0].forward.normalized : Vector3.zero;
        }

        /// <summary>
        /// The group's equivalent nozzle diameter (the one exit with the nozzles' summed area)
        /// over SmokeTuning.NozzleReferenceDiameter. Without samples each of the group's parts
        /// counts as one reference nozzle.
        /// </summary>
        public static float NozzleSizeFactor(List<EngineSample> samples, int partCount)
        {
            float reference = Mathf.Max(SmokeTuning.NozzleReferenceDiameter, 0.01f);
            if (samples == null || samples.Count == 0) return Mathf.Sqrt(Mathf.Max(partCount, 1));
            float area = 0f;
            for (int i = 0; i < samples.Count; i++)
            {
                float d = samples[i].nozzleDiameter > 0f ? samples[i].nozzleDiameter : reference;
                area += d * d;
            }
            return Mathf.Sqrt(area) / reference;
        }

        /// <summary>
        /// The group's profile scales, weighted by each nozzle's thrust: size, emission (density
        /// times visibility), width (the profile's dilution, 1 when unset), the measured flame
        /// width and the exhaust's water fraction (the propellant's when unset).
        /// </summary>
        public static void GroupLook(List<EngineSample> samples, out float sizeScale, out float emission,
            out float widthScale, out float flameWidth, out float waterFrac)
        {
            sizeScale = emission = widthScale = 0f;
            flameWidth = waterFrac = 0f;
            float total = 0f;
            for (int i = 0; i < samples.Count; i++)
            {
                EngineSample s = samples[i];
                float w = Mathf.Max(s.thrustKN, 1e-3f);
                total += w;
                sizeScale += s.sizeScale * w;
                emission += s.densityScale * s.visibility * w;
                widthScale += (s.dilution > 0f ? s.dilution : 1f) * w;
                flameWidth += s.flameWidth * w;
                waterFrac += (s.waterFrac > 0f ? s.waterFrac : DefaultWaterFraction(s.kind)) * w;
            }
            if (total <= 0f)
            {
                sizeScale = emission = widthScale = 1f;
                return;
            }
            sizeScale /= total;
            emission /= total;
            widthScale /= total;
            flameWidth /= total;
            waterFrac /= total;
        }

        /// <summary>
        /// The group's longest and widest measured Waterfall flame; zero without one.
        /// </summary>
        public static void GroupFlame(List<EngineSample> samples, out float length, out float width)
        {
            length = 0f;
            width = 0f;
            for (int i = 0; i < samples.Count; i++)
            {
                length = Mathf.Max(length, samples[i].flameLength);
                width = Mathf.Max(width, samples[i].flameWidth);
            }
        }

        /// <summary>
        /// Thrust-weighted flame colour of the group, brightest channel 1; fromWaterfall tells
        /// whether any nozzle's colour was Waterfall's.
        /// </summary>
        public static void GroupFlameColor(List<EngineSample> samples, out Color rgb, out bool fromWaterfall)
        {
            fromWaterfall = false;
            Color sum = Color.black;
            float total = 0f;
            for (int i = 0; i < samples.Count; i++)
            {
                float w = Mathf.Max(samples[i].thrustKN, 1e-3f);
                sum += samples[i].flameColor * w;
                total += w;
                fromWaterfall |= samples[i].waterfallColor;
            }
            rgb = total > 0f ? Normalised(sum / total) : Color.white;
        }
    }
}
