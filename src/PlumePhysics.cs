using System;
using UnityEngine;

namespace RaymarchedPlumeTrails
{
    // Plume gas dynamics, Sutton/Cantwell style, feeding the volume shader
    // the same numbers the visible cone is shaped by.
    public static class PlumePhysics
    {
        /// <summary>
        /// Universal gas constant in J/(kmol·K); dividing by a molar weight in kg/kmol gives the
        /// specific R in J/(kg·K).
        /// </summary>
        const double R_UNIVERSAL = 8314.462;
        public const double G0 = 9.80665;
        public const double SeparationRatio = 0.38; // Summerfield
        public const double DefaultBellHalfAngleDeg = 10.0;

        // Supersonic exit Mach from area ratio, and vice versa.
        public static double AreaRatio(double M, double g)
        {
            // Isentropic A/A* at Mach M; it is 1 at M = 1 and rises on the supersonic branch,
            // which the bisection below relies on.
            var t = 2.0 / (g + 1) * (1 + 0.5 * (g - 1) * M * M);
            return 1.0 / M * Math.Pow(t, (g + 1) / (2 * (g - 1)));
        }
        public static double MachFromAreaRatio(double eps, double g)
        {
            // Bisection on the supersonic branch only, bracketed between just above Mach 1 and
            // Mach 40.
            var lo = 1.0001; var hi = 40.0;
            // Area ratios at or below 1 have no supersonic solution, so the lower bound is
            // returned.
            if (eps <= 1) return lo;
            // 70 halvings shrink the bracket far below double precision.
            for (int i = 0; i < 70; i++)
            {
                var mid = 0.5 * (lo + hi);
                if (AreaRatio(mid, g) < eps) lo = mid; else hi = mid;
            }
            return 0.5 * (lo + hi);
        }
        public static double PressureRatio(double M, double g)
            => Math.Pow(1 + 0.5 * (g - 1) * M * M, g / (g - 1)); // p0/p

        public static double MachFromPressureRatio(double p0OverP, double g)
        {
            // Ratios below 1 are clamped so the result is Mach 0 rather than NaN.
            var a = Math.Pow(Math.Max(p0OverP, 1), (g - 1) / g) - 1;
            return Math.Sqrt(Math.Max(2.0 / (g - 1) * a, 0));
        }

        public static double PrandtlMeyer(double M, double g)
        {
            // Subsonic Mach gives 0 instead of a NaN square root.
            var m2 = Math.Max(M * M - 1, 0);
            var k = Math.Sqrt((g + 1) / (g - 1));
            return k * Math.Atan(Math.Sqrt(m2 / k / k)) - Math.Atan(Math.Sqrt(m2));
        }
        /// <summary>
        /// Limit of the Prandtl-Meyer function as Mach goes to infinity.
        /// </summary>
        public static double PrandtlMeyerMax(double g)
            => 0.5 * Math.PI * (Math.Sqrt((g + 1) / (g - 1)) - 1);

