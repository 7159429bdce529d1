/*
 * Turns synthetic emission spectra into RGB tints for four plume regions. Spectrum adds up the
 * terms a Mix turns on: a Planck curve scaled to a reference, Gaussian emission lines and a
 * falling blue continuum. ToRgb samples that sum every 2 nm from 380 to 780 nm against an analytic
 * CIE fit, converts XYZ to linear sRGB, scales by the largest channel and applies a 2.2 gamma.
 * Palette picks a Mix for core, rim, knot and afterburn per propellant kind and returns each as a
 * three-element array. Because of that scaling, only the ratios between terms in one Mix change
 * the colour, not the overall strength.
 */
using System;
using UnityEngine;

namespace RaymarchedPlumeTrails
{
    // Per-species line spectra for plume tinting. Gaussian lines, summed,
    // converted through CIE 1931; radical and sodium lines get boosted so the
    // fine structure stays visible against continua.
    public static class PlumeSpectrum
    {
        const double RadicalScale = 25.0;

        /// <summary>
        /// Two-sided Gaussian with peak 1 at mu, width s1 below mu and s2 above it.
        /// </summary>
        static double G(double l, double mu, double s1, double s2)
        {
            double s = l < mu ? s1 : s2;
            double z = (l - mu) / s;
            return Math.Exp(-0.5 * z * z);
        }

        // Wyman et al. analytic fit to the CIE color matching functions.
        static void Cie(double l, out double x, out double y, out double z)
        {
            x = 1.056 * G(l, 599.8, 37.9, 31) + 0.362 * G(l, 442, 16.0, 26.7) - 0.065 * G(l, 501.1, 20.4, 26.2);
            y = 0.821 * G(l, 568.8, 46.9, 40.5) + 0.286 * G(l, 530.9, 16.3, 31.1);
            z = 1.217 * G(l, 437, 11.8, 36) + 0.681 * G(l, 459, 26.0, 13.8);
        }
        static double Planck(double lnm, double T)
        {
            // Planck radiance from the two radiation constants, divided by the radiance at 600 nm
            // and 2000 K, so a bb weight is relative to that point; l = 600, T = 2000 returns
            // exactly 1.
            double lm = lnm * 1e-9;
            double v = 1.191042972e-16 / (Math.Pow(lm, 5) * (Math.Exp(1.438776877e-2 / (lm * T)) - 1.0));
            double lr = 600e-9; // 600 nm at 2000 K as reference
            double vr = 1.191042972e-16 / (Math.Pow(lr, 5) * (Math.Exp(1.438776877e-2 / (lr * 2000)) - 1.0));
            return v / vr;
        }
        static double Line(double l, double mu, double sigma)
        {
            double z = (l - mu) / sigma;
            // The divisor is close to sigma·√(2π), so each line carries roughly unit area over
            // wavelength: a narrower line is taller, not brighter in total.
            return Math.Exp(-0.5 * z * z) / (sigma * 2.5);
        }

        public static double Spectrum(Mix m, double l)
        {
            double s = 0;
            if (m.bb > 0) s += m.bb * Planck(l, m.bbT);
            if (m.radicals > 0)
                s += RadicalScale * m.radicals * (1.00 * Line(l, 431.5, 3)
                    + 0.25 * Line(l, 388.5, 2) + 0.20 * Line(l, 516.5, 6) + 0.14 * Line(l, 473.7, 6) + 0.08 * Line(l, 563.5, 6));
            // The continuum falls by a factor of e every 110 nm from 300 nm; at 380 nm it is
            // 0.5·exp(-80/110) ≈ 0.24 per unit weight.
            if (m.blueContinuum > 0) s += m.blueContinuum * 0.5 * Math.Exp(-(l - 300) / 110.0);
            if (m.sodium > 0) s += m.sodium * 3.0 * (Line(l, 589.0, 0.9) + 0.5 * Line(l, 589.6, 0.9));
            if (m.hAlpha > 0) s += m.hAlpha * Line(l, 656.3, 1.2);
            return s;
        }

        public struct Mix
        {
            public double bbT, bb, radicals, blueContinuum, sodium, hAlpha;
        }

