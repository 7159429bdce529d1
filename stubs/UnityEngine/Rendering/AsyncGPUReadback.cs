// Stand-in for Unity's AsyncGPUReadback and AsyncGPUReadbackRequest: a request snapshots the texture's (or
// buffer's) bytes when made and calls back on the next frame with them.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace UnityEngine.Rendering
{
    public struct AsyncGPUReadbackRequest
    {
        internal sealed class State
        {
            public byte[][] Layers;
            public bool Done;
            public bool Error;
            public int Width, Height, Depth;
            public Action<AsyncGPUReadbackRequest> Callback;
        }

        internal readonly State state;

        internal AsyncGPUReadbackRequest(State state)
        {
            this.state = state;
        }

        public bool done => state == null || state.Done;
        public bool hasError => state == null || state.Error;
        public int layerCount => state != null && state.Layers != null ? state.Layers.Length : 0;
        public int layerDataSize => layerCount > 0 ? state.Layers[0].Length : 0;
        public int width => state != null ? state.Width : 0;
        public int height => state != null ? state.Height : 0;
        public int depth => state != null ? state.Depth : 0;

        public void WaitForCompletion() => AsyncGPUReadback.Complete(this);

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (state == null || !state.Done || state.Error)
                throw new InvalidOperationException("Cannot access the data of a readback that is not done or failed");
            var bytes = state.Layers[layer];
            var items = MemoryMarshal.Cast<byte, T>(new ReadOnlySpan<byte>(bytes)).ToArray();
            return new NativeArray<T>(items, Allocator.None);
        }
    }

    public static class AsyncGPUReadback
    {
        static List<AsyncGPUReadbackRequest> pending = new List<AsyncGPUReadbackRequest>();

        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex = 0, Action<AsyncGPUReadbackRequest> callback = null) =>
            src == null ? Failed(callback)
                : Request(src, mipIndex, 0, src.width, 0, src.height, 0, src.LayerCount, callback);

        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, int x, int width, int y, int height, int z, int depth,
            Action<AsyncGPUReadbackRequest> callback = null)
        {
            if (src == null || x < 0 || y < 0 || z < 0 || width <= 0 || height <= 0 || depth <= 0
                || x + width > src.width || y + height > src.height || z + depth > src.LayerCount)
                return Failed(callback);
            var pixels = src is RenderTexture rt ? rt.Pixels() : src.EnsureGpuPixels();
            var layout = src.Layout;
            var layers = new byte[depth][];
            var row = new Color[width * height];
            for (int layer = 0; layer < depth; layer++)
            {
                int offset = (z + layer) * src.width * src.height;
                for (int j = 0; j < height; j++)
                    Array.Copy(pixels, offset + (y + j) * src.width + x, row, j * width, width);
                layers[layer] = layout.Encode(row, 0, row.Length);
            }
            return Queue(new AsyncGPUReadbackRequest.State { Layers = layers, Width = width, Height = height, Depth = depth, Callback = callback });
        }

        public static AsyncGPUReadbackRequest Request(ComputeBuffer src, Action<AsyncGPUReadbackRequest> callback = null)
        {
            if (src == null || !src.IsValid()) return Failed(callback);
            var bytes = (byte[])src.Bytes.Clone();
            return Queue(new AsyncGPUReadbackRequest.State { Layers = new[] { bytes }, Width = bytes.Length, Height = 1, Depth = 1, Callback = callback });
        }

        static AsyncGPUReadbackRequest Failed(Action<AsyncGPUReadbackRequest> callback) =>
            Queue(new AsyncGPUReadbackRequest.State { Error = true, Callback = callback });

        static AsyncGPUReadbackRequest Queue(AsyncGPUReadbackRequest.State state)
        {
            var request = new AsyncGPUReadbackRequest(state);
            pending.Add(request);
            return request;
        }

        internal static void Complete(AsyncGPUReadbackRequest request)
        {
            if (!pending.Remove(request)) return;
            Deliver(request);
        }

        static void Deliver(AsyncGPUReadbackRequest request)
        {
            request.state.Done = true;
            try { request.state.Callback?.Invoke(request); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>Called once a frame by the loop: completes the requests made before this frame.</summary>
        internal static void PumpRequests()
        {
            if (pending.Count == 0) return;
            var due = pending;
            pending = new List<AsyncGPUReadbackRequest>();
            foreach (var request in due) Deliver(request);
        }
    }
}
