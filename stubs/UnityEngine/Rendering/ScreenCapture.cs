// Stand-in for Unity's ScreenCapture: the screen is not drawn here, so a screenshot is a blank (black) PNG of the
// screen's size.
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public static class ScreenCapture
    {
        /// <summary>Writes an opaque black 8-bit RGB PNG.</summary>
        public static void CaptureScreenshot(string filename)
        {
            int width = Screen.width, height = Screen.height;
            var raw = new byte[(1 + width * 3) * height];       // filter byte 0 and black texels on every row
            var compressed = new MemoryStream();
            using (var z = new ZLibStream(compressed, CompressionLevel.Optimal, true)) z.Write(raw, 0, raw.Length);
            using (var png = new MemoryStream())
            {
                png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
                var header = new byte[13];
                WriteBig(header, 0, (uint)width);
                WriteBig(header, 4, (uint)height);
                header[8] = 8;   // bit depth
                header[9] = 2;   // truecolour
                Chunk(png, "IHDR", header);
                Chunk(png, "IDAT", compressed.ToArray());
                Chunk(png, "IEND", new byte[0]);
                // The file is written at once, during this call, whereas Unity only captures the
                // screen at the end of the frame and writes the PNG after that.
                File.WriteAllBytes(filename, png.ToArray());
            }
        }

        static void Chunk(Stream s, string type, byte[] body)
        {
            var head = new byte[8];
            WriteBig(head, 0, (uint)body.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            s.Write(head, 0, 8);
            s.Write(body, 0, body.Length);
            uint crc = 0xFFFFFFFFu;
            for (int i = 4; i < 8 + body.Length; i++)
            {
                crc ^= i < 8 ? head[i] : body[i - 8];
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            var tail = new byte[4];
            WriteBig(tail, 0, crc ^ 0xFFFFFFFFu);
            s.Write(tail, 0, 4);
        }

        static void WriteBig(byte[] b, int at, uint v)
        {
            for (int i = 0; i < 4; i++) b[at + i] = (byte)(v >> (24 - 8 * i));
        }
    }
}
