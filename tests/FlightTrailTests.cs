using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using RaymarchedPlumeTrails;
using Xunit;

namespace Tests
{
    // The flight jobs through the host: the launch trail, its merged nozzles, tail-off, stock smoke, lights, shadow maps.
    public class FlightTrailTests
    {
        /// <summary>
        /// The sample with boosters that burn out at 5 s: the first burns kerolox (its nozzle just stops), the second
        /// is a solid that tails off; a short trail life and a low end altitude (0.3 km) from tuning.cfg.
        /// </summary>
        static readonly Lazy<(string output, string[] dump)> Main = new Lazy<(string, string[])>(() =>
        {
            string mod = Game("NewTrailLife = 10\nNewTrailEndAltitude = 0.3\nNewTrailFadeLength = 0.05\n");
            string f = HostRun.Sample(16, "", Actions(15f, "app = RaymarchedPlumeTrails", "click = Dump trail"))
                .Replace("burnTime = 40", "burnTime = 4");
            var first = new Regex("solidBooster(?<rest>(.|\n)*?)name = SolidFuel");
            f = first.Replace(f, "liquidBooster${rest}name = LiquidFuel\n}\nPROPELLANT\n{\nname = Oxidizer", 1);
            string output = HostRun.Run(mod, f);
            string csv = Directory.GetFiles(Path.Combine(mod, "PluginData"), "trail_dump_*.csv").Single();
            return (output, File.ReadAllLines(csv));
        });

        /// <summary>A new game folder whose PluginData/tuning.cfg holds these values; returns the mod folder.</summary>
        static string Game(string tuning)
        {
            string mod = HostRun.NewGame();
            Directory.CreateDirectory(Path.Combine(mod, "PluginData"));
            File.WriteAllText(Path.Combine(mod, "PluginData", "tuning.cfg"),
                "PLUME_TUNING\n{\nConfigVersion = " + SmokeTuningConfig.Layout + "\n" + tuning + "}\n");
            return mod;
        }

        static string Actions(float time, params string[] what) =>
            string.Concat(what.Select((a, i) => "ACTION\n{\ntime = " + (time + 0.5f * i).ToString(CultureInfo.InvariantCulture) + "\n" + a + "\n}\n"));

        static string Draw(string output, int second) => output.Split('\n').Single(l => l.StartsWith("[DRAW t=" + second + "s]"));

        static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>The dump's events: time, what, chain, emitter, phase or why.</summary>
        static string[][] Events => Main.Value.dump.Where(l => l.StartsWith("event,")).Select(l => l.Split(',')).ToArray();

        static string[] Event(string what, string detail) => Events.First(e => e[2] == what && e[5] == detail);

        static string[][] Rows(string start) => Main.Value.dump.Where(l => l.StartsWith(start)).Select(l => l.Split(',')).ToArray();

        [Fact]
        public void LaunchTrailIsDrawnFadesWithAgeAndEndsAboveTheEndAltitude()
        {
            string o = Main.Value.output;
            Assert.Contains("trail 0, plumes 6", Draw(o, 1));
            Assert.Contains("trail 1, plumes 6", Draw(o, 2));
            // Kerolox nodes live 10 * 0.6 = 6 s, fully visible to 55 % of that, then fade.
            var kerolox = Rows("seg,body,").Where(s => s[3] == "Nozzle" || s[3] == "Group").ToArray();
            Assert.All(kerolox, s => Assert.True(Num(s[4]) <= 6.05f, s[4]));
            Assert.All(kerolox.Where(s => Num(s[4]) < 3.2f), s => Assert.Equal("1.000", s[14]));
            Assert.All(kerolox.Where(s => Num(s[4]) > 3.5f), s => Assert.True(Num(s[14]) < 1f));
            Assert.Contains(kerolox, s => Num(s[4]) > 3.5f);
            // Past 0.3 km the core's chains end; the trail stays drawn until its nodes expire.
            Assert.Equal(5, Events.Count(e => e[2] == "end chain" && e[5] == "above the end altitude"));
            Assert.Contains("trail 1", Draw(o, 16));
        }

        [Fact]
        public void ClusteredNozzlesShareAGroupChainAndAStoppedNozzleEndsItsChain()
        {
            // Core (4), kerolox booster and solid booster nozzles: six Nozzle chains and one Group chain.
            Assert.Equal(6, Events.Count(e => e[2] == "new chain" && e[5] == "Nozzle"));
            string[] group = Event("new chain", "Group");
            string[] changed = Event("end chain", "the group of nozzles changed");
            Assert.Equal(group[3], changed[3]);
            // At burnout the group is formed again from the four core nozzles, and the kerolox nozzle's chain ends.
            Assert.Equal(2, Events.Count(e => e[2] == "new chain" && e[5] == "Group"));
            string[] stopped = Event("end chain", "not pushed for 0.3 s");
            Assert.InRange(Num(stopped[1]) - Num(changed[1]), 0.2f, 0.5f);
        }

