using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using RaymarchedPlumeTrails;
using UnityEngine;
using Xunit;

namespace Tests
{
    // With the Waterfall mod its flames size, colour and light the plumes and the trail; without it nothing of that runs.
    public class WaterfallTests
    {
        // Settings open, a short jet (so only the flame can push the release out), engine lights off and on, the mod off and on,
        // a trail dump, plumes off and on, engines off.
        const string Actions = @"
ACTION { time = 0.5
 app = RaymarchedPlumeTrails }
ACTION { time = 0.6
 type = SpawnOffset | 2 }
ACTION { time = 2.1
 click = EngineLights }
ACTION { time = 3.1
 click = EngineLights }
ACTION { time = 5.1
 click = Mod enabled }
ACTION { time = 6.1
 click = Mod enabled }
ACTION { time = 8
 click = Dump trail }
ACTION { time = 9
 click = PhysicalPlumes }
ACTION { time = 10.1
 click = PhysicalPlumes }
ACTION { time = 11.5
 throttle = 0 }";

        static string Line(string output, string head) => output.Split('\n').First(l => l.StartsWith(head)).Trim();

        /// <summary>The longest trail head in the trail dump: from the nozzle end to where the trail is released.</summary>
        static float HeadLength(string mod)
        {
            string dump = Directory.GetFiles(Path.Combine(mod, "PluginData"), "trail_dump_*.csv").Single();
            var start = new Dictionary<string, Vector3>();
            float longest = 0f;
            foreach (string[] f in File.ReadLines(dump).Select(l => l.Split(',')).Where(f => f[0] == "seg" && f[1] == "root"))
            {
                Func<int, Vector3> at = i => new Vector3(float.Parse(f[i]), float.Parse(f[i + 1]), float.Parse(f[i + 2]));
                if (!start.ContainsKey(f[2])) start[f[2]] = at(6);
                longest = Math.Max(longest, Vector3.Distance(start[f[2]], at(10)));
            }
            return longest;
        }

        [Fact]
        public void FlamesSizeColourAndLightThePlumesAndTrailOnlyWithWaterfall()
        {
            string mod = HostRun.NewGame();
            string output = HostRun.Run(mod, HostRun.Sample(13, "Waterfall", Actions));
            Assert.DoesNotContain("[ERR]", output);
            // Drawn: the core's four flames hidden, Waterfall's lights taken over by the engine light in their colour,
            // the core plume the measured 12 m flame (the module's four flames wide) in Waterfall's tints.
            string firing = Line(output, "[WATERFALL t=5s]");
            Assert.Contains("flames shown 0/4, lights on 0/4, engine light (1.00 0.60 0.30)", firing);
            Assert.Contains("plume 12.0x4.9 m core (1.00 0.55 0.20) rim (0.83 0.33 1.00)", firing);
            // Engine lights off, or the mod off: Waterfall's lights (and flames) are given back; on again: taken over again.
            Assert.StartsWith("[WATERFALL t=3s] flames shown 0/4, lights on 4/4", Line(output, "[WATERFALL t=3s]"));
            Assert.StartsWith("[WATERFALL t=4s] flames shown 0/4, lights on 0/4, engine light", Line(output, "[WATERFALL t=4s]"));
            Assert.StartsWith("[WATERFALL t=6s] flames shown 4/4, lights on 4/4", Line(output, "[WATERFALL t=6s]"));
            Assert.StartsWith("[WATERFALL t=7s] flames shown 0/4, lights on 0/4, engine light", Line(output, "[WATERFALL t=7s]"));
            // Plumes switched off: every flame shows at once; on again: hidden again.
            Assert.Contains("plumes 0,", Line(output, "[DRAW t=10s]"));
            Assert.StartsWith("[WATERFALL t=10s] flames shown 4/4", Line(output, "[WATERFALL t=10s]"));
            Assert.StartsWith("[WATERFALL t=11s] flames shown 0/4", Line(output, "[WATERFALL t=11s]"));
            // Engines off at 11.5 s: still hidden half a second later, shown again after the 1.2 s lapse.
            Assert.Contains("plumes 0,", Line(output, "[DRAW t=12s]"));
            Assert.StartsWith("[WATERFALL t=12s] flames shown 0/4", Line(output, "[WATERFALL t=12s]"));
            Assert.StartsWith("[WATERFALL t=13s] flames shown 4/4", Line(output, "[WATERFALL t=13s]"));
            // The trail is released past the 12 m flame (handoff 1.1).
            Assert.True(HeadLength(mod) > 12f, "head " + HeadLength(mod));

            mod = HostRun.NewGame();
            output = HostRun.Run(mod, HostRun.Sample(13, "", Actions));
            Assert.DoesNotContain("[ERR]", output);
            Assert.DoesNotContain("[WATERFALL", output);
            Assert.DoesNotContain("Waterfall found", output);
            Assert.Contains("[DRAW t=5s] trail 1, plumes 6,", output);
            Assert.True(HeadLength(mod) < 5f, "head " + HeadLength(mod));
        }

