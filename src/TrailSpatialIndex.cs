/*
 * Builds a bounding-volume tree over up to 64 cubic blocks and flattens it into pairs of Vector4s
 * for upload. Each block is a centre in xyz with a half-size in w, and Build splits them
 * recursively at the median along the axis where their centres spread most. Nodes are written in
 * depth-first preorder, so a node's left child is the next node and the count written after its
 * subtree tells where to jump when its bounds are missed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RaymarchedPlumeTrails
{
    /// <summary>
    /// A complete binary tree over the fixed 64-block field. The CPU writes
    /// bounds and numbers every frame; the shader visits only branches whose
    /// bounds contain the pixel.
    /// </summary>
    internal sealed class TrailSpatialIndex
    {
        private const int Capacity = 64;
        private const float BoundsPadding = 0.01f;
        private readonly int[] order = new int[Capacity];
        private readonly BlockComparer comparer = new BlockComparer();
        private int count;

        /// <summary>
        /// Two entries per node: min with the post-subtree node index in w, then max with the block
        /// index in w (−1 for an inner node). 64 leaves need at most 127 nodes, hence 254 entries.
        /// </summary>
        public UnityEngine.Vector4[] Data { get; } = new UnityEngine.Vector4[(4 * Capacity) - 2];

        /// <summary>
        /// Returns the number of nodes written, or 0 for an empty or oversized input, in which case
        /// Data is not touched; n blocks give 2n − 1 nodes, so 5 blocks give 9.
        /// </summary>
        public int Build(UnityEngine.Vector4[] blocks, int blockCount)
        {
            if (blockCount < 1 || blockCount > Capacity) return 0;
            count = 0;
            // The comparer reads block centres through this reference, so it must be set before
            // any sort.
            comparer.Blocks = blocks;
            for (int i = 0; i < blockCount; i++) order[i] = i;
            BuildBranch(blocks, 0, blockCount);
            return count;
        }

        private void BuildBranch(UnityEngine.Vector4[] blocks, int start, int length)
        {
            int node = count++;
            UnityEngine.Vector3 min = UnityEngine.Vector3.one * float.MaxValue;
            UnityEngine.Vector3 max = UnityEngine.Vector3.one * float.MinValue;
            UnityEngine.Vector3 centroidMin = min, centroidMax = max;
            for (int i = start; i < start + length; i++)
            {
                UnityEngine.Vector4 block = blocks[order[i]];
                UnityEngine.Vector3 centre = block;
                // Bounds are cubes of the block's w half-size, widened by the padding on every
                // side.
                UnityEngine.Vector3 extent = UnityEngine.Vector3.one * (block.w + BoundsPadding);
                min = UnityEngine.Vector3.Min(min, centre - extent);
                max = UnityEngine.Vector3.Max(max, centre + extent);
                centroidMin = UnityEngine.Vector3.Min(centroidMin, centre);
                centroidMax = UnityEngine.Vector3.Max(centroidMax, centre);
            }
            int leaf = -1;
            if (length == 1)
            {
                leaf = order[start];
            }
            else
            {
                // Choose the largest centroid spread; preserving the stable
                // uploaded order breaks comparator ties deterministically.
                UnityEngine.Vector3 centroidExtent = centroidMax - centroidMin;
                comparer.Axis = centroidExtent.x >= centroidExtent.y && centroidExtent.x >= centroidExtent.z ? 0 : centroidExtent.y >= centroidExtent.z ? 1 : 2;
                System.Array.Sort(order, start, length, comparer);
                // The left half takes the floor of half: 5 blocks split 2 and 3.
                int leftCount = length / 2;
                BuildBranch(blocks, start, leftCount);
                BuildBranch(blocks, start + leftCount, length - leftCount);
            }
            // Written after both children, so count here already points past the whole subtree:
            // the skip target for a miss.
            Data[node * 2] = new UnityEngine.Vector4(min.x, min.y, min.z, count);
            Data[node * 2 + 1] = new UnityEngine.Vector4(max.x, max.y, max.z, leaf);
        }

        private sealed class BlockComparer : IComparer<int>
        {
            public UnityEngine.Vector4[] Blocks;
            public int Axis;
            /// <summary>
            /// Compares the centre coordinate on the chosen axis and falls back to the block index,
            /// giving a total order.
            /// </summary>
            public int Compare(int a, int b)
            {
                int result = Blocks[a][Axis].CompareTo(Blocks[b][Axis]);
                return result == 0 ? a.CompareTo(b) : result;
            }
        }
    }
}
