/*
 * Records exhaust positions as nodes fixed to the frame of a celestial body and draws them once
 * per frame as tapered capsule segments inside a single proxy box. Nodes are grouped into chains,
 * one per emitter. Push turns each world sample into a body-relative position and holds it as a
 * live tip. It commits the tip to the node list only when the path turns, moves far enough, or
 * changes source. SetHead/TrySetHead store a short stream of nozzle points for a chain that
 * already exists. Tick ends silent chains and drops expired nodes. It sorts nodes by chain and
 * time, then evaluates each node's age-dependent radius, drift and fade. It feeds body segments
 * and head segments into the GPU geometry and fills the property block with lighting and tuning.
 * Switching bodies or loading a scene clears all node and chain state.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace RaymarchedPlumeTrails
{
    /// <summary>Singleton owning the continuity state and proxy renderer for the rocket trail.</summary>
    public sealed class CapsuleTrail
    {
        /// <summary>
        /// Created on first access. Shutdown sets it back to null, so the next access builds a
        /// fresh trail.
        /// </summary>
        public static CapsuleTrail Instance => instance ?? (instance = new CapsuleTrail());

        /// <summary>
        /// Assigned from outside. While it is null, Push creates no renderer and Tick hides the
        /// trail.
        /// </summary>
        public static Shader TrailShader;
        /// <summary>
        /// Per-frame cap on segments. The body loop stops once the geometry holds this many, and a
        /// head is skipped if its segments would pass it.
        /// </summary>
        public const int MaxSegments = 4096;
        /// <summary>Coverage inflation in the shader must equal the value used to size the volume.</summary>
        public const float Inflate = 1.6f;
        /// <summary>
        /// A head keeps at most this many of its newest points. A head with n points draws n-1 root
        /// segments plus one link to the body.
        /// </summary>
        public const int HeadPoints = 7;
        /// <summary>
        /// Cached once so that each Sort reuses the same delegate instead of converting the method
        /// group again.
        /// </summary>
        static readonly System.Comparison<Node> nodeOrder = CompareNodes;
        /// <summary>
        /// One shared instance, so the same handler can be added in HookSceneChange and removed in
        /// Shutdown.
        /// </summary>
        static readonly SceneHook sceneHook = new SceneHook();
        static CapsuleTrail instance;

        /// <summary>
        /// Orders by chain id, then by emission time. Each chain's nodes therefore sit together,
        /// oldest first, which the render loop relies on to join neighbours. Example: (chain 2, t
        /// 5), (chain 1, t 9), (chain 1, t 3) sorts to (1,3), (1,9), (2,5).
        /// </summary>
        static int CompareNodes(Node a, Node b)
        {
            var c = a.chain.CompareTo(b.chain);
            return c != 0 ? c : a.t.CompareTo(b.t);
        }

        /// <summary>
        /// The body whose frame all stored positions use. A push from any other body clears
        /// everything first.
        /// </summary>
        CelestialBody body;
        /// <summary>
        /// The first body-relative position after a clear. Every render position, head point and
        /// bound is an offset from it, and it is turned back into world space each frame.
        /// </summary>
        Vector3d anchor;
        bool haveAnchor;
        GameObject go;
        MeshRenderer mr;
        Material mat;
        /// <summary>
        /// Refreshed at most twice a second in Tick. lookSunRaw keeps the sun colour from before
        /// Neutral removes part of its tint.
        /// </summary>
        Color lookSky, lookGnd, lookSun, lookShadow, lookSunRaw;
        /// <summary>
        /// Measured in unscaled time, so the warning about a position under the ground is
        /// rate-limited even while game time is paused.
        /// </summary>
        float nextBadPlaceLog;
        /// <summary>
        /// One glow colour for the whole trail. The last successful TrySetHead call sets it,
        /// whichever emitter made that call.
        /// </summary>
        Color glowCol;

        /// <summary>
        /// nodes holds commits in commit order. renderNodes is a sorted copy, rebuilt only when
        /// nodeOrderDirty is set. evaluatedNodes is a per-frame cache indexed like renderNodes.
        /// </summary>
        readonly List<Node> nodes = new List<Node>();
        readonly List<Node> renderNodes = new List<Node>();
        bool nodeOrderDirty = true;
        EvaluatedNode[] evaluatedNodes = new EvaluatedNode[0];
        /// <summary>The last committed node of each live chain.</summary>
        readonly Dictionary<int, Node> latestNode = new Dictionary<int, Node>();
        /// <summary>The newest, not yet committed sample of each live chain.</summary>
        readonly Dictionary<int, Node> liveTipOf = new Dictionary<int, Node>();
        /// <summary>
        /// Chain ids start at 1 and only increase, even across Clear, so an old id is never reused.
        /// </summary>
        int nextChain = 1;

        /// <summary>Each chain's continuous head: the short stream of points from the nozzle to where
        /// the stored trail begins.</summary>
        class Head
        {
            /// <summary>
            /// Number of valid entries in pts. The rendered* fields below record what the previous
            /// temporal frame drew, so MotionAt can compare against it.
            /// </summary>
            public int n;
            public int renderedCount;
            public readonly Vector3d[] pts = new Vector3d[HeadPoints];
            public float rRoot, rTip, dens;
            public bool flame;

            /// <summary>
            /// -2 can never equal frame - 1 for a non-negative frame count, so a new head reports
            /// no radius change on its first frame.
            /// </summary>
            public int renderedFrame = -2;
            public float renderedRootRadius;
            public float renderedTipRadius;

            /// <summary>Motion is valid only for the identical head geometry the previous rendered frame
            /// saw: a different point count or a skipped frame writes a ratio of 1.</summary>
            public Vector4 MotionAt(float radius, float previousRadius, int frame)
            {
                // Returns the previous radius divided by the current one. Example: 9 last frame
                // and 10 now gives 0.9. The divisor is floored at 0.01 so a zero radius cannot
                // divide by zero.
                return renderedFrame == frame - 1 && renderedCount == n
                    ? PackMotion(previousRadius / Mathf.Max(radius, 0.01f))
                    : PackMotion(1f);
            }

            /// <summary>
            /// Called only when temporal output is on. Storing both root and tip radii lets the
            /// next frame rebuild each old vertex radius at the same taper fraction.
            /// </summary>
            public void Remember(int frame, float tipRadius)
            {
                renderedCount = n;
                renderedFrame = frame;
                renderedRootRadius = rRoot;
                renderedTipRadius = tipRadius;
            }
        }

        /// <summary>
        /// chainOf maps an emitter id to its current chain id. heads and lastPush are keyed by
        /// chain id, not by emitter.
        /// </summary>
        readonly Dictionary<int, int> chainOf = new Dictionary<int, int>();
        readonly Dictionary<int, Head> heads = new Dictionary<int, Head>();
        /// <summary>
        /// Time.time of each chain's latest Push. Push ends a chain after a gap of more than 0.5 s,
        /// and Tick ends one after 0.3 s.
        /// </summary>
        readonly Dictionary<int, float> lastPush = new Dictionary<int, float>();
        readonly MaterialPropertyBlock mb = new MaterialPropertyBlock();
        /// <summary>
        /// Emitters are gathered here first because EndChain removes entries from chainOf, and that
        /// cannot happen while chainOf is being enumerated.
        /// </summary>
        readonly List<int> deadEmitters = new List<int>();
        /// <summary>
        /// A separate block that only receives the resolved lighting, which Tick then reads back
        /// into the look colours.
        /// </summary>
        readonly MaterialPropertyBlock lookBlock = new MaterialPropertyBlock();
        readonly TrailGpuGeometry geometry = new TrailGpuGeometry();
        /// <summary>
        /// Starts in the past so the first Tick resolves lighting at once.
        /// </summary>
        float lookStamp = -10f;
        /// <summary>Scratch for the thinning pass, cleared and refilled in place so a long running
        /// engine pays no allocation to halve its own trail.</summary>
        readonly Dictionary<int, int> thinCount = new Dictionary<int, int>();
        readonly Dictionary<int, int> thinSeen = new Dictionary<int, int>();
        /// <summary>
        /// Sized for the largest list Thin ever sees. Thin runs as soon as the count passes 2500,
        /// so it sees at most 2501 nodes.
        /// </summary>
        readonly List<Node> thinKeep = new List<Node>(2501);
        /// <summary>
        /// Maps each chain to the renderNodes index of its last node kept this frame. Segments
        /// start from that node, and the head links to it.
        /// </summary>
        readonly Dictionary<int, int> prevScratch = new Dictionary<int, int>();

        public int NodeCount => nodes.Count;
        /// <summary>
        /// Compares against the existing instance without creating one through Instance.
        /// </summary>
        internal static bool IsTrailRenderer(Renderer renderer) => instance != null && instance.mr == renderer;

        /// <summary>
        /// Four lamp slots, refilled each Tick by EngineLights.FillSmokeLamps and sent as shader
        /// arrays.
        /// </summary>
        readonly Vector4[] lampAt = new Vector4[4], lampColour = new Vector4[4];

        /// <summary>
        /// The out values are always assigned. It returns true only when the renderer and material
        /// exist, this frame produced segments, and the registry lists the renderer as active.
        /// </summary>
        internal bool TryGetShadowInput(out Material material, out MaterialPropertyBlock block, out int count)
        {
            material = mat; block = mb; count = geometry.Count;
            return mr != null && mat != null && count > 0 && SmokeRenderRegistry.Active.Contains(mr);
        }

        /// <summary>World positions and ages of a spread of the trail's nodes. <paramref name="on"/> is the
        /// body these positions are taken relative to; a caller that does not share the trail's own body
        /// gets nothing rather than positions in the wrong place.</summary>
        internal int SampleNodes(CelestialBody on, Vector3[] world, float[] ages)
        {
            // Returns 0 when the trail has no body, belongs to a different body, or holds no
            // nodes.
            if (body == null || body != on || nodes.Count == 0) return 0;
            int n = Mathf.Min(world.Length, nodes.Count);
            var rot = Rot(body);
            for (int i = 0; i < n; i++)
            {
                // Indices are spread evenly over the nodes in commit order, including the first
                // and last. Example: 10 nodes into 4 slots gives i*9/3 = 0, 3, 6, 9. The product
                // is computed as a long so it cannot overflow.
                var s = nodes[n == 1 ? 0 : (int)((long)i * (nodes.Count - 1) / (n - 1))];
                // Reverses Push's conversion: rotate by the body's current rotation, then add its
                // centre.
                world[i] = (Vector3)(body.position + rot * s.rel);
                ages[i] = Time.time - s.t;
            }
            return n;
        }

        /// <summary>The colours this trail was last lit with.</summary>
        internal void LightColours(out Color sunRaw, out Color sky, out Color ground)
        {
            sunRaw = lookSunRaw; sky = lookSky; ground = lookGnd;
        }

        #region Helpers

        /// <summary>
        /// The body transform's rotation as a double-precision quaternion. Push uses its inverse to
        /// store positions, so stored nodes turn with the body.
        /// </summary>
        static QuaternionD Rot(CelestialBody b) => (QuaternionD)b.bodyTransform.rotation;

        /// <summary>Relaxes a plume over its end altitude instead of deleting it. <paramref name="world"/>
        /// is this emitter's current position.</summary>
        public static float AltitudeFade(CelestialBody b, Vector3 world)
        {
            // Tuning values are in kilometres, so they are converted to metres. An end altitude of
            // zero or less switches the fade off.
            float end = SmokeTuning.NewTrailEndAltitude * 1000f;
            if (end <= 0f || b == null) return 1f;
            // Example: end 70 km, fade 10 km, altitude 65 km gives (65000 - 60000) / 10000 = 0.5,
            // and the result is 1 - SmoothStep(0.5) = 0.5. The result is 1 below 60 km and 0 from
            // 70 km up.
            float full = Mathf.Clamp(SmokeTuning.NewTrailFadeLength * 1000f, 1f, end);
            return 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(((float)b.GetAltitude(world) - (end - full)) / full));
        }

        /// <summary>
        /// Jet measurements copied into each node. A push of zero or less means the node gets no
        /// jet travel or jet growth.
        /// </summary>
        internal struct TrailMotion
        {
            public Vector3 direction;
            public TrailJet jet;
            public float push, window, enclose;
        }

        /// <summary>Which motion rule a node gets.</summary>
        internal enum TrailPhase { Independent, Nozzle, Group }

        /// <summary>
        /// Takes one world-space sample per call and decides which chain it joins. It then either
        /// starts the chain with a committed node or swaps it in as the chain's new live tip.
        /// </summary>
        internal void Push(int emitterId, CelestialBody b, Vector3 world, float radius, float density, bool newChain,
                         float startRadius = -1f, TrailMotion motion = default(TrailMotion), PlumeKind kind = PlumeKind.Solid,
                         TrailPhase phase = TrailPhase.Independent, float expansionScale = 1f)
        {
            if (b == null) return;
            // A position deep under the ground is refused rather than stored.
            var alt = b.GetAltitude(world);
            // Written as a negated comparison so that a NaN altitude is refused too.
            if (!(alt > -5000d))
            {
                // The warning is logged at most once every 5 s of unscaled time.
                if (Time.unscaledTime >= nextBadPlaceLog)
                {
                    nextBadPlaceLog = Time.unscaledTime + 5f;
                    Debug.LogWarning(string.Format("[PlumeTrails] refused a smoke position under the ground: altitude " +
                        "{0:F0} m, emitter {1}, {2}, {3}, active vessel {4}", alt, emitterId, kind, phase,
                        FlightGlobals.ActiveVessel != null ? FlightGlobals.ActiveVessel.vesselName : "none"));
                }
                // Ending the chain means the next valid push starts a new one instead of bridging
                // across the bad position.
                EndChain(emitterId, "position under the ground");
                return;
            }
            float aFade = AltitudeFade(b, world);
            // Nearly faded samples end the chain rather than storing almost invisible nodes.
            if (aFade < 0.02f)
            {
                EndChain(emitterId, "above the end altitude");
                return;
            }
            density *= aFade;
            // Stored nodes are relative to the old body, so all of them are dropped before the new
            // body is used.
            if (body != b) { Clear(); body = b; }
            if (SmokeTuning.NewTrail && TrailShader != null) Ensure();
            var inv = QuaternionD.Inverse(Rot(b));
            // The offset from the body centre, rotated into the body's own frame, so the sample
            // stays fixed to the rotating surface.
            Vector3d rel = inv * ((Vector3d)world - b.position);
            if (!haveAnchor) { anchor = rel; haveAnchor = true; }

            float now = Time.time;
            int chain;
            // An existing chain is ended when the caller asks for a new one or the chain has gone
            // more than 0.5 s without a push. The next lookup then fails, and a fresh chain id is
            // assigned.
            if (chainOf.TryGetValue(emitterId, out chain) && (newChain || (lastPush.TryGetValue(chain, out var lp) && now - lp > 0.5f))) EndChain(emitterId, "no push for 0.5 s");
            if (!chainOf.TryGetValue(emitterId, out chain))
            {
                chain = nextChain++;
                chainOf.Add(emitterId, chain);
                TrailDump.Event("new chain," + chain + ",emitter " + emitterId + "," + phase);
            }
            lastPush[chain] = now;

            // The jet direction is rotated into the same body frame as rel, and stays zero when
            // there is no push.
            var bodyDirection = motion.push > 0f ? (inv * (Vector3d)motion.direction.normalized) : Vector3d.zero;
            var sample = new Node
            {
                rel = rel,
                r0 = startRadius > 0f ? startRadius : StartRadius(radius),
                t = now, dens = density, chain = chain,
                jetDir = bodyDirection, jet = motion.jet, jetPush = Mathf.Max(motion.push, 0f),
                window = motion.window, enclose = motion.enclose,
                kind = kind, phase = phase, expansionScale = expansionScale
            };
            // A chain's first sample is committed at once. After that the previous live tip is
            // committed only if one of the tests below holds. Otherwise it is simply replaced, so
            // steady straight flight stores few nodes.
            if (!latestNode.TryGetValue(chain, out var last)) CommitNode(sample);
            else if (liveTipOf.TryGetValue(chain, out var tip))
            {
                // world -> body frame is rotation-only with no scale, so this distance survives unchanged.
                var first = tip.rel - last.rel;
                var second = sample.rel - tip.rel;
                // The distance at which the tip counts as displaced. Example: radius 4 gives 1.8
                // m, and radius 1 gives the 0.8 m floor.
                float straightEnough = Mathf.Max(0.45f * radius, 0.8f);
                // Counts as a turn only when the first step exceeds 0.1 m, the second exceeds 0.02
                // m, and their directions differ enough that the dot product falls below the
                // threshold.
                bool turning = first.sqrMagnitude > 0.01 && second.sqrMagnitude > 0.0004 && Vector3d.Dot(first.normalized, second.normalized) < 0.990268;
                // Catches a nozzle that is swinging. The jet can carry the node more than 5 m, and
                // its direction has moved away from the last committed node's direction.
                bool movingBecauseNozzleMoves = sample.jetPush * sample.jet.MaxTravel > 5f && last.jetDir.sqrMagnitude > 0.5 && Vector3d.Dot(sample.jetDir, last.jetDir) < 0.99863;
                bool displacedNow = first.sqrMagnitude >= straightEnough * straightEnough;
                // A change of source is a different phase, a start radius that differs by at least
                // 20 %, or a density change of at least 0.15.
                bool sourceChanged = sample.phase != last.phase || Mathf.Abs(sample.r0 - last.r0) >= last.r0 * 0.2f || Mathf.Abs(sample.dens - last.dens) >= 0.15f;
                // In the Group phase the tip is committed once it is at least 0.4 s newer than the
                // last node.
                bool groupReleasedEnd = phase == TrailPhase.Group && tip.t - last.t >= 0.4f;
                // The old tip is what gets committed, and the new sample becomes the next live
                // tip.
                if (turning || (movingBecauseNozzleMoves && first.sqrMagnitude > 0.0004) || displacedNow || groupReleasedEnd || (sourceChanged && first.sqrMagnitude > 0.0004)) CommitNode(tip);
            }
            liveTipOf[chain] = sample;
        }

        /// <summary>Write a node into the renderable chain, thinning the trail once it grows too long.</summary>
        void CommitNode(Node sample)
        {
            // Keeping latestNode current gives Push's tests and CloseChain a reference point. The
            // dirty flag makes Tick re-sort the list.
            nodes.Add(sample);
            latestNode[sample.chain] = sample;
            nodeOrderDirty = true;
            // Thinning begins once the list passes 2500 nodes, so the list stays bounded while an
            // engine keeps burning.
            if (nodes.Count > 2500) Thin();
        }

        /// <summary>Commit the chain's live tip if it has moved away from the last stored node, then
        /// forget the chain's running state.</summary>
        void CloseChain(int chain)
        {
            // The tip is committed only if it lies more than 0.02 m (0.0004 squared) from the last
            // stored node. The chain's committed nodes stay in the list and age out normally.
            if (liveTipOf.TryGetValue(chain, out var tip) && latestNode.TryGetValue(chain, out var lastPoint) &&
                (tip.rel - lastPoint.rel).sqrMagnitude > 0.0004) CommitNode(tip);
            heads.Remove(chain);
            lastPush.Remove(chain);
            latestNode.Remove(chain);
            liveTipOf.Remove(chain);
        }

        /// <summary>Trim the older half of the trail, keeping the first/last node of each chain.</summary>
        void Thin()
        {
            // half is taken from the count before thinning, and indexes the list in commit order.
            // Nodes in the newer half are all kept. In the older half, a node is kept if its
            // ordinal within its chain is even or it is that chain's first or last node.
            int half = nodes.Count / 2;
            // Cleared and refilled through the fixed keyed fields rather than allocated anew.
            var count = thinCount;
            var seen = thinSeen;
            count.Clear(); seen.Clear();
            // Total node count per chain, needed to find each chain's last ordinal.
            foreach (var n in nodes) count[n.chain] = count.TryGetValue(n.chain, out int c) ? c + 1 : 1;
            float now = Time.time;
            var keep = thinKeep; keep.Clear();
            for (int i = 0; i < nodes.Count; i++)
            {
                var n = nodes[i];
                // k is this node's 0-based ordinal within its chain, in list order. Example: a
                // 6-node chain wholly in the older half keeps ordinals 0, 2, 4 and 5.
                seen.TryGetValue(n.chain, out int k);
                seen[n.chain] = k + 1;
                // A chain of a single node older than a second is dropped.
                if (count[n.chain] == 1 && now - n.t > 1f) continue;
                bool endpoint = k == 0 || k == count[n.chain] - 1;
                if (i >= half || (k & 1) == 0 || endpoint) keep.Add(n);
            }
            TrailDump.Event("thinned," + nodes.Count + " nodes to " + keep.Count);
            // The kept nodes replace the list in their original order. The dirty flag makes Tick
            // rebuild the sorted copy.
            nodes.Clear(); nodes.AddRange(keep); nodeOrderDirty = true;
        }

        /// <summary>Close the chain an emitter is feeding, for instance when its engine cuts off, so the
        /// next activation starts a fresh trail instead of bridging onto the last one.</summary>
        public void EndChain(int emitterId, string why = "ended by the caller")
        {
            // Does nothing for an emitter with no current chain.
            if (chainOf.TryGetValue(emitterId, out var ch))
            {
                TrailDump.Event("end chain," + ch + ",emitter " + emitterId + "," + why);
                CloseChain(ch);
                chainOf.Remove(emitterId);
            }
        }

        /// <summary>Refresh the emitter's continuous head, converted to body coordinates and clipped to
        /// the last <see cref="HeadPoints"/> points. The two radii form the upstream taper.</summary>
        public void SetHead(int emitterId, List<Vector3> pts, float nozzleRadius, float radius, float density, Color glow,
                            float startRadius = -1f)
        {
            // The refusal result is discarded, and the head is always treated as smoke rather than
            // flame.
            TrySetHead(emitterId, pts, nozzleRadius, radius, density, glow, startRadius, false);
        }

        /// <summary>Sets the head with an explicit flame weighting; returns false when the head was refused.</summary>
        internal bool TrySetHead(int emitterId, List<Vector3> pts, float nozzleRadius, float radius, float density,
                                 Color glow, float startRadius, bool flame)
        {
            // A head is refused unless there is a body, at least one point, and a chain already
            // opened for this emitter by Push.
            if (body == null || pts == null || pts.Count < 1 || !chainOf.TryGetValue(emitterId, out int chain)) return false;
            // The fade is measured at the first point, pts[0], which Tick treats as the root end
            // of the head.
            float hFade = AltitudeFade(body, pts[0]);
            // A head faded below 0.02 is removed instead of kept.
            if (hFade < 0.02f) { heads.Remove(chain); return false; }
            density *= hFade;
            var inv = QuaternionD.Inverse(Rot(body));
            if (!heads.TryGetValue(chain, out var h)) { h = new Head(); heads.Add(chain, h); }
            // Only the last HeadPoints entries of the list are used. Example: with 10 points,
            // indices 3 to 9 are kept.
            h.n = Mathf.Min(pts.Count, HeadPoints);
            for (int i = 0; i < h.n; i++)
                h.pts[i] = inv * ((Vector3d)pts[pts.Count - h.n + i] - body.position);
            // The root radius is floored at 0.3 m.
            h.rRoot = Mathf.Max(nozzleRadius * SmokeTuning.NewTrailRootWidth, 0.3f);
            // Uses the same start radius rule as a node, so the head's tip matches a freshly
            // committed node.
            h.rTip = startRadius > 0f ? startRadius : StartRadius(radius);
            h.dens = density; h.flame = flame;
            glowCol = glow;
            return true;
        }

        /// <summary>Per-vertex density along the head: a flame rises from nothing at the nozzle, a smoke jet
        /// starts at 30 percent.</summary>
        static float JetDensity(float f, bool flame)
        {
            // f is the fraction along the head from root to tip. Example: f = 0.5 gives 0.5 for a
            // flame and Lerp(0.3, 1, 0.5) = 0.65 for smoke.
            return flame ? Mathf.SmoothStep(0f, 1f, f) : Mathf.Lerp(0.3f, 1f, Mathf.SmoothStep(0f, 1f, f));
        }

        /// <summary>
        /// Heat is 1 at the root and reaches 0 at 70 % of the head length, staying at 0 beyond
        /// that. Example: f = 0.35 gives 0.5^1.3 ≈ 0.41.
        /// </summary>
        static float Heat(float f) => Mathf.Pow(Mathf.Clamp01(1f - f / 0.7f), 1.3f);

        /// <summary>
        /// Multiplies by 3.5 with a 5 m floor. Example: radius 1 gives 5, and radius 2 gives 7.
        /// </summary>
        public static float StartRadius(float radius) => Mathf.Max(radius * 3.5f, 5f);

        /// <summary>Kill continuity across the hard transition inside the scene change.</summary>
        public static void HookSceneChange() => GameEvents.onGameSceneLoadRequested.Add(sceneHook.Changed);

        /// <summary>
        /// Unsubscribes from scene loads, destroys the render object immediately, and drops the
        /// instance. A later access to Instance starts over.
        /// </summary>
        internal static void Shutdown()
        {
            GameEvents.onGameSceneLoadRequested.Remove(sceneHook.Changed);
            if (instance == null) return;
            if (instance.go != null) UnityEngine.Object.DestroyImmediate(instance.go);
            instance = null;
        }

        /// <summary>
        /// Empties all node and chain state but keeps the render object, material and chain
        /// counter. Clearing the anchor flag makes the next push set a new anchor.
        /// </summary>
        public void Clear()
        {
            nodes.Clear(); renderNodes.Clear(); nodeOrderDirty = true; latestNode.Clear(); liveTipOf.Clear(); chainOf.Clear(); heads.Clear(); lastPush.Clear();
            haveAnchor = false;
            if (mr != null)
            {
                mr.enabled = false;
                SmokeRenderRegistry.SetActive(mr, false);
            }
        }

        /// <summary>Node radius at an age: the ordinary growth toward the trail radius, raised to the jet's
        /// measured growth where the node carries a push.</summary>
        static float RadiusAt(Node node, float age)
        {
            // rEnd is never below r0, so the trail never shrinks.
            float r0 = node.r0;
            float rEnd = Mathf.Max(SmokeTuning.NewTrailMaxRadius * SmokeTuning.TrailSpread(node.kind) * node.expansionScale, r0);
            // tau is floored at 0.5, and ramp is capped at 0.85.
            float tau = Mathf.Max(SmokeTuning.NewTrailGrowTau, 0.5f);
            float ramp = Mathf.Min(0.85f, tau * 0.18f);
            // e is 0 at age 0 and grows like age - ramp for large ages, so growth eases in rather
            // than jumping. Example: tau 10, r0 5, rEnd 50, age 10 gives e ≈ 9.22 and a radius of
            // about 5 + 45 × 0.60 ≈ 32.1.
            float e = age * age / (age + ramp);
            float ambient = r0 + (rEnd - r0) * (1f - Mathf.Exp(-e / tau));
            if (node.jetPush > 0f)
            {
                // The jet's measured growth is capped at rEnd, and the larger of the two growth
                // rules wins.
                var measured = Mathf.Min(r0 + node.jet.Growth(age) * node.jetPush, rEnd);
                ambient = Mathf.Max(ambient, measured);
            }
            return Mathf.Max(ambient, node.enclose);    // a carried-on part already at size stays at size
        }

        /// <summary>Hashed noise in the 0..1 range.</summary>
        static float Hash1(int i, int seed)
        {
            // Integer overflow wraps in C#'s default unchecked context. The low 16 bits divided by
            // 65535 give a value from 0 to 1 inclusive.
            int h = i * 374761393 + seed * 668265263;
            h = (h ^ h >> 13) * 1274126177;
            return ((h ^ h >> 16) & 0xffff) / 65535f;
        }
        static float Smooth1D(float x, int seed)
        {
            // Value noise: the hashed values at the two neighbouring integers are blended by a
            // smoothstep of the fraction, so the result is continuous in x.
            int i = Mathf.FloorToInt(x); float f = x - i; f = f * f * (3f - 2f * f);
            return Mathf.Lerp(Hash1(i, seed), Hash1(i + 1, seed), f);
        }

        /// <summary>Width variation keyed on emission time.</summary>
        static float WidthK(float tEmit)
        {
            // The plume's own narrowing and swelling; zero holds the radius still.
            float a = SmokeTuning.NewTrailWobble;
            // The emission time is scaled by 0.1, so the noise lattice steps every 10 s and nodes
            // emitted close together get similar widths. With a wobble of 1, the factor stays
            // between 0.85 and 1.15.
            return a <= 0f ? 1f : 1f + 0.15f * a * (Smooth1D(tEmit * 0.1f, 11) * 2f - 1f);
        }

        /// <summary>Centreline wander, scaled by the node's radius and growing over its first seconds.</summary>
        static Vector3 Wander(float tEmit, float age, float radius)
        {
            float a = SmokeTuning.NewTrailWobble;
            if (a <= 0f) return Vector3.zero;
            // The wander grows linearly from zero to full over the first 8 s of age.
            float grow = Mathf.Clamp01(age / 8f);   // settles in over the first seconds
            float r = tEmit * 0.09f + age * 0.06f * SmokeTuning.NewTrailLively;
            var noise = new Vector3(Smooth1D(r, 21) - 0.5f, Smooth1D(r, 22) - 0.5f, Smooth1D(r, 23) - 0.5f);
            // Each axis noise lies in -0.5 to 0.5 and is doubled to -1 to 1. Example: radius 10,
            // wobble 1, lively 1, age 8 s or more gives up to 2.2 m per axis.
            return noise * 2f * (0.22f * a * radius * grow * SmokeTuning.NewTrailLively);
        }

        static Vector3 Drift(Node n, float age)
        {
            // Measured motion first: a node that recorded a jet travels with it. The rise term below is
            // the trail's own buoyancy.
            Vector3 d = Vector3.zero;
            // The node moves along its recorded jet direction by the jet's travel at this age,
            // scaled by push.
            if (n.jetPush > 0f) d = (Vector3)n.jetDir * (n.jet.Travel(age) * n.jetPush);
            float rise = SmokeTuning.NewTrailRise;
            if (rise > 0f)
            {
                // rel is measured from the body centre, so its normalised value points locally up.
                Vector3d up = n.rel.normalized;
                // The rise slows with age and approaches 40 × rise. Example: rise 1 at age 40
                // gives 20.
                d += (Vector3)up * (rise * age / (1f + age / 40f));
            }
            return d;
        }

        /// <summary>
        /// The lifetime is floored at 3 s, so no kind of plume vanishes instantly.
        /// </summary>
        static float LifeOf(Node node) => Mathf.Max(SmokeTuning.NewTrailLife * SmokeTuning.TrailPersistence(node.kind), 3f);

        static float FadeAt(Node node, float age)
        {
            float life = LifeOf(node);
            // Fully opaque until 55 % of the life, then a smooth fall to 0. Example: with a life
            // of 20 s, 11 s gives 1, 15.5 s gives 0.5, and 20 s gives 0.
            return 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f * life, life, age));
        }
        #endregion

        #region Rendering

        void Ensure()
        {
            // Builds the render object only once. DontDestroyOnLoad keeps it across scenes, and
            // the renderer starts disabled and registered with its property block.
            if (go != null) return;
            go = new GameObject("PlumeTrails.CapsuleTrail");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<MeshFilter>().sharedMesh = VolumeProxyMesh.Cube;
            mr = go.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mat = new Material(TrailShader) { renderQueue = 3004 };
            mr.sharedMaterial = mat;
            mr.enabled = false;
            SmokeRenderRegistry.Register(mr, mb);
            go.AddComponent<CapsuleTrailDriver>();                      // our own per frame update
        }

        /// <summary>Evaluates a render node once per frame, caching the result.</summary>
        EvaluatedNode EvaluateNode(int index, float now, float dt, bool useMotion)
        {
            var cached = evaluatedNodes[index];
            if (cached.valid) return cached;

            var node = renderNodes[index];
            float age = now - node.t;
            float radius = RadiusAt(node, age);
            cached.valid = true;
            var offset = Drift(node, age) + Wander(node.t, age, radius);
            // The position is relative to the anchor, in the body frame, with jet drift, rise and
            // wander added.
            cached.position = (Vector3)(node.rel - anchor) + offset;
            cached.radius = radius * WidthK(node.t);
            cached.fade = FadeAt(node, age);
            // When temporal output is on, this is the radius one frame earlier divided by the
            // current radius. Example: 9.9 then 10 gives 0.99. The earlier age is clamped at 0.
            cached.motion = PackMotion(useMotion ? RadiusAt(node, Mathf.Max(age - dt, 0f)) / Mathf.Max(radius, 0.01f) : 1f);
            evaluatedNodes[index] = cached;
            return cached;
        }

        /// <summary>
        /// Interpolates every field linearly. Tick uses it to cut a segment down to the age window
        /// TrailJet allows.
        /// </summary>
        static EvaluatedNode Between(EvaluatedNode a, EvaluatedNode b, float u) => new EvaluatedNode
        {
            valid = true,
            position = Vector3.Lerp(a.position, b.position, u),
            radius = Mathf.Lerp(a.radius, b.radius, u),
            fade = Mathf.Lerp(a.fade, b.fade, u),
            motion = Vector4.Lerp(a.motion, b.motion, u),
        };

        /// <summary>
        /// Only the w component carries data: the previous-to-current radius ratio.
        /// </summary>
        static Vector4 PackMotion(float radiusRatio) => new Vector4(0f, 0f, 0f, radiusRatio);

        /// <summary>
        /// Unregisters the renderer, frees the GPU geometry and the material, and forgets the
        /// references, so a later Ensure builds everything again.
        /// </summary>
        internal void ReleaseRenderer()
        {
            SmokeRenderRegistry.Remove(mr);
            geometry.Dispose();
            if (mat != null) UnityEngine.Object.Destroy(mat);
            mat = null; mr = null; go = null;
        }

        /// <summary>Hides the trail renderer without clearing its nodes.</summary>
        public void HideWhenOff()
        {
            // The nodes and chains are kept, so the trail can reappear on a later Tick.
            if (mr != null)
            {
                mr.enabled = false;
                SmokeRenderRegistry.SetActive(mr, false);
            }
        }

        /// <summary>
        /// The per-frame pass: expire, sort, build segments, then set the shader inputs.
        /// </summary>
        public void Tick()
        {
            // If any switch, capability, body or node is missing, the trail is hidden without
            // touching the stored nodes.
            if (!SmokeTuning.NewTrail || !ModSettings.Enabled || TrailShader == null || !SystemInfo.supportsComputeShaders ||
                body == null || nodes.Count < 1) { if (mr != null) { mr.enabled = false; SmokeRenderRegistry.SetActive(mr, false); } return; }

            float now = Time.time;
            deadEmitters.Clear();
            // Emitters are gathered first because ending a chain removes it from chainOf.
            foreach (var kv in chainOf)
                if (lastPush.TryGetValue(kv.Value, out float lp) && now - lp > 0.3f) deadEmitters.Add(kv.Key);
            foreach (int e in deadEmitters) EndChain(e, "not pushed for 0.3 s");
            // Compacts in place, keeping commit order and dropping every node older than its own
            // lifetime.
            int keep = 0;
            for (int i = 0; i < nodes.Count; i++)
                if (now - nodes[i].t <= LifeOf(nodes[i])) nodes[keep++] = nodes[i];
            if (keep < nodes.Count) { nodes.RemoveRange(keep, nodes.Count - keep); nodeOrderDirty = true; }
            // Hidden when expiry has emptied the list.
            if (nodes.Count < 1) { if (mr != null) { mr.enabled = false; SmokeRenderRegistry.SetActive(mr, false); } return; }

            Ensure();
            // Re-sorted only after commits, thinning or expiry have changed the list.
            if (nodeOrderDirty)
            {
                renderNodes.Clear();
                renderNodes.AddRange(nodes);
                renderNodes.Sort(nodeOrder);
                nodeOrderDirty = false;
            }

            int renderCount = renderNodes.Count;
            // Grows to the next power of two. Example: 300 nodes gives 512, so growing step by
            // step rarely reallocates.
            if (evaluatedNodes.Length < renderCount) evaluatedNodes = new EvaluatedNode[Mathf.NextPowerOfTwo(renderCount)];
            // Resets every valid flag, so nothing cached last frame is reused.
            System.Array.Clear(evaluatedNodes, 0, renderCount);
            // A 5 ms floor keeps the per-frame motion ratio from collapsing towards 1 on very
            // short frames.
            var motionDt = Mathf.Max(Time.deltaTime, 0.005f);
            // Temporal motion data is produced only when upscaling is on, the render scale is
            // below full, and at least two render targets are supported.
            var temporal = SmokeTuning.TemporalUpscale && !SmokeTuning.TrailCostDebug &&
                SmokeQuality.Current.renderScale < 0.999f && SystemInfo.supportedRenderTargetCount >= 2;
            int frame = Time.frameCount;
            geometry.Begin();
            TrailDump.BeginFrame();
            var prev = prevScratch;
            prev.Clear();
            float lod = Mathf.Max(SmokeTuning.NewTrailLod, 0f);
            // Walks nodes in chain-then-time order and stops adding body segments once the segment
            // cap is reached.
            for (int k = 0; k < renderCount && geometry.Count < MaxSegments; k++)
            {
                var d = renderNodes[k];
                // Past two seconds, a node lying on the chord between its neighbours within the level of
                // detail's tolerance is skipped.
                if (lod > 0f && now - d.t > 2f &&
                    k + 1 < renderCount && renderNodes[k + 1].chain == d.chain &&
                    prev.TryGetValue(d.chain, out var previousA))
                {
                    var a = renderNodes[previousA];
                    var b = renderNodes[k + 1];
                    Vector3d ab = d.rel - a.rel, ac = b.rel - a.rel;
                    // amount is the projection of d onto the chord a→b, clamped to 0..1, and
                    // residual is the perpendicular offset. Example: a at the origin, b at
                    // (10,0,0), d at (5,1,0) gives amount 0.5 and a residual of 1 m.
                    double amount = ac.sqrMagnitude > 1e-8 ? System.Math.Max(0.0, System.Math.Min(1.0, Vector3d.Dot(ab, ac) / ac.sqrMagnitude)) : 0.0;
                    var residual = ab - ac * amount;
                    double residualLength = residual.magnitude;
                    float actualRadius = RadiusAt(d, now - d.t);
                    // The tolerance is 6 % of the radius times lod, capped at 4 m. Example: radius
                    // 20 and lod 1 give 1.2 m.
                    float chordLimit = Mathf.Min(actualRadius * 0.06f * lod, 4f);
                    // The skipped node must also match the radius interpolated between its neighbours.
                    float expectedRadius = Mathf.Lerp(RadiusAt(a, now - a.t), RadiusAt(b, now - b.t), (float)amount);
                    // Skipping also needs one phase across all three nodes and neighbours emitted
                    // less than 0.6 s apart.
                    if (a.phase == d.phase && d.phase == b.phase && residualLength < chordLimit &&
                        Mathf.Abs(actualRadius - expectedRadius) < chordLimit &&
                        b.t - a.t < 0.6f)
                    {
                        // Neighbours whose jets carry them apart keep the node.
                        Vector3d endpointDrift = a.jetDir * (double)(a.jetPush * a.jet.MaxTravel) - b.jetDir * (double)(b.jetPush * b.jet.MaxTravel);
                        // The node is skipped only when the two ends' full jet travel vectors
                        // differ by less than 2 m. prev is not updated, so the next segment spans
                        // from a straight to b.
                        if (endpointDrift.sqrMagnitude < 4.0) continue;
                    }
                }

                int previousIndex;
                // The first node of a chain draws nothing and only records itself as the start for
                // the next node.
                if (prev.TryGetValue(d.chain, out previousIndex))
                {
                    var a = renderNodes[previousIndex];
                    float ageStart = 0f, ageEnd = 1f;
                    // For a jet phase, AgeWindow gives the part of the segment's age span to show.
                    // The window comes from a when the phases match, otherwise from d.
                    if (d.phase != TrailPhase.Independent)
                    {
                        if (!TrailJet.AgeWindow(now - a.t, now - d.t, a.phase == d.phase ? a.window : d.window,
                                                d.window, d.phase == TrailPhase.Group, out ageStart, out ageEnd))
                        {
                            // A refused segment still moves the chain's start forward, leaving a
                            // gap instead of a bridge.
                            prev[d.chain] = k;
                            continue;
                        }
                    }
                    var start = EvaluateNode(previousIndex, now, motionDt, temporal);
                    var end = EvaluateNode(k, now, motionDt, temporal);
                    if (ageStart > 0f || ageEnd < 1f)
                    {
                        var fullStart = start;
                        var fullEnd = end;
                        start = Between(fullStart, fullEnd, ageStart);
                        end = Between(fullStart, fullEnd, ageEnd);
                    }
                    if (TrailDump.Collecting)
                        TrailDump.Segment("body", d.chain, d.phase.ToString(), now - a.t, now - d.t, start.position, start.radius, end.position, end.radius,
                                          start.fade, end.fade, 0.5f * (a.dens + d.dens));
                    // Fully faded segments are not drawn, but prev still moves on.
                    if (start.fade > 0f || end.fade > 0f)
                        geometry.Add(start.position, start.radius, end.position, end.radius,
                                     new Vector4(start.fade, end.fade, 0.5f * (a.dens + d.dens), 1f),
                                     TrailGpuGeometry.ColdSmoke, start.motion, end.motion);
                }
                prev[d.chain] = k;
            }

            // Each head is joined to the last body node drawn for its chain this frame. Heads
            // whose chain drew no body node, or whose n segments would pass the cap, are skipped.
            foreach (var kv in heads)
            {
                var h = kv.Value;
                if (!prev.TryGetValue(kv.Key, out int hp) || h.n < 1 || geometry.Count + h.n > MaxSegments) continue;
                var last = EvaluateNode(hp, now, motionDt, temporal);          // body segment tail index
                // The head's newest point is the end that meets the body.
                var headEnd = (Vector3)(h.pts[h.n - 1] - anchor);
                // The head joins the body's last node; its tip radius carries the same width variation.
                float anchorRadius = h.rTip * WidthK(now);
                if (TrailDump.Collecting)
                {
                    TrailDump.Segment("link", kv.Key, renderNodes[hp].phase.ToString(), now - renderNodes[hp].t, 0f,
                        last.position, last.radius, headEnd, anchorRadius, last.fade, 1f,
                        0.5f * (renderNodes[hp].dens + h.dens));
                }
                geometry.Add(last.position, last.radius, headEnd, anchorRadius,
                    new Vector4(last.fade, 1f, 0.5f * (renderNodes[hp].dens + h.dens), 1f), TrailGpuGeometry.ColdSmoke,
                    last.motion, h.MotionAt(anchorRadius, h.renderedTipRadius, frame));
                for (int i = 0; i + 1 < h.n; i++)
                {
                    // f runs from 0 at the root to 1 at the tip. With a single point the loop body
                    // never runs, so there is no division by zero.
                    float f0 = (float)i / (h.n - 1);
                    float f1 = (float)(i + 1) / (h.n - 1);
                    var p0 = (Vector3)(h.pts[i] - anchor);
                    var p1 = (Vector3)(h.pts[i + 1] - anchor);
                    // Points less than 1 cm apart produce no segment.
                    if ((p1 - p0).sqrMagnitude < 1e-4f) continue;
                    // The 0.8 power widens the taper sooner near the root. Example: f = 0.5 gives
                    // w ≈ 0.57.
                    float w0 = Mathf.Pow(f0, 0.8f), w1 = Mathf.Pow(f1, 0.8f);
                    float r0 = Mathf.Lerp(h.rRoot, anchorRadius, w0), r1 = Mathf.Lerp(h.rRoot, anchorRadius, w1);
                    // The radius this vertex had at the same fraction last frame, used for the
                    // motion ratio.
                    var old0 = Mathf.Lerp(h.renderedRootRadius, h.renderedTipRadius, w0);
                    var old1 = Mathf.Lerp(h.renderedRootRadius, h.renderedTipRadius, w1);
                    if (TrailDump.Collecting) TrailDump.Segment("root", kv.Key, "Head", 0f, 0f, p0, r0, p1, r1,
                                           JetDensity(f0, h.flame), JetDensity(f1, h.flame), h.dens);
                    // The second vector carries heat and jet density at both ends, unlike
                    // ColdSmoke on the body segments.
                    geometry.Add(p0, r0, p1, r1, new Vector4(1f, 1f, h.dens, 1f),
                        new Vector4(Heat(f0), Heat(f1), JetDensity(f0, h.flame), JetDensity(f1, h.flame)),
                        h.MotionAt(r0, old0, frame), h.MotionAt(r1, old1, frame));
                }
                // Records this frame's head only when temporal output is on. Without it, MotionAt
                // reports no change.
                if (temporal) h.Remember(frame, anchorRadius);
            }

            int segments = geometry.Count;
            if (TrailDump.Collecting)
            {
                for (int index = 0; index < renderCount; index++)
                {
                    var n = renderNodes[index];
                    TrailDump.Node(n.chain, n.phase.ToString(), now - n.t, n.window, n.r0, n.jetPush,
                                   (Vector3)(n.rel - anchor));
                }
                var cameraForDump = Camera.main;
                if (cameraForDump != null)
                {
                    var inverse = QuaternionD.Inverse(Rot(body));
                    // The camera pose is converted into the same anchor-relative body frame as the
                    // segments, for the dump.
                    TrailDump.EndFrame((Vector3)(inverse * ((Vector3d)cameraForDump.transform.position - body.position) - anchor),
                        (Vector3)(inverse * (Vector3d)cameraForDump.transform.forward),
                        (Vector3)(inverse * (Vector3d)cameraForDump.transform.up), cameraForDump.fieldOfView,
                        segments, renderCount);
                }
            }
            // Nothing was drawn, so the trail is hidden and its nodes are kept.
            if (segments == 0) { HideWhenOff(); return; }

            geometry.Upload(mb, temporal);
            var min = geometry.Min;
            var max = geometry.Max;
            var rot = Rot(body);
            // The anchor is turned back into world space every frame, so the volume follows the
            // body's rotation.
            var anchorWorld = (Vector3)(body.position + rot * anchor);
            var rotation = body.bodyTransform.rotation;
            var toLocal = Matrix4x4.Rotate(Quaternion.Inverse(rotation));

            // The proxy box covers the segment volume in body-local orientation, centred on its bounds.
            var center = (min + max) * 0.5f;
            var origin = anchorWorld + rotation * center;

            go.SetActive(true);
            // Drawing is driven by the registry's active flag, so the renderer itself stays
            // disabled.
            mr.enabled = false;                     // drawn by the deferred-pass extension, not the queue
            go.transform.position = origin;
            go.transform.rotation = rotation;
            // The box spans the bounds plus 4 m on each axis.
            go.transform.localScale = (max - min) + Vector3.one * 4f; // margin for the inflated coverage
            if (now >= lookStamp)
            {
                // Lighting is re-resolved twice a second, at the centre of the proxy volume.
                lookStamp = now + 0.5f;
                SmokeTuning.Apply(lookBlock);
                // Lighting is resolved at the box centre and read back from lookBlock.
                ScattererSun.ApplyAt(lookBlock, origin);
                lookSky = lookBlock.GetColor("_AmbientSkyColor");
                lookGnd = lookBlock.GetColor("_AmbientGroundColor");
                lookShadow = lookBlock.GetColor("_ShadowColor");
                lookSun = lookBlock.GetColor("_SunlitColor");
                // lookSunRaw also feeds _TrSunRaw and LightColours.
                lookSunRaw = lookSun;                     // kept apart before the tint is reduced
                float tint = Mathf.Clamp01(SmokeTuning.NewTrailTint);
                // A tint of 0 leaves only luminance, and 1 keeps the original colour.
                lookSun = Neutral(lookSun, tint);
                lookShadow = Neutral(lookShadow, tint);
                lookSky = Neutral(lookSky, tint);
                lookGnd = Neutral(lookGnd, tint);
            }
            mb.SetVector("_TrAnchorW", anchorWorld);
            mb.SetMatrix("_TrW2L", toLocal);
            float dk = Mathf.Max(SmokeTuning.NewTrailDensityK, 0f);
            // The soft form flattens large values. Example: dk 8 gives 0.6 × 8 / 2 = 2.4, while
            // the hard form passes dk unchanged.
            float soft = SmokeTuning.NewTrailSoftDensity ? 0.6f * dk / (1f + dk / 8f) : dk;
            mb.SetVector("_TrLook", new Vector4(soft, SmokeTuning.NewTrailErosion, SmokeTuning.NewTrailSharpness, SmokeTuning.NewTrailNoiseFreq));
            mb.SetFloat("_TrShadowOn", SmokeTuning.NewTrailShadow ? 1f : 0f);
            var profile = SmokeQuality.Current;
            // The march step count is 500 × marchScale, rounded. Example: 0.75 gives 375, and the
            // last component is 4 because 0.75 is below 0.8.
            mb.SetVector("_TrQuality", new Vector4(Mathf.Round(500f * profile.marchScale), profile.lightNear, profile.lightFull,
                profile.marchScale < 0.8f ? 4f : 2f));
            mb.SetFloat("_TrLod", Mathf.Max(SmokeTuning.NewTrailLod, 0f));
            mb.SetFloat("_TrLightReuseT", SmokeTuning.NewTrailLightEverySample ? 0.1f : 1.01f);
            mb.SetVector("_TrNoiseMip", new Vector4(ShaderCache.NoiseMipsOk ? Mathf.Max(SmokeTuning.NewTrailNoiseMip, 0f) : 0f,
                ShaderCache.NoiseSize, 7f, 0f));
            mb.SetFloat("_TrShadowDbg", SmokeTuning.ShadowCastDebug);
            mb.SetFloat("_TrCostView", SmokeTuning.TrailCostDebug ? 1f : 0f);
            mb.SetFloat("_TrLightRayCulling", SmokeTuning.TrailLightRayCulling ? 1f : 0f);
            mb.SetFloat("_TrDepthSlices", SmokeTuning.TrailDepthSlices ? 1f : 0f);
            mb.SetColor("_TrSunRaw", lookSunRaw);
            mb.SetVector("_TrLook6", new Vector4(SmokeTuning.NewTrailFill, 0.5f,
                SmokeTuning.NewTrailLightSoft, SmokeTuning.NewTrailSoftDensity ? 1f : 0f));
            mb.SetVector("_TrLook5", new Vector4(SmokeTuning.NewTrailSilver, SmokeTuning.NewTrailDetail,
                SmokeTuning.NewTrailPowder ? SmokeTuning.NewTrailDust : 0f, SmokeTuning.NewTrailRoundLobes));
            // Aerial haze over the far segments, only inside an atmosphere.
            float aerialEx = SmokeTuning.NewTrailAerial && body.atmosphere ? SmokeTuning.AerialStrength : 0f;
            // Example: an atmosphere depth of 70000 m gives 8 / 70000 ≈ 1.1e-4. The depth is
            // floored at 1 to avoid dividing by zero.
            float extRate = 8f / Mathf.Max((float)body.atmosphereDepth, 1f);
            // Holds the inverse aerial distance, floored at 500 m, and the body radius.
            mb.SetVector("_TrAerial", new Vector4(1f / Mathf.Max(SmokeTuning.AerialDistance, 500f), aerialEx, extRate, (float)body.Radius));
            mb.SetColor("_TrHaze", Color.Lerp(lookSky, lookGnd, 0.15f) * 1.15f);
            mb.SetVector("_TrLook4", new Vector4(SmokeTuning.NewTrailShadowExt, 1f,
                SmokeTuning.NewTrailLightReach, SmokeTuning.NewTrailSkyOcc));
            // The newest node in commit order sets the flame position by default. The first head
            // that enumeration yields replaces it with that head's root point.
            var newest = nodes[nodes.Count - 1];
            var flameAt = (Vector3)(newest.rel - anchor);
            foreach (var kv in heads) if (kv.Value.pts != null && kv.Value.n > 0) { flameAt = (Vector3)(kv.Value.pts[0] - anchor); break; }
            // Engine light decays with a 0.5 s time constant after the newest commit. Example: 0.5
            // s later it is multiplied by about 0.37.
            float lit = Mathf.Exp(-Mathf.Max(0f, now - newest.t) / 0.5f) * SmokeTuning.NewTrailEngineLight * SmokeTuning.NewTrailGlow;
            // The light radius is 70 + 6 × r0. Example: r0 5 gives 100.
            float litR = 70f + 6f * newest.r0;
            mb.SetVector("_TrFlame", new Vector4(flameAt.x, flameAt.y, flameAt.z, litR));
            mb.SetVector("_TrFlameCol", new Vector4(1f * lit, 0.62f * lit, 0.3f * lit, 0f));
            // The vessel's powered engines as lamps, so the trail and the rocket body share their light.
            EngineLights.FillSmokeLamps(lampAt, lampColour, QuaternionD.Inverse(rot), body.position, anchor, SmokeTuning.NewTrailEngineLight);
            mb.SetVectorArray("_TrLamp", lampAt);
            mb.SetVectorArray("_TrLampCol", lampColour);
            // Cloud shadow only once the cloud light volume exists.
            bool eve = SmokeTuning.NewTrailCloudShadow && Shader.GetGlobalTexture("directLightVolume") != null;
            var bodyCentre = (Vector3)body.position;
            mb.SetVector("_TrEve", new Vector4(eve ? SmokeTuning.NewTrailCloudShadowStrength : 0f, bodyCentre.x, bodyCentre.y, bodyCentre.z));
            // The low four bits of the variant become four 0/1 flags. Example: 5 gives (1, 0, 1,
            // 0).
            int eveMapVariant = SmokeTuning.NewTrailEveMapVariant;
            mb.SetVector("_TrEveMap", new Vector4(
                (eveMapVariant & 1) != 0 ? 1f : 0f,
                (eveMapVariant & 2) != 0 ? 1f : 0f,
                (eveMapVariant & 4) != 0 ? 1f : 0f,
                (eveMapVariant & 8) != 0 ? 1f : 0f));
            mb.SetVector("_TrKsa", new Vector4(SmokeTuning.NewTrailPhysicalLight ? 1f : 0f, SmokeTuning.NewTrailSunBright,
                SmokeTuning.NewTrailSkyBright, SmokeTuning.NewTrailDarkEdge));
            mb.SetVector("_TrTone", new Vector4(SmokeTuning.NewTrailExposure, SmokeTuning.NewTrailGamma, 0f, 0f));
            mb.SetColor("_TrGlowCol", glowCol * SmokeTuning.NewTrailGlow);
            mb.SetVector("_TrLook3", new Vector4(Inflate, SmokeTuning.NewTrailBillow, SmokeTuning.NewTrailBillowFreq, SmokeTuning.NewTrailLightGain));
            mb.SetVector("_TrLook2", new Vector4(SmokeTuning.NewTrailSun, SmokeTuning.NewTrailAmbient, SmokeTuning.NewTrailDarkEdge, 1f));
            mb.SetColor("_TrAmbSky", lookSky);
            mb.SetColor("_TrAmbGnd", lookGnd);
            mb.SetColor("_TrSunC", lookSun);
            mb.SetColor("_TrShadowC", lookShadow);
            mb.SetColor("_TrTint", Color.white);
            // The block is applied and the renderer marked active only after every property is
            // set.
            mr.SetPropertyBlock(mb);
            SmokeRenderRegistry.SetActive(mr, true);

            // Logs a diagnostic line at most every 5 s.
            if (now >= diagStamp)
            {
                diagStamp = now + 5f;
                var cam = Camera.main;
                Debug.Log(string.Format("[PlumeTrails] trail: {0} nodes, {1} segments, box {2:F0} m wide at {3:F0} m from the camera, registered={4}, density k={5:F1}",
                    renderCount, segments, go.transform.localScale.x,
                    cam != null ? Vector3.Distance(cam.transform.position, origin) : -1f,
                    SmokeRenderRegistry.Active.Contains(mr), SmokeTuning.NewTrailDensityK));
            }
        }

        float diagStamp;

        /// <summary>Take the colour out of a light, keeping how strong it was. <paramref name="keep"/> is how
        /// much of the original colour remains.</summary>
        static Color Neutral(Color c, float keep)
        {
            // Luminance with Rec. 709 weights. keep blends between that grey level and the
            // original channels. Example: keep 0 turns every channel into the level, and keep 0.5
            // lands halfway.
            float level = 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;
            return new Color(Mathf.Lerp(level, c.r, keep), Mathf.Lerp(level, c.g, keep), Mathf.Lerp(level, c.b, keep), c.a);
        }

        /// <summary>Kill continuity across the hard transition inside the scene change.</summary>
        sealed class SceneHook
        {
            /// <summary>
            /// Any scene load request clears the nodes and chains. The render object survives
            /// because it was marked DontDestroyOnLoad.
            /// </summary>
            public void Changed(GameScenes scene) { if (instance != null) instance.Clear(); }
        }

        /// <summary>
        /// One frame's evaluation of a render node. valid is cleared each frame so stale values are
        /// never read.
        /// </summary>
        struct EvaluatedNode
        {
            public bool valid;
            public Vector3 position;
            public float radius;
            public float fade;
            public Vector4 motion;
        }

        /// <summary>
        /// rel is measured from the body centre in the body frame, t is the Time.time of the
        /// sample, and r0 is the radius at age 0. jetDir is already in the body frame.
        /// </summary>
        struct Node
        {
            public Vector3d rel;
            public float r0;
            public float t;
            public float dens;
            public int chain;
            public Vector3d jetDir;
            public TrailJet jet;
            public float jetPush;
            public PlumeKind kind;
            public TrailPhase phase;
            public float expansionScale;
            public float window;
            public float enclose;
        }
        #endregion
    }
}
