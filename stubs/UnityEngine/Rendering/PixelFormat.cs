// Stand-in helper behind Unity's texture formats: how many bytes a texel of a format takes and how a Color is
// written to (and read from) those bytes, for raw texture data and GPU readbacks.
using System;

namespace UnityEngine.Rendering
{
    internal enum ChannelType { UNorm8, UNorm16, Half, Float, Int32 }

    internal struct PixelFormat
    {
        /// <summary>Colour components per channel in memory order: 0 r, 1 g, 2 b, 3 a.</summary>
        public int[] Order;
        public ChannelType Type;

        PixelFormat(ChannelType type, params int[] order)
        {
            Type = type;
            Order = order;
        }

        public int ChannelBytes => Type == ChannelType.UNorm8 ? 1 : Type == ChannelType.UNorm16 || Type == ChannelType.Half ? 2 : 4;
        public int BytesPerPixel => ChannelBytes * Order.Length;

        static readonly int[] R = { 0 }, RG = { 0, 1 }, RGB = { 0, 1, 2 }, RGBA = { 0, 1, 2, 3 };

        public static PixelFormat Of(RenderTextureFormat format)
        {
            switch (format)
            {
                case RenderTextureFormat.ARGBHalf:
                case RenderTextureFormat.DefaultHDR: return new PixelFormat(ChannelType.Half, RGBA);
                case RenderTextureFormat.ARGBFloat: return new PixelFormat(ChannelType.Float, RGBA);
                case RenderTextureFormat.RGFloat: return new PixelFormat(ChannelType.Float, RG);
                case RenderTextureFormat.RGHalf: return new PixelFormat(ChannelType.Half, RG);
                case RenderTextureFormat.RFloat:
                case RenderTextureFormat.Depth:
                case RenderTextureFormat.Shadowmap: return new PixelFormat(ChannelType.Float, R);
                case RenderTextureFormat.RHalf: return new PixelFormat(ChannelType.Half, R);
                case RenderTextureFormat.R8: return new PixelFormat(ChannelType.UNorm8, R);
                case RenderTextureFormat.RG16: return new PixelFormat(ChannelType.UNorm8, RG);
                case RenderTextureFormat.R16: return new PixelFormat(ChannelType.UNorm16, R);
                case RenderTextureFormat.RG32: return new PixelFormat(ChannelType.UNorm16, RG);
                case RenderTextureFormat.ARGB64:
                case RenderTextureFormat.RGBAUShort: return new PixelFormat(ChannelType.UNorm16, RGBA);
                case RenderTextureFormat.ARGBInt: return new PixelFormat(ChannelType.Int32, RGBA);
                case RenderTextureFormat.RGInt: return new PixelFormat(ChannelType.Int32, RG);
                case RenderTextureFormat.RInt: return new PixelFormat(ChannelType.Int32, R);
                case RenderTextureFormat.BGRA32: return new PixelFormat(ChannelType.UNorm8, 2, 1, 0, 3);
                default: return new PixelFormat(ChannelType.UNorm8, RGBA);
            }
        }

        public static PixelFormat Of(TextureFormat format)
        {
            switch (format)
            {
                case TextureFormat.Alpha8: return new PixelFormat(ChannelType.UNorm8, 3);
                case TextureFormat.RGB24: return new PixelFormat(ChannelType.UNorm8, RGB);
                case TextureFormat.ARGB32: return new PixelFormat(ChannelType.UNorm8, 3, 0, 1, 2);
                case TextureFormat.BGRA32: return new PixelFormat(ChannelType.UNorm8, 2, 1, 0, 3);
                case TextureFormat.R8: return new PixelFormat(ChannelType.UNorm8, R);
                case TextureFormat.RG16: return new PixelFormat(ChannelType.UNorm8, RG);
                case TextureFormat.R16: return new PixelFormat(ChannelType.UNorm16, R);
                case TextureFormat.RHalf: return new PixelFormat(ChannelType.Half, R);
                case TextureFormat.RGHalf: return new PixelFormat(ChannelType.Half, RG);
                case TextureFormat.RGBAHalf: return new PixelFormat(ChannelType.Half, RGBA);
                case TextureFormat.RFloat: return new PixelFormat(ChannelType.Float, R);
                case TextureFormat.RGFloat: return new PixelFormat(ChannelType.Float, RG);
                case TextureFormat.RGBAFloat: return new PixelFormat(ChannelType.Float, RGBA);
                default: return new PixelFormat(ChannelType.UNorm8, RGBA);
            }
        }

        static float Component(Color c, int i) => i == 0 ? c.r : i == 1 ? c.g : i == 2 ? c.b : c.a;

        public byte[] Encode(Color[] pixels, int start, int count)
        {
            var bytes = new byte[count * BytesPerPixel];
            int at = 0;
            for (int p = 0; p < count; p++)
            {
                var c = pixels[start + p];
                foreach (int channel in Order)
                {
                    float v = Component(c, channel);
                    switch (Type)
                    {
                        case ChannelType.UNorm8:
                            bytes[at] = (byte)Mathf.RoundToInt(Mathf.Clamp01(v) * 255f);
                            break;
                        case ChannelType.UNorm16:
                            BitConverter.TryWriteBytes(new Span<byte>(bytes, at, 2), (ushort)Mathf.RoundToInt(Mathf.Clamp01(v) * 65535f));
                            break;
                        case ChannelType.Half:
                            BitConverter.TryWriteBytes(new Span<byte>(bytes, at, 2), (Half)v);
                            break;
                        case ChannelType.Float:
                            BitConverter.TryWriteBytes(new Span<byte>(bytes, at, 4), v);
                            break;
                        case ChannelType.Int32:
                            BitConverter.TryWriteBytes(new Span<byte>(bytes, at, 4), (int)v);
                            break;
                    }
                    at += ChannelBytes;
                }
            }
            return bytes;
        }

        public void Decode(byte[] bytes, Color[] pixels)
        {
            int count = Math.Min(pixels.Length, bytes.Length / BytesPerPixel);
            int at = 0;
            for (int p = 0; p < count; p++)
            {
                var v = new float[] { 0f, 0f, 0f, 1f };
                foreach (int channel in Order)
                {
                    switch (Type)
                    {
                        case ChannelType.UNorm8: v[channel] = bytes[at] / 255f; break;
                        case ChannelType.UNorm16: v[channel] = BitConverter.ToUInt16(bytes, at) / 65535f; break;
                        case ChannelType.Half: v[channel] = (float)BitConverter.ToHalf(bytes, at); break;
                        case ChannelType.Float: v[channel] = BitConverter.ToSingle(bytes, at); break;
                        case ChannelType.Int32: v[channel] = BitConverter.ToInt32(bytes, at); break;
                    }
                    at += ChannelBytes;
                }
                pixels[p] = new Color(v[0], v[1], v[2], v[3]);
            }
        }
    }
}
