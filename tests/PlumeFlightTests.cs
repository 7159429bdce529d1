using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using RaymarchedPlumeTrails;
using Xunit;

namespace Tests
{
    // Plumes, engine overrides, heat haze and the sun's tint, through the host.
    public class PlumeFlightTests
    {
        /// <summary>The values of prop in the host's [SHOW t=..s] lines of that second, one array per draw (0 for a zero vector).</summary>
        static float[][] Show(string output, int second, string prop) =>
            Regex.Matches(output, @"\[SHOW t=" + second + @"s\] [^\n]*?" + prop + @"=\(?([-\d. ]*)")
                .Select(m => m.Groups[1].Value.Trim().Split(' ').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray()).ToArray();

        static float[] Core(PropellantKind kind, float air)
        {
            PlumeSpectrum.Palette(kind, Math.Round(air * 10) / 10, out float[] core, out _, out _, out _);
            return core;
        }

        [Fact]
        public void PlumesFollowTheNearestNozzlesThePhysicsAndTheGround()
        {
            // Only three plumes: the booster on the camera's side and the two core nozzles next to it.
            string flight = HostRun.Sample(11, "Waterfall", "show = _PlumeA, _PlumeF, _PlumeCoreCol, _PlumeH, _PlumeJ, PlumeTrails.Plume\n"
                + "ACTION\n{\n time = 0.2\n app = RaymarchedPlumeTrails\n}\nACTION\n{\n time = 0.4\n type = PlumeMaxEngines | 3\n}\n")
                .Replace("burnTime = 40", "burnTime = 5");
            string output = HostRun.Run(HostRun.NewGame(), flight);
            Assert.Contains("[DRAW t=2s] trail 1, plumes 3,", output);
            float[][] kinds = Show(output, 3, "_PlumeJ"), air = Show(output, 3, "_PlumeF"), core = Show(output, 3, "_PlumeCoreCol");
            Assert.Equal(new[] { 0.55f, 0f, 0f }, kinds.Select(j => j[0]).OrderByDescending(x => x));
            // The solid booster (no Waterfall flame) has the spectrum's colours at its air fraction.
            int solid = Array.FindIndex(kinds, j => j[0] > 0.5f);
            float[] want = Core(PropellantKind.Solid, air[solid][1]);
            for (int i = 0; i < 3; i++)
                Assert.Equal(want[i], core[solid][i], 2);
            // The pad under the nozzles deflects them; higher up it is out of reach.
            Assert.All(Show(output, 3, "_PlumeH"), h => Assert.InRange(h[0], 0.5f, 30f));
            Assert.Contains("[SHOW t=9s] DrawRenderer PlumeTrails.Plume _PlumeA", output);
            Assert.DoesNotContain("_PlumeH=(", output.Substring(output.IndexOf("[DRAW t=9s]")));
            // The core from its Isp curve and thrust, at the vessel's pressure.
            double p0 = double.Parse(Regex.Match(output, @"\[FLIGHT t=10s\].*pressure ([\d.]+) kPa").Groups[1].Value, CultureInfo.InvariantCulture);
            var spec = new EngineSpec { kind = PropellantKind.Kerolox, thrust = 250000, mdot = 250000 / (310 * 9.80665), throttle = 1, ispVac = 310, ispSL = 280 };
            PlumeState st = PlumePhysics.Compute(spec, p0 * 1000);
            float[] a = Show(output, 10, "_PlumeA")[0], f = Show(output, 10, "_PlumeF")[0];
            Assert.Equal(st.De, a[0], 2);
            Assert.Equal(Math.Min(st.PR, 60), f[2], 2);
            // The booster stops at 6 s: its plume hides at once (the next core nozzle takes its place) and is destroyed 4 s later.
            Assert.Equal(new[] { 0f, 0f, 0f }, Show(output, 7, "_PlumeJ").Select(j => j[0]));
            Assert.Contains("[SHOW t=9s] PlumeTrails.Plume objects 4", output);
            Assert.Contains("[SHOW t=11s] PlumeTrails.Plume objects 3", output);
        }

