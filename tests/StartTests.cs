using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using RaymarchedPlumeTrails;
using UnityEngine;
using Xunit;

namespace Tests
{
    // The mod's start in the host, and the calls other mods make into it.
    public class StartTests
    {
        [Fact]
        public void StartLoadsTheShadersAndTheSavedTuning()
        {
            string mod = HostRun.NewGame();
            string tuning = Path.Combine(mod, "PluginData", "tuning.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(tuning));
            File.WriteAllText(tuning, "PLUME_TUNING\n{\nConfigVersion = " + SmokeTuningConfig.Layout + "\nHideStockSmoke = False\n}\n");
            string o = HostRun.Run(mod, HostRun.Sample(3, ""));
            Assert.Contains("[LOG] [PlumeTrails] 5 shaders loaded from " + Path.Combine(mod, "Shaders", "plumetrails.bundle"), o);
            Assert.Contains("[LOG] [PlumeTrails] tuning.cfg loaded: 1 changed values from " + tuning, o);
            // The loaded value holds: the trail is drawn and the stock smoke stays on.
            Assert.Contains("[DRAW t=3s] trail 1, plumes 6,", o);
            Assert.Contains("stock smoke on 2/2", o.Substring(o.IndexOf("[DRAW t=3s]")));
            // The scene change hook is shown by FlightTrailTests.SceneChangeClearsTheTrail.
        }

        /// <summary>ModCompat.GroundBlastFxPresent asked of a fresh load of the mod, as a new game session would.</summary>
        static bool GroundBlastFxInNewSession(bool addAfterFirstAsk = false)
        {
            var session = new AssemblyLoadContext("session", true);
            try
            {
                PropertyInfo present = session.LoadFromAssemblyPath(typeof(ModCompat).Assembly.Location)
                    .GetType(typeof(ModCompat).FullName).GetProperty("GroundBlastFxPresent");
                bool first = (bool)present.GetValue(null);
                if (addAfterFirstAsk)
                    AssemblyLoader.loadedAssemblies.Add(GroundBlastFx);
                Assert.Equal(first, (bool)present.GetValue(null));
                return first;
            }
            finally
            {
                AssemblyLoader.loadedAssemblies.Remove(GroundBlastFx);
                session.Unload();
            }
        }

        static readonly AssemblyLoader.LoadedAssembly GroundBlastFx = new AssemblyLoader.LoadedAssembly(typeof(StartTests).Assembly,
            Path.Combine("GameData", "GroundBlastFx", "Plugins", "groundblastfx.Core.dll"), "GroundBlastFx/Plugins");

        [Fact]
        public void PublicCallsForOtherMods()
        {
            // Not installed; the answer is kept for the session, so one loaded later is not seen.
            Assert.False(GroundBlastFxInNewSession(addAfterFirstAsk: true));
            AssemblyLoader.loadedAssemblies.Add(GroundBlastFx);
            Assert.True(GroundBlastFxInNewSession());
            Assert.Contains(Debug.Lines, l => l.Contains("GroundBlastFx is installed: both mods draw launch-pad steam"));
        }
    }
}
