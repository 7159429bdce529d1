// Part of the host program, which stands in for the game: the flight file, and the world (body, sun, camera, pad, vessel) it builds and flies.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using static Host.Flight;

namespace Host
{
    /// <summary>One timed user action of the flight file.</summary>
    public class FlightAction
    {
        public float time;
        public bool menu;
        public ConfigNode node;
    }

    /// <summary>The flight file (format: the comment at the top of flights/sample.cfg).</summary>
    public class Flight
    {
        public float seconds = 60f, menuSeconds = 2f, cameraDistance = 60f, sunElevation = 45f;
        public List<string> mods, show;
        public ConfigNode body, vessel;
        public FloatCurve ascent = new FloatCurve();
        public List<FlightAction> actions = new List<FlightAction>();

        public static Flight Load(string path)
        {
            ConfigNode root = ConfigNode.Load(path);
            if (root == null)
                throw new Exception("no flight file at " + path);
            var f = new Flight();
            f.seconds = Num(root, "seconds", f.seconds);
            f.menuSeconds = Num(root, "menuSeconds", f.menuSeconds);
            f.cameraDistance = Num(root, "cameraDistance", f.cameraDistance);
            f.sunElevation = Num(root, "sunElevation", f.sunElevation);
            f.mods = Names(root, "mods");
            f.show = Names(root, "show");
            f.body = root.GetNode("BODY") ?? throw new Exception("the flight file has no BODY");
            f.vessel = root.GetNode("VESSEL") ?? throw new Exception("the flight file has no VESSEL");
            if (root.HasNode("ASCENT"))
                f.ascent.Load(root.GetNode("ASCENT"));
            foreach (ConfigNode a in root.GetNodes("ACTION"))
                f.actions.Add(new FlightAction { time = Num(a, "time", 0f), menu = Flag(a, "menu", false), node = a });
            f.actions.Sort((a, b) => a.time.CompareTo(b.time));
            return f;
        }

        static List<string> Names(ConfigNode n, string name) =>
            new List<string>(Array.FindAll(Array.ConvertAll((n.GetValue(name) ?? "").Split(','), m => m.Trim()), m => m.Length > 0));

        public static float Num(ConfigNode n, string name, float fallback)
        {
            string s = n.GetValue(name);
            return s == null ? fallback : float.Parse(s, CultureInfo.InvariantCulture);
        }

        public static bool Flag(ConfigNode n, string name, bool fallback)
        {
            string s = n.GetValue(name);
            return s == null ? fallback : bool.Parse(s);
        }

        public static Vector3 Vec(ConfigNode n, string name, Vector3 fallback)
        {
            string s = n.GetValue(name);
            float[] p = s == null ? null : Array.ConvertAll(s.Split(','), x => float.Parse(x, CultureInfo.InvariantCulture));
            return p == null ? fallback : new Vector3(p[0], p[1], p[2]);
        }
    }

    /// <summary>An engine module with its burn from the flight file.</summary>
    class EngineRun
    {
        public ModuleEngines engine;
        public string partId;
        public float ignite, burnTime, throttle = 1f;
        public FloatCurve throttleCurve;
        public bool stopped, burntOut;
    }

    /// <summary>Dropped parts as a vessel of their own, falling freely from where they were let go.</summary>
    class Debris
    {
        public Vessel vessel;
        public Vector3d velocity;
    }

    /// <summary>The flight scene: built once the scene is loaded, driven each physics step.</summary>
    public class FlightWorld
    {
        public CelestialBody body;
        public Vessel vessel;
        readonly Flight flight;
        readonly Dictionary<string, Part> partsById = new Dictionary<string, Part>();
        readonly List<EngineRun> engines = new List<EngineRun>();
        readonly List<Debris> debris = new List<Debris>();
        Transform cam;
        float startTime, launchTime, mainThrottle = 1f;
        double gravity;

        // The pad sits at the world origin with +y up; the body's centre is below it.
        static readonly Vector3d Up = new Vector3d(0, 1, 0);

        FlightWorld(Flight flight)
        {
            this.flight = flight;
        }

        /// <summary>Seconds since the flight started.</summary>
        public float Now => Time.time - startTime;

        public static FlightWorld Build(Flight f)
        {
            var w = new FlightWorld(f);
            w.startTime = Time.time;
            w.BuildBody();
            w.Relaunch();
            return w;
        }

