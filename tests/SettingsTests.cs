/*
 * Drives the game host twice on one mod folder. The first run switches the mod off and on, types
 * two values and saves. The second run checks that the saved value is loaded and that Reset
 * deletes tuning.cfg. The second run depends on the file the first left behind, so the two runs
 * must stay in this order.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    // The settings window in flight: the mod's switch, editing, saving and resetting the tuning.
    public class SettingsTests
    {
        /// <summary>
        /// The time is joined with the current culture's formatting, so 7.5f becomes 7,5 under a
        /// decimal-comma culture.
        /// </summary>
        static string Act(float time, string what) => "ACTION\n{\n    time = " + time + "\n    " + what + "\n}\n";

        static string Draw(string output, int second) => Regex.Match(output, @"\[DRAW t=" + second + @"s\] [^\n]*").Value;

        [Fact]
        public void WindowSwitchesTheModAndSavesOnlyChangedValuesForTheNextStart()
        {
            string mod = HostRun.NewGame();
            string file = Path.Combine(mod, "PluginData", "tuning.cfg");
            string output = HostRun.Run(mod, HostRun.Sample(10, "", Act(2, "app = RaymarchedPlumeTrails")
                + Act(3, "click = Mod enabled") + Act(5, "click = Mod enabled")
                + Act(7, "type = StartSize | 3.5") + Act(7.5f, "type = SpawnOffset | abc") + Act(8, "click = Save")));

            Assert.Contains("[WINDOW] Raymarched Plume Trails", output);
            // The draw at second 3 still shows the mod on. The click at t=3 shows as all zeros at
            // second 4, and the click at t=5 restores 1, 6 and 1 by second 6.
            Assert.Contains("trail 1, plumes 6, haze 1", Draw(output, 3));
            Assert.Contains("trail 0, plumes 0, haze 0", Draw(output, 4));
            Assert.Contains("trail 1, plumes 6, haze 1", Draw(output, 6));
            // The bad number is refused and the old value kept; the good one counts as changed.
            Assert.Contains("'abc' is not a number for SpawnOffset, kept 20", output);
            // The field keeps the refused text, with a refused label under it.
            Assert.Matches(@"label: SpawnOffset\n\s+field: abc\n\s+label: refused", output);
            Assert.Contains("label: 1 values differ from the defaults", output);
            string saved = File.ReadAllText(file);
            Assert.Contains("the values you changed in the settings window", saved);
            // Only the changed StartSize is written, beside ConfigVersion.
            Assert.Matches(@"\{\s*ConfigVersion = \d+\s*StartSize = 3.5\s*\}", saved);

            // The next start loads it; Reset removes it.
            output = HostRun.Run(mod, HostRun.Sample(4, "", Act(2, "app = RaymarchedPlumeTrails") + Act(3, "click = Reset to defaults")));
            Assert.Matches(@"label: StartSize\n\s+field: 3.5", output);
            Assert.Contains("tuning reset to defaults", output);
            Assert.False(File.Exists(file));
        }
    }
}
