/*
 * Pools nearby, parallel engine nozzles into shared trail clusters each frame, then averages their
 * per-nozzle trail samples into one volume-weighted sample per cluster. Update sorts and
 * deduplicates the samples, assigns each nozzle greedily to the first cluster it fits, gives each
 * cluster of two or more a key, and ends the trail chains of clusters that did not survive.
 * AddSample then accumulates each member's motion into its cluster through the nozzle map, and
 * Emit pushes one averaged sample per cluster. The calls must run in that order each frame, since
 * AddSample reads the map Update just swapped in. Group objects are recycled through a pool.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RaymarchedPlumeTrails
{
    // the vector trail's multi-engine pooling, added as a second pass over
    // the per-nozzle samples. A cluster whose members are unchanged keeps
    // its previous key, so the merged trail continues across frames.
    internal sealed class TrailMergeGroups
    {
        /// <summary>
        /// Rebuilds the clusters from this frame's samples; nextKey is the caller's key counter and
        /// is advanced once per new cluster, so keys stay unique across frames.
        /// </summary>
        public void Update(List<EngineSample> samples, CapsuleTrail trail, ref int nextKey)
        {
            candidates.Clear();
            // The merge switch sits in the loop condition, so when it is off no candidates are
            // collected and every previous cluster ends below.
            for (int i = 0; i < samples.Count && SmokeTuning.NewTrailMergeNozzles; i++)
            {
                // Nozzles whose trail density is below 0.02 never join a cluster.
                if (SmokeTuning.TrailDensity(samples[i].kind) < 0.02f) continue;
                candidates.Add(samples[i]);
            }
            // Sorting by nozzle id puts duplicates next to each other for the skip below, and
            // makes each cluster's member list ascending, which SameMembers relies on.
            candidates.Sort(NozzleOrder);
            clusters.Clear();
            int currentNozzle = 0;
            for (int i = 0; i < candidates.Count; i++)
            {
                EngineSample s = candidates[i];
                // Only the first sample of each nozzle id is kept; the i > 0 guard lets nozzle id
                // 0 through at index 0 even though currentNozzle starts at 0.
                if (i > 0 && s.nozzleId == currentNozzle) continue;
                currentNozzle = s.nozzleId;
                // The nozzle's cluster from last frame, or null, lets Fits loosen its limits for
                // members that were already grouped together.
                previousByNozzle.TryGetValue(s.nozzleId, out Group previous);
                Group owner = null;
                for (int j = 0; j < clusters.Count; j++)
                {
                    // Greedy: the nozzle goes to the first existing cluster in which it fits every
                    // member, so the result depends on the sorted order.
                    if (Fits(s, clusters[j], previous)) { owner = clusters[j]; break; }
                }
                if (owner == null)
                {
                    owner = pool.Count > 0 ? pool.Pop() : new Group();
                    clusters.Add(owner);
                }
                owner.members.Add(s);
            }
            retainedKeys.Clear();
            currentByNozzle.Clear();
            for (int k = 0; k < clusters.Count; k++)
            {
                Group g = clusters[k];
                // Single-member clusters get no key and no map entry; they are returned to the
                // pool further down.
                if (g.members.Count < 2) continue;
                // A cluster keeps last frame's key only if its first member's previous cluster has
                // exactly the same members in the same order.
                previousByNozzle.TryGetValue(g.members[0].nozzleId, out Group previousCluster);
                if (SameMembers(g, previousCluster))
                {
                    g.key = previousCluster.key;
                    retainedKeys.Add(g.key);
                }
                else
                {
                    g.key = nextKey++;
                }
                // Each member maps to its cluster; AddSample finds the cluster through this map
                // after the swap at the end.
                for (int i = 0; i < g.members.Count; i++) currentByNozzle.Add(g.members[i].nozzleId, g);
                ResolveHandoff(g);
            }
            foreach (KeyValuePair<int, Group> pair in previousByNozzle)
            {
                Group old = pair.Value;
                // A previous group appears once per member in the map, so it is handled only under
                // its first member's id; after Reset its member count is 0, which also blocks a
                // second pass.
                if (old.members.Count == 0 || old.members[0].nozzleId != pair.Key) continue;
                // A key that was carried over keeps its chain alive; every other old key has its
                // chain closed before the group object is pooled.
                if (!retainedKeys.Contains(old.key))
                    trail.EndChain(old.key, "the group of nozzles changed");
                old.Reset();
                pool.Push(old);
            }
            for (int i = 0; i < clusters.Count; i++)
            {
                // Singletons are pooled right away, yet stay in the clusters list; their zero
                // volume after Reset makes Emit skip them.
                if (clusters[i].members.Count != 1) continue;
                clusters[i].Reset();
                pool.Push(clusters[i]);
            }
            // The two dictionaries swap roles, so this frame's map becomes "previous" for
            // AddSample and for next frame's Update, and the old one is cleared for reuse without
            // allocating.
            Dictionary<int, Group> finished = previousByNozzle;
            previousByNozzle = currentByNozzle;
            currentByNozzle = finished;
            currentByNozzle.Clear();
        }

        /// <summary>
        /// Sets the group's nozzle centre (mean member position) and its handoff age, the largest
        /// over all members of the age at which a member's jet reaches its nearest neighbour. For
        /// each member, pitch is the distance to the closest other member, the radius is half the
        /// nozzle diameter clamped to 0.2..8, and the jet speed is isp times PuffPhysics.G0, or
        /// 2500 when isp is 1 or less.
        /// </summary>
        private static void ResolveHandoff(Group group)
        {
            group.nozzleCentre = Vector3.zero;
            for (int i = 0; i < group.members.Count; i++) group.nozzleCentre += group.members[i].position;
            group.nozzleCentre /= group.members.Count;
            group.handoff = 0.0f;
            for (int i = 0; i < group.members.Count; i++)
            {
                EngineSample s = group.members[i];
                // Duplicate ids were removed in Update, so a group of two or more always has
                // another member and pitch drops below float.MaxValue.
                float pitch = float.MaxValue;
                for (int j = 0; j < group.members.Count; j++)
                {
                    if (group.members[j].nozzleId == s.nozzleId) continue;
                    pitch = Mathf.Min(pitch, (group.members[j].position - s.position).sqrMagnitude);
                }
                float radius = Mathf.Clamp(s.nozzleDiameter * 0.5f, 0.2f, 8.0f);
                TrailJet jet = TrailJet.Make(radius, s.isp > 1.0f ? s.isp * PuffPhysics.G0 : 2500f, 0.0f);
                group.handoff = Mathf.Max(group.handoff, jet.HandoffAge(Mathf.Sqrt(pitch), 1.65f * radius));
            }
            group.memberEnd = TrailJet.MemberEndAge(group.handoff);
        }

        /// <summary>
        /// True only if the nozzle is close enough and points closely enough along the axis of
        /// every member already in the group. The limit is the larger of 6 and 1.5 times the two
        /// diameters summed: diameters 2 and 3 give 7.5. When both were in the same cluster last
        /// frame it grows by 1.25 to 9.375, and the cosine limit drops from 0.94 to 0.906, so
        /// existing clusters hold together more easily than new ones form.
        /// </summary>
        private bool Fits(EngineSample nozzle, Group group, Group previous)
        {
            for (int i = 0; i < group.members.Count; i++)
            {
                EngineSample member = group.members[i];
                previousByNozzle.TryGetValue(member.nozzleId, out Group memberPrevious);
                float distance = Mathf.Max(6.0f,
                    1.5f * (nozzle.nozzleDiameter + member.nozzleDiameter));
                bool retained = previous != null && memberPrevious == previous;
                if (retained) distance *= 1.25f;
                Vector3 nozzleAxis = nozzle.forward.normalized;
                Vector3 memberAxis = member.forward;
                if (Vector3.Dot(nozzleAxis, memberAxis.normalized) < (retained ? 0.906f : 0.94f)) return false;
                if ((member.position - nozzle.position).sqrMagnitude > distance * distance) return false;
            }
            return true;
        }

        /// <summary>
        /// Compares member lists position by position, which works because members are added in
        /// ascending nozzle id.
        /// </summary>
        private static bool SameMembers(Group group, Group previous)
        {
            if (previous == null || group.members.Count != previous.members.Count) return false;
            for (int i = 0; i < group.members.Count; i++)
                if (group.members[i].nozzleId != previous.members[i].nozzleId) return false;
            return true;
        }

        /// <summary>
        /// Orders samples by ascending nozzle id.
        /// </summary>
        private static readonly System.Comparison<EngineSample> NozzleOrder = (a, b) => a.nozzleId.CompareTo(b.nozzleId);
        private readonly List<EngineSample> candidates = new List<EngineSample>();
        private readonly List<Group> clusters = new List<Group>();
        /// <summary>
        /// Groups that are free for reuse; Update pops from it and pushes retired and single-member
        /// groups back.
        /// </summary>
        private readonly Stack<Group> pool = new Stack<Group>();
        /// <summary>
        /// Nozzle id to its current cluster; only clusters of two or more are entered, one entry
        /// per member.
        /// </summary>
        private Dictionary<int, Group> previousByNozzle = new Dictionary<int, Group>();
        private Dictionary<int, Group> currentByNozzle = new Dictionary<int, Group>();
        /// <summary>
        /// Keys of clusters that continued this frame, so the chain-ending pass leaves them open.
        /// </summary>
        private readonly HashSet<int> retainedKeys = new HashSet<int>();

        private sealed class Group
        {
            /// <summary>
            /// The fields below are running sums weighted by radius cubed, filled by AddSample and
            /// divided by volume in Emit.
            /// </summary>
            public readonly List<EngineSample> members = new List<EngineSample>();
            public int key;
            public Vector3 position, direction;
            public float nozzleRadius, jetSpeed, jetStart, jetStop, push;
            public float density, volume, expandedVolume, persistence;
            public Vector3 nozzleCentre;
            public float handoff;
            public float memberEnd;
            public float enclose;
            public PlumeKind kind;

            public void Reset()
            {
                members.Clear();
                key = 0;
                position = direction = nozzleCentre = Vector3.zero;
                handoff = memberEnd = enclose = 0.0f;
                nozzleRadius = jetSpeed = jetStart = jetStop = push = density = 0.0f;
                volume = expandedVolume = 0.0f;
                persistence = 0.0f;
                kind = PlumeKind.None;
            }
        }

        // all members, not only the pair, folded into the cluster head.
        public bool AddSample(int nozzleId, PlumeKind kind, Vector3 position, ref CapsuleTrail.TrailMotion motion, float density, float radius)
        {
            // Returns false when the nozzle is not in a multi-member cluster, leaving the caller
            // to handle the sample alone. Each sample is weighted by radius cubed, so radius 2
            // counts 8 times as much as radius 1.
            if (!previousByNozzle.TryGetValue(nozzleId, out Group g)) return false;
            float w = radius * radius * radius;
            g.volume += w;
            g.position += position * w;
            g.direction += motion.direction * w;
            g.nozzleRadius += motion.jet.nozzleRadius * w;
            g.jetSpeed += motion.jet.speed * w;
            g.jetStart += motion.jet.startRadius * w;
            g.jetStop += motion.jet.stopRadius * w;
            g.push += motion.push * w;
            // provisional; the committed head below owns the final values.
            motion.window = g.memberEnd;
            foreach (EngineSample s in g.members)
                if (s.nozzleId == nozzleId)
                    g.enclose = Mathf.Max(g.enclose, (s.position - g.nozzleCentre).magnitude
                        + radius + motion.jet.Growth(g.handoff) * motion.push);
            g.density += density * w;
            // Cubes of the kind's spread are summed, so Emit can take a cube root of the total.
            float expanded = SmokeTuning.TrailSpread(kind); g.expandedVolume += expanded * expanded * expanded;
            float life = SmokeTuning.TrailPersistence(kind);
            // The cluster takes the kind with the longest persistence; on a tie the first sample's
            // kind stays.
            if (life > g.persistence) { g.kind = kind; g.persistence = life; }
            return true;
        }

        /// <summary>
        /// Pushes one sample per cluster that received volume this frame. Averages are the weighted
        /// sums divided by the total volume, and the radius is its cube root, so two members of
        /// radius 1 give a volume of 2 and a radius of about 1.26.
        /// </summary>
        public void Emit(CapsuleTrail trail, CelestialBody body)
        {
            for (int i = 0; i < clusters.Count; i++)
            {
                Group g = clusters[i];
                if (g.volume <= 0.0f) continue;
                float radius = Mathf.Pow(g.volume, 1.0f / 3.0f);
                // Spread is the cube root of the summed spread cubes, capped at 1, divided by the
                // winning kind's spread, with 0.01 as the floor for the divisor.
                float spread = Mathf.Min(1.0f, Mathf.Pow(g.expandedVolume, 1.0f / 3.0f)) / Mathf.Max(SmokeTuning.TrailSpread(g.kind), 0.01f);
                float inverse = 1.0f / g.volume;
                CapsuleTrail.TrailMotion motion = default;
                motion.direction = g.direction.normalized;
                motion.jet.nozzleRadius = g.nozzleRadius * inverse;
                motion.jet.speed = g.jetSpeed * inverse;
                motion.jet.startRadius = g.jetStart * inverse;
                motion.jet.stopRadius = g.jetStop * inverse;
                motion.push = g.push * inverse;
                // The group sample's window is the handoff age, while each member's own sample got
                // memberEnd in AddSample.
                motion.window = g.handoff;
                motion.enclose = g.enclose;
                trail.Push(g.key, body, g.position * inverse, radius, g.density * inverse, false,
                    radius, motion, g.kind, CapsuleTrail.TrailPhase.Group, spread);
            }
        }
    }
}
