/*
 * Draws a raymarched exhaust plume for each burning engine nozzle in flight. Each LateUpdate,
 * PlumeCore collects lit nozzles from loaded vessels and keeps the nearest ones up to a budget.
 * For each it runs PlumePhysics on the engine data and ambient air, sizes a box with
 * PlumeLook.RenderBox, and optionally swaps in the size and colours of a measured Waterfall flame.
 * PlumeLook.Fill then uploads the result into that plume's property block. Plumes and Waterfall
 * hides stay alive only through per-frame timestamps, so nozzles that drop out are hidden, later
 * destroyed, and their Waterfall flames shown again. ExhaustChem and PlumeLook hold fixed
 * per-propellant tables, and palettes are cached per propellant and air fraction.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RaymarchedPlumeTrails
{
    /// <summary>
    /// Every engine's exhaust plume, as a bounding-box prop per nozzle drawn
    /// with the plume core shader.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class PlumeCore : MonoBehaviour
    {
        /// <summary>
        /// One drawn plume: its GameObject, renderer, private material and property block, plus the
        /// timestamps that decide when it is hidden, destroyed or logged.
        /// </summary>
        private class Plume
        {
            public GameObject go;
            public MeshRenderer mr;
            public Material mat;
            /// <summary>
            /// Each plume has its own block, registered with SmokeRenderRegistry in Create, so
            /// plumes sharing a material can still carry different uniforms.
            /// </summary>
            public readonly MaterialPropertyBlock mb = new MaterialPropertyBlock();
            /// <summary>
            /// seen is the last Time.time this plume was drawn; the stale sweep compares against
            /// it. seed is a random value in [0, 50) passed to the shader.
            /// </summary>
            public float seen, seed;
            public float born;       // first frame of this plume's life
            public float nextLog;    // rate limit for the per-plume diary
        }

        /// <summary>
        /// One live nozzle found this frame; collected, sorted by distance, then consumed up to the
        /// budget.
        /// </summary>
        private struct Candidate
        {
            /// <summary>
            /// Part flightID shifted left four bits plus the nozzle index, so for indices below 16
            /// each nozzle of a part gets its own key.
            /// </summary>
            public long key;
            public Part part;
            public ModuleEngines engine;
            public EnginePlumeProfile prof;
            public Transform t;
            public int nozzles;
            public PartModule fx;
            public float thrustN;      // this nozzle's share of vacuum thrust, N
            /// <summary>
            /// Squared distance to the camera, used only to sort nearest first.
            /// </summary>
            public float dist2;
        }

        /// <summary>
        /// Live plumes by nozzle key; an entry survives 4 s without being seen before it is
        /// destroyed.
        /// </summary>
        private readonly Dictionary<long, Plume> plumes = new Dictionary<long, Plume>();
        /// <summary>
        /// Scratch list of keys, filled and drained within one sweep so the dictionary is not
        /// changed while it is being enumerated.
        /// </summary>
        private readonly List<long> stale = new List<long>();
        /// <summary>
        /// Time each Waterfall module was last told to hide. A stamp older than 1.2 s brings the
        /// flame back.
        /// </summary>
        private readonly Dictionary<PartModule, float> hideStamp = new Dictionary<PartModule, float>();
        /// <summary>
        /// Waterfall modules this component has hidden; RestoreWaterfall shows exactly these again.
        /// </summary>
        private readonly HashSet<PartModule> hiddenWaterfall = new HashSet<PartModule>();
        private readonly List<Candidate> cands = new List<Candidate>(64);
        /// <summary>
        /// Exponentially smoothed Waterfall flame length (x) and radius (y) per nozzle key.
        /// </summary>
        private readonly Dictionary<long, Vector2> flameSmooth = new Dictionary<long, Vector2>();
        // Flame measurement costs a particle-system re-simulation, so it is
        // taken at most a few times a second per nozzle; the raymarch still
        // runs at full rate off the cached measurement.
        private readonly Dictionary<long, Vector3> flameMeasure = new Dictionary<long, Vector3>();
        /// <summary>
        /// Scratch list for the hide-stamp sweep, for the same enumeration reason as stale.
        /// </summary>
        private readonly List<PartModule> restoreScratch = new List<PartModule>();
        /// <summary>
        /// Consecutive failed frames; reset to zero by any frame that completes.
        /// </summary>
        private int failures;
        private bool disabledByErrors;
        // Nozzles already logged once, so a fleet of identical engines does
        // not bury the log.
        private static readonly HashSet<string> loggedNozzles = new HashSet<string>();

        /// <summary>
        /// Maps the profile's plume kind to the physics propellant kind. Any kind not listed, None
        /// included, falls to NuclearH2; None never reaches here because candidates with it are
        /// rejected.
        /// </summary>
        internal static PropellantKind Kind(PlumeKind k)
        {
            switch (k)
            {
                case PlumeKind.Solid: return PropellantKind.Solid;
                case PlumeKind.Kerolox: return PropellantKind.Kerolox;
                case PlumeKind.Hydrolox: return PropellantKind.Hydrolox;
                case PlumeKind.Methalox: return PropellantKind.Methalox;
                case PlumeKind.Hypergolic: return PropellantKind.Hypergolic;
                default: return PropellantKind.NuclearH2;
            }
        }

        /// <summary>
        /// Destroys every plume and shows again the Waterfall flames this component hid, so none
        /// stay hidden after the scene ends.
        /// </summary>
        private void OnDestroy()
        {
            foreach (Plume p in plumes.Values) Kill(p);
            plumes.Clear();
            RestoreWaterfall();
        }

        /// <summary>
        /// Unregisters the renderer before destroying it, then frees the GameObject and the
        /// material created for it in Create.
        /// </summary>
        private static void Kill(Plume p)
        {
            if (p.mr != null) SmokeRenderRegistry.Remove(p.mr);
            if (p.go != null) UnityEngine.Object.Destroy(p.go);
            if (p.mat != null) UnityEngine.Object.Destroy(p.mat);
        }

        /// <summary>
        /// Runs the frame inside a guard: only the first error of a streak is logged, and three
        /// failing frames in a row switch plumes off for the rest of the component's life. Cleanup
        /// is then attempted and its own errors are swallowed.
        /// </summary>
        private void LateUpdate()
        {
            if (disabledByErrors) return;
            try
            {
                LateUpdateBody();
                failures = 0;
            }
            catch (Exception e)
            {
                if (++failures == 1) Debug.LogError("[PlumeTrails] plume failed: " + e);
                if (failures >= 3)
                {
                    disabledByErrors = true;
                    Debug.LogError("[PlumeTrails] plume switched off for this session after repeated errors");
                    try { HideAll(); RestoreWaterfall(); } catch { }
                }
            }
        }

        /// <summary>
        /// Builds, places and feeds every visible plume for this frame, then sweeps Waterfall hide
        /// stamps and stale plumes.
        /// </summary>
        private void LateUpdateBody()
        {
            Camera cam = Camera.main;
            // Any missing prerequisite turns everything off: plumes are hidden, then Waterfall
            // flames come back, first the ones hidden here and then, once, every loaded engine's.
            if (!SmokeTuning.PhysicalPlumes || ShaderCache.PlumeCoreShader == null
                || cam == null || !ModSettings.Enabled)
            {
                HideAll();
                RestoreWaterfall();
                RestoreEveryWaterfall();
                return;
            }
            // Re-arms the one-shot restore of all Waterfall flames, so it runs again the next time
            // plumes are switched off.
            everyWaterfallRestored = false;
            // With hiding turned off in settings, flames hidden earlier are shown at once instead
            // of waiting for their stamps to lapse.
            if (!SmokeTuning.PlumeHideWaterfall) RestoreWaterfall();
            float now = Time.time;
            Vector3 eye = cam.transform.position;

            // Live nozzles, nearest camera first.  The shader's loop count
            // fixes what one draw costs; the nearest ones are the only ones a
            // player can plausibly be looking at.
            cands.Clear();
            List<Vessel> loaded = FlightGlobals.VesselsLoaded;
            for (int i = 0; i < loaded.Count; i++)
            {
                Vessel v = loaded[i];
                // Packed vessels are on rails and are not drawn, so their engines are skipped.
                if (v == null || v.packed) continue;
                EngineClusterUtils.EnumerateEngines(v, delegate (Part part, ModuleEngines engine,
                    EnginePlumeProfile prof, PartModule fx)
                {
                    // Only ignited engines at 1% throttle or more with an enabled, typed profile
                    // and at least one thrust transform produce candidates.
                    if (!engine.EngineIgnited || engine.currentThrottle < 0.01f
                        || prof == null || !prof.enabled || prof.kind == PlumeKind.None) return;
                    if (engine.thrustTransforms == null || engine.thrustTransforms.Count == 0) return;
                    int n = engine.thrustTransforms.Count;
                    for (int k = 0; k < n; k++)
                    {
                        Transform nozzle = engine.thrustTransforms[k];
                        if (nozzle == null) continue;
                        // Thrust is split evenly over the nozzles. maxThrust is multiplied by
                        // 1000, so with maxThrust 200 and two nozzles each nozzle gets 100000 N.
                        cands.Add(new Candidate
                        {
                            key = ((long)part.flightID << 4) + k,
                            part = part,
                            engine = engine,
                            prof = prof,
                            t = nozzle,
                            nozzles = n,
                            fx = fx,
                            thrustN = engine.maxThrust * 1000f / n,
                            dist2 = (nozzle.position - eye).sqrMagnitude
                        });
                    }
                });
            }
            cands.Sort((a, b) => a.dist2.CompareTo(b.dist2));
            // At least one plume is always allowed, even if the setting is zero or negative.
            int budget = Mathf.Max(1, SmokeTuning.PlumeMaxEngines);

            for (int i = 0; i < cands.Count; i++)
            {
                Candidate c = cands[i];
                // The list is sorted, so stopping here keeps the nearest budget nozzles and drops
                // every farther one.
                if (i >= budget) break;
                Vessel v = c.part.vessel;
                float throttle = Mathf.Clamp01(c.engine.currentThrottle);
                if (throttle < 0.01f) continue;

                // Vacuum conditions gate the physics; ambient comes from the
                // atmosphere at the engine.
                double ispVac = c.engine.atmosphereCurve != null
                    ? c.engine.atmosphereCurve.Evaluate(0f) : 300.0;
                // The atmosphere curve at 0 is taken as vacuum Isp; a missing curve or a value
                // under 50 s falls back to 300 s, so mdot below cannot divide by zero.
                if (ispVac < 50.0) ispVac = 300.0;
                // staticPressurekPa is in kPa, hence the factor 1000. NaN or negative pressure
                // becomes vacuum.
                double ambientPa = v.mainBody != null && v.mainBody.atmosphere
                    ? v.staticPressurekPa * 1000.0 : 0.0;
                if (double.IsNaN(ambientPa) || ambientPa < 0) ambientPa = 0.0;

                // Mass flow follows from thrust = mdot · G0 · Isp, using vacuum Isp; sea-level Isp
                // comes from the curve at 1 and is 0 without a curve.
                EngineSpec spec = new EngineSpec
                {
                    kind = Kind(c.prof.kind),
                    thrust = c.thrustN,
                    mdot = c.thrustN / (ispVac * PlumePhysics.G0),
                    throttle = throttle,
                    chamberPressure = c.prof.chamberPressure,
                    expansionRatio = c.prof.expansionRatio,
                    exitDiameter = c.prof.exitDiameter,
                    ispVac = ispVac,
                    ispSL = c.engine.atmosphereCurve != null
                        ? c.engine.atmosphereCurve.Evaluate(1f) : 0.0,
                    nozzle = c.prof.nozzle,
                    exitHalfAngleDeg = c.prof.exitHalfAngle
                };
                CelestialBody body = v.mainBody;
                if (body != null && body.atmosphere)
                {
                    spec.ambientTemp = v.atmosphericTemperature > 0
                        ? v.atmosphericTemperature : 0.0;
                    double mw = body.atmosphereMolarMass; // kg/mol
                    // A molar mass under 1 is read as kg/mol and turned into g/mol, so 0.029
                    // becomes 29. A value of 1 or more is used as given, and 0 leaves the spec's
                    // default.
                    if (mw > 0) spec.ambientMolarWeight = mw < 1 ? mw * 1000.0 : mw;
                    spec.noOxygen = !body.atmosphereContainsOxygen;
                }
                else
                {
                    // Without an atmosphere there is no oxygen for the exhaust to burn in.
                    spec.noOxygen = true;
                }

                PlumeState st = PlumePhysics.Compute(spec, ambientPa);
                // HashSet.Add returns false for a name already seen, so each part type is logged
                // only once per session, whatever its number of engines.
                if (loggedNozzles.Add(c.part.partInfo != null
                        ? c.part.partInfo.name : c.part.name))
                {
                    Debug.Log("[PlumeTrails] plume nozzle of "
                        + (c.part.partInfo != null ? c.part.partInfo.name : c.part.name)
                        + ": Isp " + spec.ispVac.ToString("F0") + "/" + spec.ispSL.ToString("F0")
                        + " s (vac/SL) -> exit " + st.De.ToString("F2")
                        + " m, exit Mach " + st.Me.ToString("F2")
                        + ", Pe/Pa now " + st.PR.ToString("F2")
                        + ", lip angle " + (st.lipAngle * 57.2958).ToString("F1")
                        + " deg, " + spec.nozzle);
                }

                // Plume axis in world space, taken as the thrust transform's forward vector.
                Vector3 u = c.t.forward.normalized;
                float deflectLen = 0f;
                Vector3 deflectN = Vector3.up;
                // Streak fades in with falling pressure: 0 at 70000 Pa or more, full at 25000 Pa
                // or less, half at 47500 Pa; vacuum (ambientPa = 0) gives full streak.
                float streak = SmokeTuning.PlumeStreak
                    * Mathf.Clamp01(((float)ambientPa - 70000f) / -45000f);
                // Solid motors keep only 8% of the streak.
                if (spec.kind == PropellantKind.Solid) streak *= 0.08f;
                // First sizing, with no deflection; its length is the reach over which the surface
                // probe looks for ground.
                PlumeLook.RenderBox(st, SmokeTuning.PlumeScale, out float length, out float rMax, 0f, streak);
                float hitLen;
                Vector3 hitN;
                // A surface hit within 0.5 m of the nozzle is ignored. Otherwise the box is sized
                // again so its radius covers the exhaust spreading along the surface.
                if (SmokeTuning.PlumeDeflect
                    && SurfaceProbe.Along(c.t.position, u, length, out hitLen, out hitN)
                    && hitLen > 0.5f)
                {
                    // Make the surface normal face back along the plume.
                    if (Vector3.Dot(hitN, u) > 0) hitN = -hitN;
                    deflectLen = hitLen;
                    deflectN = hitN;
                    PlumeLook.RenderBox(st, SmokeTuning.PlumeScale, out length, out rMax, deflectLen, streak);
                }

                // Waterfall's flame, if Waterfall is present and taking part:
                // its measured geometry sizes the render box and its colours
                // tint the core and rim.
                WaterfallBridge.FlameLook fl = default;
                if (SmokeTuning.PlumeFromWaterfall && c.fx != null && WaterfallBridge.Available)
                {
                    float len = 0f, rad = 0f;
                    Vector3 m;
                    // x, y hold the last measured length and radius and z holds the time of
                    // measuring. The flame is measured again only when that is more than 0.2 s
                    // old, and a failed measure is cached as zeros for the same 0.2 s.
                    if (!flameMeasure.TryGetValue(c.key, out m) || now - m.z > 0.2f)
                    {
                        m = WaterfallBridge.Measure(c.fx, c.t.position, u, out len, out rad)
                            ? new Vector3(len, rad, now)
                            : new Vector3(0f, 0f, now);
                        flameMeasure[c.key] = m;
                    }
                    len = m.x;
                    rad = m.y;
                    // A flame length of 1 m or less counts as no measurement, and the model's box
                    // size stands.
                    if (len > 1f)
                    {
                        // The raw figure jumps while the throttle ramps, so it
                        // is smoothed.
                        Vector2 sm;
                        // On the first measurement the smoother starts at the raw values, so the
                        // box does not grow out of zero.
                        if (!flameSmooth.TryGetValue(c.key, out sm)) sm = new Vector2(len, rad);
                        // Frame-rate independent smoothing with a 0.35 s time constant: at 60 fps,
                        // a ≈ 0.047 of the gap is closed per frame.
                        float a = 1f - Mathf.Exp(-Time.deltaTime / 0.35f);
                        sm = new Vector2(Mathf.Lerp(sm.x, len, a), Mathf.Lerp(sm.y, rad, a));
                        flameSmooth[c.key] = sm;
                        length = Mathf.Clamp(sm.x, 1f, 320f);
                        // The measured figure is halved and given 5% margin, so 4 becomes 2.1,
                        // then kept within 0.25 to 140 m.
                        rMax = Mathf.Clamp(Mathf.Max(sm.y * 0.5f * 1.05f, 0.25f), 0.25f, 140f);
                    }
                    // Colours are read whenever Waterfall takes part, even if the measure failed;
                    // fl.valid decides whether they are used.
                    fl = WaterfallBridge.ReadLook(c.fx);
                }

                // A plume whose GameObject was destroyed elsewhere is rebuilt under the same key.
                if (!plumes.TryGetValue(c.key, out Plume o) || o.go == null)
                {
                    o = Create();
                    plumes[c.key] = o;
                }
                o.seen = now;
                // For its first eight seconds each plume logs its size and
                // state, so a plume that does not render can be traced.
                if (now >= o.nextLog && now - o.born < 8f)
                {
                    // Diary entries come every 0.4 s for the first 2 s of a plume's life, then
                    // every 1.5 s until it is 8 s old.
                    o.nextLog = now + (now - o.born < 2f ? 0.4f : 1.5f);
                    Debug.Log("[PlumeTrails] plume diary "
                        + (c.part.partInfo != null ? c.part.partInfo.name : c.part.name)
                        + " age " + (now - o.born).ToString("F1")
                        + " s: throttle " + throttle.ToString("F2")
                        + ", finalThrust " + c.engine.finalThrust.ToString("F0")
                        + " kN, drawn length " + length.ToString("F1")
                        + " m radius " + rMax.ToString("F1")
                        + " m, Pe/Pa " + st.PR.ToString("F2")
                        + ", brightness x" + (st.Pc / Mathf.Max((float)st.PcFull, 1f)).ToString("F2"));
                }
                // Both the GameObject and the registry entry are switched on, matching what the
                // stale sweep switches off.
                o.go.SetActive(true);
                SmokeRenderRegistry.SetActive(o.mr, true);

                // e1 is a unit vector perpendicular to the axis. World right replaces world up
                // when the axis is within about 18° of vertical, where the cross product with up
                // would be near zero.
                Vector3 e1 = Vector3.Cross(u,
                    Mathf.Abs(Vector3.Dot(u, Vector3.up)) > 0.95f ? Vector3.right : Vector3.up).normalized;
                Vector3 origin = c.t.position;

                // The box starts at the nozzle and runs along the plume axis.
                o.go.transform.position = origin + u * (length * 0.5f);
                // With forward u × e1 and up e1, the box's local x axis comes out along u, so the
                // x scale carries the length and y, z carry the diameter.
                o.go.transform.rotation = Quaternion.LookRotation(
                    Vector3.Cross(u, e1), e1);
                o.go.transform.localScale = new Vector3(length, 2f * rMax, 2f * rMax);
                Vector3 e2 = Vector3.Cross(u, e1);
                // Deflection normal rewritten in the plume frame (axis, e1, e2). With no hit it is
                // world up, but Fill zeroes the deflection uniform when deflectLen is 0.
                Vector3 dn = new Vector3(Vector3.Dot(deflectN, u), Vector3.Dot(deflectN, e1), Vector3.Dot(deflectN, e2));
                // March steps scale with the quality setting and stay between 20 and 192.
                PlumeLook.Fill(o.mb, st, spec.kind, origin, u, e1, length, rMax,
                    SmokeTuning.PlumeExposure,
                    Mathf.Clamp(Mathf.RoundToInt(SmokeTuning.PlumeSteps
                                * SmokeQuality.Current.marchScale), 20, 192),
                    o.seed, 0f, deflectLen, dn, SmokeTuning.PlumeDeflectSpread, streak);
                if (fl.valid)
                {
                    // Waterfall's colours are normalised so the hue survives
                    // while the brightness stays the model's.
                    float ms = Mathf.Max(0.001f, Mathf.Max(fl.start.r, fl.start.g, fl.start.b));
                    float me = Mathf.Max(0.001f, Mathf.Max(fl.end.r, fl.end.g, fl.end.b));
                    o.mb.SetColor("_PlumeCoreCol", new Color(fl.start.r / ms, fl.start.g / ms, fl.start.b / ms, 1f));
                    o.mb.SetColor("_PlumeRimCol", new Color(fl.end.r / me, fl.end.g / me, fl.end.b / me, 1f));
                }
                // Must follow Fill and any colour override, because the block is uploaded to the
                // renderer as it stands here.
                o.mr.SetPropertyBlock(o.mb);
                // Hide Waterfall's flame only while PlumeHideWaterfall is
                // set; the hide is re-sent at most every half second.
                if (SmokeTuning.PlumeHideWaterfall && c.fx != null)
                {
                    float prev;
                    // Re-sending at most every 0.5 s keeps the stamp well inside the 1.2 s lapse
                    // below while the nozzle stays live.
                    if (!hideStamp.TryGetValue(c.fx, out prev) || now - prev > 0.5f)
                    {
                        WaterfallBridge.SetFlameVisible(c.fx, false);
                        hiddenWaterfall.Add(c.fx);
                        hideStamp[c.fx] = now;
                    }
                }
            }

            // Hiding is a stamp refreshed while the nozzle is live; a stamp
            // that lapses - throttle down, out of budget - is restored.
            if (hideStamp.Count > 0)
            {
                // Lapsed modules are gathered first and removed afterwards, since hideStamp cannot
                // change while it is being enumerated.
                restoreScratch.Clear();
                foreach (KeyValuePair<PartModule, float> kv in hideStamp)
                    if (now - kv.Value > 1.2f) restoreScratch.Add(kv.Key);
                for (int i = 0; i < restoreScratch.Count; i++)
                {
                    if (restoreScratch[i] != null)
                        WaterfallBridge.SetFlameVisible(restoreScratch[i], true);
                    // Entries are dropped even when the module has been destroyed, so dead keys do
                    // not pile up.
                    hiddenWaterfall.Remove(restoreScratch[i]);
                    hideStamp.Remove(restoreScratch[i]);
                }
            }

            // Plumes not seen for 0.25 s are hidden; after 4 s unseen they are destroyed and their
            // key freed.
            stale.Clear();
            foreach (KeyValuePair<long, Plume> kv in plumes)
                if (now - kv.Value.seen > 0.25f) stale.Add(kv.Key);
            for (int i = 0; i < stale.Count; i++)
            {
                Plume p = plumes[stale[i]];
                if (p.go != null) p.go.SetActive(false);
                SmokeRenderRegistry.SetActive(p.mr, false);
                if (now - p.seen > 4f) { Kill(p); plumes.Remove(stale[i]); }
            }
        }

        // Set once every loaded engine's Waterfall flame has been shown again
        // after the plumes were switched off.
        private bool everyWaterfallRestored;

        /// <summary>
        /// Shows every loaded engine's Waterfall flame once after plumes are switched off. Packed
        /// vessels are included here, unlike in the candidate search.
        /// </summary>
        private void RestoreEveryWaterfall()
        {
            // RestoreWaterfall only covers the flames this component hid;
            // with the plumes off, every engine in the scene is Waterfall's
            // to light, so this runs once over all loaded vessels.
            if (everyWaterfallRestored || !WaterfallBridge.Available) return;
            everyWaterfallRestored = true;
            List<Vessel> loaded = FlightGlobals.VesselsLoaded;
            if (loaded == null) return;
            for (int i = 0; i < loaded.Count; i++)
            {
                Vessel v = loaded[i];
                if (v == null) continue;
                EngineClusterUtils.EnumerateEngines(v, delegate (Part part, ModuleEngines engine,
                    EnginePlumeProfile prof, PartModule fx)
                {
                    if (fx != null) WaterfallBridge.SetFlameVisible(fx, true);
                });
            }
        }

        /// <summary>
        /// Shows only the flames this component hid and clears both records, so the stamp sweep
        /// will not show them a second time.
        /// </summary>
        private void RestoreWaterfall()
        {
            if (hiddenWaterfall.Count == 0) return;
            foreach (PartModule fx in hiddenWaterfall)
                if (fx != null) WaterfallBridge.SetFlameVisible(fx, true);
            hiddenWaterfall.Clear();
            hideStamp.Clear();
        }

        /// <summary>
        /// Hides without destroying, so plumes reappear at once if drawing resumes before they go
        /// stale.
        /// </summary>
        private void HideAll()
        {
            foreach (Plume p in plumes.Values)
            {
                if (p.go != null) p.go.SetActive(false);
                SmokeRenderRegistry.SetActive(p.mr, false);
            }
        }

        /// <summary>
        /// Builds one plume object with a fresh material and its property block registered. born
        /// and nextLog start at now, so the first diary entry comes on the first drawn frame.
        /// </summary>
        private Plume Create()
        {
            Plume p = new Plume
            {
                seed = UnityEngine.Random.value * 50f, born = Time.time, nextLog = Time.time
            };
            p.go = new GameObject("PlumeTrails.Plume");
            p.go.AddComponent<MeshFilter>().sharedMesh = VolumeProxyMesh.Cube;
            p.mr = p.go.AddComponent<MeshRenderer>();
            p.mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            p.mr.receiveShadows = false;
            // Each plume owns its material instance; Kill destroys it.
            p.mat = new Material(ShaderCache.PlumeCoreShader);
            // 3010 lies just past Unity's Transparent queue of 3000.
            p.mat.renderQueue = 3010;
            p.mr.sharedMaterial = p.mat;
            p.go.layer = 0;
            // The renderer starts disabled; visibility then goes through SetActive on the
            // GameObject and SmokeRenderRegistry.
            p.mr.enabled = false;
            SmokeRenderRegistry.Register(p.mr, p.mb);
            SmokeRenderRegistry.SetPriority(p.mr, 1);
            return p;
        }
    }

    /// <summary>
    /// Per-propellant exhaust chemistry used by the plume model.
    /// </summary>
    public struct ExhaustChem
    {
        public double gamma; // combustion gas heat-capacity ratio
        public double molWeight; // g/mol
        public double Tc;   // combustion gas temperature, K
        public double Pc;   // chamber pressure, Pa
        public double expansion; // Ae/At
        public double sootLoading;
        public double afterburn;
        public double emissivityGas;
        public double spread;

        /// <summary>
        /// Fixed chemistry per propellant. Every kind not listed, NuclearH2 included, gets the
        /// hydrogen row. Fill reads sootLoading, afterburn and emissivityGas from it.
        /// </summary>
        public static ExhaustChem For(PropellantKind k)
        {
            switch (k)
            {
                case PropellantKind.Kerolox:
                    return new ExhaustChem { gamma = 1.22, molWeight = 22.5, Tc = 3670, Pc = 1.00e7, expansion = 16.0, sootLoading = 1.00, afterburn = 0.70, emissivityGas = 0.15, spread = 0.085 };
                case PropellantKind.Hydrolox:
                    return new ExhaustChem { gamma = 1.23, molWeight = 13.6, Tc = 3550, Pc = 2.00e7, expansion = 69.0, sootLoading = 0.00, afterburn = 0.25, emissivityGas = 0.50, spread = 0.075 };
                case PropellantKind.Methalox:
                    return new ExhaustChem { gamma = 1.21, molWeight = 20.6, Tc = 3550, Pc = 3.00e7, expansion = 34.0, sootLoading = 0.25, afterburn = 0.45, emissivityGas = 0.30, spread = 0.080 };
                case PropellantKind.Solid:
                    return new ExhaustChem { gamma = 1.18, molWeight = 28.5, Tc = 3450, Pc = 6.2e6, expansion = 8.0, sootLoading = 2.20, afterburn = 1.60, emissivityGas = 0.20, spread = 0.090 };
                case PropellantKind.Hypergolic:
                    return new ExhaustChem { gamma = 1.22, molWeight = 22.0, Tc = 3300, Pc = 5.00e6, expansion = 40.0, sootLoading = 0.12, afterburn = 0.35, emissivityGas = 0.25, spread = 0.080 };
                default: // nuclear H2
                    return new ExhaustChem { gamma = 1.30, molWeight = 2.2, Tc = 2700, Pc = 3.00e6, expansion = 100.0, sootLoading = 0.0, afterburn = 0.10, emissivityGas = 0.10, spread = 0.070 };
            }
        }
    }

    /// <summary>
    /// Per-propellant look of a plume, the size of its render box, and the
    /// upload of the model into the shader's property block.
    /// </summary>
    public static class PlumeLook
    {
        /// <summary>
        /// Per-propellant artistic multipliers and colours, applied on top of the chemistry table.
        /// </summary>
        public struct Look
        {
            public double radBoost;
            public double gasBoost;
            public double sootScale;
            public Color core, rim, knot, after;
        }

        /// <summary>
        /// Starts from shared defaults and changes only the fields each propellant differs in; the
        /// colours are later replaced by the spectrum palette in Fill.
        /// </summary>
        public static Look For(PropellantKind k)
        {
            Look l = new Look
            {
                radBoost = 0.0, gasBoost = 1.0, sootScale = 1.0,
                core = new Color(0.95f, 0.38f, 0.82f),
                rim = new Color(0.35f, 0.45f, 1.00f),
                knot = new Color(1.00f, 0.45f, 0.70f),
                after = new Color(1.00f, 0.50f, 0.20f, 0f)
            };
            switch (k)
            {
                case PropellantKind.Kerolox:
                    l.radBoost = 520.0; l.gasBoost = 0.50;
                    break;
                case PropellantKind.Methalox:
                    l.gasBoost = 9.0; l.sootScale = 0.08;
                    break;
                case PropellantKind.Hydrolox:
                    l.gasBoost = 2.2; l.sootScale = 0.0;
                    break;
                case PropellantKind.Solid:
                    l.radBoost = 900.0; l.gasBoost = 0.30;
                    break;
                case PropellantKind.Hypergolic:
                    l.gasBoost = 1.2; l.sootScale = 0.4;
                    break;
                default: // nuclear H2
                    l.gasBoost = 2.0; l.sootScale = 0.0;
                    break;
            }
            return l;
        }

        /// <summary>
        /// Palettes by propellant and air bucket, filled on first use and never cleared.
        /// </summary>
        private static readonly Dictionary<int, float[][]> paletteCache = new Dictionary<int, float[][]>();

        /// <summary>
        /// Returns the render box's length and radius for a plume state. With deflectAt set, the
        /// radius also covers the exhaust spreading along the surface.
        /// </summary>
        public static void RenderBox(PlumeState s, float scale,
            out float length, out float rMax, float deflectAt = 0f, float streak = 0f)
        {
            // Length follows the core, capped by the exit geometry; radius is
            // the jet's envelope grown by spread and lip over that length.
            double L0 = s.coreLength * 5.1;
            // Example with coreLength 10, De 2, Ls 5, scale 1: L0 = 51 and the cap is 44 + 40 =
            // 84, so L = 51. With streak 0.5, L moves halfway toward min(550, 1500), giving 300.5;
            // the Max keeps streak from shortening the box.
            double L = Math.Min(L0, 22.0 * s.De + 8.0 * s.Ls) * scale;
            // A streaking plume stretches toward a much longer reach.
            if (streak > 0.01f) L = Math.Max(L, L + (Math.Min(s.coreLength * 55.0, 1500.0) * scale - L) * streak);
            // The hard cap is 1500 m with streak and 320 m without; the Waterfall path clamps its
            // own length to 320 m the same way.
            L = Math.Min(L, streak > 0.01f ? 1500.0 : 320.0);
            double lipSlope = Math.Max(0.0, Math.Min(s.tanLip, 3.0));
            // Envelope: jet or exit diameter, spread over the length, a lip term, and, when PR
            // exceeds 1.5, the full length times the clamped lip slope.
            double R = 0.9 * Math.Max(s.Dj, s.De) + s.spread * L + 0.6 * s.De
                + 0.5 * s.Ls * lipSlope
                + (s.PR > 1.5 ? L * lipSlope : 0.0);
            // Caps the envelope at a widening cone scaled by the width setting; the deflection
            // term below comes after this cap.
            R = Math.Min(R, (2.4 * Math.Max(s.Dj, s.De) + 0.14 * L) * SmokeTuning.PlumeWidthScale);
            length = (float)Math.Max(L, 1.0);
            // Only a hit inside the box counts; the box must then reach at least the unburnt
            // length beyond the hit, plus 5%.
            if (deflectAt > 0f && deflectAt < L)
                R = Math.Max(R, (L - deflectAt) * 1.05 + 0.6 * s.De);
            // Length is at least 1 m and radius at most 140 m.
            rMax = (float)Math.Min(R, 140.0);
        }

        /// <summary>
        /// Uploads the model into the material property block: frame, axis
        /// and right vector of the box, the plume state, chemistry, colours
        /// and the deflection surface.
        /// </summary>
        public static void Fill(MaterialPropertyBlock mb, PlumeState s,
            PropellantKind kind, Vector3 origin, Vector3 axis, Vector3 right,
            float length, float rMax, float exposure, int steps, float seed,
            float timeOverride = 0f, float deflectAt = 0f, Vector3 deflectNormal = default,
            float deflectSpread = 1f, float streak = 0f)
        {
            // Values are rebuilt from the tables on every call; only the palette is cached.
            ExhaustChem chem = ExhaustChem.For(kind);
            Look look = For(kind);

            float[] core;
            float[] rim;
            float[] knot;
            float[] after;
            // The palette depends on the state's oxygen value, so the same propellant changes
            // colour with the air it burns in.
            Palette(kind, s.oxygen, out core, out rim, out knot, out after);
            look.core = new Color(core[0], core[1], core[2]);
            look.rim = new Color(rim[0], rim[1], rim[2]);
            look.knot = new Color(knot[0], knot[1], knot[2]);
            look.after = new Color(after[0], after[1], after[2], 1f);
            // Pc against PcFull gives the throttle ratio; a PcFull of zero or less counts as full
            // throttle.
            double throttleRatio = s.PcFull > 0 ? s.Pc / s.PcFull : 1.0;

            mb.SetVector("_PlumeFrame", new Vector4(origin.x, origin.y, origin.z, length));
            mb.SetVector("_PlumeAxis", new Vector4(axis.x, axis.y, axis.z, rMax));
            mb.SetVector("_PlumeRight", new Vector4(right.x, right.y, right.z, 0f));
            mb.SetVector("_PlumeA", new Vector4((float)s.De, (float)s.Dj, (float)s.Ls, (float)s.coreLength));
            mb.SetVector("_PlumeB", new Vector4((float)s.spread,
                (float)s.shockStrength * (kind == PropellantKind.Solid ? 0.12f : 1f), (float)s.machDiskX, (float)s.machDiskR));
            mb.SetVector("_PlumeC", new Vector4((float)s.Te,
                (float)(s.ambientTemp > 0 ? s.ambientTemp : 285.0), (float)throttleRatio, (float)look.radBoost));
            // Lip slope is clamped at 3 and PR at 60. The last term is 2/(gamma−1) with gamma−1
            // floored at 0.05: gamma 1.22 gives about 9.09, and it never exceeds 40.
            mb.SetVector("_PlumeF", new Vector4((float)Math.Min(s.tanLip, 3.0), (float)s.oxygen,
                (float)Math.Min(s.PR, 60.0), (float)(2.0 / Math.Max(s.gamma - 1.0, 0.05))));
            // Soot is the chemistry loading times the look's scale times the user setting, so
            // hydrolox and nuclear get zero soot.
            mb.SetVector("_PlumeD", new Vector4((float)(chem.sootLoading * look.sootScale * SmokeTuning.PlumeSootScale), (float)chem.afterburn,
                (float)(chem.emissivityGas * look.gasBoost), exposure));
            mb.SetVector("_PlumeE", new Vector4(seed, steps, (float)s.Uc, timeOverride));
            mb.SetVector("_PlumeJ", new Vector4(kind == PropellantKind.Solid ? 0.55f : (kind == PropellantKind.Hydrolox ? 0.12f : 0f), 0f, 0f, 0f));
            // Aluminised solid's after-burn is orange.
            if (kind == PropellantKind.Solid) look.after = new Color(1.00f, 0.70f, 0.40f, 1.0f);
            mb.SetColor("_PlumeCoreCol", look.core);
            mb.SetColor("_PlumeRimCol", look.rim);
            mb.SetColor("_PlumeKnotCol", look.knot);
            mb.SetColor("_PlumeAfterCol", look.after);
            mb.SetVector("_PlumeG", new Vector4(0f, kind == PropellantKind.Hydrolox ? 0.35f : 0.10f, deflectSpread, Mathf.Clamp01(streak)));
            // A zero vector tells the shader there is no deflection surface.
            mb.SetVector("_PlumeH", deflectAt > 0f
                ? new Vector4(deflectAt, deflectNormal.x, deflectNormal.y, deflectNormal.z)
                : Vector4.zero);
        }

        /// <summary>
        /// The propellant's palette at the given entrained-air fraction,
        /// cached in steps of a tenth.
        /// </summary>
        private static void Palette(PropellantKind kind, double air, out float[] core, out float[] rim, out float[] knot, out float[] after)
        {
            // Air is clamped to 0..1 and rounded to tenths, so 0.34 uses the palette for 0.3 and
            // there are 11 buckets per propellant.
            int bucket = (int)Math.Round(Math.Max(0.0, Math.Min(1.0, air)) * 10.0);
            // 16 slots per kind leave room for all 11 buckets, so keys of different propellants
            // never collide.
            int key = (int)kind * 16 + bucket;
            float[][] cached;
            if (!paletteCache.TryGetValue(key, out cached))
            {
                PlumeSpectrum.Palette(kind, bucket / 10.0, out core, out rim, out knot, out after);
                cached = new[] { core, rim, knot, after };
                paletteCache[key] = cached;
            }
            // The cached arrays are handed out as shared instances; callers only read them and
            // must not write into them.
            core = cached[0];
            rim = cached[1];
            knot = cached[2];
            after = cached[3];
        }
    }
}
