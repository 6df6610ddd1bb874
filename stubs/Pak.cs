/*
 * Stand-in for the Gbx library's PAK package. It reads a plain PAK layout of its own and rebuilds
 * no encryption; not the real package.
 *
 * Byte layout (little endian; a string is a u32 byte length followed by UTF-8):
 *   "NadeoPak"            magic
 *   u32  version          6 or more adds a title id (Pak6)
 *   u8   flags            1: header encrypted (recorded only), 2: header private
 *   string title id       version 6 or more only
 *   u32  file count       a private header's file table needs a key, so without one no file is listed
 *   per file: string stored name (backslashes; a name or its end may be an MD5.Compute136 hash),
 *             u32 offset from the start of the file (0xFFFFFFFF with size 0: no stored data),
 *             u32 uncompressed size, u32 stored size, u8 1 when the data is zlib-compressed
 *   file data at the offsets
 */
using System.IO.Compression;
using System.Text;

namespace GBX.NET.PAK;

public sealed class PakFile(string name, uint offset, int uncompressedSize, int storedSize, bool isCompressed)
{
    public string Name { get; } = name;
    public uint Offset { get; } = offset;
    public int UncompressedSize { get; } = uncompressedSize;
    public int StoredSize { get; } = storedSize;
    public bool IsCompressed { get; } = isCompressed;
}

public class Pak : IDisposable
{
    private readonly Stream stream;

    protected Pak(Stream stream, int version, bool isHeaderEncrypted, bool isHeaderPrivate)
    {
        this.stream = stream;
        Version = version;
        IsHeaderEncrypted = isHeaderEncrypted;
        IsHeaderPrivate = isHeaderPrivate;
    }

    public int Version { get; }
    public bool IsHeaderEncrypted { get; }
    public bool IsHeaderPrivate { get; }
    public Dictionary<string, PakFile> Files { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Reads the header and file table; the stream stays open and owned by the caller.</summary>
    public static async Task<Pak> ParseAsync(Stream stream, byte[]? key = null, CancellationToken cancellationToken = default)
    {
        var memory = new MemoryStream();
        stream.Position = 0;
        await stream.CopyToAsync(memory, cancellationToken);
        memory.Position = 0;
        var reader = new BinaryReader(memory, Encoding.UTF8);

        if (!reader.ReadBytes(8).AsSpan().SequenceEqual("NadeoPak"u8))
        {
            throw new InvalidDataException("Not a PAK file: the NadeoPak magic is missing.");
        }

        var version = reader.ReadInt32();
        var flags = reader.ReadByte();
        var pak = version >= 6
            ? new Pak6(stream, version, (flags & 1) != 0, (flags & 2) != 0, ReadString(reader))
            : new Pak(stream, version, (flags & 1) != 0, (flags & 2) != 0);

        if (pak.IsHeaderPrivate && key is null)
        {
            return pak;
        }

        var count = reader.ReadInt32();
        for (var i = 0; i < count; i++)
        {
            var file = new PakFile(ReadString(reader), reader.ReadUInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadBoolean());
            pak.Files[file.Name] = file;
        }

        return pak;
    }

    public async Task<Stream> OpenFileAsync(PakFile file, CancellationToken cancellationToken = default)
    {
        var stored = new byte[file.StoredSize];
        stream.Position = file.Offset;
        await stream.ReadExactlyAsync(stored, cancellationToken);

        if (!file.IsCompressed)
        {
            return new MemoryStream(stored, writable: false);
        }

        var data = new MemoryStream();
        await using (var zlib = new ZLibStream(new MemoryStream(stored), CompressionMode.Decompress))
        {
            await zlib.CopyToAsync(data, cancellationToken);
        }

        data.Position = 0;
        return data;
    }

    public async Task<bool> CheckFileIsGbxAsync(PakFile file, CancellationToken cancellationToken = default)
    {
        await using var data = await OpenFileAsync(file, cancellationToken);
        var magic = new byte[3];
        return await data.ReadAtLeastAsync(magic, 3, throwOnEndOfStream: false, cancellationToken) == 3 && magic.AsSpan().SequenceEqual("GBX"u8);
    }

    /// <summary>importDifficult and trustHash are accepted for the callers; the stand-in checks no hash.</summary>
    public async Task<Gbx> OpenGbxFileAsync(PakFile file, GbxReadSettings settings = default, bool importDifficult = false, bool? trustHash = null, CancellationToken cancellationToken = default)
    {
        await using var data = await OpenFileAsync(file, cancellationToken);
        return await Gbx.ParseAsync(data, settings, cancellationToken);
    }

    public void Dispose() => GC.SuppressFinalize(this);

    private static string ReadString(BinaryReader reader) => Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
}

public sealed class Pak6(Stream stream, int version, bool isHeaderEncrypted, bool isHeaderPrivate, string titleId)
    : Pak(stream, version, isHeaderEncrypted, isHeaderPrivate)
{
    public string? TitleId { get; } = titleId;
}
