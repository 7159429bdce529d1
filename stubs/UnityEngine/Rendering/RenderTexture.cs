// Stand-in for Unity's RenderTexture: a render target described by its fields, with a pixel store that exists
// between Create (or first use) and Release, and the active target used by GL.Clear and Texture2D.ReadPixels.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class RenderTexture : Texture
    {
        static RenderTexture activeTexture;
        bool created;

        /// <summary>The mip levels below the top made by GenerateMips, each a box-filtered half of the one above.</summary>
        internal readonly List<Color[]> Mips = new List<Color[]>();

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format,
            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            this.width = width;
            this.height = height;
            this.format = format;
        }

        public RenderTextureFormat format { get; }
        public int volumeDepth { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;

        internal override int LayerCount => dimension == TextureDimension.Tex3D ? volumeDepth : 1;

        internal override PixelFormat Layout => PixelFormat.Of(format);

        /// <summary>The target rendering goes to outside a camera; null is the screen. Setting a texture
        /// creates it.</summary>
        public static RenderTexture active
        {
            get => activeTexture;
            set
            {
                activeTexture = value;
                if (value != null) value.Create();
            }
        }

        public bool Create()
        {
            if (!created)
            {
                created = true;
                base.Pixels();
            }
            return true;
        }

        public bool IsCreated() => created;

        /// <summary>Frees the contents; a later use creates them again, cleared.</summary>
        public void Release()
        {
            created = false;
            GpuPixels = null;
            Mips.Clear();
        }

        public void GenerateMips()
        {
            if (!useMipMap)
            {
                Debug.LogError("RenderTexture.GenerateMips failed: the render texture '" + name + "' has no mipmaps (useMipMap is off)");
                return;
            }
            Mips.Clear();
            var level = Pixels();
            int w = width, h = height, d = LayerCount;
            bool volume = dimension == TextureDimension.Tex3D;
            while (w > 1 || h > 1 || (volume && d > 1))
            {
                int nw = Math.Max(w / 2, 1), nh = Math.Max(h / 2, 1), nd = volume ? Math.Max(d / 2, 1) : d;
                var next = new Color[nw * nh * nd];
                for (int z = 0; z < nd; z++)
                    for (int y = 0; y < nh; y++)
                        for (int x = 0; x < nw; x++)
                        {
                            Color sum = Color.clear;
                            int n = 0;
                            for (int dz = 0; dz < (volume && d > 1 ? 2 : 1); dz++)
                                for (int dy = 0; dy < (h > 1 ? 2 : 1); dy++)
                                    for (int dx = 0; dx < (w > 1 ? 2 : 1); dx++, n++)
                                        sum += level[((volume ? z * 2 + dz : z) * h + y * 2 + dy) * w + x * 2 + dx];
                            next[(z * nh + y) * nw + x] = sum / n;
                        }
                Mips.Add(next);
                level = next;
                w = nw;
                h = nh;
                d = nd;
            }
        }

        /// <summary>The pixel store, created when a draw or clear first uses the texture.</summary>
        internal override Color[] Pixels()
        {
            Create();
            return base.Pixels();
        }

        protected internal override void OnObjectDestroyed()
        {
            Release();
            if (activeTexture == this) activeTexture = null;
        }
    }
}
