// Stand-in for Unity's ComputeBuffer: count x stride bytes of data kept as set, until Release.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public sealed class ComputeBuffer : IDisposable
    {
        byte[] data;

        public ComputeBuffer(int count, int stride) : this(count, stride, ComputeBufferType.Default) { }

        public ComputeBuffer(int count, int stride, ComputeBufferType type)
        {
            if (count <= 0) throw new ArgumentException("ComputeBuffer count must be positive", nameof(count));
            if (stride <= 0 || stride % 4 != 0) throw new ArgumentException("ComputeBuffer stride must be a positive multiple of 4", nameof(stride));
            this.count = count;
            this.stride = stride;
            this.type = type;
            data = new byte[count * stride];
        }

        public int count { get; }
        public int stride { get; }
        public ComputeBufferType type { get; }
        public string name { get; set; }

        public bool IsValid() => data != null;

        public void Release() => data = null;

        public void Dispose() => Release();

        public void SetData(Array values) => SetData(values, 0, 0, values.Length);

        public void SetData<T>(List<T> values) where T : struct => SetData(values.ToArray(), 0, 0, values.Count);

        /// <summary>Copies count elements from values[managedBufferStartIndex] to element computeBufferStartIndex.</summary>
        public void SetData(Array values, int managedBufferStartIndex, int computeBufferStartIndex, int count)
        {
            if (data == null) throw new ObjectDisposedException("ComputeBuffer", "the buffer was released");
            int size = Marshal.SizeOf(values.GetType().GetElementType());
            if (managedBufferStartIndex < 0 || computeBufferStartIndex < 0 || count < 0
                || managedBufferStartIndex + count > values.Length || computeBufferStartIndex * stride + count * size > data.Length)
                throw new ArgumentOutOfRangeException(nameof(count), "SetData is outside the array or the buffer");
            var handle = GCHandle.Alloc(values, GCHandleType.Pinned);
            try
            {
                Marshal.Copy(handle.AddrOfPinnedObject() + managedBufferStartIndex * size, data, computeBufferStartIndex * stride, count * size);
            }
            finally { handle.Free(); }
        }

        public void GetData(Array values) => GetData(values, 0, 0, values.Length);

        public void GetData(Array values, int managedBufferStartIndex, int computeBufferStartIndex, int count)
        {
            if (data == null) throw new ObjectDisposedException("ComputeBuffer", "the buffer was released");
            int size = Marshal.SizeOf(values.GetType().GetElementType());
            int bytes = Math.Min(count * size, data.Length - computeBufferStartIndex * stride);
            var handle = GCHandle.Alloc(values, GCHandleType.Pinned);
            try
            {
                Marshal.Copy(data, computeBufferStartIndex * stride, handle.AddrOfPinnedObject() + managedBufferStartIndex * size, bytes);
            }
            finally { handle.Free(); }
        }

        /// <summary>The buffer's bytes, for GPU readbacks.</summary>
        internal byte[] Bytes => data;
    }
}
