using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>Runs the host program on a flight file in a game folder of its own, as a player would.</summary>
    internal static class HostRun
    {
        public static readonly string Repo = FindRepo();

        static string FindRepo()
        {
            string dir = AppContext.BaseDirectory;
            while (dir != null && !Directory.Exists(Path.Combine(dir, "GameData", "RaymarchedPlumeTrails")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>A new game folder with the mod installed as it ships (no PluginData); returns the mod's folder.</summary>
        public static string NewGame()
        {
            string game = Path.Combine(Path.GetTempPath(), "rpt-game-" + Guid.NewGuid().ToString("N"));
            string from = Path.Combine(Repo, "GameData", "RaymarchedPlumeTrails");
            string mod = Path.Combine(game, "GameData", "RaymarchedPlumeTrails");
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string rel = Path.GetRelativePath(from, file);
                if (rel.StartsWith("PluginData")) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(mod, rel)));
                File.Copy(file, Path.Combine(mod, rel));
            }
            return mod;
        }

        /// <summary>
        /// The sample flight with its own actions left out: seconds of flight, the other mods to load, and
        /// more flight file text (actions) appended.
        /// </summary>
        public static string Sample(int seconds, string mods, string more = "")
        {
            string text = File.ReadAllText(Path.Combine(Repo, "stubs", "Host", "flights", "sample.cfg"));
            text = Regex.Replace(text, @"(?m)^seconds = .*$", "seconds = " + seconds);
            text = Regex.Replace(text, @"(?m)^mods = .*$", "mods = " + mods);
            text = Regex.Replace(text, @"(?m)^ACTION\s*\{[^}]*\}\s*", "");
            return text + "\n" + more;
        }

        /// <summary>Runs the flight (flight file text) in the game folder of mod; returns what the host printed.</summary>
        public static string Run(string mod, string flight, bool verbose = true, string tempDir = null)
        {
            string game = Path.GetDirectoryName(Path.GetDirectoryName(mod));
            string file = Path.Combine(game, "flight.cfg");
            File.WriteAllText(file, flight);
            string host = Path.Combine(Repo, "stubs", "Host", "bin", "Debug", "net10.0", "Host.dll");
            var psi = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (string arg in new[] { host, file, "--game", game })
                psi.ArgumentList.Add(arg);
            if (verbose) psi.ArgumentList.Add("--verbose");
            if (tempDir != null) psi.Environment["TMPDIR"] = tempDir;
            using (Process p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                output += err.Result;
                Assert.True(p.ExitCode == 0, "host exit code " + p.ExitCode + ":\n" + output);
                return output;
            }
        }
    }
}
