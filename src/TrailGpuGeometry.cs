/*
 * Collects a frame's trail capsules on the CPU and uploads them to compute buffers bound through a
 * MaterialPropertyBlock. The order is Begin, then Add for each segment, then Upload. Each segment
 * takes four Vector4 slots: endpoint a with its radius, endpoint b with its radius, density and
 * heat. Motion takes two more slots per segment. Add also grows an axis-aligned box around the
 * capsules, with each radius inflated by 1.65. Upload builds bounding spheres over groups of 8
 * segments (chunks), then over groups of 8 chunks (blocks), and optionally a spatial index over
 * the blocks. Buffers are reused across frames and only grow, until Dispose releases them.
 */
using System;
using UnityEngine;

namespace RaymarchedPlumeTrails
{
    internal sealed class TrailGpuGeometry : IDisposable
    {
        private const int VectorsPerSegment = 4;
        private const int FanOut = 8;
        public int Count { get; private set; }
        /// <summary>
        /// After Begin with no Add, Min and Max stay at float.MaxValue and float.MinValue, so the
        /// box is inverted.
        /// </summary>
        public Vector3 Min { get; private set; }
        public Vector3 Max { get; private set; }
        public static readonly Vector4 ColdSmoke = new Vector4(0f, 0f, 1f, 1f);

        /// <summary>
        /// Room for MaxSegments segments. Add does not check, so callers must keep Count below it.
        /// </summary>
        private readonly Vector4[] segments = new Vector4[CapsuleTrail.MaxSegments * VectorsPerSegment];
        private readonly Vector4[] motion = new Vector4[CapsuleTrail.MaxSegments * 2];
        private readonly Vector4[] chunks = new Vector4[CapsuleTrail.MaxSegments / FanOut];
        private readonly Vector4[] blocks = new Vector4[CapsuleTrail.MaxSegments / (FanOut * FanOut)];
        private readonly TrailSpatialIndex spatial = new TrailSpatialIndex();
        private ComputeBuffer motionBuffer, segmentBuffer, chunkBuffer, blockBuffer, spatialBuffer;

        public void Begin()
        {
            Count = 0;
            Min = Vector3.one * float.MaxValue;
            Max = Vector3.one * float.MinValue;
        }

        /// <summary>
        /// The same inflation is used for the box in Add and for the chunk spheres, so both bound
        /// the capsule radius scaled by 1.65.
        /// </summary>
        private const float BoundInflate = 1.65f;

        public void Add(Vector3 a, float ra, Vector3 b, float rb, Vector4 density, Vector4 heat,
                        Vector4 motionA, Vector4 motionB)
        {
            int i = Count * VectorsPerSegment;
            segments[i] = new Vector4(a.x, a.y, a.z, ra);
            segments[i + 1] = new Vector4(b.x, b.y, b.z, rb);
            segments[i + 2] = density;
            segments[i + 3] = heat;
            motion[Count * 2] = motionA;
            motion[Count * 2 + 1] = motionB;
            Count++;
            // Example: a at the origin with ra = 1 extends the box to ±1.65 on every axis around
            // a.
            Vector3 ea = Vector3.one * (ra * BoundInflate);
            Vector3 eb = Vector3.one * (rb * BoundInflate);
            Min = Vector3.Min(Min, Vector3.Min(a - ea, b - eb));
            Max = Vector3.Max(Max, Vector3.Max(a + ea, b + eb));
        }

