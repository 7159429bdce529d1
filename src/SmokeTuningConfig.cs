/*
 * Saves and loads the public static float, int and bool fields of SmokeTuning through reflection,
 * as a KSP ConfigNode file holding only the values that differ from a snapshot. Capture takes that
 * snapshot on the first call of any public method, so whatever the fields hold at that moment
 * counts as the default from then on. Load reads the PLUME_TUNING node and sets aside files whose
 * ConfigVersion is below Layout. Save writes the fields that differ from the snapshot.
 * ResetToDefaults copies the snapshot back and deletes the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace RaymarchedPlumeTrails
{
    // Saved settings (tuning.cfg): every public static, writable float / int / bool field of
    // SmokeTuning takes part, and only the values the player changed are written down - so
    // the file is a short diff against the compiled defaults.
    public static class SmokeTuningConfig
    {
        // version of the whole tuning layout. Files written by older layouts are moved aside
        // so they can never override the current defaults with stale entries.
        public const int Layout = 18;
        /// <summary>
        /// Set before the loop in Capture, so the snapshot is taken only once per process.
        /// </summary>
        private static bool captured;
        /// <summary>
        /// Boxed snapshot values keyed by field name, filled once by Capture and read by IsDefault
        /// and ResetToDefaults.
        /// </summary>
        private static readonly Dictionary<string, object> Defaults = new Dictionary<string, object>();

        /// <summary>
        /// The PluginData folder sits in the parent of the directory that
        /// AssetLoader.AssemblyDirectory returns; TrailDump writes its dumps to the same folder.
        /// </summary>
        public static string FilePath
        {
            get { return Path.Combine(Path.Combine(Path.GetDirectoryName(AssetLoader.AssemblyDirectory()), "PluginData"), "tuning.cfg"); }
        }

        /// <summary>
        /// Leaves out constants, readonly fields, the ConfigVersion field itself and any type other
        /// than float, int or bool, so Load's three-way parse covers every field it yields.
        /// </summary>
        private static IEnumerable<FieldInfo> Fields()
        {
            foreach (FieldInfo f in typeof(SmokeTuning).GetFields(BindingFlags.Public | BindingFlags.Static))
                if (!f.IsLiteral && !f.IsInitOnly && f.Name != "ConfigVersion"
                    && (f.FieldType == typeof(float) || f.FieldType == typeof(int) || f.FieldType == typeof(bool)))
                    yield return f;
        }

        private static void Capture()
        {
            if (captured)
                return;
            captured = true;
            foreach (FieldInfo f in Fields())
                Defaults[f.Name] = f.GetValue(null);
        }

        /// <summary>
        /// "R" gives a round-trip float string, so float.Parse in Load gets the saved bits back;
        /// all formats are culture-invariant, so a decimal comma never appears.
        /// </summary>
        private static string Format(object v)
        {
            if (v is float)
                return ((float)v).ToString("R", CultureInfo.InvariantCulture);
            if (v is bool)
                return (bool)v ? "True" : "False";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A name missing from the snapshot counts as changed.
        /// </summary>
        private static bool IsDefault(FieldInfo f)
        {
            object d;
            if (!Defaults.TryGetValue(f.Name, out d))
                return false;
            object v = f.GetValue(null);
            // Relative tolerance with a floor of 1: a default of 0.5 allows a difference of 1e-6,
            // while a default of 2000 allows 0.002, so float noise is not saved as a change.
            if (v is float)
                return Mathf.Abs((float)v - (float)d) <= 1e-6f * Mathf.Max(1f, Mathf.Abs((float)d));
            return v.Equals(d);
        }

        // how many tunables differ from their defaults
        public static int ChangedCount()
        {
            Capture();
            int n = 0;
            foreach (FieldInfo f in Fields())
                if (!IsDefault(f))
                    n++;
            return n;
        }

        public static void Load()
        {
            Capture();
            try
            {
                string path = FilePath;
                if (!File.Exists(path))
                    return;
                ConfigNode file = ConfigNode.Load(path);
                ConfigNode node = file != null ? file.GetNode("PLUME_TUNING") : null;
                if (node == null)
                    return;

                // A file without ConfigVersion counts as layout 1. An unparsable value leaves
                // version at 0, because TryParse writes 0 on failure, so both cases are set aside
                // as older.
                int version = 1;
                if (node.HasValue("ConfigVersion"))
                    int.TryParse(node.GetValue("ConfigVersion"), out version);
                // Files with a layout equal to or above Layout load normally.
                if (version < Layout)
                {
                    // older layout: never mix entries written for another layout with the current defaults
                    string oldFile = Path.Combine(Path.GetDirectoryName(path), "tuning-pre1.cfg");
                    // The old backup is deleted first so that File.Move does not fail on an
                    // existing target. A failed move is ignored, the log line is still written,
                    // and nothing from the file is applied.
                    try
                    {
                        if (File.Exists(oldFile))
                            File.Delete(oldFile);
                        File.Move(path, oldFile);
                    }
                    catch (Exception) { }
                    Debug.Log("[PlumeTrails] tuning.cfg from before 1.0 (layout " + version + ") set aside as " + oldFile + "; the 1.0 defaults are used");
                    return;
                }

                int loaded = 0;
                foreach (FieldInfo f in Fields())
                {
                    if (!node.HasValue(f.Name))
                        continue;
                    string s = node.GetValue(f.Name);
                    // A try for each value, so a bad entry only skips its own field and the rest
                    // still load.
                    try
                    {
                        if (f.FieldType == typeof(float))
                            f.SetValue(null, float.Parse(s, CultureInfo.InvariantCulture));
                        else if (f.FieldType == typeof(int))
                            f.SetValue(null, int.Parse(s, CultureInfo.InvariantCulture));
                        else
                            f.SetValue(null, bool.Parse(s));
                        // Counts every value applied, including values equal to the default.
                        loaded++;
                    }
                    catch (Exception)
                    {
                        Debug.LogWarning("[PlumeTrails] tuning.cfg: bad value '" + s + "' for " + f.Name);
                    }
                }
                Debug.Log("[PlumeTrails] tuning.cfg loaded: " + loaded + " changed values from " + path);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[PlumeTrails] tuning.cfg load failed: " + e.Message);
            }
        }

        // writes every changed value, and removes the file while everything is still at the
        // compiled defaults
        public static void Save()
        {
            Capture();
            try
            {
                ConfigNode file = new ConfigNode();
                ConfigNode node = file.AddNode("PLUME_TUNING");
                // Written first, so the next Load sees the current layout and does not set the
                // file aside.
                node.AddValue("ConfigVersion", Layout);
                int changed = 0;
                foreach (FieldInfo f in Fields())
                {
                    if (IsDefault(f))
                        continue;
                    node.AddValue(f.Name, Format(f.GetValue(null)));
                    changed++;
                }
                string path = FilePath;
                // With nothing changed, the file is removed, not written as an empty node, so no
                // file means all defaults.
                if (changed == 0)
                {
                    if (File.Exists(path))
                        File.Delete(path);
                    return;
                }
                // PluginData may not exist yet on the first save.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                file.Save(path, "Raymarched Plume Trails - only the values you changed in the settings window (delete the file to go back to the defaults)");
                Debug.Log("[PlumeTrails] tuning saved: " + changed + " changed values to " + path);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[PlumeTrails] tuning.cfg save failed: " + e.Message);
            }
        }

        // back to the compiled defaults, file removed
        public static void ResetToDefaults()
        {
            Capture();
            foreach (FieldInfo f in Fields())
            {
                object d;
                // Restores the boxed snapshot values, which undoes both loaded values and changes
                // made in the settings window.
                if (Defaults.TryGetValue(f.Name, out d))
                    f.SetValue(null, d);
            }
            try
            {
                if (File.Exists(FilePath))
                    File.Delete(FilePath);
            }
            catch (Exception) { }
            Debug.Log("[PlumeTrails] tuning reset to defaults");
        }
    }
}