        [Fact]
        public void HazeNarrowsGraduallyWhenTheFlameIsNoLongerMeasured()
        {
            // Integration off at 2.8 s: the measured flame width goes to 0, the haze's far radius (_HazeC.y)
            // follows the smoothed width down, 0.2 s later still above the floor that it reaches at 4 s.
            string output = HostRun.Run(HostRun.NewGame(), HostRun.Sample(4, "Waterfall", @"show = _HazeC
ACTION { time = 0.5
 app = RaymarchedPlumeTrails }
ACTION { time = 2.8
 click = WaterfallIntegration }"));
            Func<string, float> r1 = head => float.Parse(Line(output, head).Split("_HazeC=(")[1].Split(' ')[1]);
            Assert.True(r1("[SHOW t=3s]") > r1("[SHOW t=4s]") + 0.1f, Line(output, "[SHOW t=3s]"));
        }

        // The bridge on the Waterfall stand-in, loaded as the game would (the bridge looks once: it is told to look again).
        static void WithWaterfall(Action<Part, Func<string, PartModule>> body)
        {
            FieldInfo resolved = typeof(WaterfallBridge).GetField("resolved", BindingFlags.NonPublic | BindingFlags.Static);
            AssemblyLoader.LoadPluginDir(Path.Combine(HostRun.Repo, "stubs", "GameDataExtra", "Waterfall"));
            resolved.SetValue(null, false);
            try
            {
                Type fx = AssemblyLoader.loadedAssemblies.Last().assembly.GetType("Waterfall.ModuleWaterfallFX");
                Part part = Part.Create(Vessel.Create("wf", null, new Vector3d(0, 0, 0)), new AvailablePart("e", "e"), null);
                body(part, id =>
                {
                    var module = (PartModule)typeof(Part).GetMethod("AddModule").MakeGenericMethod(fx).Invoke(part, null);
                    fx.GetField("engineID").SetValue(module, id);
                    return module;
                });
            }
            finally
            {
                AssemblyLoader.loadedAssemblies.RemoveAll(a => a.name == "Waterfall");
                resolved.SetValue(null, false);
            }
        }

        // A new effect of the module: its lights, and its flame renderers.
        static IList Effect(PartModule module, out IList renderers)
        {
            object effect = Activator.CreateInstance(module.GetType().Assembly.GetType("Waterfall.WaterfallEffect"));
            ((IList)module.GetType().GetField("allFX").GetValue(module)).Add(effect);
            renderers = (IList)effect.GetType().GetField("effectRenderers").GetValue(effect);
            return (IList)effect.GetType().GetField("effectLights").GetValue(effect);
        }

        // A flame from the origin down to length, 2 m wide.
        static MeshRenderer Flame(IList renderers, float length, bool enabled)
        {
            var go = new GameObject("flame");
            (go.transform.position, go.transform.localScale) = (new Vector3(0f, -length / 2f, 0f), new Vector3(2f, length, 2f));
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, Vector3.one) };
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            (r.material, r.enabled) = (new Material((Shader)null), enabled);
            renderers.Add(r);
            return r;
        }

