// Stand-in for the online book store's file service: writes the chapter packages (the "SNB1" format the
// SnbDecodeWinRT stand-in reads, defined at the top of
// stubs/SnbDecodeWinRT/SnbPackage.cs) and tiny PNG covers, all made in memory at start.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace BookServer
{
    internal static class StoreFiles
    {
        private const int SegmentSize = 4096;

        /// <summary>A chapter package holding one file, the chapter text; licensed (encrypted) when key is not null.</summary>
        public static byte[] Package(string text, string key)
        {
            string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><snb><text>" + SecurityElement.Escape(text) + "</text></snb>";
            byte[] plain = Encoding.UTF8.GetBytes(xml);
            var segments = new List<byte[]>();
            for (int at = 0; at < plain.Length; at += SegmentSize)
            {
                byte[] part = plain.AsSpan(at, Math.Min(SegmentSize, plain.Length - at)).ToArray();
                segments.Add(key == null ? part : Encrypt(part, key));
            }
            using (var ms = new MemoryStream())
            {
                using (var w = new BinaryWriter(ms))
                {
                    w.Write(Encoding.ASCII.GetBytes("SNB1"));
                    w.Write((byte)(key == null ? 0 : 1));
                    if (key != null)
                    {
                        w.Write(SHA256.HashData(Encoding.UTF8.GetBytes("snb-check:" + key)));
                    }
                    w.Write(1);
                    w.Write("chapter.xml");
                    w.Write(segments.Count);
                    foreach (byte[] segment in segments)
                    {
                        w.Write(segment.Length);
                        w.Write(segment);
                    }
                }
                return ms.ToArray();
            }
        }

        /// <summary>16-byte random IV + AES-256-CBC (PKCS7) ciphertext, key = SHA-256 of the decrypt key.</summary>
        private static byte[] Encrypt(byte[] plain, string key)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
                byte[] iv = RandomNumberGenerator.GetBytes(16);
                byte[] cipher = aes.EncryptCbc(plain, iv, PaddingMode.PKCS7);
                byte[] result = new byte[16 + cipher.Length];
                iv.CopyTo(result, 0);
                cipher.CopyTo(result, 16);
                return result;
            }
        }

        /// <summary>A small one-colour RGB PNG (60 x 80) whose colour comes from the seed.</summary>
        public static byte[] Cover(int seed)
        {
            const int width = 60, height = 80;
            byte r = (byte)(seed * 53), g = (byte)(seed * 97), b = (byte)(seed * 151);
            byte[] raw = new byte[height * (1 + width * 3)];
            for (int y = 0, i = 0; y < height; y++)
            {
                raw[i++] = 0;
                for (int x = 0; x < width; x++)
                {
                    raw[i++] = r;
                    raw[i++] = g;
                    raw[i++] = b;
                }
            }
            using (var idat = new MemoryStream())
            {
                using (var z = new ZLibStream(idat, CompressionLevel.Optimal))
                {
                    z.Write(raw);
                }
                var header = new byte[13];
                header[3] = width;
                header[7] = height;
                header[8] = 8;
                header[9] = 2;
                using (var png = new MemoryStream())
                {
                    png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
                    Chunk(png, "IHDR", header);
                    Chunk(png, "IDAT", idat.ToArray());
                    Chunk(png, "IEND", Array.Empty<byte>());
                    return png.ToArray();
                }
            }
        }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            byte[] body = new byte[4 + data.Length];
            Encoding.ASCII.GetBytes(type).CopyTo(body, 0);
            data.CopyTo(body, 4);
            WriteBigEndian(png, (uint)data.Length);
            png.Write(body);
            WriteBigEndian(png, Crc32(body));
        }

        private static void WriteBigEndian(Stream s, uint value)
        {
            s.Write(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
        }

        private static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte d in data)
            {
                crc ^= d;
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
                }
            }
            return ~crc;
        }
    }
}
