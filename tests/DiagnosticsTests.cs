/*
 * Runs the game host through HostRun with scripted actions that open the RaymarchedPlumeTrails app
 * and click its buttons. It then checks the host's log lines and the files written under the mod's
 * PluginData folder. Each test takes its own folder from HostRun.NewGame, and Single() then
 * expects exactly one matching file in it. Act builds one ACTION node per step, and a run's steps
 * are concatenated into one script. Draw picks out the log line of one second, so a test can
 * compare what was drawn before and after a click.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    // The diagnostics started from the settings window: trail dump, light measurement, EVE overlay and dump.
    public class DiagnosticsTests
    {
        /// <summary>
        /// Builds one ACTION node of the host's script: a time and one key = value line. For
        /// example, Act(3, "click = Dump trail") gives time = 3 and that click.
        /// </summary>
        static string Act(float time, string what) => "ACTION\n{\n    time = " + time + "\n    " + what + "\n}\n";

        /// <summary>
        /// Opens the app at t=2, ahead of every test's first click at t=3.
        /// </summary>
        static string Open => Act(2, "app = RaymarchedPlumeTrails");

        /// <summary>
        /// Returns the [DRAW t=Ns] line of one second, up to its newline. When that second logged
        /// no such line, Value is empty, so Contains fails and DoesNotContain passes.
        /// </summary>
        static string Draw(string output, int second) => Regex.Match(output, @"\[DRAW t=" + second + @"s\] [^\n]*").Value;

        [Fact]
        public void DumpTrailWritesTheNextTrailFrame()
        {
            string mod = HostRun.NewGame();
            string output = HostRun.Run(mod, HostRun.Sample(4, "", Open + Act(3, "click = Dump trail")));
            Assert.Contains("[SCREEN] Plume Trails: trail dump written", output);
            // Single() fails unless exactly one dump was written, and the PNG must share the CSV's
            // name.
            string csv = Directory.GetFiles(Path.Combine(mod, "PluginData"), "trail_dump_*.csv").Single();
            Assert.Matches(@"trail_dump_\d{6}\.csv$", csv);
            Assert.True(File.Exists(Path.ChangeExtension(csv, ".png")));
            string[] kinds = File.ReadAllLines(csv).Select(l => l.Split(',')[0]).Distinct().ToArray();
            // Distinct keeps first-seen order, so the rows must also first appear in this order:
            // header, camera, seg, node, event.
            Assert.Equal(new[] { "header", "camera", "seg", "node", "event" }, kinds);
        }

        [Fact]
        public void MeasureLightWritesCsvScreenshotAndVolumeWithEve()
        {
            string mod = HostRun.NewGame();
            // The "EVE" argument is what separates this run from the next test's, which expects
            // EVE's light volume to be missing.
            string output = HostRun.Run(mod, HostRun.Sample(5, "EVE", Open + Act(3, "click = Measure light")));
            Assert.Contains("[SCREEN] Plume Trails: light measurement: saved", output);
            string dir = Path.Combine(mod, "PluginData", "light_probe");
            string csv = Directory.GetFiles(dir, "light_*.csv").Single();
            Assert.Matches(@"light_\d{4}_\d{6}\.csv$", csv);
            string stem = Path.ChangeExtension(csv, null);
            Assert.True(File.Exists(stem + ".png"));
            // 32 × 32 × 16 texels of one half-float channel at 2 bytes each gives 16384 bytes.
            Assert.Equal(32 * 32 * 16 * 2, new FileInfo(stem + "_volume_32x32x16_RHalf.raw").Length);
            string text = File.ReadAllText(csv);
            Assert.Contains("meta,eveShellAltitudes,base,2000,top,6000", text);
            Assert.Contains("point,column,20000,", text);
            Assert.Contains("columns,grid,", text);
        }

        [Fact]
        public void MeasureLightSaysWhyWithoutEveOrVessel()
        {
            string mod = HostRun.NewGame();
            // Measures at t=3 without EVE, stages at t=4, then measures again at t=5. Each attempt
            // must log its own reason.
            string output = HostRun.Run(mod, HostRun.Sample(6, "", Open + Act(3, "click = Measure light")
                + Act(4, "stage = 1") + Act(5, "click = Measure light")));
            Assert.Contains("light measurement: EVE's light volume is not there", output);
            Assert.Contains("the vessel is gone", output);
            Assert.Contains("light measurement: not available (no vessel", output);
            // Neither failed attempt may create the output folder.
            Assert.False(Directory.Exists(Path.Combine(mod, "PluginData", "light_probe")));
        }

        [Fact]
        public void EveOverlayFollowsItsSettingAndEveDumpWritesItsFiles()
        {
            string mod = HostRun.NewGame();
            string output = HostRun.Run(mod, HostRun.Sample(10, "EVE", Open + Act(3, "click = EveCalibOverlay")
                + Act(5, "click = EveCalibOverlay") + Act(7, "click = EVE dump")));
            // The overlay must be in the draw of second 4 but not of second 3, so the click at t=3
            // first shows a second later. The second click at t=5 has removed it by second 6.
            const string overlay = "Camera 00 AfterEverything: PlumeTrails EVE cloud shadow calibration DrawMesh pass 2";
            Assert.DoesNotContain(overlay, Draw(output, 3));
            Assert.Contains(overlay, Draw(output, 4));
            Assert.DoesNotContain(overlay, Draw(output, 6));
            Assert.Contains("label: dump: reading 32x32x16 RHalf...", output);
            Assert.Contains("label: dump: done (16 layers)", output);
            string dir = Path.Combine(mod, "PluginData", "eve_dump");
            Assert.True(File.Exists(Path.Combine(dir, "shot.png")));
            Assert.Contains("directLightVolume EVE directLightVolume", File.ReadAllText(Path.Combine(dir, "info.txt")));
            // The same 16384 bytes as the light measurement's volume; 16 layers is its depth.
            Assert.Equal(32 * 32 * 16 * 2, new FileInfo(Path.Combine(dir, "volume_32x32x16_RHalf.raw")).Length);
        }
    }
}
