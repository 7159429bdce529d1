// Part of the host program, which stands in for the game: prints what the mods put on screen (windows, and a summary of what was drawn).
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace Host
{
    public class ScreenPrinter
    {
        /// <summary>What each window showed when it was last printed, by window id.</summary>
        readonly Dictionary<int, string> shown = new Dictionary<int, string>();

        /// <summary>Prints each window whose title or lines changed since it was last printed, and the ones that closed.</summary>
        public void PrintWindows()
        {
            var open = new HashSet<int>();
            foreach (GuiWindow w in GUI.LastFrame)
            {
                open.Add(w.Id);
                var sb = new StringBuilder();
                sb.Append("[WINDOW] ").Append(w.Title.Length > 0 ? w.Title : "(outside any window)");
                foreach (string line in w.Lines)
                    sb.Append('\n').Append("    ").Append(line);
                string text = sb.ToString();
                if (shown.TryGetValue(w.Id, out string before) && before == text)
                    continue;
                shown[w.Id] = text;
                Console.WriteLine(text);
            }
            foreach (int id in new List<int>(shown.Keys))
            {
                if (open.Contains(id))
                    continue;
                string title = shown[id].Split('\n')[0].Substring("[WINDOW] ".Length);
                Console.WriteLine("[WINDOW] " + title + ": closed");
                shown.Remove(id);
            }
        }

        /// <summary>One line on what this frame drew (from the draw log) and on the lights and stock smoke in the scene.</summary>
        public void PrintDraw(int second)
        {
            int trail = 0, plumes = 0, haze = 0, shadow = 0;
            foreach (DrawRecord r in DrawLog.Frame)
            {
                string target = r.Target ?? "", buffer = (r.Buffer ?? "").ToLowerInvariant();
                if (target == "PlumeTrails.CapsuleTrail")
                    trail++;
                else if (target == "PlumeTrails.Plume")
                    plumes++;
                else if (buffer.Contains("heat haze") && IsDraw(r))
                    haze++;
                else if (buffer.Contains("shadow map") && IsDraw(r))
                    shadow++;
            }
            int lights = 0;
            foreach (Light l in UnityEngine.Object.FindObjectsOfType<Light>())
                if (l.isActiveAndEnabled && l.type != LightType.Directional && l.intensity > 0f)
                    lights++;
            int smoke = 0, smokeOn = 0;
            foreach (ParticleSystemRenderer r in Resources.FindObjectsOfTypeAll<ParticleSystemRenderer>())
            {
                if (r == null || r.name.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                smoke++;
                if (r.enabled)
                    smokeOn++;
            }
            Console.WriteLine("[DRAW t=" + second + "s] trail " + trail + ", plumes " + plumes + ", haze " + haze + ", shadowmaps " + shadow
                + ", lights " + lights + ", stock smoke on " + smokeOn + "/" + smoke);
        }

        static bool IsDraw(DrawRecord r)
        {
            return (r.Command ?? "").StartsWith("Draw", StringComparison.Ordinal);
        }
    }
}
