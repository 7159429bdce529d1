// The host program, standing in for the game: loads GameData and the mods like the game, runs the main menu and a flight from a flight file, and prints what the mods put on screen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using KSP.UI.Screens;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        /// <summary>
        /// Each frame advances a fixed 0.04 s, which is 25 frames a second. In Unity, by contrast,
        /// each frame's Time.deltaTime is however long that frame actually took.
        /// </summary>
        const float FrameSeconds = 0.04f;

        public static int Main(string[] args)
        {
            string flightPath = null, gameDir = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--game" && i + 1 < args.Length)
                    gameDir = args[++i];
                else if (args[i] == "--verbose")
                    Debug.Verbose = true;
                else
                    flightPath = args[i];
            }
            if (flightPath == null)
            {
                Console.Error.WriteLine("usage: Host <flight.cfg> [--game DIR] [--verbose]");
                return 2;
            }
            gameDir = gameDir ?? FindUp(Directory.GetCurrentDirectory(), "GameData");
            if (gameDir == null || !Directory.Exists(Path.Combine(gameDir, "GameData")))
            {
                Console.Error.WriteLine("no game folder (a folder with GameData): give one with --game DIR");
                return 2;
            }
            try
            {
                Run(Flight.Load(flightPath), Path.GetFullPath(Path.Combine(gameDir, "GameData")));
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("[HOST] failed: " + e);
                return 1;
            }
        }

        static void Run(Flight flight, string gameData)
        {
            Console.WriteLine("[HOST] game data " + gameData);
            GameDatabase.Instance.Load(gameData);
            AssemblyLoader.LoadGameData(gameData);
            string extra = FindUp(AppContext.BaseDirectory, "GameDataExtra");
            // The update installer starts powershell.exe: the one in stubs/powershell runs the real PowerShell.
            if (extra != null)
                Environment.SetEnvironmentVariable("PATH", Path.Combine(extra, "powershell") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            foreach (string mod in flight.mods)
            {
                string dir = extra == null ? null : Path.Combine(extra, "GameDataExtra", mod);
                if (dir != null && Directory.Exists(Path.Combine(dir, "Plugins")))
                    AssemblyLoader.LoadPluginDir(dir);
                else
                    Console.WriteLine("[HOST] mod " + mod + " not found (no GameDataExtra/" + mod + "/Plugins): not loaded");
            }
            foreach (AssemblyLoader.LoadedAssembly a in AssemblyLoader.loadedAssemblies)
                Console.WriteLine("[HOST] loaded " + a.url + "/" + a.dllName);
            AssemblyLoader.StartInstantly();
            var screen = new ScreenPrinter();

            Console.WriteLine("[HOST] main menu");
            HighLogic.LoadScene(GameScenes.MAINMENU);
            var pending = new List<FlightAction>(flight.actions.FindAll(a => a.menu));
            float start = Time.time;
            int frames = Mathf.RoundToInt(flight.menuSeconds / FrameSeconds);
            // The main menu keeps to the clock, so web requests have their real time; the flight runs flat out.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            for (int i = 0; i < frames; i++)
            {
                Apply(pending, Time.time + FrameSeconds - start, null);
                StandInLoop.RunFrame(FrameSeconds);
                screen.PrintWindows();
                int ahead = (int)((i + 1) * FrameSeconds * 1000f - clock.ElapsedMilliseconds);
                if (ahead > 0)
                    System.Threading.Thread.Sleep(ahead);
            }

            Console.WriteLine("[HOST] flight");
            HighLogic.LoadScene(GameScenes.FLIGHT);
            FlightWorld world = FlightWorld.Build(flight);
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[HOST] {0} on the pad of {1}: {2} parts",
                world.vessel.vesselName, world.body.bodyName, world.vessel.parts.Count));
            StandInLoop.PhysicsStep += world.Step;
            pending = flight.actions.FindAll(a => !a.menu);
            frames = Mathf.RoundToInt(flight.seconds / FrameSeconds);
            int shownSecond = 0;
            for (int i = 0; i < frames; i++)
            {
                Apply(pending, world.Now + FrameSeconds, world);
                StandInLoop.RunFrame(FrameSeconds);
                screen.PrintWindows();
                int second = Mathf.FloorToInt(world.Now + 0.001f);
                if (second > shownSecond)
                {
                    shownSecond = second;
                    screen.PrintDraw(second);
                    screen.PrintShow(second, flight.show);
                    if (second % 10 == 0 && world.vessel != null)
                        Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                            "[FLIGHT t={0}s] altitude {1:F0} m, speed {2:F0} m/s, pressure {3:F2} kPa", second,
                            world.vessel.altitude, world.vessel.srfSpeed, world.vessel.staticPressurekPa));
                }
            }
            StandInLoop.PhysicsStep -= world.Step;

            // Quitting: like the engine, every object goes, kept ones too, so their OnDestroy runs.
            Console.WriteLine("[HOST] quit");
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
                if (go != null && go.transform.parent == null)
                    UnityEngine.Object.DestroyImmediate(go);
        }

        /// <summary>Carries out the actions due by time t (s into the scene); the world is null in the main menu.</summary>
        static void Apply(List<FlightAction> pending, float t, FlightWorld world)
        {
            while (pending.Count > 0 && pending[0].time <= t + 1e-4f)
            {
                ConfigNode a = pending[0].node;
                float due = pending[0].time;
                pending.RemoveAt(0);
                string said;
                if (a.HasValue("click"))
                {
                    GUI.QueueClick(a.GetValue("click"));
                    said = "click " + a.GetValue("click");
                }
                else if (a.HasValue("type"))
                {
                    string v = a.GetValue("type");
                    int bar = v.IndexOf('|');
                    string label = (bar < 0 ? v : v.Substring(0, bar)).Trim(), text = bar < 0 ? "" : v.Substring(bar + 1).Trim();
                    GUI.QueueText(label, text);
                    said = "type '" + text + "' into " + label;
                }
                else if (a.HasValue("app"))
                    said = ClickApp(a.GetValue("app"));
                else if (a.HasValue("stage"))
                    said = world == null ? "stage: no vessel in the main menu" : world.Stage(a.GetValue("stage"));
                else if (a.HasValue("scene"))
                {
                    // A scene change; back into the flight, the vessel starts again from the pad (a revert).
                    HighLogic.LoadScene((GameScenes)Enum.Parse(typeof(GameScenes), a.GetValue("scene"), true));
                    if (HighLogic.LoadedScene == GameScenes.FLIGHT && world != null)
                        world.Relaunch();
                    said = "scene " + HighLogic.LoadedScene;
                }
                else if (a.HasValue("throttle") && world != null)
                {
                    world.SetThrottle(Flight.Num(a, "throttle", 1f));
                    said = "throttle " + a.GetValue("throttle");
                }
                else
                    said = "nothing to do in " + a.ToString().Replace('\n', ' ');
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[ACTION t={0:F2}s] {1}", due, said));
            }
        }

        /// <summary>Clicks a toolbar button: by its number, or by the mod (assembly) that added it.</summary>
        static string ClickApp(string which)
        {
            ApplicationLauncher launcher = ApplicationLauncher.Instance;
            if (launcher == null || !ApplicationLauncher.Ready)
                return "app " + which + ": no toolbar in this scene";
            List<ApplicationLauncherButton> buttons = launcher.Buttons;
            ApplicationLauncherButton button = null;
            if (int.TryParse(which, out int index))
                button = index >= 0 && index < buttons.Count ? buttons[index] : null;
            else
                button = buttons.Find(b => b != null && b.Mod == which);
            if (button == null)
                return "app " + which + ": no such toolbar button (" + buttons.Count + " buttons)";
            button.Click();
            return "app " + which + " clicked, now " + (button.IsOn ? "on" : "off");
        }

        /// <summary>The first folder, from dir upwards, that has a subfolder of that name.</summary>
        static string FindUp(string dir, string sub)
        {
            for (var d = new DirectoryInfo(dir); d != null; d = d.Parent)
                if (Directory.Exists(Path.Combine(d.FullName, sub)))
                    return d.FullName;
            return null;
        }
    }
}
