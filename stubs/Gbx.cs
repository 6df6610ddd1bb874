/*
 * Stand-in for the Gbx library that gbx is built on. It reads and writes a plain Gbx container of
 * its own, with only the members that the program calls; it is not the real library.
 *
 * Byte layout (little endian; a string is a u32 byte length followed by UTF-8):
 *   "GBX"                        magic
 *   u16  version                 6 for files written new
 *   u8   format                  'B' (binary) or 'T' (text)
 *   u8   ref table compression   'C' or 'U' (recorded only; the table itself is stored plain)
 *   u8   body compression        'C' (LZO through Gbx.LZO) or 'U'
 *   u8   mode                    'R'
 *   u32  class id                0x03043000 is a map (CGameCtnChallenge), 0x01001000 a plain node
 *   u32  user data size          bytes that follow up to num nodes, 0 for none; else:
 *          u32 header chunk count, count x (u32 id, u32 size), then the chunks' data in order
 *   u32  num nodes
 *   u32  external file count, u32 resource count; when either is not 0:
 *          u32 ancestor level
 *          per file:     u32 flags, string path, u32 node index, u8 use file
 *          per resource: u32 flags, u32 resource index, u32 node index, u8 use file
 *   body                         compressed: u32 uncompressed size, u32 compressed size, LZO data;
 *                                uncompressed: the body bytes up to the end of the file
 *   body bytes                   chunks of (u32 id, u32 size, data) until the end marker 0xFACADE01
 * Map chunk 0x03043002: u32 version, string map name, string author. Any other chunk is kept as
 * raw bytes and written back unchanged. A class id that is not known gives no node, and its body is
 * kept raw.
 */
using System.Text;
using GBX.NET.Components;
using GBX.NET.Engines.Game;
using GBX.NET.Engines.MwFoundations;
using GBX.NET.Serialization.Chunking;

namespace GBX.NET;

public enum GbxFormat : byte { Binary = (byte)'B', Text = (byte)'T' }

public enum GbxCompression : byte { Compressed = (byte)'C', Uncompressed = (byte)'U' }

[Flags]
public enum GameVersion { Unspecified = 0, TMF = 1, MP4 = 2, TMT = 4, TM2020 = 8 }

public enum ClassIdRemapMode { Latest, Id2008 }

/// <summary>Codec slot for compressed bodies.</summary>
public interface ILzo
{
    byte[] Compress(ReadOnlySpan<byte> data);
    byte[] Decompress(ReadOnlySpan<byte> data, int uncompressedSize);
}

/// <summary>Codec slot for zlib data inside chunks.</summary>
public interface IZLib
{
    void Compress(Stream input, Stream output);
    void Decompress(Stream input, Stream output);
}

public struct GbxReadSettings
{
    public GameVersion GameVersion { get; set; }
    public byte[]? EncryptionInitializer { get; set; }
}

public interface IVersionable
{
    int Version { get; set; }
}

public enum NodeRefKind { Null, Embedded, Internal, External, Node }

public enum NodeRefState { Unresolved, Resolved }

/// <summary>A stored reference to a node, as a reference view or list gives it.</summary>
public sealed class NodeRef(NodeRefKind kind, NodeRefState state, GbxRefTableNode? descriptor, CMwNod? node)
{
    public NodeRefKind Kind { get; } = kind;
    public NodeRefState State { get; } = state;
    public GbxRefTableNode? Descriptor { get; } = descriptor;
    public CMwNod? Node { get; } = node;
}

public interface INodeRefList
{
    IEnumerable<NodeRef> EnumerateReferences();
}

/// <summary>Zlib-compressed data kept as stored, decompressed through Gbx.ZLib on demand.</summary>
public sealed class ZlibData(byte[] compressed, int uncompressedSize)
{
    public byte[] Compressed { get; } = compressed;
    public int UncompressedSize { get; } = uncompressedSize;
    public bool Parsed { get; set; }

    public BinaryReader OpenDecompressedReader()
    {
        var output = new MemoryStream();
        (Gbx.ZLib ?? throw new InvalidOperationException("No ZLib codec is set in Gbx.ZLib.")).Decompress(new MemoryStream(Compressed), output);
        output.Position = 0;
        return new BinaryReader(output);
    }
}

public class Gbx
{
    public const uint EndMarker = 0xFACADE01;

