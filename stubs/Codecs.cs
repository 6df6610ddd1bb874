/*
 * Stand-ins for the Gbx library's LZO and ZLib codec packages: LZO hands on to IronCompress's
 * native LZO, ZLib to System.IO.Compression. Not the real packages.
 */
using System.IO.Compression;
using IronCompress;

namespace GBX.NET.LZO
{
    public sealed class Lzo : ILzo
    {
        private static readonly Iron iron = new();

        public byte[] Compress(ReadOnlySpan<byte> data)
        {
            using var result = iron.Compress(Codec.LZO, data);
            return result.AsSpan().ToArray();
        }

        public byte[] Decompress(ReadOnlySpan<byte> data, int uncompressedSize)
        {
            try
            {
                using var result = iron.Decompress(Codec.LZO, data, uncompressedSize);
                return result.AsSpan().ToArray();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                throw new InvalidDataException("The LZO data is damaged: " + ex.Message, ex);
            }
        }
    }
}

namespace GBX.NET.ZLib
{
    public sealed class ZLib : IZLib
    {
        public void Compress(Stream input, Stream output)
        {
            using var zlib = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true);
            input.CopyTo(zlib);
        }

        public void Decompress(Stream input, Stream output)
        {
            using var zlib = new ZLibStream(input, CompressionMode.Decompress, leaveOpen: true);
            zlib.CopyTo(output);
        }
    }
}

namespace GBX.NET.Crypto
{
    using System.Text;

    /// <summary>Path hashes of PAK entry names: MD5 of the UTF-8 path, lowercased, with one check byte.</summary>
    public static class MD5
    {
        /// <summary>136 bits as 34 hex digits: the 16 MD5 bytes, then their XOR.</summary>
        public static string Compute136(string text)
        {
            var hash = System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(text.ToLowerInvariant()));
            var check = hash.Aggregate((byte)0, (a, b) => (byte)(a ^ b));
            return Convert.ToHexString([.. hash, check]);
        }
    }

    /// <summary>Only referenced by scripts; the stand-in rebuilds no encryption.</summary>
    public static class Cry;
}
