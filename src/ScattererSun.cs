using System;
using System.Collections.Generic;
using UnityEngine;

namespace RaymarchedPlumeTrails
{
    // Sunlight tint at a world position: transmittance along the path
    // toward the sun through the current body's atmosphere (Rayleigh plus
    // a low Mie layer), computed on the CPU and cached per height and
    // sun-angle bucket. Multiplied into the sunlit color of a volume.
    public static class ScattererSun
    {
        /// <summary>
        /// Shared across bodies; wiped whole once past 6000 entries.
        /// </summary>
        static readonly Dictionary<long, Color> cache = new Dictionary<long, Color>();

        // Earth Rayleigh coefficients (per m) and Mie extinction.
        static readonly Vector3 betaR = new Vector3(5.8e-6f, 13.5e-6f, 33.1e-6f);
        /// <summary>
        /// Mie extinction is equal on all channels, with a scale height 15% of the Rayleigh one.
        /// </summary>
        const float BetaMieExt = 2.2e-5f;
        const float MieHeightRatio = 0.15f;

        public static Color TintAt(Vector3 worldPos)
        {
            if (!SmokeTuning.ScattererSunTint || SmokeTuning.ScattererTintStrength < 0.01f)
                return Color.white;
            var body = FlightGlobals.currentMainBody;
            if (body == null || !body.atmosphere || body.atmosphereDepth < 1000.0)
                return Color.white;
            var v = Shader.GetGlobalVector("_SmokeSunDir");
            var sun = new Vector3(v.x, v.y, v.z);
            // A zero sun vector means no direction is set, so no tint.
            if (sun.sqrMagnitude < 1e-4f) return Color.white;
            sun.Normalize();

            var d = worldPos - (Vector3)body.position;
            double r0 = d.magnitude;
            if (r0 < 1.0) return Color.white;
            // Cosine between local up and the sun, taken before the radius is clamped.
            double mu = Vector3.Dot(d / (float)r0, sun);
            if (r0 < body.Radius) r0 = body.Radius; // submerged below terrain

            double h = r0 - body.Radius;
            // Above the atmosphere there is no air on the path.
            if (h > body.atmosphereDepth) return Color.white;
            // Cache by body, 100-500 m height bucket, 1/300 cosine bucket.
            long key = (((long)body.flightGlobalsIndex) << 40)
                ^ ((long)(h < 3000 ? h / 100 : 30 + h / 500) << 20)
                ^ (long)(Math.Round(mu * 300) + 400);
            // round(mu·300) + 400 lies in 100..700, inside the low 20 bits; the body index starts
            // at bit 40.
            if (!cache.TryGetValue(key, out Color c))
            {
                c = Compute(body, r0, mu);
                if (cache.Count > 6000) cache.Clear();
                cache[key] = c;
            }
            // Strength 0 gives white, 1 the full tint.
            return Color.Lerp(Color.white, c, Mathf.Clamp01(SmokeTuning.ScattererTintStrength));
        }

        public static void ApplyAt(MaterialPropertyBlock block, Vector3 worldPos)
        {
            Color c = TintAt(worldPos);
            // Near-white tints leave the block untouched; otherwise each call multiplies the
            // current _SunlitColor, so repeated calls compound.
            if (c.r > 0.999f && c.g > 0.999f && c.b > 0.999f) return;
            block.SetColor("_SunlitColor",
                block.GetColor("_SunlitColor") * c);
        }

        static Color Compute(CelestialBody body, double r0, double mu)
        {
            // Scale height from the body's own pressure profile.
            double radius = body.Radius, depth = body.atmosphereDepth;
            double top = radius + depth;
            // H = Δz / ln(p0/p1) over the lowest 20%: p1 = p0/e at 14 km gives H = 14 km. Fallback
            // depth/7, floor 500 m.
            double p0 = body.GetPressure(0), p1 = body.GetPressure(0.2 * depth);
            double scaleH = (p0 > 1e-6 && p1 > 1e-9 && p1 < p0)
                ? (0.2 * depth / Math.Log(p0 / p1)) : depth / 7.0;
            scaleH = Math.Max(scaleH, 500.0);
            // Optical depth scales with surface pressure over 101.325, clamped to 0.02..20.
            float masses = Mathf.Clamp((float)(p0 / 101.325), 0.02f, 20.0f);

            // Far root of t² + 2·r0·mu·t + r0² - top² = 0.
            double b = r0 * mu;
            double c = r0 * r0 - top * top;
            double disc = b * b - c;
            if (disc <= 0) return Color.white;
            double far = -b + Math.Sqrt(disc);
            if (far <= 0) return Color.white;
            // Sun below the horizon: the path would hit the body, so use
            // the grazing tangent path instead.
            if (mu < 0 && r0 * Math.Sqrt(1 - mu * mu) < radius)
            {
                far = Math.Sqrt(Math.Max(top * top - radius * radius, 1.0)) * 2.0;
                // Direction just above the surface tangent (scaled by 0.9999); the exit distance
                // is solved again for it.
                mu = -Math.Sqrt(Math.Max(1 - radius * radius / (r0 * r0), 0.0)) * 0.9999;
                b = r0 * mu;
                c = r0 * r0 - top * top;
                disc = b * b - c;
                far = -b + Math.Sqrt(Math.Max(disc, 1.0));
            }

            const int N = 40;
            double t, len;
            double odR = 0, odM = 0;
            for (int i = 0; i < N; i++)
            {
                double f = (i + 0.5) / N;
                // Each step is the derivative of far·f² times 1/N, so the steps sum to about far.
                t = far * f * f; // quadratic spacing, denser near start
                len = far * 2 * f / N;
                // Altitude at distance t by the law of cosines, clamped at the surface.
                double rr = Math.Sqrt(Math.Max(r0 * r0 + 2 * r0 * t * mu + t * t, 1.0)) - radius;
                if (rr < 0) rr = 0;
                odR += Math.Exp(-rr / scaleH) * len;
                odM += Math.Exp(-rr / (scaleH * MieHeightRatio)) * len;
            }
            double tr = Math.Exp(-betaR.x * masses * odR - BetaMieExt * masses * odM);
            double tg = Math.Exp(-betaR.y * masses * odR - BetaMieExt * masses * odM);
            double tb = Math.Exp(-betaR.z * masses * odR - BetaMieExt * masses * odM);

            // Normalize to the brightest channel to stay a *tint*; fall back
            // to red/orange when everything is absorbed.
            double mx = Math.Max(tr, Math.Max(tg, tb));
            if (mx < 1e-12) return new Color(1.0f, 0.2f, 0.05f, 1);
            return new Color((float)(tr / mx), (float)(tg / mx), (float)(tb / mx), 1);
        }
    }
}
