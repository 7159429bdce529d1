/*
 * Builds vessels in memory from parts and engine modules. It then checks how EnginePlumeProfiles
 * classifies plumes and applies RPT_ENGINE nodes. It also checks how EngineClusterUtils gathers
 * per-nozzle thrust samples, groups engine parts and sizes a cluster's nozzles. Every case runs
 * inside WithVessel, which loads a temporary GameDatabase folder and reloads the profiles before
 * the body. Afterwards it restores an empty database, so no override stays loaded. Parts are
 * placed only along x, so the distances in the grouping test are plain differences of x.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RaymarchedPlumeTrails;
using UnityEngine;
using Xunit;

namespace Tests
{
    // Plume classification, RPT_ENGINE overrides and the engine cluster rules.
    public class EngineRulesTests
    {
        /// <summary>
        /// Puts a part on v under parent at x on the x axis. The name is used for both arguments of
        /// AvailablePart, and profile lookups match RPT_ENGINE part entries against it.
        /// </summary>
        static Part AddPart(Vessel v, string name, Part parent, float x = 0f)
        {
            Part p = Part.Create(v, new AvailablePart(name, name), parent);
            p.transform.position = new Vector3(x, 0f, 0f);
            return p;
        }

        /// <summary>
        /// Adds a ModuleEngines with each named propellant at ratio 1; no names leaves the list
        /// empty.
        /// </summary>
        static ModuleEngines AddEngine(Part p, params string[] propellants)
        {
            ModuleEngines e = p.AddModule<ModuleEngines>();
            foreach (string n in propellants)
                e.propellants.Add(new Propellant(n, 1f));
            return e;
        }

        /// <summary>
        /// Each call makes a new parentless part, so a profile is worked out from that part's name
        /// and the engine's propellants alone.
        /// </summary>
        static EnginePlumeProfile Profile(Vessel v, string part, params string[] propellants)
        {
            Part p = AddPart(v, part, null);
            return EnginePlumeProfiles.For(p, AddEngine(p, propellants));
        }

        /// <summary>
        /// Adds an engine with the given number of nozzle transforms parented to its part. It
        /// counts as ignited only when finalThrust is above 0, so a thrust of 0f makes an idle
        /// engine.
        /// </summary>
        static ModuleEngines Firing(Vessel v, string part, int nozzles, float finalThrust, float maxThrust, params string[] propellants)
        {
            ModuleEngines e = AddEngine(AddPart(v, part, null), propellants);
            for (int i = 0; i < nozzles; i++)
            {
                Transform t = new GameObject("thrustTransform").transform;
                t.SetParent(e.part.transform, false);
                e.thrustTransforms.Add(t);
            }
            e.EngineIgnited = finalThrust > 0f;
            e.finalThrust = finalThrust;
            e.maxThrust = maxThrust;
            return e;
        }

        // A fresh vessel, with the configs (if any) in the game database; both cleared after.
        static void WithVessel(string configs, Action<Vessel> body)
        {
            // A folder unique to this call, named from a new Guid, holds at most the one
            // engines.cfg.
            string dir = Path.Combine(Path.GetTempPath(), "rpt-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Vessel v = Vessel.Create("test", null, new Vector3d(0, 0, 0));
            try
            {
                if (configs != null)
                    File.WriteAllText(Path.Combine(dir, "engines.cfg"), configs);
                // The database is loaded before EnginePlumeProfiles.Load, which picks up the
                // RPT_ENGINE nodes the later cases rely on.
                GameDatabase.Instance.Load(dir);
                EnginePlumeProfiles.Load();
                body(v);
            }
            finally
            {
                // Runs even when an assertion throws. The vessel is destroyed, the root is
                // replaced by an empty GameData, and the profiles are reloaded from that before
                // the folder is deleted.
                UnityEngine.Object.DestroyImmediate(v.gameObject);
                GameDatabase.Instance.root = new UrlDir("GameData", "");
                EnginePlumeProfiles.Load();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void PropellantsClassifyThePlume()
        {
            // Expected kind and enabled flag per propellant list. A lone LqdHydrogen or LiquidFuel
            // reads as Nuclear but stays off, and the IntakeAir and Aerozine50/NTO lists get no
            // plume. An engine with no propellants falls back to an enabled Kerolox.
            var cases = new (string props, PlumeKind kind, bool enabled)[]
            {
                ("SolidFuel", PlumeKind.Solid, true),
                ("LiquidFuel,Oxidizer", PlumeKind.Kerolox, true),
                ("LqdHydrogen,LqdOxygen", PlumeKind.Hydrolox, true),
                ("LqdMethane", PlumeKind.Methalox, true),
                ("MonoPropellant", PlumeKind.Hypergolic, true),
                ("LqdHydrogen", PlumeKind.Nuclear, false),
                ("LiquidFuel", PlumeKind.Nuclear, false),
                ("IntakeAir,LiquidFuel,Oxidizer", PlumeKind.None, false),
                ("Aerozine50,NTO", PlumeKind.None, false),
                ("", PlumeKind.Kerolox, true),
            };
            WithVessel(null, v =>
            {
                for (int i = 0; i < cases.Length; i++)
                {
                    // RemoveEmptyEntries turns the empty case into no propellants rather than one
                    // empty name. Each case gets its own part: cls0, cls1, and so on.
                    EnginePlumeProfile p = Profile(v, "cls" + i, cases[i].props.Split(',', StringSplitOptions.RemoveEmptyEntries));
                    Assert.True(cases[i].kind == p.kind && cases[i].enabled == p.enabled, $"{cases[i].props}: {p.kind}/{p.enabled}");
                }
                // An engine whose power effect is a solid's smoke is a solid motor.
                Part fxPart = AddPart(v, "clsfx", null);
                ModuleEnginesFX fx = fxPart.AddModule<ModuleEnginesFX>();
                fx.propellants.Add(new Propellant("LiquidFuel", 1f));
                // LiquidFuel alone classifies as Nuclear, so the SolidSmokeBig power effect must
                // win over the propellants.
                fx.powerEffectName = "SolidSmokeBig";
                Assert.Equal(PlumeKind.Solid, EnginePlumeProfiles.For(fxPart, fx).kind);
            });
        }

        /// <summary>
        /// Three nodes. The first is a full override shared by two parts; the second has an
        /// unreadable plume, nozzle and sizeScale; the third forces Nuclear and a Bell nozzle. Part
        /// entries use underscores where the part names in the cases use dots.
        /// </summary>
        const string Overrides = @"
RPT_ENGINE
{
  part = ovr_full
  part = ovrShared
  plume = Hydrolox
  sizeScale = 1.5
  densityScale = 0.5
  visibility = 2
  chamberPressure = 7
  expansionRatio = 40
  exitDiameter = 1.2
  exitAngle = 12
  nozzle = conical
}
RPT_ENGINE
{
  part = ovrBad
  plume = Plasma
  nozzle = trumpet
  sizeScale = abc
}
RPT_ENGINE
{
  part = ovrNuke
  part = my_aerospike_bell
  plume = Nuclear
  nozzle = Bell
}";

        [Fact]
        public void RptEngineOverridesApplyPerPart()
        {
            WithVessel(Overrides, v =>
            {
                // ovr_full in the config matches the part named ovr.full, and its
                // LiquidFuel/Oxidizer classification is replaced by Hydrolox.
                EnginePlumeProfile p = Profile(v, "ovr.full", "LiquidFuel", "Oxidizer");
                Assert.Equal(PlumeKind.Hydrolox, p.kind);
                // chamberPressure 7 comes back as 7e6; visibility fills visibilityMul and
                // exitAngle fills exitHalfAngle.
                Assert.Equal(new[] { 1.5f, 0.5f, 2f, 7e6f, 40f, 1.2f, 12f },
                    new[] { p.sizeScale, p.densityScale, p.visibilityMul, p.chamberPressure, p.expansionRatio, p.exitDiameter, p.exitHalfAngle });
                Assert.Equal(NozzleType.Conical, p.nozzle);
                // Case-insensitive names; a node's parts share its values.
                Assert.Equal(PlumeKind.Hydrolox, Profile(v, "OVRSHARED", "SolidFuel").kind);

                // Unknown plume/nozzle names: the classification stands.
                p = Profile(v, "ovrBad", "LiquidFuel", "Oxidizer");
                // sizeScale = abc leaves the default 1, and Bell is the nozzle when none is given.
                Assert.True(p.kind == PlumeKind.Kerolox && p.nozzle == NozzleType.Bell && p.sizeScale == 1f);

                // Nuclear by override is on; a config nozzle beats the part-name match.
                p = Profile(v, "ovrNuke", "LqdHydrogen");
                Assert.True(p.kind == PlumeKind.Nuclear && p.enabled);
                // The config gives my_aerospike_bell a Bell even though its name holds aerospike.
                // my.aerospike has no node and gets Aerospike from its name.
                Assert.Equal(NozzleType.Bell, Profile(v, "my.aerospike.bell", "LiquidFuel", "Oxidizer").nozzle);
                Assert.Equal(NozzleType.Aerospike, Profile(v, "my.aerospike", "LiquidFuel", "Oxidizer").nozzle);
            });
        }

        [Fact]
        public void SamplesAreOnePerFiringNozzleWithThrustSplitByMultipliers()
        {
            WithVessel(null, v =>
            {
                // A thrust of 100 over three nozzles weighted 1, 1 and 2 (sum 4) gives 25, 25 and
                // 50 kN.
                ModuleEngines split = Firing(v, "smpSplit", 3, 100f, 200f, "LiquidFuel", "Oxidizer");
                split.thrustTransformMultipliers.AddRange(new[] { 1f, 1f, 2f });
                // Multipliers not matching the nozzle count: even split.
                ModuleEngines even = Firing(v, "smpEven", 2, 60f, 60f, "SolidFuel");
                // One multiplier for two nozzles, so 60 kN splits as 30 and 30.
                even.thrustTransformMultipliers.Add(1f);
                // With zero thrust it stays unignited, and the flamed-out engine is skipped
                // despite its 10 kN. Neither gives a sample in the first gather.
                Firing(v, "smpIdle", 1, 0f, 100f, "LiquidFuel", "Oxidizer");
                ModuleEngines flamedOut = Firing(v, "smpOut", 1, 10f, 100f, "LiquidFuel", "Oxidizer");
                flamedOut.flameout = true;

                // Five samples remain, in engine order and then nozzle order, as the thrust and
                // nozzleId lists show.
                List<EngineSample> samples = EngineClusterUtils.GatherEngineSamples(v, false, null);
                Assert.Equal(new[] { 25f, 25f, 50f, 30f, 30f }, samples.Select(s => s.thrustKN));
                // nozzleId is the instance id of the nozzle's transform.
                Assert.Equal(split.thrustTransforms.Concat(even.thrustTransforms).Select(t => t.GetInstanceID()), samples.Select(s => s.nozzleId));
                // Only two kinds appear, in first-sample order. With includeIdle the count becomes
                // 7: every nozzle of all four engines (3+2+1+1), the flamed-out one included.
                Assert.Equal(new[] { PlumeKind.Kerolox, PlumeKind.Solid }, samples.Select(s => s.kind).Distinct());
                // includeIdle adds the idle engines' nozzles.
                Assert.Equal(7, EngineClusterUtils.GatherEngineSamples(v, true, samples).Count);
            });
        }

        [Fact]
        public void EnginesGroupUnderOneMountWithinTheDistance()
        {
            WithVessel(null, v =>
            {
                Part tank = AddPart(v, "grpTank", null);
                Part a = AddPart(v, "grpA", tank, 0f);
                Part b = AddPart(v, "grpB", tank, 2f);
                Part far = AddPart(v, "grpFar", tank, 10f);
                Part other = AddPart(v, "grpOther", AddPart(v, "grpTank2", tank), 0.5f);
                Part chain = AddPart(v, "grpChain", tank, 4f);      // 4 m from a, joined through b
                Part onEngine = AddPart(v, "grpOnEngine", a, 1f);   // hangs off engine a: its mount is the tank
                foreach (Part p in new[] { a, b, far, other, chain, onEngine })
                    AddEngine(p, "LiquidFuel", "Oxidizer");

                // The tank is the mount, and the limit is 3 m. a at 0 and b at 2 join, and chain
                // at 4 joins through b, 2 m away. onEngine at 1 joins though it hangs off a. far
                // at 10 is 6 m from chain and stays apart. other is only 0.5 m from a but stays
                // apart, because its mount is grpTank2.
                List<HashSet<uint>> groups = EngineClusterUtils.GroupEnginePartsStructurally(v, 3f);
                // Group order is checked too: a's group first, then far, then other, each as
                // flightIDs.
                Assert.Equal(3, groups.Count);
                Assert.True(groups[0].SetEquals(new[] { a.flightID, b.flightID, chain.flightID, onEngine.flightID }));
                Assert.Equal(new[] { far.flightID }, groups[1]);
                Assert.Equal(new[] { other.flightID }, groups[2]);
            });
        }

        [Fact]
        public void NozzleSizeFactorIsTheSummedAreaDiameterOverTheReference()
        {
            float reference = SmokeTuning.NozzleReferenceDiameter;
            // A diameter of 0 counts as one reference nozzle: sqrt(2² + 1²) references.
            var samples = new List<EngineSample> { new EngineSample { nozzleDiameter = 2f * reference }, new EngineSample() };
            // The part count of 9 does not change the result when samples are given.
            Assert.Equal(Mathf.Sqrt(5f), EngineClusterUtils.NozzleSizeFactor(samples, 9), 4);
            // Without samples each part counts as one reference nozzle.
            Assert.Equal(2f, EngineClusterUtils.NozzleSizeFactor(new List<EngineSample>(), 4), 4);
            // Four parts give sqrt(4) = 2 above; null samples with zero parts still give 1 rather
            // than 0.
            Assert.Equal(1f, EngineClusterUtils.NozzleSizeFactor(null, 0), 4);
        }
    }
}
