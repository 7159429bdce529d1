// Stand-in helper behind Unity's texture formats: how a Color is written to the bytes of a texel of a render
// texture format, for GPU readbacks.
using System;

namespace UnityEngine.Rendering
{
    internal enum ChannelType { UNorm8, Half, Float }

    internal struct PixelFormat
    {
        /// <summary>Colour components in memory order: 0 r, 1 g, 2 b, 3 a.</summary>
        public int[] Order;
        public ChannelType Type;

        PixelFormat(ChannelType type, int channels)
        {
            Type = type;
            Order = channels == 1 ? new[] { 0 } : new[] { 0, 1, 2, 3 };
        }

        int ChannelBytes => Type == ChannelType.UNorm8 ? 1 : Type == ChannelType.Half ? 2 : 4;

        public static PixelFormat Of(RenderTextureFormat format)
        {
            switch (format)
            {
                case RenderTextureFormat.ARGBHalf:
                case RenderTextureFormat.DefaultHDR: return new PixelFormat(ChannelType.Half, 4);
                case RenderTextureFormat.ARGBFloat: return new PixelFormat(ChannelType.Float, 4);
                case RenderTextureFormat.RHalf: return new PixelFormat(ChannelType.Half, 1);
                case RenderTextureFormat.R8: return new PixelFormat(ChannelType.UNorm8, 1);
                // Every format not listed falls back to four 8-bit channels in this stub, though
                // in Unity formats such as RFloat or RGHalf have other channel counts and sizes.
                default: return new PixelFormat(ChannelType.UNorm8, 4);
            }
        }

        public byte[] Encode(Color[] pixels)
        {
            var bytes = new byte[pixels.Length * ChannelBytes * Order.Length];
            int at = 0;
            foreach (var c in pixels)
            {
                foreach (int channel in Order)
                {
                    float v = channel == 0 ? c.r : channel == 1 ? c.g : channel == 2 ? c.b : c.a;
                    if (Type == ChannelType.UNorm8) bytes[at] = (byte)Mathf.RoundToInt(Mathf.Clamp01(v) * 255f);
                    else if (Type == ChannelType.Half) BitConverter.TryWriteBytes(new Span<byte>(bytes, at, 2), (Half)v);
                    else BitConverter.TryWriteBytes(new Span<byte>(bytes, at, 4), v);
                    at += ChannelBytes;
                }
            }
            return bytes;
        }
    }
}