        void BuildBody()
        {
            ConfigNode b = flight.body;
            double radius = Num(b, "radius", 600000f), pad = Num(b, "padAltitude", 0f);
            body = CelestialBody.Create(b.GetValue("name") ?? "Home", radius, 0.0, Up * -(radius + pad));
            body.atmosphereDepth = Num(b, "atmosphereDepth", 0f);
            body.atmosphere = body.atmosphereDepth > 0.0;
            body.atmosphereContainsOxygen = Flag(b, "oxygen", body.atmosphere);
            body.atmospherePressureSeaLevel = Num(b, "seaLevelPressure", 101.325f);
            body.atmosphereTemperatureSeaLevel = Num(b, "seaLevelTemperature", 288.15f);
            body.atmosphereMolarMass = Num(b, "molarMass", 0.0289644f);
            // gravity from the scale height H = R*T0 / (M*g0)
            double scaleHeight = Num(b, "scaleHeight", 5600f);
            // Here gravity is worked out from the scale height, sea-level temperature and molar
            // mass, and gravParameter follows from it. In the game, each body carries its own
            // gravitational parameter.
            gravity = CelestialBody.GasConstant * body.atmosphereTemperatureSeaLevel / (body.atmosphereMolarMass * scaleHeight);
            body.gravParameter = gravity * radius * radius;
            body.rotationPeriod = Num(b, "rotationPeriod", 0f);
            body.rotates = body.rotationPeriod > 0.0;
            body.groundAltitude = pad;
            // North along +z, so the pad (straight up, +y) is on the equator.
            body.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            // Like the game's bodies and pad, it stays through scene changes.
            UnityEngine.Object.DontDestroyOnLoad(body.gameObject);

            // The launch pad, and the ground all around as the body's surface.
            var padGo = new GameObject("LaunchPad");
            padGo.layer = LayerMask.NameToLayer("Local Scenery");
            padGo.transform.position = new Vector3(0f, -5f, 0f);
            padGo.AddComponent<BoxCollider>().size = new Vector3(2000f, 10f, 2000f);
            UnityEngine.Object.DontDestroyOnLoad(padGo);
            var ground = new GameObject("Terrain");
            ground.layer = LayerMask.NameToLayer("TerrainColliders");
            ground.transform.parent = body.transform;
            ground.transform.localPosition = Vector3.zero;
            ground.AddComponent<SphereCollider>().radius = (float)(radius + pad);
        }

        /// <summary>A new vessel, sun and camera (again after a scene change back into the flight); the flight file's times start now.</summary>
        public void Relaunch()
        {
            launchTime = Time.time;
            partsById.Clear();
            engines.Clear();
            debris.Clear();
            BuildSunAndCamera();
            BuildVessel();
            Step();
        }

        void BuildSunAndCamera()
        {
            // The sun far away, at the given elevation above the pad's horizon.
            float el = flight.sunElevation * Mathf.Deg2Rad;
            var dir = new Vector3d(Math.Cos(el) * 0.8, Math.Sin(el), Math.Cos(el) * 0.6);
            CelestialBody sunBody = CelestialBody.Create("Sun", 261600000.0, 1.1723328e18, dir * 13599840256.0);
            var planetarium = new GameObject("Planetarium").AddComponent<Planetarium>();
            planetarium.Sun = sunBody;
            var light = new GameObject("SunLight");
            Light l = light.AddComponent<Light>();
            l.type = LightType.Directional;
            l.intensity = 1f;
            l.color = Color.white;
            light.AddComponent<Sun>().sun = sunBody;

            // The game's flight camera rig, with its scene camera as a child named like the game's.
            var rig = new GameObject("FlightCamera");
            var go = new GameObject("Camera 00");
            go.tag = "MainCamera";
            go.transform.parent = rig.transform;
            go.AddComponent<Camera>().fieldOfView = 60f;
            rig.AddComponent<FlightCamera>();
            cam = rig.transform;
        }

