// Stand-in for Unity's Texture, Texture2D and Texture3D: sizes, sampler settings and a pixel store. Texture2D and
// Texture3D keep a CPU copy (GetPixels/SetPixels/ReadPixels) that Apply uploads to the GPU copy, which is what
// blits and GPU readbacks see.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Texture : Object
    {
        /// <summary>The GPU side contents, bottom row first, layer after layer; null when none exist.</summary>
        internal Color[] GpuPixels;

        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public virtual TextureDimension dimension { get; set; } = TextureDimension.Tex2D;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }

        /// <summary>Slices (3D depth or array layers) the pixel store holds.</summary>
        internal virtual int LayerCount => 1;

        /// <summary>The memory layout of a texel, for readbacks.</summary>
        internal virtual PixelFormat Layout => PixelFormat.Of(TextureFormat.RGBA32);

        /// <summary>The GPU contents, allocated (transparent black) on first use.</summary>
        internal Color[] EnsureGpuPixels()
        {
            int size = Math.Max(width, 1) * Math.Max(height, 1) * Math.Max(LayerCount, 1);
            if (GpuPixels == null || GpuPixels.Length != size) GpuPixels = new Color[size];
            return GpuPixels;
        }

        /// <summary>Nearest texel copy of every layer from one store into another of any size.</summary>
        internal static void CopyScaled(Color[] src, int sw, int sh, Color[] dst, int dw, int dh, int layers)
        {
            for (int layer = 0; layer < layers; layer++)
            {
                int so = layer * sw * sh, d0 = layer * dw * dh;
                if (so + sw * sh > src.Length || d0 + dw * dh > dst.Length) break;
                for (int y = 0; y < dh; y++)
                {
                    int sy = y * sh / dh;
                    for (int x = 0; x < dw; x++)
                        dst[d0 + y * dw + x] = src[so + sy * sw + x * sw / dw];
                }
            }
        }
    }

    public class Texture2D : Texture
    {
        static Texture2D white, black;
        Color[] cpu;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(Math.Max(width, height), 1), 2)) : 1;
            this.linear = linear;
            cpu = new Color[width * height];
        }

        public TextureFormat format { get; }
        public int mipmapCount { get; }
        public bool isReadable { get; private set; } = true;
        internal bool linear { get; }
        internal override PixelFormat Layout => PixelFormat.Of(format);

        public static Texture2D whiteTexture => white ?? (white = Solid("UnityWhite", Color.white));
        public static Texture2D blackTexture => black ?? (black = Solid("UnityBlack", Color.black));

        static Texture2D Solid(string textureName, Color colour)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = textureName };
            for (int i = 0; i < t.cpu.Length; i++) t.cpu[i] = colour;
            t.Apply(false, false);
            return t;
        }

        public Color GetPixel(int x, int y)
        {
            x = Mathf.Clamp(x, 0, width - 1);
            y = Mathf.Clamp(y, 0, height - 1);
            return cpu[y * width + x];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            cpu[y * width + x] = color;
        }

        public Color[] GetPixels() => (Color[])cpu.Clone();

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var block = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    block[j * blockWidth + i] = cpu[(y + j) * width + x + i];
            return block;
        }

        public void SetPixels(Color[] colors)
        {
            Array.Copy(colors, cpu, Math.Min(colors.Length, cpu.Length));
        }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    cpu[(y + j) * width + x + i] = colors[j * blockWidth + i];
        }

        /// <summary>Copies a block of RenderTexture.active (the blank screen when none) into the CPU pixels at
        /// (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var rt = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            Color[] src = rt != null ? rt.EnsureGpuPixels() : null;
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
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            GpuPixels = (Color[])cpu.Clone();
            if (makeNoLongerReadable) isReadable = false;
        }

        public byte[] GetRawTextureData() => Layout.Encode(cpu, 0, cpu.Length);

        public void LoadRawTextureData(byte[] data) => Layout.Decode(data, cpu);

        public bool Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            cpu = new Color[width * height];
            GpuPixels = null;
            return true;
        }
    }

    public class Texture3D : Texture
    {
        Color[] cpu;

        public Texture3D(int width, int height, int depth, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
            dimension = TextureDimension.Tex3D;
            cpu = new Color[width * height * depth];
        }

        public int depth { get; }
        public TextureFormat format { get; }
        public TextureWrapMode wrapModeW { get; set; }
        internal override int LayerCount => depth;
        internal override PixelFormat Layout => PixelFormat.Of(format);

        public Color[] GetPixels() => (Color[])cpu.Clone();

        public void SetPixels(Color[] colors) => Array.Copy(colors, cpu, Math.Min(colors.Length, cpu.Length));

        public Color GetPixel(int x, int y, int z) => cpu[(z * height + y) * width + x];

        public void SetPixel(int x, int y, int z, Color color) => cpu[(z * height + y) * width + x] = color;

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            GpuPixels = (Color[])cpu.Clone();
        }
    }
}