        // Resolve the engine into a jet state. Ambient pressure at the
        // model's position decides whether the jet separates.
        public static PlumeState Compute(EngineSpec e, double ambientPa)
        {
            var ch = ExhaustChem.For(e.kind);
            double g = ch.gamma;
            double R = R_UNIVERSAL / ch.molWeight;
            // Engine values of zero or below fall back to the propellant defaults.
            double eps = e.expansionRatio > 0 ? e.expansionRatio : ch.expansion;
            double pc = e.chamberPressure > 0 ? e.chamberPressure : ch.Pc;
            // Throttle floored at 2% keeps exit pressure positive so the ratios below stay finite.
            double th = Math.Max(e.throttle, 0.02);

            // Exit area implied by the sea-level Isp loss (pressure thrust
            // against one atmosphere); exit Mach, area ratio and chamber
            // pressure follow from the vacuum Isp.
            var impliedExitDiameter = 0.0;
            // Runs only when the engine gives neither area ratio nor exit diameter and the two Isp
            // values differ by more than half a second.
            if (e.ispVac > 0 && e.ispSL > 0 && e.ispVac - e.ispSL > 0.5 && e.expansionRatio <= 0
                && e.exitDiameter <= 0 && e.mdot > 0)
            {
                // Pressure-thrust difference against one atmosphere. Example: 300 s and 270 s at
                // 100 kg/s give about 0.290 m², an exit diameter near 0.61 m.
                var exitArea = (e.ispVac - e.ispSL) * G0 * e.mdot / 101325;
                var vEx = e.ispVac * G0;
                // Bisect the exit Mach whose vacuum exhaust speed u + RT/u
                // matches the vacuum Isp.
                var lo = 1.3; var hi = 12.0;
                for (int i = 0; i < 60; i++)
                {
                    var m = 0.5 * (lo + hi);
                    var t = ch.Tc / (1 + 0.5 * (g - 1) * m * m);
                    var a = m * Math.Sqrt(g * R * t);
                    // Vacuum exhaust speed per unit mass, u + RT/u; the bisection assumes it rises
                    // with Mach across 1.3..12.
                    var vacuumSpeed = a + R * t / a;
                    if (vacuumSpeed < vEx) lo = m; else hi = m;
                }
                var M = 0.5 * (lo + hi);
                var tExit = ch.Tc / (1 + 0.5 * (g - 1) * M * M);
                var ae = M * Math.Sqrt(g * R * tExit);
                // Exit static pressure from continuity: rho = mdot/(u·Ae), p = rho·R·T.
                var pExit = e.mdot * R * tExit / (ae * exitArea);
                var dExit = Math.Sqrt(4 * exitArea / Math.PI);
                var ratio = AreaRatio(M, g);
                // Back to chamber pressure through the isentropic ratio.
                var pImp = pExit * PressureRatio(M, g);
                // Adopted only when the resulting geometry is sane.
                if (dExit > 0.1 && dExit < 15 && ratio > 1.5 && ratio < 400
                    && pImp > 2e5 && pImp < 4e7 && !double.IsNaN(dExit) && !double.IsNaN(pImp))
                {
                    eps = ratio;
                    pc = pImp;
                    // Used below when no exit diameter is given.
                    impliedExitDiameter = dExit;
                }
            }

            double Mstar = MachFromAreaRatio(eps, g);
            double t1 = 1 + 0.5 * (g - 1) * Mstar * Mstar;
            double Tstar = ch.Tc / t1;
            double ustar = Mstar * Math.Sqrt(g * R * Tstar);
            double pstar = pc / PressureRatio(Mstar, g);
            double rhostar = pstar / (R * Tstar);
            double dStar = e.exitDiameter > 0 ? e.exitDiameter : impliedExitDiameter;
            // Last fallback sizes the exit to pass the mass flow at exit density and speed; the
            // 1e-6 floor keeps a zero mass flux from dividing by zero.
            if (dStar <= 0)
            {
                // Exit diameter from the mass flow through the exit state.
                double A = e.mdot / (Math.Max(rhostar * ustar, 1e-6));
                dStar = Math.Sqrt(4 * A / Math.PI);
            }

            // Pc is the throttled chamber pressure, PcFull the unthrottled one.
            var s = new PlumeState
            {
                gamma = g, Tc = ch.Tc, sootLoading = ch.sootLoading,
                afterburn = ch.afterburn, gasEmission = ch.emissivityGas,
                spread = ch.spread, Pc = pc * th, PcFull = pc,
            };

            // Exit pressure scales with throttle while the area ratio holds.
            double peFull = pstar;
            double pe = peFull * th;
            // Ambient is floored at 1e-4 of exit pressure, so in vacuum PR tops out at 1e4 and no
            // ratio divides by zero.
            double pa = Math.Max(ambientPa, pe * 1e-4);

            double Me = Mstar, de = dStar;
            s.separated = false;
            // An aerospike adapts only when over-expanded; otherwise it keeps its design exit like
            // a bell. The 1.05 floors keep the adapted exit supersonic.
            if (e.nozzle == NozzleType.Aerospike && pe < pa)
            {
                // Full-expansion spike: exit adapts to roughly ambient.
                Me = Math.Max(MachFromPressureRatio(s.Pc / pa, g), 1.05);
                // Diameter goes with the square root of area ratio, both taken against the same
                // throat.
                de = dStar * Math.Sqrt(AreaRatio(Me, g) / AreaRatio(Mstar, g));
            }
            else if (pe < SeparationRatio * pa)
            {
                // Separated bell: free-streamline Mach from base pressure
                // (Sutton).
                Me = Math.Max(MachFromPressureRatio(s.Pc / (SeparationRatio * pa), g), 1.05);
                // Separated flow acts as if the exit sat at SeparationRatio times ambient, so the
                // effective exit shrinks as ambient rises.
                de = dStar * Math.Sqrt(AreaRatio(Me, g) / AreaRatio(Mstar, g));
                s.separated = true;
            }
            double Te = ch.Tc / (1 + 0.5 * (g - 1) * Me * Me);
            s.Me = Me;
            s.Te = Te;
            s.ve = Me * Math.Sqrt(g * R * Te);
            s.De = dStar;
            // Exit pressure from the throttled chamber pressure and the adapted exit Mach.
            s.Pe = s.Pc / PressureRatio(Me, g);
            s.rhoe = s.Pe / (R * Te);
            s.Pa = pa;
            // PR above 1 is under-expanded, below 1 over-expanded.
            s.PR = s.Pe / s.Pa;
            // De stays the physical exit; the jet below works from the
            // adapted exit diameter.

            // Fully expanded jet: Mach at ambient pressure, diameter from
            // the area ratio.
            s.Mj = Math.Max(MachFromPressureRatio(s.Pc / s.Pa, g), 1.05);
            // Jet diameter from the adapted exit: Dj = de·sqrt(A(Mj)/A(Me)).
            double aj = AreaRatio(s.Mj, g);
            double astar = AreaRatio(Me, g);
            s.Dj = de * Math.Sqrt(aj / astar);

            // Expansion angle of the emanating Prandtl-Meyer stream.
            double betaTurn = (e.nozzle == NozzleType.Aerospike)
                ? 0.0
                : (e.exitHalfAngleDeg > 0 ? e.exitHalfAngleDeg
                    : (e.nozzle == NozzleType.Conical ? 15.0 : DefaultBellHalfAngleDeg))
                  * Math.PI / 180.0;
            // The boundary turns by the wall angle plus the Prandtl-Meyer difference;
            // over-expansion makes that difference negative and turns it inward.
            double nuIn = PrandtlMeyer(Me, g);
            double nuOut = PrandtlMeyer(s.Mj, g);
            double nuMax = PrandtlMeyerMax(g);
            double theta = betaTurn + (nuOut - nuIn);
            // Clamped to -0.3..1.25 rad and never past the turn the maximum Prandtl-Meyer angle
            // allows.
            theta = Math.Max(-0.3, Math.Min(theta, Math.Min(betaTurn + nuMax - nuIn, 1.25)));
            s.lipAngle = theta;
            s.tanLip = Math.Tan(theta);
            s.De = dStar;

            double tAmb = e.ambientTemp > 0 ? e.ambientTemp : 285.0;
            double Ramb = R_UNIVERSAL / (e.ambientMolarWeight > 0 ? e.ambientMolarWeight : 28.96);
            // Oxygen below uses the raw ambientPa, not the floored pa: 250 Pa gives 0.5, and it
            // saturates at 1 from 1 kPa.
            s.ambientTemp = tAmb;
            // Oxygen drawn into the plume from the surrounding air.
            s.oxygen = e.noOxygen ? 0.0 : Math.Sqrt(Math.Min(1.0, ambientPa / 1000.0));
            // Shock-cell spacing from jet size.
            double cellSpacing = 0.6 * s.Dj * Math.Sqrt(Math.Max(s.Mj * s.Mj - 1, 0.1));
            // Spacing floors at 0.35 exit diameters; the Mach term floors at sqrt(0.1) so a
            // near-sonic jet still gets cells.
            s.Ls = Math.Max(cellSpacing, 0.35 * de);
            // Shock strength from how far the jet is off-design (0 = full
            // expansion, 1 = strongly over/under-expanded jet).
            double ex = Math.Abs(Math.Log(Math.Max(s.PR, 1e-4)));
            // Smoothstep ramp between |ln PR| = 0.12 and 1.5. Example: PR = 2 gives 0.693, t =
            // 0.415, strength about 0.37.
            double tsm = Math.Max(0.0, Math.Min(1.0, (ex - 0.12) / 1.38));
            s.shockStrength = tsm * tsm * (3.0 - 2.0 * tsm);
            // Mach disk where the jet is strongly under-expanded.
            if (s.PR > 3.0)
            {
                // Pc/Pa = 100 puts the disk 6.7 exit diameters out. Its radius fraction grows with
                // ln PR, capped at 0.8.
                s.machDiskX = 0.67 * de * Math.Sqrt(s.Pc / s.Pa);
                s.machDiskR = 0.5 * s.Dj * Math.Min(0.8, 0.25 + 0.1 * Math.Log(s.PR));
            }
            double Tj = ch.Tc / (1 + 0.5 * (g - 1) * s.Mj * s.Mj);
            s.Uj = s.Mj * Math.Sqrt(g * R * Tj);
            // Ambient-to-jet density ratio at equal pressure, floored at 0.05 on the next line.
            double rj = R * Tj / (Ramb * tAmb);
            s.Uc = s.Uj / (1 + Math.Sqrt(Math.Max(rj, 0.05))); // Papamoschou density weighting
            // Potential core length.
            s.coreLength = Math.Max(6.5 * s.Dj, 5.0 * de);
            return s;
        }

