// Stand-in for Unity's Texture and Texture2D: sizes, sampler settings and a pixel store. Texture2D keeps a CPU copy
// (GetPixels/ReadPixels) that Apply uploads to the GPU copy.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Texture : Object
    {
        /// <summary>The GPU side contents, bottom row first, layer after layer; null when none exist.</summary>
        internal Color[] GpuPixels;

        public int width { get; set; }
        public int height { get; set; }
        public TextureDimension dimension { get; set; } = TextureDimension.Tex2D;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        /// <summary>Slices (3D depth) the pixel store holds.</summary>
        internal virtual int LayerCount => 1;

        /// <summary>The memory layout of a texel, for readbacks.</summary>
        internal virtual PixelFormat Layout => PixelFormat.Of(RenderTextureFormat.ARGB32);

        /// <summary>The GPU contents, allocated (transparent black) on first use.</summary>
        internal virtual Color[] Pixels()
        {
            int size = Math.Max(width, 1) * Math.Max(height, 1) * Math.Max(LayerCount, 1);
            if (GpuPixels == null || GpuPixels.Length != size) GpuPixels = new Color[size];
            return GpuPixels;
        }
    }

    public class Texture2D : Texture
    {
        static Texture2D white;
        readonly Color[] cpu;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
        {
            this.width = width;
            this.height = height;
            cpu = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    Array.Fill(white.cpu, Color.white);
                    white.Apply();
                }
                return white;
            }
        }

        public Color[] GetPixels() => (Color[])cpu.Clone();

        /// <summary>Copies a block of RenderTexture.active (the blank screen when none) into the CPU pixels at
        /// (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var rt = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            Color[] src = rt != null ? rt.Pixels() : null;
            int sw = rt != null ? rt.width : Screen.width;
            int sh = rt != null ? rt.height : Screen.height;
            for (int j = 0; j < h; j++)
            {
                for (int i = 0; i < w; i++)
                {
                    int x = sx + i, y = sy + j, dx = destX + i, dy = destY + j;
                    if (x < 0 || y < 0 || x >= sw || y >= sh || dx < 0 || dy < 0 || dx >= width || dy >= height) continue;
                    cpu[dy * width + dx] = src != null ? src[y * sw + x] : Color.black;
                }
            }
        }

        /// <summary>Uploads the CPU pixels to the GPU copy.</summary>
        public void Apply(bool updateMipmaps = true) => GpuPixels = (Color[])cpu.Clone();
    }
}
