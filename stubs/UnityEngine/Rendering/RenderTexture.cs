// Stand-in for Unity's RenderTexture and RenderTextureDescriptor: a render target described by its fields, with a
// pixel store that exists between Create (or first use) and Release, and the active target used by GL.Clear and
// Texture2D.ReadPixels.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct RenderTextureDescriptor
    {
        public int width;
        public int height;
        public int volumeDepth;
        public int msaaSamples;
        public int depthBufferBits;
        public int mipCount;
        public RenderTextureFormat colorFormat;
        public TextureDimension dimension;
        public bool sRGB;
        public bool useMipMap;
        public bool autoGenerateMips;
        public bool enableRandomWrite;

        public RenderTextureDescriptor(int width, int height)
            : this(width, height, RenderTextureFormat.Default, 0) { }

        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat)
            : this(width, height, colorFormat, 0) { }

        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits)
        {
            this.width = width;
            this.height = height;
            this.colorFormat = colorFormat;
            this.depthBufferBits = depthBufferBits;
            volumeDepth = 1;
            msaaSamples = 1;
            mipCount = -1;
            dimension = TextureDimension.Tex2D;
            sRGB = false;
            useMipMap = false;
            autoGenerateMips = true;
            enableRandomWrite = false;
        }
    }

    public class RenderTexture : Texture
    {
        static RenderTexture activeTexture;
        static readonly List<RenderTexture> temporaries = new List<RenderTexture>();
        bool created;

        public RenderTexture(int width, int height, int depth)
            : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
            : this(width, height, depth, format, RenderTextureReadWrite.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
            // The game renders in gamma space, where Default reads and writes without conversion.
            sRGB = readWrite == RenderTextureReadWrite.sRGB
                || (readWrite == RenderTextureReadWrite.Default && QualitySettings.activeColorSpace == ColorSpace.Linear);
        }

        public RenderTexture(RenderTextureDescriptor desc)
        {
            descriptor = desc;
        }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int volumeDepth { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public bool enableRandomWrite { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool sRGB { get; private set; }

        public RenderTextureDescriptor descriptor
        {
            get => new RenderTextureDescriptor(width, height, format, depth)
            {
                volumeDepth = volumeDepth, msaaSamples = antiAliasing, dimension = dimension, sRGB = sRGB,
                useMipMap = useMipMap, autoGenerateMips = autoGenerateMips, enableRandomWrite = enableRandomWrite
            };
            set
            {
                width = value.width;
                height = value.height;
                format = value.colorFormat;
                depth = value.depthBufferBits;
                volumeDepth = value.volumeDepth < 1 ? 1 : value.volumeDepth;
                antiAliasing = value.msaaSamples < 1 ? 1 : value.msaaSamples;
                dimension = value.dimension == TextureDimension.None ? TextureDimension.Tex2D : value.dimension;
                sRGB = value.sRGB;
                useMipMap = value.useMipMap;
                autoGenerateMips = value.autoGenerateMips;
                enableRandomWrite = value.enableRandomWrite;
            }
        }

        internal override int LayerCount =>
            dimension == TextureDimension.Tex3D || dimension == TextureDimension.Tex2DArray ? volumeDepth : 1;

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
                EnsureGpuPixels();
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

        /// <summary>The mip levels below the top made by GenerateMips, each a box-filtered half of the one
        /// above.</summary>
        internal readonly List<Color[]> Mips = new List<Color[]>();

        public int mipmapCount => useMipMap ? 1 + Mips.Count : 1;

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
                int nw = System.Math.Max(w / 2, 1), nh = System.Math.Max(h / 2, 1), nd = volume ? System.Math.Max(d / 2, 1) : d;
                var next = new Color[nw * nh * nd];
                for (int z = 0; z < nd; z++)
                    for (int y = 0; y < nh; y++)
                        for (int x = 0; x < nw; x++)
                        {
                            Color sum = Color.clear;
                            int n = 0;
                            for (int dz = 0; dz < (volume && d > 1 ? 2 : 1); dz++)
                                for (int dy = 0; dy < (h > 1 ? 2 : 1); dy++)
                                    for (int dx = 0; dx < (w > 1 ? 2 : 1); dx++)
                                    {
                                        int sz = volume ? z * 2 + dz : z;
                                        sum += level[(sz * h + y * 2 + dy) * w + x * 2 + dx];
                                        n++;
                                    }
                            next[(z * nh + y) * nw + x] = sum / n;
                        }
                Mips.Add(next);
                level = next;
                w = nw;
                h = nh;
                d = nd;
            }
        }

        public void DiscardContents()
        {
            if (created) GpuPixels = new Color[GpuPixels.Length];
        }

        /// <summary>The pixel store, created when a draw or clear first uses the texture.</summary>
        internal Color[] Pixels()
        {
            Create();
            return EnsureGpuPixels();
        }

        protected internal override void OnObjectDestroyed()
        {
            Release();
            if (activeTexture == this) activeTexture = null;
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            var rt = new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer " + width + "x" + height };
            temporaries.Add(rt);
            return rt;
        }

        public static RenderTexture GetTemporary(RenderTextureDescriptor desc)
        {
            var rt = new RenderTexture(desc) { name = "TempBuffer " + desc.width + "x" + desc.height };
            temporaries.Add(rt);
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null || !temporaries.Remove(temp)) return;
            Destroy(temp);
        }
    }
}
