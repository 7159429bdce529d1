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
            // What the main camera drew after everything else (only there when something is attached).
            string after = "";
            Camera main = Camera.main;
            if (main != null)
                foreach (CommandBuffer b in main.GetCommandBuffers(CameraEvent.AfterEverything))
                    foreach (DrawRecord r in DrawLog.Frame)
                        if (r.Buffer == b.name && IsDraw(r))
                            after += ", " + r.Camera + " AfterEverything: " + r.Buffer + " " + r.Command + " pass " + r.Pass;
            Console.WriteLine("[DRAW t=" + second + "s] trail " + trail + ", plumes " + plumes + ", haze " + haze + ", shadowmaps " + shadow
                + ", lights " + lights + ", trail lamps " + TrailLamps() + ", stock smoke on " + smokeOn + "/" + smoke + after);
            PrintWaterfall(second);
            PrintMods(second);
        }

        /// <summary>With the Waterfall mod's flames in the scene: how many show, its lights, the engine lights' colours and each plume's size and colours.</summary>
        static void PrintWaterfall(int second)
        {
            int flames = 0, shown = 0, lights = 0, lit = 0;
            foreach (MeshRenderer r in Resources.FindObjectsOfTypeAll<MeshRenderer>())
            {
                if (r == null || r.name != "waterfall flame")
                    continue;
                flames++;
                shown += r.enabled ? 1 : 0;
                Light l = r.GetComponent<Light>();
                lights += l != null ? 1 : 0;
                lit += l != null && l.enabled ? 1 : 0;
            }
            if (flames == 0)
                return;
            var sb = new StringBuilder("[WATERFALL t=" + second + "s] flames shown " + shown + "/" + flames + ", lights on " + lit + "/" + lights);
            var seen = new HashSet<string>();
            foreach (Light l in UnityEngine.Object.FindObjectsOfType<Light>())
                if (l.name.StartsWith("PlumeTrails.EngineLight", StringComparison.Ordinal) && l.enabled && seen.Add(Rgb(l.color)))
                    sb.Append(", engine light ").Append(Rgb(l.color));
            foreach (var (r, block) in Blocks("PlumeTrails.Plume"))
            {
                Vector3 s = r.transform.localScale;
                string plume = s.x.ToString("F1", Invariant) + "x" + s.y.ToString("F1", Invariant) + " m core " + Rgb(block.GetColor("_PlumeCoreCol")) + " rim " + Rgb(block.GetColor("_PlumeRimCol"));
                if (seen.Add(plume))
                    sb.Append(", plume ").Append(plume);
            }
            Console.WriteLine(sb);
        }

        static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;

        static string Nums(string format, params float[] f) => "(" + string.Join(" ", Array.ConvertAll(f, x => x.ToString(format, Invariant))) + ")";

        static string Rgb(Color c) => Nums("F2", c.r, c.g, c.b);

        static string Vec(Vector4 v) => Nums("F3", v.x, v.y, v.z, v.w);

        /// <summary>The live mesh renderers of that name, each with its property block.</summary>
        static IEnumerable<(MeshRenderer, MaterialPropertyBlock)> Blocks(string name)
        {
            foreach (MeshRenderer r in UnityEngine.Object.FindObjectsOfType<MeshRenderer>())
            {
                if (r.name != name)
                    continue;
                var block = new MaterialPropertyBlock();
                r.GetPropertyBlock(block);
                yield return (r, block);
            }
        }

        string modsShown = "";

        /// <summary>When it changes: the classes of each loaded mod (assembly and version) that have live objects.</summary>
        void PrintMods(int second)
        {
            var types = new SortedDictionary<string, SortedSet<string>>();
            foreach (MonoBehaviour m in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
            {
                if (m == null)
                    continue;
                System.Reflection.AssemblyName a = m.GetType().Assembly.GetName();
                if (a.Name == "UnityEngine" || a.Name == "Assembly-CSharp")
                    continue;
                string key = a.Name + " " + a.Version.ToString(3);
                if (!types.ContainsKey(key))
                    types[key] = new SortedSet<string>();
                types[key].Add(m.GetType().Name);
            }
            var sb = new StringBuilder();
            foreach (var kv in types)
                sb.Append(sb.Length > 0 ? "; " : "").Append(kv.Key).Append(": ").Append(string.Join(", ", kv.Value));
            if (sb.ToString() == modsShown)
                return;
            modsShown = sb.ToString();
            Console.WriteLine("[MODS t=" + second + "s] " + modsShown);
        }

        /// <summary>How many of the lamps (_TrLampCol values) of this frame's trail draws are lit.</summary>
        static int TrailLamps()
        {
            int lamps = 0;
            var own = new MaterialPropertyBlock();
            foreach (DrawRecord r in DrawLog.Frame)
            {
                MaterialPropertyBlock block = r.Target == "PlumeTrails.CapsuleTrail" ? BlockOf(r, own) : null;
                foreach (Vector4 c in block?.GetVectorArray("_TrLampCol") ?? new Vector4[0])
                    if (c.x + c.y + c.z > 0f)
                        lamps++;
            }
            return lamps;
        }

        /// <summary>The property block a draw used: its own argument, or its renderer's (read into own); null without either.</summary>
        static MaterialPropertyBlock BlockOf(DrawRecord r, MaterialPropertyBlock own)
        {
            MaterialPropertyBlock block = null;
            foreach (object a in r.Arguments ?? new object[0])
                if (a is MaterialPropertyBlock b)
                    block = b;
                else if (a is Renderer rr && rr != null)
                {
                    rr.GetPropertyBlock(own);
                    block = own;
                }
            return block;
        }

        /// <summary>The flight file's `show` names: a `_Prop` with its value in each of this frame's draws that has it; any other name: how many GameObjects have it.</summary>
        public void PrintShow(int second, List<string> names)
        {
            string head = "[SHOW t=" + second + "s] ";
            foreach (string n in names)
                if (!n.StartsWith("_"))
                    Console.WriteLine(head + n + " objects " + Array.FindAll(Resources.FindObjectsOfTypeAll<GameObject>(), g => g != null && g.name == n).Length);
            var own = new MaterialPropertyBlock();
            foreach (DrawRecord r in DrawLog.Frame)
            {
                MaterialPropertyBlock block = BlockOf(r, own);
                var sb = new StringBuilder();
                foreach (string n in names)
                {
                    if (!n.StartsWith("_") || block == null || !block.HasProperty(n))
                        continue;
                    Vector4[] array = block.GetVectorArray(n);
                    Vector4 v = block.GetVector(n);
                    sb.Append(' ').Append(n).Append('=').Append(array != null ? string.Join(" ", Array.ConvertAll(array, Vec))
                        : v != Vector4.zero ? Vec(v) : block.GetFloat(n).ToString("F3", Invariant));
                }
                if (sb.Length > 0)
                    Console.WriteLine(head + r.Command + " " + r.Target + sb);
            }
        }

        static bool IsDraw(DrawRecord r)
        {
            return (r.Command ?? "").StartsWith("Draw", StringComparison.Ordinal);
        }
    }
}
