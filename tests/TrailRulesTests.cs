using System;
using RaymarchedPlumeTrails;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class TrailRulesTests
    {
        static void Near(double expected, double actual, double tol = 1e-4) =>
            Assert.True(Math.Abs(actual - expected) <= tol, $"expected {expected}, got {actual}");

        [Fact]
        public void JetGrowsAsCubeRootOfAgeUpToTerminalRadius()
        {
            // Nozzle 1 at 12 m/s: terminal radius 1 * sqrt(12 / 3) = 2; r^3 = 1 + 0.6 * 12 * age.
            var j = TrailJet.Make(1, 12, 0);
            Near(Math.Cbrt(1 + 7.2 * 0.5) - 1, j.Growth(0.5f));
            Near(1, j.Growth(1)); // cbrt(8.2) > 2: capped
            Near(5 * j.Growth(0.5f), j.Travel(0.5f)); // travel = growth / entrainment
            Near(5, j.MaxTravel);
            Near(0.5, j.AgeAt(j.Travel(0.5f)));
            Near((8 - 1) / 7.2, j.AgeAt(5));
            Assert.Equal(float.PositiveInfinity, j.AgeAt(5.01f));
            Assert.Equal(0, j.Growth(0));
            // Passive growth before the start distance; a release at the still speed never grows.
            Near(1.4, TrailJet.Make(1, 12, 2).startRadius);
            var still = TrailJet.Make(1, TrailJet.StillSpeed, 0);
            Assert.Equal(0, still.Growth(10));
            Assert.Equal(float.PositiveInfinity, still.AgeAt(0.1f));
        }

        [Fact]
        public void HandoffAgeIsAbsorbAgeClampedToWindow()
        {
            var j = TrailJet.Make(1, 12, 0);
            // Spacing 0.4: absorbed 4 m out, r = 1.8, age (1.8^3 - 1) / 7.2.
            Near((Math.Pow(1.8, 3) - 1) / 7.2, j.HandoffAge(0.4f, 0));
            Near(TrailJet.HandoffMin, j.HandoffAge(0.05f, 0)); // absorbed at once
            Near(TrailJet.HandoffMax, j.HandoffAge(1, 0));     // 10 m is never reached
            // The member span is 0.33 of the handoff age, at least the entrainment 0.2.
            Near(3 + 0.33 * 3, TrailJet.MemberEndAge(3));
            Near(0.5, TrailJet.MemberEndAge(0.3f));
        }

        [Fact]
        public void AgeWindowsOnBothSidesOfTheLimitMeetAtTheCrossing()
        {
            // Older end aged 5, newer 1, limit 2: the crossing lies 3/4 along the edge.
            Assert.True(TrailJet.AgeWindow(5, 1, 2, 2, true, out float u0, out float u1));
            Assert.Equal(0f, u0);
            Near(0.75, u1);
            Assert.True(TrailJet.AgeWindow(5, 1, 2, 2, false, out u0, out u1));
            Near(0.75, u0);
            Assert.Equal(1f, u1);
            Assert.True(TrailJet.AgeWindow(5, 3, 2, 2, true, out u0, out u1));
            Assert.True(u0 == 0 && u1 == 1);
            Assert.False(TrailJet.AgeWindow(5, 3, 2, 2, false, out _, out _));
        }

        [Fact]
        public void GpuGeometryBoundsAndChunkSpheresCoverInflatedCapsules()
        {
            const float inflate = 1.65f;
            var segs = new (Vector3 a, float ra, Vector3 b, float rb)[12];
            for (int i = 0; i < segs.Length; i++)
                segs[i] = (new Vector3(i * 3, i % 3, -i), 0.5f + i * 0.1f, new Vector3(i * 3 + 3, 0, -i), 2f);
            using (var g = new TrailGpuGeometry())
            {
                g.Begin();
                Assert.True(g.Min.x > g.Max.x); // empty
                var min = Vector3.one * float.MaxValue;
                var max = Vector3.one * float.MinValue;
                foreach (var s in segs)
                {
                    g.Add(s.a, s.ra, s.b, s.rb, Vector4.one, TrailGpuGeometry.ColdSmoke, Vector4.zero, Vector4.zero);
                    min = Vector3.Min(min, Vector3.Min(s.a - Vector3.one * (s.ra * inflate), s.b - Vector3.one * (s.rb * inflate)));
                    max = Vector3.Max(max, Vector3.Max(s.a + Vector3.one * (s.ra * inflate), s.b + Vector3.one * (s.rb * inflate)));
                }
                Assert.True((g.Min - min).magnitude < 1e-4f && (g.Max - max).magnitude < 1e-4f);

                var mb = new MaterialPropertyBlock();
                g.Upload(mb, false);
                Assert.Equal(2, mb.GetInt("_TrChunkCount")); // 12 segments, 8 per chunk
                Assert.Equal(1, mb.GetInt("_TrBlockCount"));
                var chunks = new Vector4[2];
                var blocks = new Vector4[1];
                mb.GetBuffer("_TrChunk").GetData(chunks);
                mb.GetBuffer("_TrBlock").GetData(blocks);
                for (int i = 0; i < segs.Length; i++)
                {
                    var c = chunks[i / 8];
                    Assert.True(Vector3.Distance(c, segs[i].a) + segs[i].ra * inflate <= c.w + 1e-3f);
                    Assert.True(Vector3.Distance(c, segs[i].b) + segs[i].rb * inflate <= c.w + 1e-3f);
                }
                foreach (var c in chunks)
                    Assert.True(Vector3.Distance(blocks[0], c) + c.w <= blocks[0].w + 1e-3f);
            }
        }

        [Fact]
        public void SpatialIndexNodesEncloseTheirBlocksAndChildren()
        {
            var blocks = new Vector4[5];
            for (int i = 0; i < blocks.Length; i++)
                blocks[i] = new Vector4(i * 10 - (i % 2) * 35, i, 2 * i, 1 + i);
            var index = new TrailSpatialIndex();
            Assert.Equal(0, index.Build(blocks, 0)); // outside 1..64
            Assert.Equal(9, index.Build(blocks, 5)); // 2n - 1 nodes
            var d = index.Data;
            Assert.Equal(9, d[0].w); // root's skip index: past the whole tree
            var leaves = new bool[5];
            for (int n = 0; n < 9; n++)
            {
                int leaf = (int)d[n * 2 + 1].w;
                if (leaf >= 0)
                {
                    // A leaf is its block's cube of half size w, plus padding, and skips to the next node.
                    Assert.False(leaves[leaf]);
                    leaves[leaf] = true;
                    var e = Vector3.one * (blocks[leaf].w + 0.01f);
                    Assert.True(((Vector3)d[n * 2] - ((Vector3)blocks[leaf] - e)).magnitude < 1e-4f);
                    Assert.True(((Vector3)d[n * 2 + 1] - ((Vector3)blocks[leaf] + e)).magnitude < 1e-4f);
                    Assert.Equal(n + 1, d[n * 2].w);
                    continue;
                }
                // Preorder: the left child follows, the right child starts where the left subtree ends.
                int right = (int)d[(n + 1) * 2].w;
                foreach (int c in new[] { n + 1, right })
                    for (int k = 0; k < 3; k++)
                        Assert.True(d[n * 2][k] <= d[c * 2][k] && d[c * 2 + 1][k] <= d[n * 2 + 1][k]);
            }
            Assert.All(leaves, Assert.True);
        }

        [Fact]
        public void SurfaceProbeReturnsNearestHitBeyondHalfAMetre()
        {
            // The ground as the host puts it: a wide box, its top face at 0.
            var ground = new GameObject("probe ground");
            ground.transform.position = new Vector3(0, -5, 0);
            ground.AddComponent<BoxCollider>().size = new Vector3(2000, 10, 2000);
            var box = new GameObject("probe box");
            box.transform.position = new Vector3(0, 5, 0);
            box.AddComponent<BoxCollider>(); // unit cube: top face at 5.5
            try
            {
                Assert.True(SurfaceProbe.Along(new Vector3(0, 10, 0), Vector3.down, 100, out float dist, out Vector3 n));
                Assert.Equal(4.5f, dist, 4);
                Assert.Equal(Vector3.up, n);
                Assert.Equal(5.8f, SurfaceProbe.Along(new Vector3(0, 5.8f, 0), Vector3.down, 100), 4); // box 0.3 m away: ignored
                Assert.Equal(-1f, SurfaceProbe.Along(new Vector3(0, 10, 0), Vector3.up, 100));
                Assert.Equal(-1f, SurfaceProbe.Along(new Vector3(0, 10, 0), Vector3.down, 4));
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(ground);
                UnityEngine.Object.DestroyImmediate(box);
            }
        }

        // A small body whose surface lies 100 m below the world origin, so float positions stay precise.
        static CelestialBody Body() => CelestialBody.Create("trail test body", 10000, 1e10, new Vector3d(0, -10100, 0));

        static Vector3[] Nodes(CapsuleTrail t, CelestialBody b)
        {
            var world = new Vector3[t.NodeCount];
            Assert.Equal(world.Length, t.SampleNodes(b, world, new float[world.Length]));
            return world;
        }

        [Fact]
        public void ChainCommitsFirstSampleThenBendsAndDisplacementsAndEndCommitsTip()
        {
            CapsuleTrail.Shutdown();
            var b = Body();
            var t = CapsuleTrail.Instance;
            try
            {
                void Push(float x, float y) => t.Push(1, b, new Vector3(x, y, 0), 1, 1, false);
                Push(0, 0);
                Assert.Equal(1, t.NodeCount); // first sample at once
                Push(0.3f, 0); Push(0.6f, 0); Push(0.9f, 0);
                Assert.Equal(1, t.NodeCount); // straight and under 0.8 from the stored node: only the live tip moves
                Push(1.2f, 0);
                Assert.Equal(2, t.NodeCount); // tip at 0.9 is 0.9 >= 0.8 away
                Push(1.2f, 0.5f);
                Assert.Equal(3, t.NodeCount); // a right-angle turn commits the tip at 1.2
                t.EndChain(1);
                Assert.Equal(4, t.NodeCount); // the moved tip is kept
                var w = Nodes(t, b);
                Assert.Equal(new Vector3(0.9f, 0, 0), w[1]);
                Assert.Equal(new Vector3(1.2f, 0.5f, 0), w[3]);
                Push(5, 0);
                Assert.Equal(5, t.NodeCount); // a new chain: first sample at once
                t.Push(1, b, new Vector3(0, -10100, 0), 1, 1, false); // at the centre, far under the ground: refused, chain ended
                Assert.Equal(5, t.NodeCount);
                Push(6, 0);
                Assert.Equal(6, t.NodeCount);
            }
            finally
            {
                CapsuleTrail.Shutdown();
                UnityEngine.Object.DestroyImmediate(b.gameObject);
            }
        }

        [Fact]
        public void ThinningPastBudgetHalvesOlderHalfAndKeepsChainEnds()
        {
            CapsuleTrail.Shutdown();
            var b = Body();
            var t = CapsuleTrail.Instance;
            try
            {
                // 1 m apart every push commits the previous tip: chain A ends with 1000 nodes, chain B reaches
                // 1501 and its 2501st node overall triggers thinning once.
                for (int i = 0; i < 1000; i++) t.Push(1, b, new Vector3(i, 0, 0), 1, 1, false);
                t.EndChain(1);
                Assert.Equal(1000, t.NodeCount);
                for (int i = 0; i < 1502; i++) t.Push(2, b, new Vector3(i, 0, 50), 1, 1, false);
                // Older half (first 1250 nodes): A keeps even positions 0..998 plus its odd last node 999;
                // B keeps even positions 0..248. The newer 1251 nodes stay.
                Assert.Equal(500 + 1 + 125 + 1251, t.NodeCount);
                var w = Nodes(t, b);
                Assert.Equal(new Vector3(0, 0, 0), w[0]);
                Assert.Equal(new Vector3(2, 0, 0), w[1]);
                Assert.Equal(new Vector3(998, 0, 0), w[499]);
                Assert.Equal(new Vector3(999, 0, 0), w[500]); // A's end survives
                Assert.Equal(new Vector3(0, 0, 50), w[501]);
                Assert.Equal(new Vector3(248, 0, 50), w[625]);
                Assert.Equal(new Vector3(250, 0, 50), w[626]);
                Assert.Equal(new Vector3(1500, 0, 50), w[w.Length - 1]);
            }
            finally
            {
                CapsuleTrail.Shutdown();
                UnityEngine.Object.DestroyImmediate(b.gameObject);
            }
        }
    }
}
