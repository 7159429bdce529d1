// Stand-in for Unity's AsyncGPUReadback and AsyncGPUReadbackRequest: a request snapshots the texture's bytes when
// made and calls back on the next frame with them.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace UnityEngine.Rendering
{
    public struct AsyncGPUReadbackRequest
    {
        internal byte[][] Layers;
        internal Action<AsyncGPUReadbackRequest> Callback;

        public bool hasError => Layers == null;
        public int layerCount => Layers != null ? Layers.Length : 0;

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (hasError) throw new InvalidOperationException("Cannot access the data of a readback that failed");
            // Each call here builds a new NativeArray copy of the layer. In Unity the array is
            // owned by the request and is disposed automatically.
            return new NativeArray<T>(MemoryMarshal.Cast<byte, T>(new ReadOnlySpan<byte>(Layers[layer])).ToArray());
        }
    }

    public static class AsyncGPUReadback
    {
        static List<AsyncGPUReadbackRequest> pending = new List<AsyncGPUReadbackRequest>();

        /// <summary>A failed request (hasError) when the region is outside the texture.</summary>
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, int x, int width, int y, int height, int z, int depth,
            Action<AsyncGPUReadbackRequest> callback = null)
        {
            var request = new AsyncGPUReadbackRequest { Callback = callback };
            if (src != null && x >= 0 && y >= 0 && z >= 0 && width > 0 && height > 0 && depth > 0
                && x + width <= src.width && y + height <= src.height && z + depth <= src.LayerCount)
            {
                var pixels = src.Pixels();
                var layout = src.Layout;
                request.Layers = new byte[depth][];
                var row = new Color[width * height];
                for (int layer = 0; layer < depth; layer++)
                {
                    int offset = (z + layer) * src.width * src.height;
                    for (int j = 0; j < height; j++)
                        Array.Copy(pixels, offset + (y + j) * src.width + x, row, j * width, width);
                    request.Layers[layer] = layout.Encode(row);
                }
            }
            pending.Add(request);
            return request;
        }

        /// <summary>Called once a frame by the loop: completes the requests made before this frame.</summary>
        internal static void PumpRequests()
        {
            var due = pending;
            pending = new List<AsyncGPUReadbackRequest>();
            foreach (var request in due)
            {
                try { request.Callback?.Invoke(request); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
