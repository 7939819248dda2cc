// Stand-in for UnityEngine.ImageConversion: encodes a texture's pixels as a PNG file (the stand-in's images are blank).
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public static class ImageConversion
    {
        /// <summary>An 8-bit RGBA PNG; the texture's first row is its bottom row, PNG rows run top down.</summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int width = tex.width, height = tex.height;
            var raw = new MemoryStream();
            using (var zlib = new ZLibStream(raw, CompressionLevel.Optimal, true))
            {
                var row = new byte[1 + width * 4];
                for (int y = height - 1; y >= 0; y--)
                {
                    for (int x = 0; x < width; x++)
                    {
                        Color32 c = tex.pixels[y * width + x];
                        row[1 + x * 4] = c.r; row[2 + x * 4] = c.g; row[3 + x * 4] = c.b; row[4 + x * 4] = c.a;
                    }
                    zlib.Write(row, 0, row.Length);
                }
            }

            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var header = new byte[13];
            WriteInt(header, 0, width); WriteInt(header, 4, height);
            // Bit depth 8 and colour type 6 (RGBA) are written for every texture, so alpha is
            // always kept; Unity leaves out the alpha channel when it encodes an RGB24 texture.
            header[8] = 8; header[9] = 6;
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void Chunk(Stream png, string type, byte[] data)
        {
            var buffer = new byte[12 + data.Length];
            WriteInt(buffer, 0, data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, buffer, 4);
            data.CopyTo(buffer, 8);
            WriteInt(buffer, 8 + data.Length, (int)Crc(buffer, 4, 4 + data.Length));
            png.Write(buffer, 0, buffer.Length);
        }

        static void WriteInt(byte[] buffer, int at, int value)
        {
            buffer[at] = (byte)(value >> 24); buffer[at + 1] = (byte)(value >> 16);
            buffer[at + 2] = (byte)(value >> 8); buffer[at + 3] = (byte)value;
        }

        static uint[] crcTable;
        static uint Crc(byte[] data, int start, int count)
        {
            if (crcTable == null)
            {
                crcTable = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    crcTable[n] = c;
                }
            }
            uint crc = 0xFFFFFFFFu;
            for (int i = start; i < start + count; i++) crc = crcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }
    }
}