        void BuildVessel()
        {
            ConfigNode v = flight.vessel;
            vessel = Vessel.Create(v.GetValue("name") ?? "Vessel", body, Position(0f));
            FlightGlobals.SetActiveVessel(vessel);
            Type waterfall = FindModuleType("Waterfall", "ModuleWaterfallFX");
            foreach (ConfigNode pn in v.GetNodes("PART"))
            {
                string name = pn.GetValue("name") ?? "part";
                Part parent = null;
                string parentId = pn.GetValue("parent");
                if (parentId != null && !partsById.TryGetValue(parentId, out parent))
                    throw new Exception("part " + pn.GetValue("id") + ": no part " + parentId + " before it");
                Part part = Part.Create(vessel, new AvailablePart(name, pn.GetValue("title") ?? name), parent);
                part.transform.localPosition = Vec(pn, "position", Vector3.zero);
                part.mass = Num(pn, "mass", 1f);
                partsById[pn.GetValue("id") ?? name] = part;
                bool wantsWaterfall = false;
                foreach (ConfigNode en in pn.GetNodes("ENGINE"))
                {
                    AddEngine(part, pn.GetValue("id") ?? name, en);
                    wantsWaterfall |= Flag(en, "waterfall", false);
                }
                if (wantsWaterfall && waterfall != null)
                {
                    // the Waterfall stand-in's module, after the part's own modules
                    MethodInfo add = typeof(Part).GetMethod("AddModule").MakeGenericMethod(waterfall);
                    var fx = (PartModule)add.Invoke(part, null);
                    FieldInfo id = waterfall.GetField("engineID");
                    ModuleEngines first = part.FindModuleImplementing<ModuleEngines>();
                    if (id != null && first != null)
                        id.SetValue(fx, first.engineID);
                }
            }
        }

        void AddEngine(Part part, string partId, ConfigNode en)
        {
            ModuleEngines e = en.GetValue("module") == "ModuleEnginesFX" ? part.AddModule<ModuleEnginesFX>() : part.AddModule<ModuleEngines>();
            e.engineID = en.GetValue("engineID") ?? e.engineID;
            e.maxThrust = Num(en, "maxThrust", 100f);
            e.atmosphereCurve.Add(0f, Num(en, "ispVac", 300f));
            e.atmosphereCurve.Add(1f, Num(en, "ispAsl", 250f));
            foreach (ConfigNode pn in en.GetNodes("PROPELLANT"))
                e.propellants.Add(new Propellant(pn.GetValue("name"), Num(pn, "ratio", 1f)));
            ConfigNode[] nozzles = en.GetNodes("NOZZLE");
            bool smoke = Flag(en, "smoke", false);
            foreach (ConfigNode nn in nozzles)
            {
                var t = new GameObject(e.thrustVectorTransformName).transform;
                t.parent = part.transform;
                t.localPosition = Vec(nn, "position", Vector3.zero);
                t.localRotation = Quaternion.LookRotation(Vec(nn, "direction", Vector3.down));
                e.thrustTransforms.Add(t);
                e.thrustTransformMultipliers.Add(1f / nozzles.Length);
                if (smoke)
                {
                    var s = new GameObject("smokeTrail");
                    s.transform.parent = part.transform;
                    s.transform.position = t.position;
                    s.AddComponent<ParticleSystemRenderer>();
                }
            }
            var run = new EngineRun { engine = e, partId = partId, ignite = Num(en, "ignite", 0f), burnTime = Num(en, "burnTime", 1e9f) };
            run.throttle = Num(en, "throttle", 1f);
            if (en.HasNode("THROTTLE"))
            {
                run.throttleCurve = new FloatCurve();
                run.throttleCurve.Load(en.GetNode("THROTTLE"));
            }
            engines.Add(run);
        }

        static Type FindModuleType(string mod, string typeName)
        {
            foreach (AssemblyLoader.LoadedAssembly a in AssemblyLoader.loadedAssemblies)
                if (a.url.StartsWith(mod + "/", StringComparison.Ordinal))
                    foreach (Type t in a.assembly.GetTypes())
                        if (t.Name == typeName && typeof(PartModule).IsAssignableFrom(t))
                            return t;
            return null;
        }

        /// <summary>The vessel's origin at flight time t, from the ascent curve.</summary>
        Vector3d Position(float t)
        {
            // Each step places the vessel on the ascent curve, not by physics as in the game, so
            // thrust, mass and drag never change where it goes. Its velocity in Step is the
            // curve's slope over 0.05 s on each side, taken one-sided near launch.
            return Up * (flight.ascent.Evaluate(t) - body.groundAltitude);
        }