        [Fact]
        public void RptEngineConfigsOverrideTheClassificationPerPart()
        {
            string mod = HostRun.NewGame();
            string cfg = Path.Combine(Path.GetDirectoryName(mod), "RPTTest", "engines.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(cfg));
            File.WriteAllText(cfg, "RPT_ENGINE\n{\n part = solidBooster\n plume = Hydrolox\n nozzle = aerospike\n exitDiameter = 2\n}\n"
                + "RPT_ENGINE\n{\n part = coreStage\n plume = Plasma\n nozzle = Funnel\n}\n");
            string output = HostRun.Run(mod, HostRun.Sample(3, "", "show = _PlumeF, _PlumeCoreCol, _PlumeJ\n"));
            Assert.Contains("[PlumeTrails] engine plume overrides: 2 part(s)", output);
            Assert.Contains("[WRN] [PlumeTrails] RPT_ENGINE: unknown plume 'Plasma'", output);
            Assert.Contains("[WRN] [PlumeTrails] RPT_ENGINE: unknown nozzle 'Funnel'", output);
            Assert.Matches(@"plume nozzle of solidBooster: Isp 220/195 s \(vac/SL\) -> exit 2\.00 m.*Aerospike", output);
            Assert.Matches(@"plume nozzle of coreStage: Isp 310/280 s .*Bell", output);
            // The boosters draw as hydrolox, the core stays kerolox (its colours from the spectrum too, without Waterfall).
            float[][] kinds = Show(output, 2, "_PlumeJ"), air = Show(output, 2, "_PlumeF"), core = Show(output, 2, "_PlumeCoreCol");
            Assert.Equal(6, kinds.Length);
            for (int i = 0; i < 6; i++)
            {
                bool hydrolox = kinds[i][0] > 0.1f;
                Assert.Equal(hydrolox ? 0.12f : 0f, kinds[i][0], 3);
                float[] want = Core(hydrolox ? PropellantKind.Hydrolox : PropellantKind.Kerolox, air[i][1]);
                Assert.Equal(want[1], core[i][1], 2);
            }
            Assert.Equal(2, kinds.Count(j => j[0] > 0.1f));
        }

        [Fact]
        public void HeatHazeDrawsTheStrongestEightSourcesWhileEnginesBurn()
        {
            // Nine engines 5 m apart (each its own group): eight at full throttle, one at 0.3.
            string parts = "PART\n{\n name = hub\n id = 1\n position = 0, 0, 0\n}\n";
            for (int k = 0; k < 9; k++)
                parts += "PART\n{\n name = pod\n id = " + (k + 2) + "\n parent = 1\n position = " + (k * 5 - 20) + ", -2, 0\n"
                    + "ENGINE\n{\n module = ModuleEngines\n engineID = e\n maxThrust = 100\n ispVac = 300\n ispAsl = 270\n ignite = 0.5\n burnTime = 3.4\n"
                    + " throttle = " + (k == 4 ? "0.3" : "1") + "\n PROPELLANT\n {\n name = LiquidFuel\n ratio = 1\n }\n PROPELLANT\n {\n name = Oxidizer\n ratio = 1\n }\n"
                    + " NOZZLE\n {\n position = 0, -1, 0\n direction = 0, -1, 0\n }\n}\n}\n";
            string sample = HostRun.Sample(5, "", "show = _HazeCount, _HazeC\n");
            int from = sample.IndexOf("\nVESSEL"), to = sample.IndexOf("\nASCENT");
            string output = HostRun.Run(HostRun.NewGame(), sample.Substring(0, from) + "\nVESSEL\n{\n name = Row\n" + parts + "}\n" + sample.Substring(to));
            Assert.Matches(@"\[DRAW t=2s\] trail \d, plumes 8, haze 1,", output);
            Match haze = Regex.Match(output, @"\[SHOW t=2s\] DrawMesh RaymarchedPlumeTrails haze quad _HazeCount=([\d.]+) _HazeC=(.*)");
            Assert.Equal("8.000", haze.Groups[1].Value);
            // All eight drawn are the full-throttle ones.
            float[] strengths = haze.Groups[2].Value.Split(") (").Select(v => float.Parse(v.Trim('(', ')').Split(' ')[0], CultureInfo.InvariantCulture)).ToArray();
            Assert.True(strengths.Min() > 0.5f * strengths.Max(), haze.Value);
            // Nothing from the moment the engines are out (3.9 s).
            Assert.Matches(@"\[DRAW t=4s\] trail \d, plumes \d, haze 0,", output);
            Assert.Matches(@"\[DRAW t=5s\] trail \d, plumes 0, haze 0,", output);
            Assert.DoesNotContain("[SHOW t=5s] DrawMesh RaymarchedPlumeTrails haze", output);
        }

        [Fact]
        public void TheLowSunReddensTheTrailsSunlitColour()
        {
            float[] Sun(int elevation)
            {
                string flight = HostRun.Sample(3, "", "show = _TrSunRaw\n");
                string output = HostRun.Run(HostRun.NewGame(), Regex.Replace(flight, @"(?m)^sunElevation = .*$", "sunElevation = " + elevation), false);
                return Show(output, 3, "_TrSunRaw").Last();
            }
            float[] high = Sun(60), low = Sun(3);
            // The longer path through the air takes more green and much more blue; red is the tint's reference.
            Assert.Equal(high[0], low[0], 3);
            Assert.True(low[1] < 0.8f * high[1] && low[2] < 0.5f * high[2], string.Join(" ", low) + " vs " + string.Join(" ", high));
        }

        [Fact]
        public void WithTrailOnlySolidOnlyTheBoostersEmitATrail()
        {
            string mod = HostRun.NewGame();
            string output = HostRun.Run(mod, HostRun.Sample(7, "", "ACTION\n{\n time = 0.2\n app = RaymarchedPlumeTrails\n}\n"
                + "ACTION\n{\n time = 0.4\n click = TrailOnlySolid\n}\nACTION\n{\n time = 6\n click = Dump trail\n}\n"));
            Assert.Contains("emit: 6 firing nozzles (2 solid), 1 groups, 1 emitting, trails pushed 2, skipped by engine type 4 (trail only from solids: True)", output);
            string dump = File.ReadAllText(Directory.GetFiles(Path.Combine(mod, "PluginData"), "trail_dump_*.csv").Single());
            Assert.Equal(2, Regex.Matches(dump, @"(?m)^event,[\d.]+,new chain,\d+,emitter \d+,Nozzle$").Count);
        }
    }
}
