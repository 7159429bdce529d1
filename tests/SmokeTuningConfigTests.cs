/*
 * Tests SmokeTuningConfig's load, save and reset against the static SmokeTuning values, using the
 * real file at SmokeTuningConfig.FilePath. The tunables and the captured defaults are static and
 * shared, so every case runs inside Clean. Clean triggers the default capture first and afterwards
 * resets the tunables and deletes both the settings file and tuning-pre1.cfg. The defaults these
 * cases expect are StartSize 2, PlumeSteps 96, ModEnabled true and SpawnOffset 20.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using RaymarchedPlumeTrails;
using Xunit;

namespace Tests
{
    // Rules of the saved settings file: a short diff against the compiled defaults.
    public class SmokeTuningConfigTests
    {
        /// <summary>
        /// Where a settings file of an older layout is moved to, in the settings file's folder.
        /// </summary>
        static string PreFile => Path.Combine(Path.GetDirectoryName(SmokeTuningConfig.FilePath), "tuning-pre1.cfg");

        /// <summary>
        /// Writes body inside a PLUME_TUNING node, creating the folder first since Clean may have
        /// removed it.
        /// </summary>
        static void WriteFile(string body)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SmokeTuningConfig.FilePath));
            File.WriteAllText(SmokeTuningConfig.FilePath, "PLUME_TUNING\n{\n" + body + "}\n");
        }

        // Runs a case, then puts the tunables and the files back.
        static void Clean(Action body)
        {
            // The defaults are captured by the first call, which must come before any change.
            SmokeTuningConfig.ChangedCount();
            try
            {
                body();
            }
            finally
            {
                // Runs even when a case fails, so the next case starts from the defaults.
                SmokeTuningConfig.ResetToDefaults();
                foreach (string f in new[] { SmokeTuningConfig.FilePath, PreFile })
                    if (File.Exists(f))
                        File.Delete(f);
                string dir = Path.GetDirectoryName(SmokeTuningConfig.FilePath);
                // The folder is removed only when empty, so other files in it are left alone.
                if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0)
                    Directory.Delete(dir);
            }
        }

        [Fact]
        public void DefaultsAreCapturedOnceSoLoadedValuesAreSavedAndResetGoesToCompiledDefaults()
        {
            Clean(() =>
            {
                // Three fields differ from the defaults: StartSize, ModEnabled and PlumeSteps.
                WriteFile("ConfigVersion = " + SmokeTuningConfig.Layout + "\nStartSize = 3.5\nModEnabled = False\nPlumeSteps = 64\n");
                // A second Load must not take the loaded values as the defaults.
                SmokeTuningConfig.Load();
                SmokeTuningConfig.Load();
                Assert.Equal(3.5f, SmokeTuning.StartSize);
                Assert.False(SmokeTuning.ModEnabled);
                Assert.Equal(64, SmokeTuning.PlumeSteps);
                Assert.Equal(3, SmokeTuningConfig.ChangedCount());

                SmokeTuningConfig.Save();
                ConfigNode node = ConfigNode.Load(SmokeTuningConfig.FilePath).GetNode("PLUME_TUNING");
                // The file must hold the three changed fields plus ConfigVersion and nothing else.
                // Ordinal sorting makes the check independent of write order.
                Assert.Equal(new[] { "ConfigVersion", "ModEnabled", "PlumeSteps", "StartSize" },
                    node.values.Select(v => v.name).OrderBy(n => n, StringComparer.Ordinal));

                SmokeTuningConfig.ResetToDefaults();
                Assert.Equal(2f, SmokeTuning.StartSize);
                Assert.True(SmokeTuning.ModEnabled);
                Assert.Equal(96, SmokeTuning.PlumeSteps);
                // Reset also deletes the saved file.
                Assert.False(File.Exists(SmokeTuningConfig.FilePath));
            });
        }

        [Fact]
        public void SavedFloatParsesBackExactlyInAnyCulture()
        {
            // Kept outside Clean so the inner finally restores the culture before Clean's cleanup
            // runs.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Clean(() =>
            {
                try
                {
                    // A decimal-comma culture must not leak into the file.
                    Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                    // 1/3 and 0.1 + 0.2 have no short exact decimal form. They come back equal
                    // only if Save writes enough digits and Load reads them with the same
                    // separator.
                    float third = 1f / 3f;
                    float odd = 0.1f + 0.2f;
                    SmokeTuning.NozzleFactorEase = third;
                    SmokeTuning.SpawnOffset = odd;
                    SmokeTuningConfig.Save();
                    // Overwritten before Load, so the assertions pass only if Load read the file.
                    SmokeTuning.NozzleFactorEase = 0.5f;
                    SmokeTuning.SpawnOffset = 20f;
                    SmokeTuningConfig.Load();
                    Assert.Equal(third, SmokeTuning.NozzleFactorEase);
                    Assert.Equal(odd, SmokeTuning.SpawnOffset);
                }
                finally
                {
                    Thread.CurrentThread.CurrentCulture = culture;
                }
            });
        }

        [Fact]
        public void BadValueSkipsOnlyItsOwnField()
        {
            Clean(() =>
            {
                WriteFile("ConfigVersion = " + SmokeTuningConfig.Layout
                    + "\nStartSize = abc\nSpawnOffset = 25\nPlumeSteps = 1.5\nModEnabled = maybe\nNewTrailLife = 120\nDebugLogging = True\n");
                // abc, 1.5 for an integer and maybe for a bool are each refused, keeping 2, 96 and
                // true. The other three lines still apply.
                SmokeTuningConfig.Load();
                Assert.Equal(2f, SmokeTuning.StartSize);
                Assert.Equal(96, SmokeTuning.PlumeSteps);
                Assert.True(SmokeTuning.ModEnabled);
                Assert.Equal(25f, SmokeTuning.SpawnOffset);
                Assert.Equal(120f, SmokeTuning.NewTrailLife);
                Assert.True(SmokeTuning.DebugLogging);
            });
        }

        [Fact]
        public void OlderLayoutIsSetAsideAndNotApplied()
        {
            Clean(() =>
            {
                // One layout back, so the file is moved to tuning-pre1.cfg and StartSize keeps 2.
                WriteFile("ConfigVersion = " + (SmokeTuningConfig.Layout - 1) + "\nStartSize = 3.5\n");
                SmokeTuningConfig.Load();
                Assert.Equal(2f, SmokeTuning.StartSize);
                Assert.False(File.Exists(SmokeTuningConfig.FilePath));
                Assert.Contains("StartSize = 3.5", File.ReadAllText(PreFile));

                // No version at all counts as layout 1 and replaces the earlier set-aside file.
                WriteFile("SpawnOffset = 25\n");
                // SpawnOffset stays 20 and the file is moved again; PreFile's text shows the newer
                // file replaced the first.
                SmokeTuningConfig.Load();
                Assert.Equal(20f, SmokeTuning.SpawnOffset);
                Assert.False(File.Exists(SmokeTuningConfig.FilePath));
                Assert.Contains("SpawnOffset = 25", File.ReadAllText(PreFile));
            });
        }

        [Fact]
        public void SaveWithNothingChangedRemovesTheFile()
        {
            Clean(() =>
            {
                WriteFile("ConfigVersion = " + SmokeTuningConfig.Layout + "\nStartSize = 3.5\n");
                SmokeTuningConfig.Load();
                // Back to the default by hand: Save, not ResetToDefaults, must remove the file.
                SmokeTuning.StartSize = 2f;
                SmokeTuningConfig.Save();
                // StartSize is back at its default, so nothing differs and Save deletes the file
                // loaded at the start.
                Assert.False(File.Exists(SmokeTuningConfig.FilePath));
            });
        }
    }
}
