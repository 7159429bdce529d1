using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    // Reload DLL in the settings window swaps the running mod for the build in PluginData/HotReload.
    public class HotReloadTests
    {
        /// <summary>Builds the mod's sources as version 1.0.1 in a folder of its own (the repo's build stays as it is).</summary>
        static string BuildNewVersion()
        {
            string dir = Path.Combine(Path.GetTempPath(), "rpt-reload-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "RaymarchedPlumeTrails.csproj"), $@"<Project Sdk=""Microsoft.NET.Sdk"">
  <PropertyGroup><TargetFramework>net10.0</TargetFramework><Version>1.0.1</Version><EnableDefaultCompileItems>false</EnableDefaultCompileItems></PropertyGroup>
  <ItemGroup>
    <Compile Include=""{Path.Combine(HostRun.Repo, "src")}/*.cs"" />
    <Reference Include=""{Path.Combine(AppContext.BaseDirectory, "UnityEngine.dll")}"" Private=""false"" />
    <Reference Include=""{Path.Combine(AppContext.BaseDirectory, "Assembly-CSharp.dll")}"" Private=""false"" />
  </ItemGroup>
</Project>");
            var psi = new ProcessStartInfo("dotnet", "build -nologo -v:q -o out") { WorkingDirectory = dir, RedirectStandardOutput = true };
            using (Process p = Process.Start(psi))
            {
                string log = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, log);
            }
            return Path.Combine(dir, "out", "RaymarchedPlumeTrails.dll");
        }

        static string Flight(int seconds, string mods, string more) =>
            HostRun.Sample(seconds, mods, "ACTION { time = 0.2\n app = RaymarchedPlumeTrails }\n" + more).Replace("menuSeconds = 2", "menuSeconds = 0.2");

        [Fact]
        public void ReloadDllSwapsTheRunningModForTheNewBuild()
        {
            string mod = HostRun.NewGame();
            const string reload = "ACTION { time = 0.5\n click = Reload DLL }";
            Assert.Contains("[SCREEN] Plume Trails: DLL reload needs the mod HotReloadKSP, it is not installed",
                HostRun.Run(mod, Flight(1, "Waterfall", reload)));
            Assert.Contains("[SCREEN] Plume Trails: no new DLL to load (expected PluginData/HotReload/RaymarchedPlumeTrails.dll in the mod folder)",
                HostRun.Run(mod, Flight(1, "HotReloadKSP", reload)));

            Directory.CreateDirectory(Path.Combine(mod, "PluginData", "HotReload"));
            File.Copy(BuildNewVersion(), Path.Combine(mod, "PluginData", "HotReload", "RaymarchedPlumeTrails.dll"));
            // A changed setting (saved by the old DLL as it goes); engines off at 3 s, so the Waterfall lights the old DLL
            // gives back stay on; the reload at 4 s; engines on at 6 s.
            string output = HostRun.Run(mod, Flight(9, "Waterfall, HotReloadKSP",
                "ACTION { time = 0.3\n type = NewTrailExposure | 1.2 }\nACTION { time = 3\n throttle = 0 }\nACTION { time = 4\n click = Reload DLL }\nACTION { time = 6\n throttle = 1 }"));
            Assert.DoesNotContain("[ERR]", output);
            string[] lines = output.Split('\n');
            int reloaded = Array.FindIndex(lines, l => l.StartsWith("[SCREEN] Plume Trails: DLL reloaded, 1.0.1"));
            Assert.True(reloaded > 0, output);
            Assert.Contains("RaymarchedPlumeTrails 1.0.0: ", lines.Take(reloaded).Last(l => l.StartsWith("[MODS")));
            // After it only the new build's objects run: the old trail is gone, the new one draws when the engines fire.
            string[] after = lines.Skip(reloaded).Where(l => l.StartsWith("[MODS")).ToArray();
            Assert.All(after, l => Assert.DoesNotContain("RaymarchedPlumeTrails 1.0.0", l));
            Assert.Contains("RaymarchedPlumeTrails 1.0.1: CapsuleTrailDriver, EveCalibOverlay, HalfResSmokeRenderer, HeatHazeRenderer, Keeper, LaunchSmokeController, LightProbe, PlumeCore, SettingsWindow, StockSmokeHider;", after.Last());
            Assert.Contains("[DRAW t=5s] trail 0, plumes 0,", output);
            Assert.Contains("[WATERFALL t=5s] flames shown 4/4, lights on 4/4", output);
            Assert.Contains("[DRAW t=8s] trail 1, plumes 6,", output);
            Assert.Contains("NewTrailExposure = 1.2", File.ReadAllText(Path.Combine(mod, "PluginData", "tuning.cfg")));
        }
    }
}
