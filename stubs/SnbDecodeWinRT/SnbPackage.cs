// Replacement for the SnbDecodeWinRT library: reads chapter packages and keeps the device's RSA key.
// This file defines the format (BookServer writes it). All integers little-endian, as BinaryWriter/BinaryReader
// write/read them:
//   4 bytes   ASCII "SNB1"
//   byte      flags: 0 = free (plain segments), 1 = licensed (encrypted segments)
//   [licensed only] 32 bytes  key check = SHA-256(UTF-8("snb-check:" + decryptKey))
//   int32     file count
//   per file: string name (BinaryWriter.Write(string)), int32 segment count,
//             per segment: int32 length, then that many bytes
// Licensed segment bytes = 16-byte random IV + AES-256-CBC PKCS7 ciphertext, AES key = SHA-256(UTF-8(decryptKey)).
// SetLicense(key) keeps the key; ReadFileContent on a licensed package throws (InvalidDataException) when the key is
// null or its check differs. File 0 of a text chapter holds UTF-8
// <?xml version="1.0" encoding="utf-8"?><snb><text>the chapter text</text></snb> (SnbEngine reads the <text>
// element). Segments are at most 4096 bytes of plain data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace SnbDecodeWinRT
{
    /// <summary>A file of a package: its name and segments.</summary>
    public sealed class SnbFile
    {
        internal SnbFile(string name, List<byte[]> segments)
        {
            Name = name;
            Segments = segments;
        }

        public string Name { get; private set; }

        internal List<byte[]> Segments { get; private set; }
    }

    /// <summary>
    /// A chapter package read whole from the reader; InvalidDataException when it is not one.
    /// </summary>
    public sealed class SnbPackage
    {
        private readonly bool _licensed;
        private readonly byte[] _keyCheck;
        private readonly List<SnbFile> _files = new List<SnbFile>();
        private string _key;

        public SnbPackage(BinaryReader reader)
        {
            if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "SNB1")
            {
                throw new InvalidDataException("Not an SNB package.");
            }
            byte flags = reader.ReadByte();
            if (flags > 1)
            {
                throw new InvalidDataException("Unknown package flags " + flags + ".");
            }
            _licensed = flags == 1;
            if (_licensed)
            {
                _keyCheck = ReadExactly(reader, 32);
            }
            int fileCount = ReadCount(reader);
            for (int i = 0; i < fileCount; i++)
            {
                string name = reader.ReadString();
                int segmentCount = ReadCount(reader);
                var segments = new List<byte[]>();
                for (int s = 0; s < segmentCount; s++)
                {
                    segments.Add(ReadExactly(reader, ReadCount(reader)));
                }
                _files.Add(new SnbFile(name, segments));
            }
        }

        /// <summary>Keeps the chapter's decrypt key (null for a free chapter).</summary>
        public void SetLicense(string key)
        {
            _key = key;
        }

        public int GetSegmentCount(int fileIndex)
        {
            return _files[fileIndex].Segments.Count;
        }

        public SnbFile GetFile(int index)
        {
            return _files[index];
        }

        /// <summary>
        /// The plain bytes of a segment; InvalidDataException when the package is licensed and the key is null or wrong.
        /// </summary>
        public byte[] ReadFileContent(SnbFile file, int segment)
        {
            byte[] data = file.Segments[segment];
            if (!_licensed)
            {
                return (byte[])data.Clone();
            }
            if (_key == null)
            {
                throw new InvalidDataException("The package is licensed and no key is set.");
            }
            byte[] check = SHA256.HashData(Encoding.UTF8.GetBytes("snb-check:" + _key));
            if (!CryptographicOperations.FixedTimeEquals(check, _keyCheck))
            {
                throw new InvalidDataException("The key does not open this package.");
            }
            if (data.Length < 16)
            {
                throw new InvalidDataException("Segment too short.");
            }
            using (Aes aes = Aes.Create())
            {
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(_key));
                return aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16), PaddingMode.PKCS7);
            }
        }

        private static int ReadCount(BinaryReader reader)
        {
            int n = reader.ReadInt32();
            if (n < 0)
            {
                throw new InvalidDataException("Negative count in package.");
            }
            return n;
        }

        private static byte[] ReadExactly(BinaryReader reader, int count)
        {
            byte[] bytes = reader.ReadBytes(count);
            if (bytes.Length != count)
            {
                throw new InvalidDataException("Package is cut short.");
            }
            return bytes;
        }
    }

    /// <summary>
    /// Checks the device serial number and keeps the device's RSA-2048 key for the process.
    /// </summary>
    public static class RsaManager
    {
        private static readonly object _lock = new object();
        private static RSA _rsa;

        /// <summary>ArgumentException when sn is null or empty.</summary>
        public static Task InitAsync(string sn)
        {
            if (string.IsNullOrEmpty(sn))
            {
                throw new ArgumentException("The serial number is empty.", nameof(sn));
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// The public part (Base64 of SubjectPublicKeyInfo) of the process's RSA-2048 key, made on first call.
        /// </summary>
        public static string CreateKey()
        {
            lock (_lock)
            {
                if (_rsa == null)
                {
                    _rsa = RSA.Create(2048);
                }
                return Convert.ToBase64String(_rsa.ExportSubjectPublicKeyInfo());
            }
        }
    }
}