        public static void ToRgb(Mix m, out float r, out float g, out float b)
        {
            double X = 0, Y = 0, Z = 0;
            // The sums are not multiplied by the 2 nm step because the later division by the peak
            // channel cancels any constant factor.
            for (int l = 380; l <= 780; l += 2)
            {
                Cie(l, out double x, out double y, out double z);
                double s = Spectrum(m, l);
                X += x * s; Y += y * s; Z += z * s;
            }
            // XYZ -> linear sRGB, normalize to peak, gamma.
            double rr = 3.2406 * X - 1.5372 * Y - 0.4986 * Z;
            double gg = -0.9689 * X + 1.8758 * Y + 0.0415 * Z;
            double bb2 = 0.0557 * X - 0.2040 * Y + 1.0570 * Z;
            // The 1e-12 floor avoids dividing by zero. For an all-zero Mix, or when every channel
            // is negative, all three outputs come out 0 (black) after clipping.
            double mx = Math.Max(Math.Max(rr, gg), Math.Max(bb2, 1e-12));
            rr = Math.Max(rr, 0) / mx; gg = Math.Max(gg, 0) / mx; bb2 = Math.Max(bb2, 0) / mx;
            r = (float)Math.Pow(rr, 1.0 / 2.2);
            g = (float)Math.Pow(gg, 1.0 / 2.2);
            b = (float)Math.Pow(bb2, 1.0 / 2.2);
        }

        public static void Palette(PropellantKind kind, double air,
            out float[] core, out float[] rim, out float[] knot, out float[] after)
        {
            // Fields left unset in a Mix stay zero, so Spectrum skips those terms entirely.
            Mix mc = default, mr = default, mk = default, ma = default;
            switch (kind)
            {
                case PropellantKind.Kerolox:
                    // Sooty blackbody plus faint radical lines.
                    mc = new Mix { bbT = 2300, bb = 1.0, radicals = 0.02 };
                    mr = new Mix { bbT = 1950, bb = 0.7, radicals = 0.03 };
                    mk = new Mix { bbT = 3000, bb = 1.2, radicals = 0.05 };
                    ma = new Mix { bbT = 2150, bb = 1.0, radicals = 0.01 };
                    break;
                case PropellantKind.Methalox:
                    mc = new Mix { bbT = 2100, bb = 0.02, radicals = 0.06 };
                    mr = new Mix { bbT = 1900, bb = 0.07, radicals = 0.05 };
                    mk = new Mix { bbT = 2100, bb = 0.012, radicals = 0.08 };
                    ma = new Mix { bbT = 1750, bb = 0.3, radicals = 0.02 };
                    break;
                case PropellantKind.Hydrolox:
                    // Blue continuum; sodium contamination yellows it in air.
                    mc = new Mix { blueContinuum = 1.0 - 0.1 * air, sodium = 0.05 * air, hAlpha = 0.05 };
                    mr = new Mix { blueContinuum = 0.6 - 0.1 * air, sodium = 0.09 * air, hAlpha = 0.05 };
                    mk = new Mix { blueContinuum = 1.2 - 0.1 * air, sodium = 0.05 * air, hAlpha = 0.08 };
                    ma = new Mix { blueContinuum = 0.3 - 0.05 * air, sodium = 0.12 * air, bbT = 1800, bb = 0.01 * air };
                    break;
                case PropellantKind.Solid:
                    mc = new Mix { bbT = 2600, bb = 1.0 };
                    mr = new Mix { bbT = 2200, bb = 0.8 };
                    mk = new Mix { bbT = 3000, bb = 1.2 };
                    ma = new Mix { bbT = 2150, bb = 1.0 };
                    break;
                case PropellantKind.Hypergolic:
                    mc = new Mix { bbT = 2300, bb = 0.25, radicals = 0.02 };
                    mr = new Mix { bbT = 1900, bb = 0.25, radicals = 0.02 };
                    mk = new Mix { bbT = 2900, bb = 0.30, radicals = 0.03 };
                    ma = new Mix { bbT = 2000, bb = 0.2, radicals = 0.01 };
                    break;
                default: // generic: faint blue continuum
                    mc = new Mix { blueContinuum = 1.0, hAlpha = 0.1 };
                    mr = new Mix { blueContinuum = 0.6, hAlpha = 0.1 };
                    mk = new Mix { blueContinuum = 1.2, hAlpha = 0.15 };
                    ma = new Mix { blueContinuum = 0.3, hAlpha = 0.05 };
                    break;
            }
            // Each conversion runs 201 spectral samples, so one Palette call evaluates Spectrum
            // 804 times.
            core = Rgb(mc); rim = Rgb(mr); knot = Rgb(mk); after = Rgb(ma);
        }

        static float[] Rgb(Mix m)
        {
            ToRgb(m, out float r, out float g, out float b);
            return new float[] { r, g, b };
        }
    }
}