        // Boundary-layer radius of a plume at axial distance x.
        public static double BoundaryRadius(PlumeState s, double x)
        {
            // At x = 0 the radius is the exit radius; a cosine ripple at shock-cell spacing decays
            // over four core lengths toward the jet radius.
            double ri = 0.5 * s.De, rj = 0.5 * s.Dj;
            double env = Math.Cos(2 * Math.PI * x / s.Ls);
            double damp = Math.Exp(-x / (4.0 * s.coreLength));
            // The floor matters when the jet radius is under half the exit radius, where the
            // trough 2·rj - ri would go negative.
            return Math.Max(rj + (ri - rj) * env * damp, 0.15 * ri);
        }

        // Core axial production decay past the potential core.
        public static double AxialDecay(PlumeState s, double x)
        {
            // 1 inside the potential core, coreLength/x beyond it.
            if (x <= s.coreLength) return 1.0;
            return Math.Pow(s.coreLength / x, 1.0);
        }

        // Blackbody color (Tanner Helland fit) for T in Kelvin.
        public static void Blackbody(double T, out double r, out double g, out double b)
        {
            // Below 800 K counts as 800 K; the fit works in hundreds of kelvin and branches at
            // 6600 K.
            double t = Math.Max(T, 800) / 100.0;
            if (t <= 66)
            {
                r = 1.0;
                g = Clamp01((99.4708025861 * Math.Log(t) - 161.1195681661) / 255.0);
            }
            else
            {
                r = Clamp01(1.292936186 * Math.Pow(t - 60, -0.1332047592));
                g = Clamp01(1.129890861 * Math.Pow(t - 60, -0.0755148492));
            }
            // Blue is zero at or below 1900 K.
            if (t >= 66) b = 1.0;
            else if (t <= 19) b = 0.0;
            else b = Clamp01((138.5177312231 * Math.Log(t - 10) - 305.0447927307) / 255.0);
        }

