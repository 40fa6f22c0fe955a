using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace BackupAndRestoration.Helpers.RandomFiles
{
    /// <summary>
    /// An RGB PNG picture: a gradient between two random colours with noise.
    /// </summary>
    public class PngRandomFile : BaseRandomFile
    {
        private static readonly uint[] CrcTable = CreateCrcTable();

        public PngRandomFile(RandomFileName fileName)
            : base(fileName)
        {
        }

        protected override byte[] CreateContent()
        {
            int width = this.Random.Next(64, 320), height = this.Random.Next(64, 240);
            byte[] from = new byte[3], to = new byte[3];
            this.Random.NextBytes(from);
            this.Random.NextBytes(to);

            byte[] pixels = new byte[(width * 3 + 1) * height];
            for (int y = 0, i = 0; y < height; y++)
            {
                pixels[i++] = 0;
                for (int x = 0; x < width; x++)
                {
                    for (int c = 0; c < 3; c++)
                    {
                        int value = from[c] + (to[c] - from[c]) * (x + y) / (width + height) + this.Random.Next(-12, 13);
                        pixels[i++] = (byte)Math.Max(0, Math.Min(255, value));
                    }
                }
            }

            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            WriteChunk(png, "IHDR", Join(BigEndian((uint)width), BigEndian((uint)height), new byte[] { 8, 2, 0, 0, 0 }));
            WriteChunk(png, "IDAT", ZlibCompress(pixels));
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static byte[] ZlibCompress(byte[] data)
        {
            var zlib = new MemoryStream();
            zlib.WriteByte(0x78);
            zlib.WriteByte(0x9C);
            using (var deflate = new DeflateStream(zlib, CompressionLevel.Optimal, true))
            {
                deflate.Write(data, 0, data.Length);
            }

            uint a = 1, b = 0;
            foreach (byte value in data)
            {
                a = (a + value) % 65521;
                b = (b + a) % 65521;
            }

            byte[] adler = BigEndian((b << 16) | a);
            zlib.Write(adler, 0, 4);
            return zlib.ToArray();
        }

        private static void WriteChunk(Stream png, string type, byte[] data)
        {
            byte[] typeAndData = Join(Encoding.ASCII.GetBytes(type), data);
            uint crc = 0xFFFFFFFF;
            foreach (byte value in typeAndData)
            {
                crc = CrcTable[(crc ^ value) & 0xFF] ^ (crc >> 8);
            }

            png.Write(BigEndian((uint)data.Length), 0, 4);
            png.Write(typeAndData, 0, typeAndData.Length);
            png.Write(BigEndian(crc ^ 0xFFFFFFFF), 0, 4);
        }

        private static byte[] BigEndian(uint value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        private static byte[] Join(params byte[][] parts)
        {
            var joined = new MemoryStream();
            foreach (byte[] part in parts)
            {
                joined.Write(part, 0, part.Length);
            }

            return joined.ToArray();
        }

        private static uint[] CreateCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }

                table[n] = c;
            }

            return table;
        }
    }
}