    private static readonly Dictionary<uint, Func<Gbx>> classes = new()
    {
        [CGameCtnChallenge.Id] = () => new Gbx<CGameCtnChallenge>(new CGameCtnChallenge()),
        [CMwNod.Id] = () => new Gbx<CMwNod>(new CMwNod()),
    };

    public static ILzo? LZO { get; set; }
    public static IZLib? ZLib { get; set; }

    protected Gbx(CMwNod? node) => NodeBase = node;

    protected CMwNod? NodeBase { get; }
    public CMwNod? Node => NodeBase;
    public GbxHeaderUnknown Header { get; private set; } = null!;
    public GbxBody Body { get; private set; } = null!;
    public GbxRefTable? RefTable { get; private set; }
    public GbxReadSettings ReadSettings { get; private set; }
    public int? IdVersion { get; set; }
    public byte? PackDescVersion { get; set; }
    public int? DeprecVersion { get; set; }
    public ClassIdRemapMode ClassIdRemapMode { get; set; }

    /// <summary>Body bytes of a class that has no node here, written back as they were.</summary>
    private byte[]? rawBody;

    public static async Task<Gbx> ParseAsync(Stream stream, GbxReadSettings settings = default, CancellationToken cancellationToken = default)
    {
        var memory = new MemoryStream();
        await stream.CopyToAsync(memory, cancellationToken);
        memory.Position = 0;
        var container = Container.Read(new BinaryReader(memory));

        var gbx = classes.TryGetValue(container.Header.ClassId, out var create) ? create() : new Gbx(null);
        gbx.Header = container.Header;
        gbx.RefTable = container.RefTable;
        gbx.ReadSettings = settings;
        gbx.Body = new GbxBody(container.CompressedSize, container.Body.Length);

        if (gbx.Node is not { } node)
        {
            gbx.rawBody = container.Body;
            return gbx;
        }

        // A body that ends before its end marker is a broken file and throws. A chunk whose own data
        // does not read keeps the chunks read so far and reports the failure in Body.Exception.
        var reader = new BinaryReader(new MemoryStream(container.Body));
        for (var id = reader.ReadUInt32(); id != EndMarker; id = reader.ReadUInt32())
        {
            var size = reader.ReadInt32();
            var data = reader.ReadBytes(size);
            if (data.Length != size)
            {
                throw new EndOfStreamException($"Chunk 0x{id:X8} ends early.");
            }
            var chunk = node.CreateChunk(id) ?? new UnknownChunk(id);
            try
            {
                chunk.Read(node, new BinaryReader(new MemoryStream(data)));
            }
            catch (Exception ex) when (ex is EndOfStreamException or IOException or InvalidDataException)
            {
                gbx.Body.Exception = ex;
                break;
            }
            node.Chunks.Add(chunk);
        }

        return gbx;
    }

    public void Save(Stream stream)
    {
        var body = rawBody ?? WriteBody(Node!);
        new Container(Header, RefTable, body, null).Write(stream);
    }

    private static byte[] WriteBody(CMwNod node)
    {
        var memory = new MemoryStream();
        var writer = new BinaryWriter(memory);
        foreach (var chunk in node.Chunks)
        {
            var data = new MemoryStream();
            chunk.Write(node, new BinaryWriter(data));
            writer.Write(chunk.Id);
            writer.Write((int)data.Length);
            writer.Write(data.ToArray());
        }

        writer.Write(EndMarker);
        return memory.ToArray();
    }

    public static Task CompressAsync(Stream input, Stream output, CancellationToken cancellationToken = default) =>
        RecompressAsync(input, output, GbxCompression.Compressed, cancellationToken);

    public static Task DecompressAsync(Stream input, Stream output, CancellationToken cancellationToken = default) =>
        RecompressAsync(input, output, GbxCompression.Uncompressed, cancellationToken);

    private static async Task RecompressAsync(Stream input, Stream output, GbxCompression compression, CancellationToken cancellationToken)
    {
        var memory = new MemoryStream();
        await input.CopyToAsync(memory, cancellationToken);
        memory.Position = 0;
        var container = Container.Read(new BinaryReader(memory));
        var header = new GbxHeaderUnknown(container.Header.ClassId, container.Header.Basic with { CompressionOfBody = compression },
            container.Header.NumNodes, container.Header.UserData);
        var result = new MemoryStream();
        new Container(header, container.RefTable, container.Body, null).Write(result);
        result.Position = 0;
        await result.CopyToAsync(output, cancellationToken);
    }

    public override string ToString() => $"Gbx (0x{Header.ClassId:X8})";