        static double Clamp01(double x) => x < 0 ? 0 : (x > 1 ? 1 : x);
    }

    // Generic puff (Morton entrainment plus buoyancy and thermal
    // expansion), used by the analytic model side.
    public static class PuffPhysics
    {
        public const float G0 = 9.80665f;
        public const float RAir = 287.05f;
        /// <summary>
        /// Specific gas constants in J/(kg·K); exhaust-rich puffs come out less dense than air at
        /// the same temperature.
        /// </summary>
        public const float RExhaust = 354.0f;
        public const float Cp = 1005f;

        public struct Params
        {
            public float alphaJet;       // jet-regime entrainment coefficient
            public float alphaThermal;   // buoyant / slow-moving regime
            public float ambientTurb;    // m/s always present from turbulence
            public float addedMass;      // kept-fluid added-mass fraction
            public float groundRestitution;
            public float wallJetFraction; // vertical impact kept outward wall-jet
            public float groundFriction;
        }

        public static Params Defaults() => new Params
        {
            alphaJet = 0.055f, alphaThermal = 0.25f, ambientTurb = 0.15f,
            addedMass = 0.5f, groundRestitution = 0.1f, wallJetFraction = 0.9f,
            groundFriction = 0.04f,
        };

        public struct State
        {
            public Vector3 vel;
            public float M;       // total mass: exhaust + entrained air
            public float Me;      // exhaust part
            public float T;       // mixture temperature (K)
            public float M0;
            public float radius;
        }