        public void Upload(MaterialPropertyBlock properties, bool useMotion)
        {
            // Ceiling divisions: Count 20 gives 3 chunks (8, 8 and 4 segments) and 1 block; Count
            // 0 gives none, and both loops are skipped.
            int chunkCount = (Count + FanOut - 1) / FanOut;
            int blockCount = (chunkCount + FanOut - 1) / FanOut;
            for (int chunk = 0; chunk < chunkCount; chunk++)
                chunks[chunk] = BoundChunk(chunk * FanOut, Mathf.Min((chunk + 1) * FanOut, Count));
            for (int block = 0; block < blockCount; block++)
            {
                int chunkStart = block * FanOut;
                int chunkEnd = Mathf.Min(chunkStart + FanOut, chunkCount);
                Vector3 center = Vector3.zero;
                for (int chunk = chunkStart; chunk < chunkEnd; chunk++)
                    center += (Vector3)chunks[chunk];
                // The block center is the plain mean of its chunk centers. The radius then grows
                // until every chunk sphere fits inside.
                center /= chunkEnd - chunkStart;
                float radius = 0f;
                for (int chunk = chunkStart; chunk < chunkEnd; chunk++)
                    radius = Mathf.Max(radius, Vector3.Distance(center, (Vector3)chunks[chunk]) + chunks[chunk].w);
                blocks[block] = new Vector4(center.x, center.y, center.z, radius);
            }
            Upload(ref segmentBuffer, segments, Count * VectorsPerSegment);
            Upload(ref chunkBuffer, chunks, chunkCount);
            Upload(ref blockBuffer, blocks, blockCount);
            properties.SetBuffer("_TrSeg", segmentBuffer);
            properties.SetBuffer("_TrChunk", chunkBuffer);
            properties.SetBuffer("_TrBlock", blockBuffer);
            properties.SetInt("_TrSegCount", Count);
            properties.SetInt("_TrChunkCount", chunkCount);
            properties.SetInt("_TrBlockCount", blockCount);
            if (useMotion)
                Upload(ref motionBuffer, motion, Count * 2);
            // With motion off, the segment buffer fills the _TrMotion slot, so the property is
            // always bound to a live buffer and _TrMotionEnabled tells the shader to ignore it.
            properties.SetBuffer("_TrMotion", useMotion ? motionBuffer : segmentBuffer);
            properties.SetFloat("_TrMotionEnabled", useMotion ? 1f : 0f);
            // The index is built only when the tuning switch is on and there are at least 8
            // blocks, which takes at least 449 segments (57 chunks).
            int spatialCount = SmokeTuning.TrailSpatialIndex && blockCount >= FanOut
                ? spatial.Build(blocks, blockCount) : 0;
            if (spatialCount > 0)
                Upload(ref spatialBuffer, spatial.Data, spatialCount * 2);
            // With no index built, the block buffer fills the slot and _TrSpatialCount 0 marks it
            // empty.
            properties.SetBuffer("_TrSpatial", spatialCount > 0 ? spatialBuffer : blockBuffer);
            properties.SetInt("_TrSpatialCount", spatialCount);
        }

        private Vector4 BoundChunk(int start, int end)
        {
            Vector3 center = Vector3.zero;
            for (int i = start; i < end; i++)
            {
                int b = i * VectorsPerSegment;
                center += (Vector3)segments[b];
                center += (Vector3)segments[b + 1];
            }
            // The center is the mean of both endpoints of every segment in the chunk; the radius
            // reaches the farthest endpoint plus its inflated capsule radius.
            center /= (end - start) * 2;
            float radius = 0f;
            for (int i = start; i < end; i++)
            {
                int b = i * VectorsPerSegment;
                Vector4 a = segments[b], c = segments[b + 1];
                radius = Mathf.Max(radius, Vector3.Distance(center, (Vector3)a) + a.w * BoundInflate);
                radius = Mathf.Max(radius, Vector3.Distance(center, (Vector3)c) + c.w * BoundInflate);
            }
            return new Vector4(center.x, center.y, center.z, radius);
        }

        /// <summary>
        /// A buffer is replaced only when too small, sized to the next power of two and never below
        /// 64: a count of 100 gives 128 entries, a count of 10 gives 64. The stride of 16 bytes is
        /// one Vector4.
        /// </summary>
        private static void Upload(ref ComputeBuffer buffer, Vector4[] values, int count)
        {
            if (buffer == null || buffer.count < count)
            {
                Release(ref buffer);
                buffer = new ComputeBuffer(Mathf.NextPowerOfTwo(Mathf.Max(count, 64)), 16);
            }
            buffer.SetData(values, 0, 0, count);
        }

        /// <summary>
        /// Sets the reference to null after releasing, so calling Dispose more than once, or Upload
        /// after Release, is harmless.
        /// </summary>
        private static void Release(ref ComputeBuffer buffer)
        {
            if (buffer == null)
                return;
            buffer.Release();
            buffer = null;
        }

        public void Dispose()
        {
            Release(ref segmentBuffer);
            Release(ref chunkBuffer);
            Release(ref blockBuffer);
            Release(ref spatialBuffer);
            Release(ref motionBuffer);
        }
    }
}
