// Stand-in for Unity's ComputeBuffer: count x stride bytes of data kept as set, until Release.
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public sealed class ComputeBuffer
    {
        readonly int stride;
        byte[] data;

        public ComputeBuffer(int count, int stride)
        {
            if (count <= 0) throw new ArgumentException("ComputeBuffer count must be positive", nameof(count));
            if (stride <= 0 || stride % 4 != 0) throw new ArgumentException("ComputeBuffer stride must be a positive multiple of 4", nameof(stride));
            this.count = count;
            this.stride = stride;
            data = new byte[count * stride];
        }

        public int count { get; }

        public void Release() => data = null;

        /// <summary>Copies count elements from values[managedBufferStartIndex] to element computeBufferStartIndex.</summary>
        public void SetData<T>(T[] values, int managedBufferStartIndex, int computeBufferStartIndex, int count) where T : struct
        {
            if (data == null) throw new ObjectDisposedException("ComputeBuffer", "the buffer was released");
            // Throws when outside the array or the buffer.
            MemoryMarshal.AsBytes(new ReadOnlySpan<T>(values, managedBufferStartIndex, count)).CopyTo(new Span<byte>(data, computeBufferStartIndex * stride, data.Length - computeBufferStartIndex * stride));
        }

        /// <summary>Fills values from the start of the buffer, as far as either goes.</summary>
        public void GetData<T>(T[] values) where T : struct
        {
            if (data == null) throw new ObjectDisposedException("ComputeBuffer", "the buffer was released");
            var to = MemoryMarshal.AsBytes(values.AsSpan());
            new ReadOnlySpan<byte>(data, 0, Math.Min(data.Length, to.Length)).CopyTo(to);
        }
    }
}