        public struct Ambient
        {
            public float rho, T, P;
            public Vector3 wind;
        }

        // Effective gas constant by composition.
        public static float MixtureR(float Me, float M)
            => (RExhaust * Me + RAir * Mathf.Max(M - Me, 0)) / Mathf.Max(M, 1e-6f);

        // Thermal expansion at constant pressure (state equation, no heat).
        public static float Density(float P, float T, float Me, float M)
            => P / (MixtureR(Me, M) * Mathf.Max(T, 50));

        /// <summary>
        /// Sphere radius holding mass M at density rho, with rho floored at 1e-5.
        /// </summary>
        public static float RadiusFromMass(float M, float rho)
            => Mathf.Pow(3f * M / (4f * Mathf.PI * Mathf.Max(rho, 1e-5f)), 1f / 3f);

        // One timestep of Morton entrainment plus buoyancy: mass and
        // momentum exchange with the air, mixing temperature, then radius
        // from the conserved mass and the new density.
        public static void Step(ref State s, float dt, Ambient a, Vector3 up, float g, Params p)
        {
            // Radius comes from the state before this step's entrainment; mass, temperature and
            // radius then update in that order.
            float rhoPuff = Density(a.P, s.T, s.Me, s.M);
            float V = s.M / rhoPuff;
            float R = Mathf.Pow(3f * V / (4f * Mathf.PI), 1f / 3f);
            Vector3 dv = s.vel - a.wind;
            float dvMag = dv.magnitude;
            // Buoyant velocity scale, weighing jet against thermal regime.
            float Ub = Mathf.Sqrt(g * Mathf.Abs(a.rho - rhoPuff) / Mathf.Max(rhoPuff, 1e-4f) * R);
            // Tends to 0 when buoyant rise outweighs relative speed (thermal coefficient), to 1
            // when relative speed dominates (jet coefficient).
            float regime = dvMag / (dvMag + Ub + 1e-3f);
            // ambientTurb keeps entrainment going with no relative motion, so a still puff still
            // grows.
            float alpha = Mathf.Lerp(p.alphaThermal, p.alphaJet, regime) * dvMag + p.ambientTurb;
            // Air mass entering through the sphere surface during dt.
            float dM = a.rho * 4f * Mathf.PI * R * R * alpha * dt;
            // Added mass only weights the momentum blend; it never enters s.M.
            float Mnew = s.M + p.addedMass * a.rho * V; // dragged fluid's inertia
            // A force in newtons; times dt it becomes an impulse shared over the total mass below.
            Vector3 buoyForce = (a.rho - rhoPuff) * V * g * up;
            s.vel = (Mnew * s.vel + dM * a.wind + buoyForce * dt) / (Mnew + dM);
            // Mixing must use the mass before entrainment, so it runs before s.M grows.
            s.T = (s.M * s.T + dM * a.T) / (s.M + dM);
            s.M += dM;
            // Parcels rising against gravity cool (dry adiabat estimate).
            s.T -= g / Cp * Vector3.Dot(s.vel, up) * dt;
            // Cooling is g/Cp, about 9.76 K per km climbed; temperature never drops below half
            // ambient.
            s.T = Mathf.Max(s.T, 0.5f * a.T);
            float rho2 = Density(a.P, s.T, s.Me, s.M);
            // Radius from the new mass and the new density.
            s.radius = RadiusFromMass(s.M, rho2);
        }