        [Fact]
        public void SolidBoosterTailOffThinsAndShrinksForTheTailSecondsThenEnds()
        {
            Assert.Contains("[LOG] [PlumeTrails] SRB burnout: tail-off smoke for 6 s on Sample Rocket", Main.Value.output);
            string[] end = Event("end chain", "tail-off over");
            Assert.InRange(Num(end[1]) - Num(Event("end chain", "the group of nozzles changed")[1]), 5.9f, 6.3f);
            // Its chain went on as Independent after burnout: younger nodes start smaller and its segments thin out.
            var nodes = Rows("node," + end[3] + ",Independent").OrderByDescending(n => Num(n[3])).ToArray();
            Assert.True(nodes.Length > 10);
            Assert.True(Num(nodes.Last()[5]) < 0.75f * Num(nodes.First()[5]));
            var segs = Rows("seg,body," + end[3] + ",Independent").OrderByDescending(s => Num(s[5])).ToArray();
            Assert.True(Num(segs.Last()[16]) < 0.1f * Num(segs.First()[16]));
        }

        [Fact]
        public void StockSmokeIsHiddenWhileTheTrailReplacesIt()
        {
            string o = Main.Value.output;
            Assert.Contains("stock smoke on 2/2", Draw(o, 1));
            Assert.Contains("stock smoke on 0/2", Draw(o, 5));
            // The kerolox booster's smoke comes back when it stops, the solid's after its tail-off (11 s).
            Assert.Contains("stock smoke on 1/2", Draw(o, 6));
            Assert.Contains("stock smoke on 2/2", Draw(o, 12));
        }

        /// <summary>Sun below the horizon, engine lights off; the flight goes back to the pad (a scene change) at 5 s.</summary>
        static readonly Lazy<string> Off = new Lazy<string>(() =>
            HostRun.Run(Game("EngineLights = False\n"),
                HostRun.Sample(9, "", Actions(5, "scene = FLIGHT")).Replace("sunElevation = 40", "sunElevation = -20")));

        [Fact]
        public void EngineLightsFeedTheTrailLampsAndAreOffWhenSwitchedOff()
        {
            for (int t = 2; t <= 14; t++)
            {
                var m = Regex.Match(Draw(Main.Value.output, t), @"lights (\d+), trail lamps (\d+)");
                Assert.True(int.Parse(m.Groups[1].Value) > 0, Draw(Main.Value.output, t));
                Assert.Equal(m.Groups[1].Value, m.Groups[2].Value);
            }
            Assert.Contains("trail 1, plumes 6, haze 1, shadowmaps 0, lights 0, trail lamps 0,", Draw(Off.Value, 3));
        }

        [Fact]
        public void ShadowMapsHaveThreeCascadesWhenTheSunIsUpAndTheShaderHasTheMapPass()
        {
            Assert.Contains("[LOG] [PlumeTrails] shadow maps: 3 cascades of 256x256", Main.Value.output);
            Assert.Contains("shadowmaps 3", Draw(Main.Value.output, 3));
            Assert.DoesNotContain("shadow maps:", Off.Value);
            // A trail shader without the map pass (3 passes): off, said once.
            string mod = HostRun.NewGame();
            string bundle = Path.Combine(mod, "Shaders", "plumetrails.bundle");
            File.WriteAllText(bundle, File.ReadAllText(bundle).Replace("RaymarchedPlumeTrails/Trail 5", "RaymarchedPlumeTrails/Trail 3"));
            string o = HostRun.Run(mod, HostRun.Sample(3, ""));
            Assert.Single(Regex.Matches(o, "the trail shader has no shadow map pass"));
            Assert.Contains("trail 1, plumes 6, haze 1, shadowmaps 0", Draw(o, 3));
        }

        [Fact]
        public void SceneChangeClearsTheTrail()
        {
            string o = Off.Value;
            Assert.Contains("[ACTION t=5.00s] scene FLIGHT", o);
            // Back on the pad the old trail is gone until the engines light again 1 s later.
            Assert.Contains("trail 1", Draw(o, 4));
            Assert.Contains("trail 0, plumes 0", Draw(o, 5));
            Assert.Contains("trail 1, plumes 6", Draw(o, 7));
        }
    }
}
