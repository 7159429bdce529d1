/*
 * Turns a flight vessel's firing engines into smoke trails, heat haze and engine lights on each
 * fixed physics step. FixedUpdate regroups engine parts when the part count changes and gathers
 * this tick's engine samples. It then marks which tracked groups fire, builds the trail merge map
 * from all their nozzles, and calls EmitGroup for each firing group. EmitGroup works out the jet's
 * direction, release point, radius and lights, then EmitTrail pushes one trail chain per nozzle.
 * Solid nozzles are remembered in a static table, so EmitTailOff can keep their smoke going after
 * burnout. Trail keys and that table are static and shared by every instance; groups belong to one
 * vessel.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RaymarchedPlumeTrails
{
    /// <summary>
    /// Per-vessel state lives in the instance fields below. The trail key counter and the
    /// solid-nozzle memory at the end are static, so every vessel's controller draws from the same
    /// key space.
    /// </summary>
    public class LaunchSmokeController : VesselModule
    {
        /// <summary>
        /// A cluster of engine parts kept across regroupings, so its id, smoothing state and
        /// nozzle-to-chain map survive a part-count change.
        /// </summary>
        private class TrackedGroup
        {
            /// <summary>
            /// Unique within this controller, taken from nextGroupId; combined as persistentId * 31
            /// + id to form the heat haze and light keys.
            /// </summary>
            public int id;

            /// <summary>
            /// Reset to 0 at the start of every tick, then set to the highest throttle among the
            /// group's firing samples and compared with minThrottle.
            /// </summary>
            public float throttle;

            /// <summary>
            /// Flight IDs of the group's parts. RecomputeGroups replaces the set, and an empty set
            /// makes FixedUpdate end the group's chains and drop it.
            /// </summary>
            public HashSet<uint> partIds;

            /// <summary>
            /// Eased nozzle size factor; a value of 0 or less means not yet seeded, so the first
            /// emit snaps it to the target.
            /// </summary>
            public float smoothFactor;

            /// <summary>
            /// Measured flame length eased with a 0.5 s time constant, and snapped to 0 below 0.05.
            /// </summary>
            public float smoothFlame;

            /// <summary>
            /// Measured flame width, eased and snapped the same way as smoothFlame.
            /// </summary>
            public float smoothFlameW;

            /// <summary>
            /// Size factor at the last log line; a change of more than 5% from it logs again.
            /// </summary>
            public float lastLoggedFactor;

            /// <summary>
            /// Null until the group first emits, then eased toward the engines' average forward
            /// direction.
            /// </summary>
            public Vector3? smoothedForward;

            /// <summary>
            /// Reset to null whenever the group stops firing, so the next ignition starts at the
            /// target offset instead of a stale one.
            /// </summary>
            public Vector3? smoothedJetOffset;

            /// <summary>
            /// Nozzle id to trail chain key. Keys come from the static counter, stay assigned while
            /// the group lives, and are all ended by EndGroup.
            /// </summary>
            public readonly Dictionary<int, int> nozzleKeys = new Dictionary<int, int>();

            /// <summary>
            /// This tick's samples filtered to the group's parts; refilled each tick while spawning
            /// is allowed.
            /// </summary>
            public readonly List<EngineSample> samples = new List<EngineSample>();
        }

        /// <summary>
        /// Distance passed to the structural engine grouping in RecomputeGroups.
        /// </summary>
        public float clusterDistanceThreshold = 3.5f;

        /// <summary>
        /// No smoke is spawned above this vessel altitude, even inside a deeper atmosphere.
        /// </summary>
        public float spawnMaxAltitude = 120000f;

        /// <summary>
        /// A group whose highest throttle is below this counts as not firing: no trail, its heat
        /// haze is cleared and its jet offset is reset.
        /// </summary>
        public float minThrottle = 0.15f;

        /// <summary>Rate at which the smoothed nozzle axis follows the engines' average forward direction.</summary>
        private const float SpawnForwardSmoothRate = 16f;

        /// <summary>
        /// Floor for the jet length, the smoothed release distance, the tail-off release distance
        /// and the entrainment distance fed to PhysicalJetRadius.
        /// </summary>
        private const float MinJetLength = 3f;

        /// <summary>
        /// Cap on the 1/sqrt(density) stretch: a density of 0.04 gives 5, anything below 1/64 gives
        /// 8, and no air at all gives 8.
        /// </summary>
        private const float MaxThinAirStretch = 8f;

        /// <summary>
        /// Reused every tick. It is cleared first and stays empty when spawning is off, so every
        /// group then reads as not firing.
        /// </summary>
        private readonly List<EngineSample> liveSampleBuffer = new List<EngineSample>();

        /// <summary>
        /// Pairs nearby firing nozzles; it is rebuilt each tick before any group emits, fed through
        /// AddSample, then emitted after all groups.
        /// </summary>
        private readonly TrailMergeGroups trailMerges = new TrailMergeGroups();

        /// <summary>
        /// Samples of every firing group this tick, handed to trailMerges.Update.
        /// </summary>
        private readonly List<EngineSample> trailCandidates = new List<EngineSample>();

        /// <summary>
        /// Reused set so each part's Waterfall light is read once per group, even when a part has
        /// several nozzles.
        /// </summary>
        private readonly HashSet<uint> lightPartScratch = new HashSet<uint>();

        private readonly List<TrackedGroup> trackedGroups = new List<TrackedGroup>();

        /// <summary>
        /// Starts at -1, which no part count can equal, so the first tick always builds the groups.
        /// </summary>
        private int lastPartCount = -1;

        private int nextGroupId;

        /// <summary>
        /// Makes HideWhenOff a one-shot per disable; it is cleared on the first enabled tick.
        /// </summary>
        private bool hiddenWhenOff;

        /// <summary>
        /// Counts down by the fixed step, so the debug summary logs about once per second of
        /// simulation time.
        /// </summary>
        private float debugLogTimer;

        private bool wasFiring;

        /// <summary>
        /// Remaining ignition log lines; rearmed to 8 on each rise from zero to some firing
        /// nozzles.
        /// </summary>
        private int ignitionSamples;

        /// <summary>
        /// Counts down to the 5 s emit summary; the counters below accumulate until that summary
        /// resets them.
        /// </summary>
        private float emitLogTimer;

        private int trailsPushed;

        private int trailsSkippedByType;

        private int groupsEmitting;

        /// <summary>
        /// Time.time of the last ambient cache clear.
        /// </summary>
        private float ambCacheFlush;

        private readonly List<Vector3> jetPts = new List<Vector3>();

        /// <summary>
        /// Altitude band to (pressure times 1000, floored at 0.5; temperature, floored at 3) for
        /// PhysicalJetRadius.
        /// </summary>
        private readonly Dictionary<int, Vector2> ambCache = new Dictionary<int, Vector2>();

        /// <summary>Ends the trail chains of a group that no longer has parts.</summary>
        private void EndGroup(TrackedGroup g)
        {
            // Ends every chain the group ever opened. The map itself is not cleared, since
            // FixedUpdate removes the group right after.
            foreach (int key in g.nozzleKeys.Values)
                CapsuleTrail.Instance.EndChain(key, "the engine group is gone");
        }

        /// <summary>Logs the first eight ticks after ignition, so a bad first trail is diagnosable
        /// without needing to catch the physics tick.</summary>
        private void LogIgnition(int firingNozzles)
        {
            // Counts every sample passed in, whatever its propellant.
            bool firing = firingNozzles > 0;
            // Only a rise from no nozzles to some rearms the counter, so a relight later in flight
            // logs eight more ticks.
            if (firing && !wasFiring) ignitionSamples = 8;
            wasFiring = firing;
            if (ignitionSamples <= 0) return;
            // After the decrement the first line reads 1/8 (8 - 7) and the last reads 8/8.
            ignitionSamples--;
            UnityEngine.Debug.Log($"[PlumeTrails] ignition tick {8 - ignitionSamples}/8 sim={UnityEngine.Time.fixedTime:F3}s altitude={vessel.altitude:F3}m vertical={vessel.verticalSpeed:F3}m/s surface={vessel.srfSpeed:F3}m/s nozzles={firingNozzles}");
        }

        /// <summary>
        /// Full size at or below SpeedBillowMin, ThinTrailSizeMult at or above SpeedThinTrailMax,
        /// linear in between; a speed halfway between gives the average of 1 and ThinTrailSizeMult.
        /// </summary>
        private float SizeMultiplierForSpeed(float speed)
        {
            if (speed <= SmokeTuning.SpeedBillowMin)
                return 1f;

            if (speed >= SmokeTuning.SpeedThinTrailMax)
                return SmokeTuning.ThinTrailSizeMult;

            float factor = (speed - SmokeTuning.SpeedBillowMin) / (SmokeTuning.SpeedThinTrailMax - SmokeTuning.SpeedBillowMin);
            return Mathf.Lerp(1f, SmokeTuning.ThinTrailSizeMult, factor);
        }

        /// <summary>
        /// Piecewise linear: 0 at no thrust, 0.2 at 1%, 1 at full. For example, 0.505 gives (0.495
        /// / 0.99) = 0.5 and a result of 0.6. Lerp clamps, so fractions above 1 give 1.
        /// </summary>
        private static float EmissionForThrust(float thrustFraction)
        {
            if (thrustFraction <= 0f)
                return 0f;

            if (thrustFraction < 0.01f)
                return Mathf.Lerp(0f, 0.2f, thrustFraction / 0.01f);

            return Mathf.Lerp(0.2f, 1f, (thrustFraction - 0.01f) / 0.99f);
        }

        /// <summary>
        /// Ambient density as a fraction of sea level, clamped to 0..1; 0 with no body, no
        /// atmosphere, or a sea-level density of 0 or less, which also avoids dividing by zero.
        /// </summary>
        private static float RelativeAirDensity(Vessel v)
        {
            if (v.mainBody == null || !v.mainBody.atmosphere)
                return 0f;

            double seaLevelDensity = v.mainBody.atmDensityASL;
            if (seaLevelDensity <= 0.0)
                return 0f;

            return Mathf.Clamp01((float)(v.atmDensity / seaLevelDensity));
        }

        /// <summary>
        /// Density under 0.05 of sea level ramps 0 to 0.8 (0.025 gives 0.4); above it ramps 0.8 to
        /// 1 (0.525 gives 0.5 of the way, 0.9).
        /// </summary>
        private static float EmissionForAtmosphere(Vessel v)
        {
            if (v.mainBody == null || !v.mainBody.atmosphere)
                return 0f;

            const float denseAir = 0.05f;
            const float floorScale = 0.8f;
            float density = RelativeAirDensity(v);

            if (density < denseAir)
                return Mathf.Lerp(0f, floorScale, density / denseAir);

            return Mathf.Lerp(floorScale, 1f, (density - denseAir) / (1f - denseAir));
        }

        /// <summary>The group's jet direction and length. The exhaust leaves along the nozzle axis and
        /// is bent toward the lee of the relative wind by the crossflow; its length grows with the
        /// speed ratio and with thin air.
        /// <para>With the physical bend on, the direction is then refined by searching along a
        /// bent-jet path for the point at the jet's length, blended in between 3 and 15 m/s.</para></summary>
        private static void SolidJet(Vessel v, List<EngineSample> samples, Vector3 exhaustDir, out Vector3 jetDir, out float jetLength, out float airSpeed)
        {
            // Mean specific impulse of the group; an empty list gives 0.
            float isp = 0f;
            for (int i = 0; i < samples.Count; i++) isp += samples[i].isp;
            isp = samples.Count > 0 ? isp / samples.Count : 0f;
            // Exhaust speed is isp times G0. It falls back to 2500 when the mean isp is 1 or less,
            // including an empty list.
            float ve = isp > 1f ? isp * PuffPhysics.G0 : 2500f;

            // Surface-relative velocity of the vessel.
            Vector3 airVelocity = v.srf_velocity;
            float va = airVelocity.magnitude;
            Vector3 nozzleVelocity = exhaustDir * ve;
            Vector3 combinedFlow = airVelocity + nozzleVelocity;
            // Returned speed of the vessel's motion plus the exhaust velocity; with a unit
            // exhaustDir at a standstill it equals ve.
            airSpeed = combinedFlow.magnitude;

            // Lee side of the vessel's own motion; at a standstill the nozzle axis itself.
            Vector3 refAxis = va > 1f ? -airVelocity / va : exhaustDir;
            // The part of the relative wind that crosses the nozzle axis.
            Vector3 nozzleCrossflow = airVelocity - exhaustDir * Vector3.Dot(airVelocity, exhaustDir);
            // Example: with ve 2500 and a crossflow of 625, the ratio is 625 / (625 + 625) = 0.5,
            // times SrbCrossflowBend, then clamped to 0..1.
            float crossflow = nozzleCrossflow.magnitude;
            float crossflowScale = Mathf.Clamp01(SmokeTuning.SrbCrossflowBend * crossflow / (crossflow + 0.25f * ve));
            // The bend is skipped when the nozzle points almost straight into refAxis (dot at or
            // below -0.9), where the rotation between nearly opposite directions is unstable.
            jetDir = Vector3.Dot(exhaustDir, refAxis) > -0.9f
                ? Vector3.Slerp(exhaustDir, refAxis, crossflowScale)
                : exhaustDir;

            // Ratio of the combined flow speed to the exhaust speed.
            float speedRatio = Mathf.Clamp01(airSpeed / ve);

            // A relative density of 0.25 stretches by 2, while 1 adds nothing.
            float airDensity = RelativeAirDensity(v);

            // 1/sqrt(rho) stretches the jet in thin air, up to 8 times; at sea-level density it adds nothing.
            float rhoStretch = airDensity > 0.0001f
                ? Mathf.Clamp(1f / Mathf.Sqrt(airDensity), 1f, MaxThinAirStretch)
                : MaxThinAirStretch;
            // jetLength = SpawnOffset * speedRatio * rhoStretch, floored at 3 m. At a standstill
            // at sea level, speedRatio and rhoStretch are both 1, so it is SpawnOffset.
            jetLength = Mathf.Max(SmokeTuning.SpawnOffset * speedRatio * rhoStretch, MinJetLength);

            // Refinement only with the bend enabled, the vessel above 3 m/s and the combined flow
            // above 10 m/s; the latter also keeps the divisions by airSpeed finite.
            if (SmokeTuning.PhysicalJetBend && va > 3f && airSpeed > 10f)
            {
                // Sums the squared nozzle radii (diameter floored at 0.3, halved), so d0 is the
                // radius of one nozzle with the same total area. Two 2 m nozzles give sqrt(1 + 1)
                // = 1.41.
                float arealD = 0f;
                for (int i = 0; i < samples.Count; i++)
                {
                    float d = 0.5f * Mathf.Max(samples[i].nozzleDiameter, 0.3f);
                    arealD += d * d;
                }
                float d0 = Mathf.Clamp(Mathf.Sqrt(arealD), 0.6f, 8f);
                // Unit direction of the combined flow.
                Vector3 em = combinedFlow / airSpeed;
                float k = Mathf.Max(SmokeTuning.SrbCrossflowBend, 0f) * 0.5f;
                float lo = 0f;
                float hi = Mathf.Min(jetLength * 40f, 4000f);
                // Path point at distance s: em * s, pulled back along the wind by k * (s + 0.05
                // s^2 / d0) / airSpeed. If even the far end at hi is not beyond jetLength, the
                // direction is left as is.
                Vector3 far = em * hi - airVelocity * (k * (hi + 0.05f * hi * hi / d0) / airSpeed);
                if (far.magnitude > jetLength)
                {
                    // Bisection on s. 26 halvings shrink the bracket by 2^26, so a 4000 m start
                    // ends within about 6e-5 m.
                    for (int i = 0; i < 26; i++)
                    {
                        float mid = 0.5f * (lo + hi);
                        Vector3 dm = em * mid - airVelocity * (k * (mid + 0.05f * mid * mid / d0) / airSpeed);
                        // lo stays short of jetLength and hi beyond it.
                        if (dm.magnitude < jetLength) lo = mid; else hi = mid;
                    }
                    // The path point at the final hi, just past the jet's length, gives the
                    // refined direction.
                    Vector3 dAtClose = em * hi - airVelocity * (k * (hi + 0.05f * hi * hi / d0) / airSpeed);
                    // Blend weight rises smoothly from 0 at 3 m/s to 1 at 15 m/s; at 9 m/s it is
                    // 0.5.
                    if (dAtClose.sqrMagnitude > 1e-6f)
                        jetDir = Vector3.Slerp(jetDir, dAtClose.normalized,
                            Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(3f, 15f, va)));
                }
            }
        }

        /// <summary>Samples a cubic Hermite curve from the nozzle to the release point: it leaves
        /// along the exhaust axis and arrives along the lee of the relative wind, blended in as the
        /// vessel reaches 20 m/s.</summary>
        private static void JetCurve(Vessel v, Vector3 exhaustDir, Vector3 nozzle, Vector3 emission, int n, List<Vector3> pts)
        {
            // The list gets n points: the nozzle, then n - 1 curve samples from the station to the
            // emission point. n must be at least 3, or u divides by zero; callers pass 7, which
            // gives u = 0, 0.2, ... 1.
            pts.Clear();
            Vector3 d = emission - nozzle;
            float L = d.magnitude;

            // At a standstill there is no lean, and -c/|c| would divide by zero.
            Vector3 airVelocity = v.srf_velocity;
            float speed = airVelocity.magnitude;
            // Lee weight eases from 0 at rest to 1 at 20 m/s; at 10 m/s it is 0.5.
            Vector3 refAxis = speed > 0.01f
                ? Vector3.Slerp(exhaustDir, -airVelocity / speed,
                    Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 20f, speed)))
                : exhaustDir;

            // A stream releases along its own axis, the lean only enters downstream.
            // Both handles hang off this station, not off the nozzle lip.
            Vector3 station = nozzle + exhaustDir * Mathf.Min(L * 0.18f, 3f);
            // The first curve sample (u = 0) is the station, so the nozzle-to-station stretch is
            // straight along the exhaust axis. The station sits 18% along, at most 3 m: L = 10
            // gives 1.8 m, and L = 50 gives 3 m.
            pts.Add(nozzle);

            // Hermite basis: u = 0 gives the station and u = 1 gives station + r, the emission
            // point. Both tangents are scaled to the chord length lr, so the curve leaves along
            // exhaustDir and arrives along refAxis.
            Vector3 r = emission - station;
            float lr = r.magnitude;
            Vector3 first = exhaustDir * lr;
            Vector3 last = refAxis * lr;
            for (int i = 0; i < n - 1; i++)
            {
                float u = (float)i / (n - 2);
                float u2 = u * u;
                float u3 = u2 * u;
                pts.Add(station
                    + (u3 - 2f * u2 + u) * first
                    + (-2f * u3 + 3f * u2) * r
                    + (u3 - u2) * last);
            }
        }

        /// <summary>Radius of the mixed plume at the release point: the exhaust column's diameter
        /// from its mass flow at ambient pressure, diluted by ambient air entrained over the release
        /// distance, then sized from the mixture's mass and density.</summary>
        private float PhysicalJetRadius(Vector3 releasePos, float ve, float xs, float mdot0, float lookScale)
        {
            // With no body it returns 0, and the caller keeps its visual radius because it needs
            // more than 0.05.
            CelestialBody body = vessel.mainBody;
            if (body == null) return 0f;

            // Ambient conditions are cached in 4 m altitude bands, flushed every half second.
            if (Time.time - ambCacheFlush > 0.5f) { ambCache.Clear(); ambCacheFlush = Time.time; }
            // 4 m bands: an altitude of 10.5 m lands in bin 2, sampled at its centre 2 * 4 + 2 =
            // 10 m.
            int bin = (int)System.Math.Floor(body.GetAltitude(releasePos) * 0.25);
            Vector2 amb;
            if (!ambCache.TryGetValue(bin, out amb))
            {
                double h = bin * 4.0 + 2.0;
                double pDyn = body.atmosphere ? body.GetPressure(h) : 0.0;
                double tDyn = body.atmosphere ? body.GetTemperature(h) : 3.0;
                // An airless body gives pressure 0 and temperature 3, so the floors make this
                // (0.5, 3).
                amb = new Vector2(Mathf.Max((float)(pDyn * 1000.0), 0.5f), Mathf.Max((float)tDyn, 3.0f));
                ambCache[bin] = amb;
            }
            float pa = amb.x, Ta = amb.y;
            // Ideal-gas ambient density p / (R T), floored at 1e-6.
            float rhoA = Mathf.Max(pa / (PuffPhysics.RAir * Ta), 1e-6f);

            float exhaustTemp = SmokeTuning.PhysExhaustTemp;
            // Exhaust density at ambient pressure and the tuned exhaust temperature.
            float rhoJet = pa / (PuffPhysics.RExhaust * exhaustTemp);
            // Solves mdot = rho * v * pi d^2 / 4 for the column diameter d, with mass flow floored
            // at 1 and speed at 100.
            float jetDiameter = Mathf.Sqrt(4f * Mathf.Max(mdot0, 1f) / (Mathf.PI * rhoJet * Mathf.Max(ve, 100f)));
            float dilution = PuffPhysics.JetDilution(xs, jetDiameter, rhoA, rhoJet, SmokeTuning.PhysMaxDilution);
            // Mass-weighted mix of one part exhaust and (dilution - 1) parts ambient. Dilution 4
            // with exhaust 2000 and ambient 300 gives (2000 + 900) / 4 = 725.
            float mixTemp = (exhaustTemp + (dilution - 1f) * Ta) / dilution;
            // Mixed mass released per spawn interval, floored at 1.
            float mdot = Mathf.Max(dilution * mdot0 * SmokeTuning.SpawnInterval, 1f);
            float exhaustMass = mdot / dilution;
            float rhoMix = PuffPhysics.Density(pa, mixTemp, exhaustMass, mdot);
            // Scaled by PhysRadiusScale and the caller's look scale (the group's factorW).
            return PuffPhysics.RadiusFromMass(mdot, rhoMix) * SmokeTuning.PhysRadiusScale * lookScale;
        }

        /// <summary>
        /// Order matters: regroup, set each group's firing state, build the merge map, emit groups,
        /// emit merges, tail off, log, then remove empty groups.
        /// </summary>
        private void FixedUpdate()
        {
            if (!ModSettings.Enabled)
            {
                // While disabled, trails are hidden once, not every tick.
                if (!hiddenWhenOff) { CapsuleTrail.Instance.HideWhenOff(); hiddenWhenOff = true; }
                return;
            }
            hiddenWhenOff = false;

            // Outside flight or for an unloaded vessel nothing runs, and groups keep their state.
            if (!HighLogic.LoadedSceneIsFlight || vessel == null || !vessel.loaded)
                return;

            // Debris is handled only while it still carries an engine.
            if (vessel.vesselType == VesselType.Debris && !EngineClusterUtils.HasEngine(vessel))
                return;

            // Only a change in part count triggers regrouping.
            if (vessel.Parts.Count != lastPartCount)
            {
                RecomputeGroups();
                lastPartCount = vessel.Parts.Count;
            }

            // With AirlessBodyPlume set, airless bodies count as having air. With an atmosphere
            // the vessel must be under its top, and every case must also be at or below
            // spawnMaxAltitude.
            bool hasAtmosphere = SmokeTuning.AirlessBodyPlume || (vessel.mainBody != null && vessel.mainBody.atmosphere);
            bool belowAtmosphereTop = vessel.mainBody != null &&
                (vessel.mainBody.atmosphere
                    ? vessel.altitude < vessel.mainBody.atmosphereDepth
                    : SmokeTuning.AirlessBodyPlume);
            bool canSpawn = hasAtmosphere && belowAtmosphereTop
                && vessel.altitude <= spawnMaxAltitude;

            float dt = TimeWarp.fixedDeltaTime;

            // True at most about once per second while debug logging is on.
            bool logThisTick = false;
            if (SmokeTuning.DebugLogging)
            {
                debugLogTimer -= TimeWarp.fixedDeltaTime;
                if (debugLogTimer <= 0f)
                {
                    logThisTick = true;
                    debugLogTimer = 1f;
                }
            }

            liveSampleBuffer.Clear();
            // When spawning is off, samples is the empty buffer, so every group falls into the
            // not-firing branch below.
            List<EngineSample> samples = canSpawn
                ? EngineClusterUtils.GatherEngineSamples(vessel, false, liveSampleBuffer)
                : liveSampleBuffer;

            // Ignition lines are logged only for the active vessel.
            if (SmokeTuning.DebugLogging && vessel == FlightGlobals.ActiveVessel)
                LogIgnition(samples.Count);

            // Computed once per tick and shared by every group.
            float sizeMultiplier = SizeMultiplierForSpeed((float)vessel.srfSpeed);

            if (logThisTick)
                UnityEngine.Debug.Log($"[PlumeTrails] vessel={vessel.vesselName} alt={vessel.altitude:F0} speed={vessel.srfSpeed:F0} sizeMult={sizeMultiplier:F2} canSpawn={canSpawn} engines={samples.Count} groups={trackedGroups.Count}");

            // Firing state is part of the group, not something the emit recomputes per sample:
            // the merge map needs to know, before any sample is emitted, which groups are
            // firing this tick.
            trailCandidates.Clear();
            // First pass: throttle and samples are settled for every group before any group emits.
            foreach (TrackedGroup group in trackedGroups)
            {
                group.throttle = 0f;
                if (canSpawn)
                {
                    // Fills group.samples with the samples belonging to the group's parts.
                    EngineClusterUtils.FilterSamplesByPartIds(samples, group.partIds, group.samples);
                    group.throttle = EngineClusterUtils.ComputeMaxThrottle(group.samples);
                }

                // A non-firing group keeps its nozzle chains but loses its smoothed jet offset and
                // its heat haze entry; the haze key matches the one Report uses.
                if (!canSpawn || group.samples.Count == 0 || group.throttle < minThrottle)
                {
                    group.smoothedJetOffset = null;
                    HeatHazeRegistry.Clear((int)vessel.persistentId * 31 + group.id);
                    continue;
                }

                // Gathered only while a group is firing.
                if (SmokeTuning.NewTrail) trailCandidates.AddRange(group.samples);
            }

            // The merge map is built from all firing nozzles before the first group emits.
            trailMerges.Update(trailCandidates, CapsuleTrail.Instance, ref nextTrailKey);

            // Same test as the first pass, so only groups that fed trailCandidates (when NewTrail
            // is on) emit.
            foreach (TrackedGroup group in trackedGroups)
            {
                if (!canSpawn || group.samples.Count == 0 || group.throttle < minThrottle) continue;
                // Accumulates across ticks until the 5 s summary resets it.
                groupsEmitting++;
                EmitGroup(group, group.samples, group.throttle, sizeMultiplier);
            }

            // Emitted after every group has called AddSample this tick.
            trailMerges.Emit(CapsuleTrail.Instance, vessel.mainBody);

            // Tail-off runs only while smoke may spawn and the new trail is on.
            if (canSpawn && SmokeTuning.NewTrail)
                EmitTailOff();

            emitLogTimer -= dt;
            // The summary waits while no engine fires, so the counters keep accumulating until the
            // next tick with samples.
            if (emitLogTimer <= 0f && samples.Count > 0)
            {
                emitLogTimer = 5f;
                int firingNozzlesTotal = 0;
                for (int i = 0; i < samples.Count; i++)
                    if (samples[i].kind == PlumeKind.Solid) firingNozzlesTotal++;
                UnityEngine.Debug.Log($"[PlumeTrails] emit: {samples.Count} firing nozzles ({firingNozzlesTotal} solid), {trackedGroups.Count} groups, {groupsEmitting} emitting, trails pushed {trailsPushed}, skipped by engine type {trailsSkippedByType} (trail only from solids: {SmokeTuning.TrailOnlySolid})");
                trailsPushed = 0;
                trailsSkippedByType = 0;
                groupsEmitting = 0;
            }

            // Walks backward so RemoveAt does not skip the next group; groups emptied by
            // RecomputeGroups have their chains ended here.
            for (int i = trackedGroups.Count - 1; i >= 0; i--)
            {
                if (trackedGroups[i].partIds.Count == 0)
                {
                    EndGroup(trackedGroups[i]);
                    trackedGroups.RemoveAt(i);
                }
            }
        }

        private void EmitGroup(TrackedGroup g, List<EngineSample> groupSamples, float aggThrottle, float sizeMultiplier)
        {
            // Average of the group's nozzle positions, used as the jet origin.
            Vector3 centroid = EngineClusterUtils.ComputeCentroid(groupSamples);
            float dt = TimeWarp.fixedDeltaTime;

            float thrustSum = 0f;
            for (int i = 0; i < groupSamples.Count; i++)
                thrustSum += groupSamples[i].thrustFraction;
            // Mean thrust fraction; the caller only passes groups with at least one sample.
            float groupThrustFraction = thrustSum / groupSamples.Count;

            float factorW, emissionMul, widthScale, flameW;
            EngineClusterUtils.GroupLook(groupSamples, out factorW, out emissionMul, out widthScale, out flameW, out _);

            // Product of thrust, air and look factors; EmitTrail later clamps it to 0.9..1.5.
            float emitDensity = EmissionForThrust(groupThrustFraction)
                * EmissionForAtmosphere(vessel)
                * emissionMul;

            Vector3 avgForward = EngineClusterUtils.ComputeAverageForward(groupSamples);

            // The first call snaps to the average. Later, alpha = 1 - exp(-dt * 16); a 0.02 s step
            // gives 1 - exp(-0.32) = 0.27 of the way per tick.
            Vector3 nozzleForward = g.smoothedForward == null
                ? avgForward
                : Vector3.Slerp(g.smoothedForward.Value, avgForward, 1f - Mathf.Exp(-dt * SpawnForwardSmoothRate));
            g.smoothedForward = nozzleForward;

            Vector3 targetOffsetDir;
            float targetOffsetLength, airSpeed;
            SolidJet(vessel, groupSamples, nozzleForward, out targetOffsetDir, out targetOffsetLength, out airSpeed);
            Vector3 targetOffset = targetOffsetDir * targetOffsetLength;

            // Time constant clamped to 0.01..0.12 s. A 0.02 s step with 0.1 s gives 1 - exp(-0.2)
            // = 0.18.
            float turnAlpha = 1f - Mathf.Exp(-dt / Mathf.Clamp(SmokeTuning.SrbTurnSmoothing, 0.01f, 0.12f));
            g.smoothedJetOffset = g.smoothedJetOffset == null
                ? targetOffset
                : Vector3.Lerp(g.smoothedJetOffset.Value, targetOffset, turnAlpha);

            Vector3 smoothedOffset = g.smoothedJetOffset.Value;
            // The direction falls back to the unsmoothed one when the smoothed offset is nearly
            // zero.
            float offsetDistance = Mathf.Max(smoothedOffset.magnitude, MinJetLength);
            Vector3 offsetDir = smoothedOffset.sqrMagnitude > 1e-6f
                ? smoothedOffset.normalized
                : targetOffsetDir;

            float wfDist = 0f;
            float wfWidth = 0f;
            // With integration off both stay 0, so the smoothed flame values decay to exactly 0.
            if (SmokeTuning.WaterfallIntegration) EngineClusterUtils.GroupFlame(groupSamples, out wfDist, out wfWidth);

            // Easing with a 0.5 s time constant; the snap below 0.05 lets it reach zero instead of
            // creeping toward it.
            g.smoothFlame += (wfDist - g.smoothFlame) * (1f - Mathf.Exp(-dt / 0.5f));
            if (g.smoothFlame < 0.05f) g.smoothFlame = 0f;
            g.smoothFlameW += (wfWidth - g.smoothFlameW) * (1f - Mathf.Exp(-dt / 0.5f));
            if (g.smoothFlameW < 0.05f) g.smoothFlameW = 0f;

            // A long measured flame pushes the release point out past its end.
            float wfHandoff = g.smoothFlame * SmokeTuning.WaterfallHandoff;
            if (wfHandoff > offsetDistance) offsetDistance = wfHandoff;
            // Probes along the jet up to 2.3 times the release distance plus 25 m; a positive
            // result is the distance to a hit.
            float surfDist = SurfaceProbe.Along(centroid, offsetDir, offsetDistance * 2.3f + 25f);
            // Clamped when the surface lies within the release distance plus 1 m.
            bool surfaceClamped = surfDist > 0f && surfDist - 1f < offsetDistance;

            float rawOffset = offsetDistance;
            // Release at most halfway to the surface, with a small dip where the two limits meet
            // so the min has no corner. Raw 10 and surface 20 give 10 - 0.25 * 1.5 = 9.625;
            // surface 40 leaves 10.
            if (surfDist > 0f)
            {
                float target = surfDist * 0.5f;
                float blendRange = Mathf.Max(rawOffset * 0.15f, 0.1f);
                float nearUnclamped = Mathf.Clamp01(1f - Mathf.Abs(target - rawOffset) / blendRange);
                offsetDistance = Mathf.Min(target, rawOffset) - 0.25f * blendRange * nearUnclamped * nearUnclamped;
            }
            // The surface pulled the release point in.
            bool lingering = offsetDistance < rawOffset;
            Vector3 offsetPoint = centroid + offsetDir * offsetDistance;

            // Unsmoothed target, eased toward below.
            float targetFactor = EngineClusterUtils.NozzleSizeFactor(groupSamples, g.partIds.Count) * factorW;

            // Seeds both values on the first emit, so there is no ramp from zero and no initial
            // log line.
            if (g.smoothFactor <= 0f)
            {
                g.smoothFactor = targetFactor;
                g.lastLoggedFactor = targetFactor;
            }
            // Logs only when the target moves more than 5% from the last logged value; the floor
            // of 0.01 guards tiny factors.
            if (Mathf.Abs(targetFactor - g.lastLoggedFactor) > 0.05f * Mathf.Max(g.lastLoggedFactor, 0.01f))
            {
                if (SmokeTuning.DebugLogging)
                    UnityEngine.Debug.Log($"[PlumeTrails] nozzle size factor {g.lastLoggedFactor:F2} -> {targetFactor:F2} (firing engines={groupSamples.Count}, group parts={g.partIds.Count}, throttle={aggThrottle:F2})");
                g.lastLoggedFactor = targetFactor;
            }

            // Exponential easing with NozzleFactorEase as the time constant, floored at 0.05 s.
            g.smoothFactor += (targetFactor - g.smoothFactor) * (1f - Mathf.Exp(-dt / Mathf.Max(SmokeTuning.NozzleFactorEase, 0.05f)));
            float sizeFactor = g.smoothFactor;

            if (SmokeTuning.HeatHaze)
            {
                // Haze uses the unsmoothed factor, so it tracks engine changes at once; the
                // diameter is floored at 0.3.
                float dDia = Mathf.Max(EngineClusterUtils.NozzleSizeFactor(groupSamples, g.partIds.Count) * SmokeTuning.NozzleReferenceDiameter, 0.3f);
                // Uses the raw atmospheric density clamped to 0..1, not the sea-level ratio.
                float hazeRho = Mathf.Sqrt(Mathf.Clamp01((float)vessel.atmDensity));
                float hazeLen = Mathf.Clamp(dDia * SmokeTuning.HeatHazeLengthDiameters, 4f, 150f);
                float hazeR0 = dDia * 0.5f;
                float hazeR1 = dDia * 1.3f;
                // A measured flame over 0.5 m sizes the haze from the flame instead of the nozzle.
                if (g.smoothFlame > 0.5f)
                {
                    hazeLen = Mathf.Clamp(g.smoothFlame * SmokeTuning.WaterfallHazeLength, dDia * 3f, 80f);
                    hazeR0 = Mathf.Clamp(g.smoothFlameW * 0.2f, dDia * 0.4f, 4f);
                    hazeR1 = Mathf.Clamp(g.smoothFlameW * 0.4f, hazeR0 * 1.6f, 9f);
                }
                HeatHazeRegistry.Report((int)vessel.persistentId * 31 + g.id, centroid, nozzleForward,
                    hazeLen, hazeR0, hazeR1, aggThrottle * hazeRho * SmokeTuning.HeatHazeStrength);
            }

            // flameRgb is passed by ref, so a Waterfall colour read in ReportLight also tints the
            // trail glow.
            EngineClusterUtils.GroupFlameColor(groupSamples, out Color flameRgb, out _);
            ReportLight(g, groupSamples, aggThrottle, ref flameRgb, centroid, nozzleForward, offsetDir, surfaceClamped, surfDist, sizeFactor);

            // Visual radius: base size times eased nozzle factor times the speed multiplier.
            float currentRadius = SmokeTuning.StartSize * sizeFactor * sizeMultiplier;

            // In physics mode the radius comes from the mixed jet's mass at the release point.
            if (SmokeTuning.PhysicsMode)
            {
                // Mass flow is thrust / ve (F = mdot ve): 1000 kN with ve 2500 m/s gives 400 kg/s.
                float ispSum = 0f, forceSum = 0f;
                for (int si = 0; si < groupSamples.Count; si++)
                {
                    ispSum += groupSamples[si].isp;
                    forceSum += groupSamples[si].thrustKN * 1000f;
                }
                float ispAvg = ispSum / groupSamples.Count;
                float ve = ispAvg > 1f ? ispAvg * PuffPhysics.G0 : 2500f;
                float physRadius = PhysicalJetRadius(offsetPoint, ve,
                    Mathf.Max(offsetDistance, MinJetLength), forceSum / ve, factorW);
                // A physics radius of 0.05 or less keeps the visual radius.
                if (physRadius > 0.05f) currentRadius = physRadius;
            }

            // Haze and lights above are reported even when the new trail is off.
            if (!SmokeTuning.NewTrail) return;

            // 0 where the surface stops the unclamped jet, 1 once it is 16 m clear of it.
            float boostFraction = surfDist > 0f
                ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((surfDist - rawOffset - 1f) / 15f))
                : 1f;

            EmitTrail(g, groupSamples, aggThrottle, emitDensity, currentRadius, sizeFactor, centroid, nozzleForward, offsetPoint, flameRgb, lingering, boostFraction);
        }

        /// <summary>Feeds EngineLights: a glow near the flame (with Waterfall, each engine's own measured colour and output), and a second one where the surface stops the jet.</summary>
        private void ReportLight(TrackedGroup g, List<EngineSample> groupSamples, float aggThrottle, ref Color flameRgb, Vector3 centroid, Vector3 avgForward, Vector3 offsetDir, bool surfaceClamped, float surfDist, float sizeFactor)
        {
            // Jet power is 0.5 * thrust * ve, with isp floored at 150, scaled by a per-propellant
            // weight and the clamped thrust fraction; solids weigh most.
            float powerW = 0f;
            for (int j = 0; j < groupSamples.Count; j++)
            {
                PlumeKind kind = groupSamples[j].kind;
                if (SmokeTuning.TrailOnlySolid && kind != PlumeKind.Solid) continue;
                float weight;
                switch (kind) {
                    case PlumeKind.Hypergolic: weight = 0.02f; break;
                    case PlumeKind.Methalox: weight = 0.012f; break;
                    case PlumeKind.Kerolox: weight = 0.025f; break;
                    case PlumeKind.Solid: weight = 0.06f; break;
                    default: weight = 0.003f; break;
                }
                // Falls back to the group throttle when the sample reports no thrust fraction.
                float tf = groupSamples[j].thrustFraction > 0f ? groupSamples[j].thrustFraction : aggThrottle;
                float power = 0.5f * groupSamples[j].thrustKN * 1000f * Mathf.Max(groupSamples[j].isp, 150f) * PuffPhysics.G0;
                powerW += power * weight * Mathf.Clamp01(tf);
            }
            // With no power, for example only non-solid engines while TrailOnlySolid is set, no
            // light is reported and flameRgb stays unchanged.
            if (powerW <= 0f) return;

            // Scales intensity from 0.5 in vacuum to 1 at an atmospheric density of 0.5 and above.
            float dens = Mathf.Lerp(0.5f, 1f, Mathf.Clamp01((float)vessel.atmDensity * 2f));
            float lightRange = Mathf.Clamp(Mathf.Sqrt(powerW / 4.3982296f), 25f, 1500f);
            float lightIntensity = Mathf.Clamp(powerW / 1256.6371f / 11000f, 0f, 10f) * dens;

            // When Waterfall lights are read, their colour, intensity and range replace the
            // power-based values.
            if (SmokeTuning.WaterfallLight && SmokeTuning.EngineLights && WaterfallBridge.Available)
            {
                Color wfLight = Color.black;
                float wfIntensity = 0f;
                float wfRange = 0f;
                int wfCount = 0;
                HashSet<uint> seen = lightPartScratch;
                seen.Clear();
                for (int i = 0; i < groupSamples.Count; i++)
                {
                    uint pid = groupSamples[i].partId;
                    if (SmokeTuning.TrailOnlySolid && groupSamples[i].kind != PlumeKind.Solid) continue;
                    // Skips a part already read for this group.
                    if (!seen.Add(pid)) continue;
                    Part p = null;
                    // Linear search by flight ID; p stays null when no part matches.
                    for (int p0 = 0; p0 < vessel.parts.Count; p0++)
                        if (vessel.parts[p0].flightID == pid) { p = vessel.parts[p0]; break; }
                    Color c; float I; float r;
                    if (WaterfallBridge.ReadLight(p, true, out c, out I, out r) && I > 0f)
                    {
                        // Intensity-weighted colour sum: red at 1 and white at 3 average to 0.25
                        // red plus 0.75 white.
                        wfLight += c * I;
                        wfIntensity += I;
                        wfRange = Mathf.Max(wfRange, r);
                        wfCount++;
                    }
                }
                if (wfCount > 0)
                {
                    flameRgb = wfLight / wfIntensity;
                    lightIntensity = Mathf.Clamp(wfIntensity * SmokeTuning.WaterfallLightGain, 0f, 10f);
                    // Range is the largest single Waterfall range, clamped like the power-based
                    // one.
                    lightRange = Mathf.Clamp(wfRange, 25f, 1500f);
                }
            }

            // The same key as the group's heat haze entry.
            int lightKey = (int)vessel.persistentId * 31 + g.id;
            // Placed along the nozzle axis at 40% of the smoothed flame length, at least 2 m out.
            EngineLights.Report(lightKey, centroid + avgForward * Mathf.Max(g.smoothFlame * 0.4f, 2f),
                flameRgb, lightRange, lightIntensity);

            // Only when the surface clamps the jet and lies more than 2 m away.
            if (surfaceClamped && surfDist > 2f)
            {
                // A second light just short of the surface the jet runs into.
                Vector3 coneLight = centroid + offsetDir * Mathf.Max(surfDist - 1.5f, 1f);
                // Range is at least 85% of the main light or 16 m per unit of size factor, clamped
                // to 45..360.
                float coneRange = Mathf.Clamp(Mathf.Max(lightRange * 0.85f, 16f * Mathf.Max(sizeFactor, 0.3f)), 45f, 360f);
                // Shifted 40% toward a warm white.
                Color coneRgb = Color.Lerp(flameRgb, new Color(1f, 0.92f, 0.78f), 0.4f);
                // The offset key keeps this reported apart from the group's main light.
                EngineLights.Report(lightKey + 100003, coneLight, coneRgb, coneRange,
                    lightIntensity);
            }
        }

        private void EmitTrail(TrackedGroup g, List<EngineSample> groupSamples, float aggThrottle, float emitDensity, float currentRadius, float sizeFactor, Vector3 centroid, Vector3 avgForward, Vector3 spawnPos, Color flameRgb, bool trailNearSurface, float groundEase)
        {
            // With no samples nothing is pushed.
            if (groupSamples.Count == 0) return;

            // Glow scale: throttle times 0.4 in vacuum rising to 1 at an atmospheric density of
            // 1/3.
            float jetScale = Mathf.Clamp01(aggThrottle) * Mathf.Lerp(0.4f, 1f, Mathf.Clamp01((float)vessel.atmDensity * 3f));

            bool newTrailRoot = SmokeTuning.NewTrailRoot;
            // The group's size is shared between its nozzles' trails.
            float spread = 1f / Mathf.Sqrt(groupSamples.Count);
            // Four nozzles each get half the group radius, so their total area stays about that of
            // the group; the floor is 0.5.
            float capRadius = Mathf.Max(currentRadius * spread, 0.5f);
            float nozzleRadius = Mathf.Max(sizeFactor * SmokeTuning.NozzleReferenceDiameter * 0.5f * spread, 0.3f);

            // Clamped so the trail keeps a usable density even at low thrust.
            float groupEmitDensity = Mathf.Clamp(emitDensity, 0.9f, 1.5f);
            Vector3 av = vessel.srf_velocity;
            float spd = av.magnitude;
            // The push eases from 25% at 3 m/s to full at 25 m/s, then scales by groundEase, which
            // is 0 when the surface stops the jet.
            float pushEase = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(3f, 25f, spd));
            float push = Mathf.Max(SmokeTuning.NewTrailJetPush, 0f) * Mathf.Lerp(0.25f, 1f, pushEase) * groundEase;
            CapsuleTrail trail = CapsuleTrail.Instance;

            for (int i = 0; i < groupSamples.Count; i++)
            {
                EngineSample s = groupSamples[i];
                // Gated before the nozzle map: an engine that never trails must not occupy a chain.
                float density = SmokeTuning.TrailDensity(s.kind);
                // A propellant with almost no trail ends any chain it had; its key stays mapped
                // and is reused if it trails again.
                if (density < 0.02f)
                {
                    if (g.nozzleKeys.TryGetValue(s.nozzleId, out int skey)) trail.EndChain(skey, "no smoke for this propellant");
                    trailsSkippedByType++;
                    continue;
                }
                // The first sighting of a nozzle takes a fresh global key.
                if (!g.nozzleKeys.TryGetValue(s.nozzleId, out int key))
                {
                    key = nextTrailKey++;
                    g.nozzleKeys.Add(s.nozzleId, key);
                }
                trailsPushed++;
                float nCap = Mathf.Max(capRadius * SmokeTuning.TrailSize(s.kind), 0.5f);
                float nDensity = groupEmitDensity * density;
                // Solid nozzles are remembered every firing tick, so EmitTailOff has current
                // values when they burn out.
                if (s.kind == PlumeKind.Solid)
                    RememberSolidNozzle(s, key, nCap, nozzleRadius, Mathf.Max(nCap * 1.6f, 1.2f), nDensity, flameRgb * jetScale);

                Vector3 rel = s.position - centroid;
                Vector3 nozzleFwd = s.forward.normalized;
                float nozzleVe = s.isp > 1f ? s.isp * PuffPhysics.G0 : 2500f;
                // This is a visual anchor movement, not a force-preserving part/engine solver.
                // Quaternion.FromToRotation's minimal tilt keeps off-axis parts from tipping as
                // the whole nozzle group turns.
                Vector3 nozzlePos = centroid + rel + Quaternion.FromToRotation(avgForward, nozzleFwd) * (spawnPos - centroid);
                // Near the surface each nozzle releases beside the clamped spawn point.
                if (trailNearSurface)
                    nozzlePos = spawnPos + rel;
                // Same start radius as RememberSolidNozzle stores.
                float startRadius = Mathf.Max(nCap * 1.6f, 1.2f);
                // startDistance is the nozzle-to-release distance.
                CapsuleTrail.TrailMotion nozzleJet = JetMotion(av, nozzleFwd, nozzleVe, s.nozzleDiameter * 0.5f,
                    Vector3.Distance(s.position, nozzlePos), push);

                // AddSample may adjust nozzleJet through ref; a merged twin pushes in Nozzle phase
                // instead of Independent.
                bool mergeTwin = trailMerges.AddSample(s.nozzleId, s.kind, nozzlePos, ref nozzleJet, nDensity, startRadius);

                trail.Push(key, vessel.mainBody, nozzlePos, nCap, nDensity,
                    false, startRadius, nozzleJet, s.kind, mergeTwin ? CapsuleTrail.TrailPhase.Nozzle : CapsuleTrail.TrailPhase.Independent, 1f);
                // The curve runs from the nozzle's own position (centroid + rel) to its release
                // point, in 7 points.
                if (newTrailRoot) JetCurve(vessel, nozzleFwd, centroid + rel, nozzlePos, 7, jetPts);
                else { jetPts.Clear(); jetPts.Add(nozzlePos); }
                // The final flag asks for the flame head whenever a flame over 0.5 m is measured.
                if (trail.TrySetHead(key, jetPts,
                        nozzleRadius, nCap,
                        nDensity, flameRgb * jetScale,
                        startRadius,
                        g.smoothFlame > 0.5f))
                    // A replacement is live: the stock cone is a solid white behind the translucent trail.
                    StockSmokeHider.ReportReplacement(s.partId);
            }
        }

        /// <summary>A fired nozzle's exit motion: its exhaust along its own axis plus the relative
        /// wind. Where that sum still points along the nozzle, <c>direction</c> is the sum normalised
        /// and the jet carries its speed and the push; otherwise <c>direction</c> is the axis alone,
        /// with no speed and no push.</summary>
        private static CapsuleTrail.TrailMotion JetMotion(Vector3 airVelocity, Vector3 nozzleForward, float exhaustSpeed, float nozzleRadius, float startDistance, float push)
        {
            // Wind plus exhaust velocity. An exhaust of 2500 m/s facing a 3000 m/s head wind gives
            // a negative dot, so the jet gets no speed and no push.
            Vector3 v = airVelocity + nozzleForward * exhaustSpeed;
            bool downstream = Vector3.Dot(v, nozzleForward) > 0f;
            CapsuleTrail.TrailMotion m;
            m.direction = downstream ? v.normalized : nozzleForward;
            // Radius clamped to 0.2..8.
            m.jet = TrailJet.Make(Mathf.Clamp(nozzleRadius, 0.2f, 8f),
                downstream ? v.magnitude : 0f, startDistance);
            m.push = downstream ? push : 0f;
            // Window and enclose start at zero for every motion built here.
            m.window = m.enclose = 0f;
            return m;
        }

        /// <summary>
        /// Greedy matching: each new structural group takes the unmatched old group sharing the
        /// most parts, and with strict &gt; a tie goes to the lower index. Each old group matches
        /// at most once; a new group with no overlap gets a fresh id.
        /// </summary>
        private void RecomputeGroups()
        {
            List<HashSet<uint>> structuralGroups = EngineClusterUtils.GroupEnginePartsStructurally(
                vessel, clusterDistanceThreshold, logComputation: false);

            int oldCount = trackedGroups.Count;
            bool[] matched = new bool[oldCount];
            foreach (HashSet<uint> newParts in structuralGroups)
            {
                int bestMatch = -1;
                int bestOverlap = 0;

                for (int i = 0; i < oldCount; i++)
                {
                    if (matched[i]) continue;
                    int overlap = 0;
                    foreach (uint pid in newParts)
                    {
                        if (trackedGroups[i].partIds.Contains(pid))
                            overlap++;
                    }
                    if (overlap > bestOverlap)
                    {
                        bestOverlap = overlap;
                        bestMatch = i;
                    }
                }

                if (bestMatch >= 0)
                {
                    // Replacing only the part set keeps the id, smoothing and chain keys, so
                    // existing trails continue.
                    trackedGroups[bestMatch].partIds = newParts;
                    matched[bestMatch] = true;
                }
                else
                {
                    TrackedGroup fresh = new TrackedGroup { id = nextGroupId++, partIds = newParts };
                    trackedGroups.Add(fresh);
                    if (SmokeTuning.DebugLogging)
                        UnityEngine.Debug.Log($"[PlumeTrails] new engine group id={fresh.id} with {newParts.Count} parts");
                }
            }

            // Leftover tracked groups (the vessel split, or its geometry changed) stop claiming
            // parts; FixedUpdate then ends their chains and drops them.
            for (int i = 0; i < oldCount; i++)
                if (!matched[i])
                    trackedGroups[i].partIds = new HashSet<uint>();
        }

        /// <summary>
        /// Entries are created once per nozzle id and re-resolved when their part reference
        /// compares null.
        /// </summary>
        private void RememberSolidNozzle(EngineSample s, int key, float capRadius, float nozzleRadius, float startRadius, float density, Color glow)
        {
            if (!solidNozzles.TryGetValue(s.nozzleId, out SolidNozzle sn) || sn.part == null)
            {
                sn = new SolidNozzle();
                // Finds the part by flight ID, then the engine whose thrust transform has this
                // instance id; the outer loop stops once a part is found, and if several
                // transforms match, the last one wins.
                for (int i = 0; i < vessel.parts.Count && sn.part == null; i++)
                {
                    Part part = vessel.parts[i];
                    if (part.flightID != s.partId) continue;
                    List<ModuleEngines> engines = part.FindModulesImplementing<ModuleEngines>();
                    for (int e = 0; e < engines.Count; e++)
                    {
                        foreach (Transform t in engines[e].thrustTransforms)
                        {
                            if (t != null && t.GetInstanceID() == s.nozzleId)
                            {
                                sn.part = part;
                                sn.engine = engines[e];
                                sn.transform = t;
                            }
                        }
                    }
                }
                // With no matching transform nothing is remembered, so that nozzle gets no
                // tail-off.
                if (sn.part == null) return;
                // The Waterfall module is looked up once, when the entry is created.
                sn.waterfall = WaterfallBridge.FindModule(sn.part, sn.engine);
                solidNozzles[s.nozzleId] = sn;
            }

            sn.jetRadius = s.nozzleDiameter * 0.5f;
            sn.exhaustSpeed = s.isp > 1f ? s.isp * PuffPhysics.G0 : 2500f;
            sn.key = key;
            sn.capRadius = capRadius;
            sn.nozzleRadius = nozzleRadius;
            sn.startRadius = startRadius;
            sn.density = density;
            sn.glow = glow;
            // Only a measured flame updates the size, so the last good flame survives into
            // tail-off.
            if (s.flameLength > 0.5f)
            {
                sn.flameLength = s.flameLength;
                sn.flameWidth = s.flameWidth;
            }
            sn.lastFired = Time.time;
            // Firing again cancels a pending or running tail-off.
            sn.burnout = -1f;
        }

        /// <summary>Keeps a burnt-out solid nozzle's trail going for the tail-off time, thinning
        /// and shrinking it until the chain ends.</summary>
        private void EmitTailOff()
        {
            float tailSeconds = SmokeTuning.NewTrailTailSeconds;
            if (solidNozzles.Count == 0) return;

            float now = Time.time;
            // Removals are collected and applied after the loop, because removing from a
            // Dictionary while enumerating it throws.
            solidNozzlesGone.Clear();
            foreach (KeyValuePair<int, SolidNozzle> entry in solidNozzles)
            {
                SolidNozzle sn = entry.Value;
                // Drops entries whose part, engine or transform is gone, and every entry when
                // tail-off is disabled.
                if (sn.part == null || sn.engine == null || sn.transform == null || tailSeconds <= 0f)
                {
                    solidNozzlesGone.Add(entry.Key);
                    continue;
                }

                // Another vessel's nozzle, or one that is still firing.
                if (sn.part.vessel != vessel || now - sn.lastFired < 0.1f) continue;

                if (sn.burnout < 0f)
                {
                    // Spent means flameout, not ignited, or thrust at or below 0.2% of maximum;
                    // burnout is stamped once.
                    bool spent = sn.engine.flameout || !sn.engine.EngineIgnited
                        || sn.engine.finalThrust <= 0.002f * Mathf.Max(sn.engine.maxThrust, 0.001f);
                    if (!spent) continue;
                    sn.burnout = now;
                    UnityEngine.Debug.Log($"[PlumeTrails] SRB burnout: tail-off smoke for {tailSeconds:F0} s on {vessel.vesselName}");
                }

                // 10 s tail-off, 4 s after burnout: progress 0.4 and fade 0.6^1.5 = 0.46.
                float progress = (now - sn.burnout) / tailSeconds;
                if (progress >= 1f)
                {
                    CapsuleTrail.Instance.EndChain(sn.key, "tail-off over");
                    solidNozzlesGone.Add(entry.Key);
                    continue;
                }

                float fade = Mathf.Pow(1f - progress, 1.5f);
                Vector3 nozzlePos = sn.transform.position;
                Vector3 nozzleFwd = sn.transform.forward.normalized;
                float flameLength = 0f;
                float flameWidth = 0f;
                if (SmokeTuning.WaterfallIntegration && sn.waterfall != null)
                    WaterfallBridge.Measure(sn.waterfall, nozzlePos, nozzleFwd, out flameLength, out flameWidth);
                // Without a live measurement the remembered flame shrinks from 60% to 20% of its
                // length and from 70% to 35% of its width.
                if (flameLength <= 0.5f)
                {
                    flameLength = sn.flameLength * Mathf.Lerp(0.6f, 0.2f, progress);
                    flameWidth = sn.flameWidth * Mathf.Lerp(0.7f, 0.35f, progress);
                }

                float releaseDistance = Mathf.Max(flameLength * SmokeTuning.WaterfallHandoff, MinJetLength);
                // From 30% of the flame width, clamped to 0.4..the remembered start radius;
                // without a width it shrinks from 80% to 50%.
                float startRadius = flameWidth > 0.1f
                    ? Mathf.Clamp(flameWidth * 0.3f, 0.4f, Mathf.Max(sn.startRadius, 0.4f))
                    : sn.startRadius * Mathf.Lerp(0.8f, 0.5f, progress);
                float surfDist = SurfaceProbe.Along(nozzlePos, nozzleFwd, releaseDistance * 2f + 5f);
                // Release stays at most halfway to the surface.
                if (surfDist > 0f) releaseDistance = Mathf.Min(releaseDistance, surfDist * 0.5f);

                Vector3 releasePos = nozzlePos + nozzleFwd * releaseDistance;
                float tailDensity = sn.density * SmokeTuning.NewTrailTailDensity * fade;
                // A faint tail skips this push, but the chain only ends when progress reaches 1.
                if (tailDensity < 0.005f) continue;

                // A quarter of the normal push, fading to zero with progress.
                CapsuleTrail.TrailMotion motion = JetMotion(vessel.srf_velocity, nozzleFwd, sn.exhaustSpeed, sn.jetRadius,
                    releaseDistance, SmokeTuning.NewTrailJetPush * 0.25f * (1f - progress));
                CapsuleTrail trail = CapsuleTrail.Instance;
                trail.Push(sn.key, vessel.mainBody, releasePos, sn.capRadius, tailDensity,
                    false, startRadius, motion, PlumeKind.Solid, CapsuleTrail.TrailPhase.Independent, 1f);
                if (SmokeTuning.NewTrailRoot) JetCurve(vessel, nozzleFwd, nozzlePos, releasePos, 7, jetPts);
                else { jetPts.Clear(); jetPts.Add(releasePos); }
                // Glow falls as 0.25 * fade * (1 - progress); at progress 0.4 that is about 0.07
                // of the firing glow.
                if (trail.TrySetHead(sn.key, jetPts,
                        Mathf.Min(sn.nozzleRadius, startRadius), sn.capRadius,
                        tailDensity, sn.glow * (0.25f * fade * (1f - progress)),
                        startRadius,
                        true))
                    StockSmokeHider.ReportReplacement(sn.part.flightID);
            }

            for (int i = 0; i < solidNozzlesGone.Count; i++)
                solidNozzles.Remove(solidNozzlesGone[i]);
        }

        /// <summary>
        /// Shared by every instance and starting at 1, so chain keys stay distinct across vessels;
        /// trailMerges.Update also draws from it by ref.
        /// </summary>
        private static int nextTrailKey = 1;

        /// <summary>
        /// Nozzle id to remembered state; entries outlive a group and are dropped only by
        /// EmitTailOff.
        /// </summary>
        private static readonly Dictionary<int, SolidNozzle> solidNozzles = new Dictionary<int, SolidNozzle>();
        private static readonly List<int> solidNozzlesGone = new List<int>();

        /// <summary>A solid nozzle's last firing state, kept so its smoke can tail off after burnout.</summary>
        private sealed class SolidNozzle
        {
            public Part part;
            public ModuleEngines engine;
            public Transform transform;
            public PartModule waterfall;
            public int key;
            public float capRadius, nozzleRadius, startRadius, density;
            public float jetRadius, exhaustSpeed;
            public float flameLength, flameWidth;
            public Color glow;
            public float lastFired;
            /// <summary>
            /// Negative until burnout is detected, then the Time.time of burnout.
            /// </summary>
            public float burnout = -1f;
        }
    }
}
