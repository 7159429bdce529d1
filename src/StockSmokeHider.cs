using System;
using System.Collections.Generic;
using UnityEngine;

namespace RaymarchedPlumeTrails
{
    // hides the stock engine smoke while the new trail is running: the new trail is meant
    // to REPLACE it, not decorate it.
    //
    // Hiding, not destroying: the particle renderers of stock smoke objects below engine
    // parts are switched off while the engine reports a replacement, and back on the moment
    // the replacement stops being reported (throttle down, fuel out, vessel gone). All are
    // re-enabled when the feature is off, when no trail was drawn this frame, and when this
    // object is destroyed.
    //
    // Which renderers are smoke? Those whose object or a parent up to the part is named with
    // a smoke word - except when a name marks flames, sparks, glow or debris.
    [KSPAddon(KSPAddon.Startup.Flight, false), DefaultExecutionOrder(110)]
    public class StockSmokeHider : MonoBehaviour
    {
        /// <summary>
        /// Stamped with physics time on each report. Nothing is recorded while hiding is switched
        /// off.
        /// </summary>
        internal static void ReportReplacement(uint partId)
        {
            if (!SmokeTuning.HideStockSmoke)
                return;
            replacements[partId] = Time.fixedTime;
        }

        /// <summary>
        /// A report stays current for two physics steps or 0.08 s, whichever is longer. At a 0.02 s
        /// step that is 0.08 s; at 0.05 s it is 0.1 s. So one late report does not make stock smoke
        /// flicker back.
        /// </summary>
        private static bool HasReplacement(uint partId)
        {
            float reported;
            return replacements.TryGetValue(partId, out reported)
                   && Time.fixedTime - reported <= Mathf.Max(2f * Time.fixedDeltaTime, 0.08f);
        }

        private static readonly string[] SmokeWords =
        { "smoke", "trail", "fume", "vapor", "vapour", "contrail", "dust" };
        // names that are never hidden, even below a smoke-named object
        private static readonly string[] KeepWords =
        { "flame", "fire", "blaze", "spark", "chunk", "flare", "glow", "shock" };

        private static bool IsSmoke(Transform t, Transform partRoot)
        {
            // walking up: a smoke word on the object or one of its parents, but not beyond
            // the part, and never when a keep word appears on the way
            bool smokeName = false;
            // The part's own name is never checked. The walk does not stop at the first smoke
            // word, so a keep word higher up still vetoes it.
            for (Transform tt = t; tt != null && tt != partRoot; tt = tt.parent)
            {
                string n = tt.name.ToLowerInvariant();
                for (int i = 0; i < KeepWords.Length; i++)
                    if (n.Contains(KeepWords[i]))
                        return false;
                for (int i = 0; i < SmokeWords.Length; i++)
                    if (n.Contains(SmokeWords[i]))
                        smokeName = true;
            }
            return smokeName;
        }

        // scan (only every couple of seconds)
        private readonly Dictionary<ParticleSystemRenderer, uint> candidates = new Dictionary<ParticleSystemRenderer, uint>();
        private readonly HashSet<ParticleSystemRenderer> hidden = new HashSet<ParticleSystemRenderer>();
        private readonly List<ParticleSystemRenderer> toRestore = new List<ParticleSystemRenderer>();
        private static readonly Dictionary<uint, float> replacements = new Dictionary<uint, float>();
        private float nextScan;

        /// <summary>
        /// Only engine parts are searched. Inactive children are included, so smoke objects are
        /// found before they start. Each renderer is keyed to its part's flightID.
        /// </summary>
        private void Scan()
        {
            candidates.Clear();
            List<Vessel> vessels = FlightGlobals.VesselsLoaded;
            if (vessels == null)
                return;
            for (int v = 0; v < vessels.Count; v++)
            {
                Vessel vessel = vessels[v];
                if (vessel == null || vessel.parts == null)
                    continue;
                for (int p = 0; p < vessel.parts.Count; p++)
                {
                    Part part = vessel.parts[p];
                    if (part == null || part.FindModuleImplementing<ModuleEngines>() == null)
                        continue;
                    ParticleSystemRenderer[] renderers = part.GetComponentsInChildren<ParticleSystemRenderer>(true);
                    for (int r = 0; r < renderers.Length; r++)
                        if (renderers[r] != null && IsSmoke(renderers[r].transform, part.transform))
                            candidates[renderers[r]] = part.flightID;
                }
            }
        }

        private void Restore(ParticleSystemRenderer renderer)
        {
            if (renderer != null)
                renderer.enabled = true;
            // Removed even when the renderer is already destroyed, so dead entries do not pile up
            // in the set.
            hidden.Remove(renderer);
        }

        private void RestoreAll()
        {
            foreach (ParticleSystemRenderer r in hidden)
                if (r != null)
                    r.enabled = true;
            hidden.Clear();
        }

        private void LateUpdate()
        {
            bool wanted = SmokeTuning.HideStockSmoke && SmokeTuning.NewTrail && ModSettings.Enabled;
            // Stock smoke is hidden only on frames where the new trail was actually drawn. On any
            // other frame everything comes back.
            if (!wanted || HalfResSmokeRenderer.TrailDrawFrame != Time.frameCount)
            {
                RestoreAll();
                if (!wanted)
                    nextScan = 0f;
                return;
            }
            if (Time.time >= nextScan)
            {
                Scan();
                nextScan = Time.time + 2f;
            }
            // re-show renderers that vanished, dropped out of the scan, or whose engine no
            // longer reports a replacement
            toRestore.Clear();
            foreach (ParticleSystemRenderer r in hidden)
            {
                uint partId;
                if (r == null || !candidates.TryGetValue(r, out partId) || !HasReplacement(partId))
                    toRestore.Add(r);
            }
            for (int i = 0; i < toRestore.Count; i++)
                Restore(toRestore[i]);
            foreach (KeyValuePair<ParticleSystemRenderer, uint> c in candidates)
            {
                ParticleSystemRenderer r = c.Key;
                // Renderers already off are skipped. That covers ones this class hid and ones
                // switched off elsewhere, so a restore never turns on something it did not hide.
                if (r == null || !r.enabled || !HasReplacement(c.Value))
                    continue;
                hidden.Add(r);
                r.enabled = false;
            }
        }

        private void OnDestroy()
        {
            RestoreAll();
            // The report table is static. Clearing it keeps stale reports and part ids out of the
            // next flight scene.
            replacements.Clear();
        }
    }
}