    internal static string ReadString(BinaryReader reader) => Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));

    internal static void WriteString(BinaryWriter writer, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        writer.Write(bytes.Length);
        writer.Write(bytes);
    }

    /// <summary>The file without its node: header, reference table and uncompressed body bytes.</summary>
    private sealed record Container(GbxHeaderUnknown Header, GbxRefTable? RefTable, byte[] Body, int? CompressedSize)
    {
        public static Container Read(BinaryReader reader)
        {
            if (!reader.ReadBytes(3).AsSpan().SequenceEqual("GBX"u8))
            {
                throw new InvalidDataException("Not a Gbx file: the GBX magic is missing.");
            }

            var version = reader.ReadUInt16();
            var basic = new GbxHeaderBasic(version, (GbxFormat)reader.ReadByte(), ReadCompression(reader), ReadCompression(reader), (char)reader.ReadByte());
            var classId = reader.ReadUInt32();

            var userData = new List<UnknownChunk>();
            if (reader.ReadInt32() > 0)
            {
                var entries = Enumerable.Range(0, reader.ReadInt32()).Select(_ => (Id: reader.ReadUInt32(), Size: reader.ReadInt32())).ToArray();
                userData.AddRange(entries.Select(entry => new UnknownChunk(entry.Id) { Data = ReadExactly(reader, entry.Size) }));
            }

            var header = new GbxHeaderUnknown(classId, basic, reader.ReadInt32(), userData);
            var refTable = GbxRefTable.Read(reader);

            if (basic.CompressionOfBody == GbxCompression.Uncompressed)
            {
                return new Container(header, refTable, reader.ReadBytes((int)(reader.BaseStream.Length - reader.BaseStream.Position)), null);
            }

            var uncompressedSize = reader.ReadInt32();
            var compressedSize = reader.ReadInt32();
            var lzo = LZO ?? throw new InvalidOperationException("No LZO codec is set in Gbx.LZO.");
            var body = lzo.Decompress(ReadExactly(reader, compressedSize), uncompressedSize);
            if (body.Length != uncompressedSize)
            {
                throw new InvalidDataException($"The body decompressed to {body.Length} bytes instead of {uncompressedSize}.");
            }

            return new Container(header, refTable, body, compressedSize);
        }

        private static GbxCompression ReadCompression(BinaryReader reader) => reader.ReadByte() switch
        {
            (byte)'C' => GbxCompression.Compressed,
            (byte)'U' => GbxCompression.Uncompressed,
            var value => throw new InvalidDataException($"Unknown compression byte 0x{value:X2}."),
        };

        private static byte[] ReadExactly(BinaryReader reader, int count)
        {
            var bytes = reader.ReadBytes(count);
            return bytes.Length == count ? bytes : throw new EndOfStreamException("The Gbx file ends early.");
        }

        public void Write(Stream stream)
        {
            var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
            writer.Write("GBX"u8);
            writer.Write(Header.Basic.Version);
            writer.Write((byte)Header.Basic.Format);
            writer.Write((byte)Header.Basic.CompressionOfRefTable);
            writer.Write((byte)Header.Basic.CompressionOfBody);
            writer.Write((byte)Header.Basic.Mode);
            writer.Write(Header.ClassId);

            if (Header.UserData.Count == 0)
            {
                writer.Write(0);
            }
            else
            {
                writer.Write(4 + Header.UserData.Sum(chunk => 8 + chunk.Data.Length));
                writer.Write(Header.UserData.Count);
                foreach (var chunk in Header.UserData)
                {
                    writer.Write(chunk.Id);
                    writer.Write(chunk.Data.Length);
                }

                foreach (var chunk in Header.UserData)
                {
                    writer.Write(chunk.Data);
                }
            }

            writer.Write(Header.NumNodes);
            GbxRefTable.Write(writer, RefTable);

            if (Header.Basic.CompressionOfBody == GbxCompression.Uncompressed)
            {
                writer.Write(Body);
            }
            else
            {
                var compressed = (LZO ?? throw new InvalidOperationException("No LZO codec is set in Gbx.LZO.")).Compress(Body);
                writer.Write(Body.Length);
                writer.Write(compressed.Length);
                writer.Write(compressed);
            }

            writer.Flush();
        }
    }
}

/// <summary>A Gbx whose node has a known class, so scripts see the node's own members.</summary>
public sealed class Gbx<T>(T node) : Gbx(node) where T : CMwNod
{
    public new T Node => (T)NodeBase!;
}
