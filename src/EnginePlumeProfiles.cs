/*
 * Decides whether and how each engine's exhaust plume is drawn. For builds a profile the first
 * time a part and engine module are asked for: Classify picks a plume kind from the propellant
 * names, the part name can force an aerospike nozzle, and any RPT_ENGINE override for the part
 * replaces the fields it sets. The result is cached by part and engine. Load reads the override
 * nodes from the game database and empties the cache, and For calls it on first use, so profiles
 * built before a reload are rebuilt afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace RaymarchedPlumeTrails
{
    /// <summary>
    /// Per-engine plume profiles: classified from the engine's propellants, then
    /// overridden per part by RPT_ENGINE config nodes. Any field the config
    /// leaves unset keeps the classification.
    /// </summary>
    public static class EnginePlumeProfiles
    {
        /// <summary>
        /// Settings read from one RPT_ENGINE node. A null field means the node left it unset, so
        /// For keeps the classified value. One instance is shared by every part the node names.
        /// </summary>
        class Override
        {
            public PlumeKind? kind;
            public float? sizeScale, densityScale, visibility;
            public float? waterFrac, dilution, chamberPressureMPa;
            public float? expansionRatio, exitDiameter, exitAngle;
            public NozzleType? nozzle;
        }
        /// <summary>
        /// Overrides keyed by part name with underscores turned into dots and case ignored, so
        /// "my_engine" and "MY.ENGINE" find the same entry.
        /// </summary>
        static readonly Dictionary<string, Override> overrides = new Dictionary<string, Override>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Built profiles keyed by "partName|engineID", so two engine modules on one part are
        /// cached separately.
        /// </summary>
        static readonly Dictionary<string, EnginePlumeProfile> cache = new Dictionary<string, EnginePlumeProfile>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set at the start of Load even when loading then throws, so For never retries a failed
        /// load by itself.
        /// </summary>
        static bool loaded;

        public static void Load()
        {
            // Clearing the cache along with the overrides makes For rebuild every profile against
            // the new config.
            overrides.Clear();
            cache.Clear();
            loaded = true;
            try
            {
                foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("RPT_ENGINE"))
                {
                    Override o = new Override();
                    string plume = node.GetValue("plume");
                    // An unknown plume name is logged and leaves kind unset instead of rejecting
                    // the node; the other fields are still read.
                    if (!string.IsNullOrEmpty(plume) && TryParseKind(plume, out PlumeKind k))
                        o.kind = k;
                    else if (!string.IsNullOrEmpty(plume))
                        Debug.LogWarning($"[PlumeTrails] RPT_ENGINE: unknown plume '{plume}'");
                    o.sizeScale = Parse(node, "sizeScale");
                    o.densityScale = Parse(node, "densityScale");
                    o.visibility = Parse(node, "visibility");
                    o.waterFrac = Parse(node, "waterFrac");
                    o.dilution = Parse(node, "dilution");
                    // The config gives chamber pressure in MPa; For multiplies it by 1e6 when
                    // applying it.
                    o.chamberPressureMPa = Parse(node, "chamberPressure");
                    o.expansionRatio = Parse(node, "expansionRatio");
                    o.exitDiameter = Parse(node, "exitDiameter");
                    o.exitAngle = Parse(node, "exitAngle");

                    string nz = node.GetValue("nozzle");
                    if (!string.IsNullOrEmpty(nz))
                    {
                        // Case-insensitive with surrounding spaces trimmed; a bad value is logged
                        // and the nozzle stays unset.
                        try { o.nozzle = (NozzleType)Enum.Parse(typeof(NozzleType), nz.Trim(), true); }
                        catch { Debug.LogWarning($"[PlumeTrails] RPT_ENGINE: unknown nozzle '{nz}' (bell | conical | aerospike)"); }
                    }

                    // A node may list several part values, and each maps to the same Override; a
                    // later node naming the same part replaces the earlier one.
                    foreach (string part in node.GetValues("part"))
                        overrides[part.Trim().Replace('_', '.')] = o;
                }
                Debug.Log($"[PlumeTrails] engine plume overrides: {overrides.Count} part(s)");
            }
            catch (Exception ex) { Debug.LogWarning($"[PlumeTrails] engine plume configs not loaded: {ex.Message}"); }
        }

        /// <summary>
        /// Parses with the invariant culture, so "1.5" reads the same under any locale; a missing
        /// or unparsable value gives null, which means unset.
        /// </summary>
        static float? Parse(ConfigNode n, string key)
        {
            string s = n.GetValue(key);
            if (!string.IsNullOrEmpty(s) && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                return v;
            return null;
        }

        static bool TryParseKind(string s, out PlumeKind k)
        {
            // Case-insensitive parse; on failure k gets a placeholder Kerolox, which callers
            // ignore because false is returned.
            try { k = (PlumeKind)Enum.Parse(typeof(PlumeKind), s.Trim(), true); return true; }
            catch { k = PlumeKind.Kerolox; return false; }
        }

        public static EnginePlumeProfile For(Part part, ModuleEngines engine)
        {
            if (!loaded) Load();
            // Prefers the part's prototype name, falls back to the live part name, then to "?"
            // when there is no part.
            string name = part != null && part.partInfo != null ? part.partInfo.name : (part != null ? part.name : "?");
            string key = name + "|" + (engine != null ? engine.engineID : "");
            if (cache.TryGetValue(key, out EnginePlumeProfile p)) return p;

            // A fresh classification, refined below before it is cached.
            p = Classify(engine);

            // nozzle from the part itself
            string lower = name.ToLowerInvariant();
            // Substring match on the lowercased name, so any part whose name contains "plug" also
            // gets an aerospike nozzle. This runs before the overrides, so a nozzle set in config
            // still wins.
            if (lower.Contains("aerospike") || lower.Contains("linearspike") || lower.Contains("plug"))
                p.nozzle = NozzleType.Aerospike;

            // Per-part overrides from RPT_ENGINE config nodes, joined by part name.
            if (overrides.TryGetValue(name.Replace('_', '.'), out Override o))
            {
                if (o.kind.HasValue) p.kind = o.kind.Value;
                if (o.sizeScale.HasValue) p.sizeScale = o.sizeScale.Value;
                if (o.densityScale.HasValue) p.densityScale = o.densityScale.Value;
                if (o.visibility.HasValue) p.visibilityMul = o.visibility.Value;

                if (o.waterFrac.HasValue) p.waterFrac = o.waterFrac.Value;
                if (o.dilution.HasValue) p.dilution = o.dilution.Value;
                // MPa to the stored unit: 7 in config is stored as 7,000,000.
                if (o.chamberPressureMPa.HasValue) p.chamberPressure = o.chamberPressureMPa.Value * 1e6f;
                if (o.expansionRatio.HasValue) p.expansionRatio = o.expansionRatio.Value;
                if (o.exitDiameter.HasValue) p.exitDiameter = o.exitDiameter.Value;
                if (o.exitAngle.HasValue) p.exitHalfAngle = o.exitAngle.Value;
                if (o.nozzle.HasValue) p.nozzle = o.nozzle.Value;

                // Recomputed from kind alone whenever an override matches. A Nuclear engine named
                // in any RPT_ENGINE node therefore ends up enabled, while Classify leaves Nuclear
                // disabled; plume = None turns the plume off.
                p.enabled = p.kind != PlumeKind.None;
            }

            cache[key] = p;
            return p;
        }

        static EnginePlumeProfile Classify(ModuleEngines engine)
        {
            EnginePlumeProfile p = new EnginePlumeProfile();

            // Solid motors are decided before the propellants are examined, so their fuel list
            // plays no part.
            if (EngineClusterUtils.IsSolidRocket(engine))
            {
                p.kind = PlumeKind.Solid;
                return p;
            }

            // Some mods (e.g. Avalanche) declare solid rocket motors as plain
            // engines whose power effect is a SolidSmoke effect -- detectable by
            // the effect name regardless of what stock HasSolidFuel says.
            ModuleEnginesFX fx = engine as ModuleEnginesFX;
            if (fx != null && !string.IsNullOrEmpty(fx.powerEffectName)
                && fx.powerEffectName.IndexOf("SolidSmoke", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                ModCompat.NoteAvalanche();
                p.kind = PlumeKind.Solid;
                return p;
            }

            // Each propellant sets at most one flag, because the first matching test in the chain
            // below wins; a name containing "Hydrogen" counts only as hydrogen.
            bool hasH = false, hasMethane = false, hasKerosene = false, hasOxidizer = false;
            bool hasAir = false, hasMono = false, otherProp = false;

            if (engine != null && engine.propellants != null)
            {
                for (int i = 0; i < engine.propellants.Count; i++)
                {
                    string pn = engine.propellants[i] != null ? engine.propellants[i].name : null;
                    if (string.IsNullOrEmpty(pn)) continue;

                    // ElectricCharge and EnrichedUranium are ignored; any other unrecognised name
                    // sets otherProp.
                    if (pn.IndexOf("Hydrogen", StringComparison.OrdinalIgnoreCase) >= 0) hasH = true;
                    else if (pn.IndexOf("Methane", StringComparison.OrdinalIgnoreCase) >= 0) hasMethane = true;
                    else if (pn == "LiquidFuel") hasKerosene = true;
                    else if (pn == "Oxidizer" || pn.IndexOf("LqdOxygen", StringComparison.OrdinalIgnoreCase) >= 0) hasOxidizer = true;
                    else if (pn == "IntakeAir" || pn == "IntakeAtm") hasAir = true;
                    else if (pn == "MonoPropellant") hasMono = true;
                    else if (pn != "ElectricCharge" && pn != "EnrichedUranium") otherProp = true;
                }
            }

            // Order sets precedence. Any intake air gives None even with fuel present. Hydrogen
            // with oxidizer is Hydrolox, and hydrogen alone is Nuclear. Methane is Methalox with
            // or without oxidizer. LiquidFuel plus Oxidizer is Kerolox, and LiquidFuel alone is
            // Nuclear. For example, LqdHydrogen with LqdOxygen gives Hydrolox. A module with no
            // propellants, or only the two ignored ones, falls through to Kerolox.
            if (hasAir)
                p.kind = PlumeKind.None; // air-breathing: no plume
            else if (hasH && hasOxidizer)
                p.kind = PlumeKind.Hydrolox;
            else if (hasH)
                p.kind = PlumeKind.Nuclear; // nuclear thermal
            else if (hasMethane)
                p.kind = PlumeKind.Methalox;
            else if (hasKerosene && hasOxidizer)
                p.kind = PlumeKind.Kerolox;
            else if (hasKerosene)
                p.kind = PlumeKind.Nuclear; // kerosene/nuclear thermal
            else if (hasMono)
                p.kind = PlumeKind.Hypergolic;
            else if (otherProp)
                p.kind = PlumeKind.None; // exotic propellant - unknown colour; leave off
            else
                p.kind = PlumeKind.Kerolox;

            // Nuclear plumes are classified but left disabled here; only a matching RPT_ENGINE
            // override enables them, through For.
            p.enabled = p.kind != PlumeKind.None && p.kind != PlumeKind.Nuclear;
            return p;
        }
    }
}