        /// <summary>One physics step: the vessel along the ascent, its engines, the debris, the camera.</summary>
        public void Step()
        {
            float t = Time.fixedTime - launchTime;
            if (vessel != null)
            {
                const float h = 0.05f;
                float speed = (flight.ascent.Evaluate(t + h) - flight.ascent.Evaluate(Mathf.Max(0f, t - h))) / (t + h - Mathf.Max(0f, t - h));
                vessel.SetPosition(Position(t));
                vessel.SetWorldVelocity(Up * speed);
            }
            foreach (EngineRun r in engines)
                RunEngine(r, t);
            foreach (Debris d in debris)
            {
                if (d.vessel == null || d.vessel.altitude <= body.groundAltitude)
                    continue;
                // Unlike debris in the game, this debris feels only constant gravity along -y,
                // with no drag or collisions. It stops being moved once its altitude reaches the
                // ground altitude.
                d.velocity = d.velocity - Up * (gravity * Time.fixedDeltaTime);
                d.vessel.SetPosition(d.vessel.GetWorldPos3D() + d.velocity * Time.fixedDeltaTime);
                d.vessel.SetWorldVelocity(d.velocity);
            }
            if (vessel != null && cam != null)
            {
                // beside the vessel and a little below it, looking at its centre of mass
                Vector3 target = vessel.CoM;
                cam.position = target + new Vector3(flight.cameraDistance * 0.95f, -flight.cameraDistance * 0.3f, 0f);
                cam.rotation = Quaternion.LookRotation(target - cam.position, Vector3.up);
            }
        }

        void RunEngine(EngineRun r, float t)
        {
            ModuleEngines e = r.engine;
            if (e == null)
                return;
            bool burning = !r.stopped && t >= r.ignite && t < r.ignite + r.burnTime;
            bool spent = !r.stopped && t >= r.ignite + r.burnTime;
            float throttle = (r.throttleCurve != null ? r.throttleCurve.Evaluate(t) : r.throttle) * mainThrottle;
            e.EngineIgnited = burning || spent;
            e.flameout = spent;
            e.requestedThrottle = burning ? throttle : 0f;
            e.currentThrottle = e.requestedThrottle;
            // Thrust here is max thrust scaled by throttle and thrust percentage, with no
            // propellant drawn and no link to Isp. realIsp is only read off the curve at the
            // pressure in atmospheres. The game's engines derive thrust from propellant flow and
            // Isp.
            e.finalThrust = e.maxThrust * e.currentThrottle * e.thrustPercentage / 100f;
            Vessel v = e.part != null ? e.part.vessel : null;
            e.realIsp = v != null ? e.atmosphereCurve.Evaluate((float)(v.staticPressurekPa / 101.325)) : 0f;
            if (spent && !r.burntOut)
            {
                r.burntOut = true;
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[HOST t={0:F1}s] part {1} {2}: engine {3} burnt out", t, r.partId, e.part.partInfo.name, e.engineID));
            }
        }

        public void SetThrottle(float throttle)
        {
            mainThrottle = Mathf.Clamp01(throttle);
        }

        /// <summary>The part with that id and what hangs on it leave the vessel as debris; their engines stop.</summary>
        public string Stage(string id)
        {
            // Parts leave by their flight-file id here, with no decoupler, and are pushed sideways
            // at 3 m/s. In the game, parts separate when a stage fires its decoupler modules.
            if (!partsById.TryGetValue(id, out Part part) || part == null || part.vessel != vessel)
                return "no part " + id + " on the vessel";
            var d = new Debris { vessel = Vessel.Create(vessel.vesselName + " Debris", body, part.transform.position) };
            d.vessel.vesselType = VesselType.Debris;
            // pushed off sideways, away from the vessel's axis
            Vector3 side = part.transform.position - vessel.transform.position;
            side.y = 0f;
            d.velocity = vessel.srf_velocity + (Vector3d)(side.normalized * 3f);
            if (part.parent != null)
                part.parent.children.Remove(part);
            part.parent = null;
            Move(part, d.vessel);
            debris.Add(d);
            if (vessel.parts.Count > 0)
                return "part " + id + " " + part.partInfo.name + " dropped off";
            // Nothing left: the vessel is gone and there is no active vessel.
            UnityEngine.Object.Destroy(vessel.gameObject);
            vessel = null;
            return "part " + id + " " + part.partInfo.name + " dropped off, the vessel is gone";
        }

        void Move(Part part, Vessel to)
        {
            part.vessel.parts.Remove(part);
            if (part.vessel.rootPart == part)
                part.vessel.rootPart = null;
            part.vessel = to;
            to.parts.Add(part);
            if (to.rootPart == null)
                to.rootPart = part;
            if (part.transform.parent != null && part.transform.parent.GetComponent<Vessel>() != null)
                part.transform.SetParent(to.transform, true);
            foreach (EngineRun r in engines)
                if (r.engine != null && r.engine.part == part)
                    r.stopped = true;
            foreach (Part child in part.children)
                Move(child, to);
        }
    }
}