        static Light Lamp(IList lights, Color colour, float intensity, float range, bool enabled)
        {
            Light l = new GameObject("light").AddComponent<Light>();
            (l.color, l.intensity, l.range, l.enabled) = (colour, intensity, range, enabled);
            lights.Add(l);
            return l;
        }

        [Fact]
        public void BridgeFindsMeasuresAndReadsTheEnginesFlame()
        {
            WithWaterfall((part, addFx) =>
            {
                PartModule other = addFx("other"), main = addFx("main");
                ModuleEngines engine = part.AddModule<ModuleEngines>();
                engine.engineID = "main";
                Assert.Same(main, WaterfallBridge.FindModule(part, engine));
                engine.engineID = "none";
                Assert.Same(other, WaterfallBridge.FindModule(part, engine));

                Effect(main, out IList renderers);
                MeshRenderer flame = Flame(renderers, 10f, true);
                // A flame Waterfall switched off itself counts for nothing.
                Flame(renderers, 50f, false).material.SetColor("_StartTint", Color.green);
                Assert.True(WaterfallBridge.Measure(main, Vector3.zero, Vector3.down * 3f, out float length, out float width));
                Assert.Equal(10f, length, 3);
                Assert.Equal(2f * Mathf.Sqrt(2f), width, 3);
                Assert.False(WaterfallBridge.Measure(other, Vector3.zero, Vector3.down, out _, out _));
                // Canted 22 degrees, measured along its own axis: as long and as wide as straight.
                Quaternion cant = Quaternion.AngleAxis(22f, Vector3.forward);
                (flame.transform.rotation, flame.transform.position) = (cant, cant * new Vector3(0f, -5f, 0f));
                Assert.True(WaterfallBridge.Measure(main, Vector3.zero, cant * Vector3.down, out length, out width));
                Assert.Equal(10f, length, 3);
                Assert.Equal(2f * Mathf.Sqrt(2f), width, 3);

                Assert.False(WaterfallBridge.ReadLook(main).valid);
                flame.material.SetColor("_StartTint", new Color(1f, 0.5f, 0f, 1f));
                WaterfallBridge.FlameLook look = WaterfallBridge.ReadLook(main);
                Assert.True(look.valid && look.start == look.end);
                flame.material.SetColor("_EndTint", Color.blue);
                Assert.Equal(Color.blue, WaterfallBridge.ReadLook(main).end);
            });
        }

        [Fact]
        public void BridgeGivesBackOnlyWhatItHidOrSwitchedOff()
        {
            WithWaterfall((part, addFx) =>
            {
                PartModule fx = addFx("");
                IList lights = Effect(fx, out IList renderers);
                MeshRenderer shown = Flame(renderers, 5f, true), off = Flame(renderers, 5f, false);
                WaterfallBridge.SetFlameVisible(fx, false);
                Assert.False(shown.enabled);
                WaterfallBridge.SetFlameVisible(fx, true);
                Assert.True(shown.enabled && !off.enabled);

                Light red = Lamp(lights, Color.red, 3f, 10f, true), blue = Lamp(lights, Color.blue, 1f, 30f, true);
                Light dark = Lamp(lights, Color.green, 5f, 90f, false);
                for (int i = 0; i < 2; i++)
                {
                    // Taken over: switched off, and still read the second time.
                    Assert.True(WaterfallBridge.ReadLight(part, true, out Color colour, out float intensity, out float range));
                    Assert.Equal((0.75f, 0f, 0.25f, 4f, 30f), (colour.r, colour.g, colour.b, intensity, range));
                    Assert.False(red.enabled || blue.enabled);
                }
                WaterfallBridge.RestoreLights();
                Assert.True(red.enabled && blue.enabled && !dark.enabled);
            });
        }
    }
}