        // Ground impact: the normal drop turns into an outward wall jet,
        // with friction slowing the tangential motion.
        public static void Collide(ref State s, Vector3 n, Vector3 outward, float dt, Params p)
        {
            // n points out of the ground; negative vn means moving into it.
            float vn = Vector3.Dot(s.vel, n);
            Vector3 vt = s.vel - n * vn;
            if (vn < 0)
            {
                // Impact: the drop becomes a spreading wall jet.
                vt += outward * (-vn * p.wallJetFraction);
                // With the defaults, 90% of the impact speed goes into outward spread and 10%
                // rebounds.
                vn = -vn * p.groundRestitution;
            }
            // Wall-jet deceleration on the horizontal mode.
            float vtm = vt.magnitude;
            // Rate 0.04 at 10 m/s on a 2 m puff is 0.2 per second; tiny speeds or radii skip it,
            // avoiding division by a near-zero radius.
            if (vtm > 0.01f && s.radius > 0.01f)
                vt *= Mathf.Exp(-p.groundFriction * vtm / s.radius * dt);
            s.vel = vt + n * vn;
        }

        public static float Ground(ref State s, float h, Vector3 up, Vector3 outward,
            float dt, Params p)
        {
            // The puff's center is kept 0.6 radius above the ground plane.
            float center = 0.6f * s.radius;
            // h is the center height above ground; the return value is where the caller should
            // place the center.
            if (h >= center) return h;
            Collide(ref s, up, outward, dt, p);
            return center;
        }

        // Magnus formula over water, over ice below freezing (Pa).
        public static float SaturationPressure(float T)
        {
            // Input in kelvin; both branches give 611.2 Pa at 0 °C.
            float c = T - 273.15f;
            return c >= 0f ? 611.2f * Mathf.Exp(17.62f * c / (243.12f + c))
                           : 611.2f * Mathf.Exp(22.46f * c / (272.62f + c));
        }

        // Condensed-water mass fraction of a puff: exhaust water plus the
        // vapor carried by entrained air, less what the puff can hold at
        // its own temperature.
        public static float CondensedFraction(Ambient a, State s, float fw, float rh0,
            float altitude)
        {
            // The entrained-air mass, clamped at zero.
            float airMass = Mathf.Max(s.M - s.Me, 0f);
            // Ambient relative humidity decays with altitude; the vapor
            // pressure is capped at 95% of the air pressure.
            float rh1 = Mathf.Clamp01(rh0 * Mathf.Exp(-Mathf.Max(altitude, 0f) / 2000f));
            // Humidity e-folds every 2 km: rh0 = 0.8 at 2 km gives about 0.29.
            float esA = Mathf.Min(rh1 * SaturationPressure(a.T), 0.95f * a.P);
            // 0.622 is the water-to-air molar mass ratio; wA is vapour per kg of dry air,
            // converted next to vapour per kg of moist air.
            float wA = 0.622f * esA / Mathf.Max(a.P - esA, 1f);
            float waterMass = s.Me * fw + airMass * wA / (1f + wA);
            float gasM = Mathf.Max(s.M - waterMass, 1e-6f);
            float esP = Mathf.Min(SaturationPressure(s.T), 0.99f * a.P);
            // Vapour the puff can hold at its own temperature, scaled by its non-water mass.
            float wSat = 0.622f * esP / Mathf.Max(a.P - esP, 1f) * gasM;
            // Zero when unsaturated; otherwise the surplus over the whole puff mass.
            return Mathf.Max(waterMass - wSat, 0f) / Mathf.Max(s.M, 1e-6f);
        }

        // Centerline dilution of a round jet versus its source, corrected
        // for the density ratio.
        public static float JetDilution(float x, float d, float rhoAmbient,
            float rhoExit, float max)
        {
            // At x = 10d and equal densities this gives 3.2. Diameters below 5 cm count as 5 cm.
            return Mathf.Clamp(0.32f * (x / Mathf.Max(d, 0.05f))
                * Mathf.Sqrt(rhoAmbient / Mathf.Max(rhoExit, 1e-4f)), 1f, max);
        }

        // Log-law wind profile above ground (the standard neutral ABL
        // approximation): uh(z) = U10 * ln(z/z0) / ln(10/z0).
        public static float WindAt(float u10, float height, float z0)
        {
            // Height floors at twice the roughness length so the log stays positive. Example: z0 =
            // 0.1 m at 2 m gives about 0.65·u10; at 10 m exactly u10.
            float z = Mathf.Max(height, 2f * z0);
            return u10 * Mathf.Log(z / z0) / Mathf.Log(10f / z0);
        }
    }
}
