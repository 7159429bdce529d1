using System;
using RaymarchedPlumeTrails;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class PlumePhysicsTests
    {
        const double SeaLevel = 101325, G = 1.22; // kerolox gamma, Tc 3670 K

        static EngineSpec Engine(NozzleType nozzle, double eps, double pc) => new EngineSpec
        {
            kind = PropellantKind.Kerolox, nozzle = nozzle, expansionRatio = eps, chamberPressure = pc,
            exitDiameter = 1, throttle = 1, mdot = 100,
        };

        static void Near(double expected, double actual, double tol = 1e-6) =>
            Assert.True(Math.Abs(actual - expected) <= tol * Math.Max(Math.Abs(expected), 1), $"expected {expected}, got {actual}");

        [Fact]
        public void IsentropicRelationsMatchTextbookValuesAndInvert()
        {
            // gamma 1.4 at Mach 2: A/A* 1.6875, p0/p 7.8244, Prandtl-Meyer 26.380 deg; its limit 130.454 deg.
            Near(1.6875, PlumePhysics.AreaRatio(2, 1.4));
            Near(7.8244, PlumePhysics.PressureRatio(2, 1.4), 1e-5);
            Near(26.380 * Math.PI / 180, PlumePhysics.PrandtlMeyer(2, 1.4), 1e-4);
            Near(130.454 * Math.PI / 180, PlumePhysics.PrandtlMeyerMax(1.4), 1e-5);
            Near(1, PlumePhysics.AreaRatio(1, G));
            double last = 1;
            foreach (var eps in new[] { 4.0, 16.0, 69.0 })
            {
                double m = PlumePhysics.MachFromAreaRatio(eps, G);
                Assert.True(m > last); // supersonic branch: a larger area ratio gives a faster exit
                last = m;
                Near(eps, PlumePhysics.AreaRatio(m, G), 1e-9);
                Near(m, PlumePhysics.MachFromPressureRatio(PlumePhysics.PressureRatio(m, G), G), 1e-9);
            }
            // No supersonic solution below an area ratio of 1; sub-ambient ratios and subsonic flow give no NaN.
            Assert.Equal(1.0001, PlumePhysics.MachFromAreaRatio(0.5, G));
            Assert.Equal(0, PlumePhysics.MachFromPressureRatio(0.5, G));
            Assert.Equal(0, PlumePhysics.PrandtlMeyer(0.5, G));
        }

        [Fact]
        public void BellExitFollowsAreaRatioAndIsUnderExpandedInVacuumOverExpandedAtSeaLevel()
        {
            double bell = PlumePhysics.DefaultBellHalfAngleDeg * Math.PI / 180;
            var e = Engine(NozzleType.Bell, 16, 1e7); // exit near 64 kPa
            double me = PlumePhysics.MachFromAreaRatio(16, G);
            var vac = PlumePhysics.Compute(e, 0);
            Near(me, vac.Me);
            Near(1e7 / PlumePhysics.PressureRatio(me, G), vac.Pe);
            Near(3670 / (1 + 0.5 * (G - 1) * me * me), vac.Te);
            Assert.Equal(1, vac.De);
            // Vacuum is floored at 1e-4 of the exit pressure: strongly under-expanded, jet and lip open out, Mach disk.
            Near(1e4, vac.PR);
            Assert.False(vac.separated);
            Assert.True(vac.Dj > vac.De && vac.lipAngle > bell && vac.machDiskX > 0);

            var sl = PlumePhysics.Compute(e, SeaLevel);
            Near(vac.Pe / SeaLevel, sl.PR); // same exit; 0.63 lies between the separation ratio and 1
            Assert.True(sl.PR < 1 && sl.PR > PlumePhysics.SeparationRatio && !sl.separated);
            Assert.True(sl.Dj < sl.De && sl.lipAngle < bell && sl.machDiskX == 0);

            // Exit pressure scales with throttle at the same exit Mach.
            e.throttle = 0.5;
            var half = PlumePhysics.Compute(e, 0);
            Near(vac.Me, half.Me);
            Near(0.5 * vac.Pe, half.Pe);
            Near(5e6, half.Pc);
            Near(1e7, half.PcFull);
        }

        [Fact]
        public void LargeBellSeparatesBelowSeparationRatioOfAmbient()
        {
            var e = Engine(NozzleType.Bell, 100, 7e6);
            double me = PlumePhysics.MachFromAreaRatio(100, G), pe = 7e6 / PlumePhysics.PressureRatio(me, G); // ~4.2 kPa
            var sl = PlumePhysics.Compute(e, SeaLevel);
            Assert.True(sl.separated);
            // The separated exit sits at the separation ratio times ambient, at a lower Mach than the wall's.
            Near(PlumePhysics.SeparationRatio * SeaLevel, sl.Pe);
            Near(PlumePhysics.SeparationRatio, sl.PR);
            Assert.True(sl.Me < me && sl.Me >= 1.05);
            Assert.Equal(1, sl.De);
            Assert.False(PlumePhysics.Compute(e, 0).separated);
            // The limit: exit pressure just above / below 0.38 of ambient.
            Assert.False(PlumePhysics.Compute(e, 0.99 * pe / PlumePhysics.SeparationRatio).separated);
            Assert.True(PlumePhysics.Compute(e, 1.01 * pe / PlumePhysics.SeparationRatio).separated);
        }

        [Fact]
        public void AerospikeExitPressureFollowsAmbientWhenOverExpanded()
        {
            var e = Engine(NozzleType.Aerospike, 100, 7e6);
            var sl = PlumePhysics.Compute(e, SeaLevel);
            var high = PlumePhysics.Compute(e, 20000);
            foreach (var s in new[] { sl, high })
            {
                Assert.False(s.separated);
                Near(s.Pa, s.Pe); // fully expanded: no shock cells, no lip turn
                Near(1, s.PR);
                Assert.Equal(0, s.shockStrength);
                Assert.Equal(0, s.lipAngle, 9);
            }
            Assert.True(sl.Me < high.Me); // thinner air lets the spike expand further
            // Under-expanded in vacuum it keeps its design exit like a bell.
            var vac = PlumePhysics.Compute(e, 0);
            Near(PlumePhysics.MachFromAreaRatio(100, G), vac.Me);
            Assert.True(vac.PR > 1);
        }

        [Fact]
        public void PaletteGivesEachPropellantItsColour()
        {
            PlumeSpectrum.Palette(PropellantKind.Kerolox, 1, out var kero, out _, out var keroKnot, out _);
            PlumeSpectrum.Palette(PropellantKind.Solid, 1, out var solid, out _, out _, out _);
            PlumeSpectrum.Palette(PropellantKind.Hydrolox, 0, out var hydro, out _, out _, out var hydroAfterVac);
            PlumeSpectrum.Palette(PropellantKind.Hydrolox, 1, out _, out _, out _, out var hydroAfterAir);
            // Kerolox: sooty 2300 K blackbody, orange (red peak, less green, little blue).
            Assert.True(kero[0] == 1 && kero[1] < 0.75f && kero[2] < 0.5f * kero[1]);
            // Solid burns hotter (2600 K): whiter than kerolox; kerolox knots (3000 K) whiter than its core.
            Assert.True(solid[0] == 1 && solid[1] > kero[1] && solid[2] > kero[2]);
            Assert.True(keroKnot[1] > kero[1] && keroKnot[2] > kero[2]);
            // Hydrolox: blue continuum, blue peak.
            Assert.True(hydro[2] == 1 && hydro[0] < hydro[1] && hydro[1] < hydro[2]);
            Assert.Equal(1, hydroAfterVac[2]);
            // In air the sodium line yellows its afterburn: red and green rise against the blue.
            Assert.True(hydroAfterAir[0] > hydroAfterVac[0] + 0.3f && hydroAfterAir[1] > hydroAfterVac[1]);
            // A line has unit area: an H-alpha weight of 1 sums to 1 over the wavelengths.
            double area = 0;
            for (double l = 640; l <= 672; l += 0.1)
                area += PlumeSpectrum.Spectrum(new PlumeSpectrum.Mix { hAlpha = 1 }, l) * 0.1;
            Assert.Equal(1, area, 1);
        }

        static PuffPhysics.Ambient Air() => new PuffPhysics.Ambient { T = 288, P = 101325, rho = 101325 / (PuffPhysics.RAir * 288) };

        [Fact]
        public void PuffStepHotPuffRisesAndNeutralPuffSharesMomentum()
        {
            var p = PuffPhysics.Defaults();
            var a = Air();
            // Hot exhaust at rest: lighter than air, so it rises; ambient turbulence still entrains air, which cools it.
            var hot = new PuffPhysics.State { M = 10, Me = 10, T = 900 };
            var h = hot;
            PuffPhysics.Step(ref h, 0.1f, a, Vector3.up, 9.81f, p);
            Assert.True(h.vel.y > 0 && h.vel.x == 0 && h.vel.z == 0);
            Assert.True(h.M > hot.M && h.T < hot.T && h.T > a.T);
            Assert.True(h.radius > PuffPhysics.RadiusFromMass(hot.M, PuffPhysics.Density(a.P, hot.T, hot.Me, hot.M)));

            // Air at ambient temperature moving through still air: no buoyancy, and the entrained still air
            // slows it so that momentum (with the added mass of the dragged fluid) is conserved.
            var s = new PuffPhysics.State { vel = new Vector3(10, 0, 0), M = 10, Me = 0, T = 288 };
            PuffPhysics.Step(ref s, 0.1f, a, Vector3.up, 9.81f, p);
            float dM = s.M - 10, mAdded = 10 + p.addedMass * 10; // V = M / rho for a neutral puff
            Assert.True(dM > 0);
            Near(10 * mAdded / (mAdded + dM), s.vel.x, 1e-5);
            Assert.Equal(0, s.vel.y, 4);
            Assert.Equal(288, s.T, 3);
        }

        [Fact]
        public void GroundContactLiftsPuffAndTurnsImpactIntoWallJet()
        {
            var p = PuffPhysics.Defaults();
            var s = new PuffPhysics.State { vel = new Vector3(0, -10, 0), radius = 2 };
            // Above the contact height (0.6 radius) nothing changes.
            var free = s;
            Assert.Equal(5f, PuffPhysics.Ground(ref free, 5f, Vector3.up, Vector3.right, 0.1f, p));
            Assert.Equal(s.vel, free.vel);
            // Sinking into the ground: lifted to 0.6 r, 10% of the impact rebounds, 90% spreads outward,
            // and wall friction slows the spread by exp(-0.04 * 9 / 2 * dt).
            Assert.Equal(1.2f, PuffPhysics.Ground(ref s, 0.5f, Vector3.up, Vector3.right, 0.1f, p), 5);
            Assert.Equal(1f, s.vel.y, 4);
            Near(9 * Math.Exp(-0.04 * 9 / 2 * 0.1), s.vel.x, 1e-5);
            // Already rising out of the ground: lifted, but no bounce.
            var rising = new PuffPhysics.State { vel = new Vector3(0, 3, 0), radius = 2 };
            Assert.Equal(1.2f, PuffPhysics.Ground(ref rising, 0f, Vector3.up, Vector3.right, 0.1f, p), 5);
            Assert.Equal(new Vector3(0, 3, 0), rising.vel);
        }

        [Fact]
        public void SunTintIsKeptPerHeightBandWithoutMixingLowAndHighBands()
        {
            CelestialBody body = CelestialBody.Create("tint test body", 600000, 3.5316e12, new Vector3d(0, -600000, 0));
            body.atmosphere = true;
            body.atmosphereDepth = 70000;
            body.flightGlobalsIndex = 77;
            Vessel vessel = Vessel.Create("tint test", body, new Vector3d(0, 0, 0));
            FlightGlobals.SetActiveVessel(vessel);
            // A low sun, 3 degrees above the horizon.
            Shader.SetGlobalVector("_SmokeSunDir", new Vector4(0.9986f, 0.0523f, 0f, 0f));
            try
            {
                Color low = ScattererSun.TintAt(new Vector3(0f, 650f, 0f));
                Color high = ScattererSun.TintAt(new Vector3(0f, 3200f, 0f));
                // Less air toward the sun from higher up: less reddened.
                Assert.True(high.b > low.b + 0.05f, low + " " + high);
            }
            finally
            {
                Shader.SetGlobalVector("_SmokeSunDir", Vector4.zero);
                UnityEngine.Object.DestroyImmediate(vessel.gameObject);
                UnityEngine.Object.DestroyImmediate(body.gameObject);
            }
        }
    }
}
