/*
 * Stand-in for the Gbx library's header, body and reference table parts; the byte layout is at the
 * top of Gbx.cs. Not the real library.
 */
using GBX.NET.Serialization.Chunking;

namespace GBX.NET.Components;

/// <summary>
/// Hold the container's header, body sizes and reference table, and read and write that table as
/// two counts followed, unless both counts are zero, by an ancestor level, then the files, then the
/// resources, in that order. A missing or empty table is written as two zeros and read back as
/// null.
/// </summary>
public sealed record GbxHeaderBasic(ushort Version, GbxFormat Format, GbxCompression CompressionOfRefTable, GbxCompression CompressionOfBody, char Mode);

/// <summary>A header whose chunks are kept as raw user data.</summary>
public sealed class GbxHeaderUnknown(uint classId, GbxHeaderBasic basic, int numNodes, List<UnknownChunk> userData)
{
    public uint ClassId { get; } = classId;
    public GbxHeaderBasic Basic { get; } = basic;
    public int NumNodes { get; } = numNodes;
    public List<UnknownChunk> UserData { get; } = userData;

    public override string ToString() => $"Gbx header (version {Basic.Version}, {UserData.Count} chunks)";
}

public sealed class GbxBody(int? compressedSize, int uncompressedSize)
{
    /// <summary>Null when the body is stored uncompressed.</summary>
    public int? CompressedSize { get; } = compressedSize;
    public int UncompressedSize { get; } = uncompressedSize;
    public double CompressionRatio => UncompressedSize == 0 ? 0 : (double)CompressedSize.GetValueOrDefault(UncompressedSize) / UncompressedSize;
    public Exception? Exception { get; set; }
}

public abstract class GbxRefTableNode(int flags, int nodeIndex, bool useFile)
{
    public int Flags { get; } = flags;
    public int NodeIndex { get; } = nodeIndex;
    public bool UseFile { get; } = useFile;
}

public sealed class GbxRefTableFile(GbxRefTable refTable, int flags, string filePath, int nodeIndex, bool useFile) : GbxRefTableNode(flags, nodeIndex, useFile)
{
    public GbxRefTable RefTable { get; } = refTable;
    public string FilePath { get; } = filePath;

    public override string ToString() => FilePath;
}

public sealed class GbxRefTableResource(int flags, int resourceIndex, int nodeIndex, bool useFile) : GbxRefTableNode(flags, nodeIndex, useFile)
{
    public int ResourceIndex { get; } = resourceIndex;

    public override string ToString() => $"Resource {ResourceIndex}";
}

public sealed class GbxRefTable
{
    public int AncestorLevel { get; set; }
    public List<GbxRefTableFile> Files { get; } = [];
    public List<GbxRefTableResource> Resources { get; } = [];

    internal static GbxRefTable? Read(BinaryReader reader)
    {
        var fileCount = reader.ReadInt32();
        var resourceCount = reader.ReadInt32();
        if (fileCount == 0 && resourceCount == 0)
        {
            return null;
        }

        var table = new GbxRefTable { AncestorLevel = reader.ReadInt32() };
        for (var i = 0; i < fileCount; i++)
        {
            table.Files.Add(new GbxRefTableFile(table, reader.ReadInt32(), Gbx.ReadString(reader), reader.ReadInt32(), reader.ReadBoolean()));
        }

        for (var i = 0; i < resourceCount; i++)
        {
            table.Resources.Add(new GbxRefTableResource(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadBoolean()));
        }

        return table;
    }

    internal static void Write(BinaryWriter writer, GbxRefTable? table)
    {
        writer.Write(table?.Files.Count ?? 0);
        writer.Write(table?.Resources.Count ?? 0);
        if (table is null || table.Files.Count + table.Resources.Count == 0)
        {
            return;
        }

        writer.Write(table.AncestorLevel);
        foreach (var file in table.Files)
        {
            writer.Write(file.Flags);
            Gbx.WriteString(writer, file.FilePath);
            writer.Write(file.NodeIndex);
            writer.Write(file.UseFile);
        }

        foreach (var resource in table.Resources)
        {
            writer.Write(resource.Flags);
            writer.Write(resource.ResourceIndex);
            writer.Write(resource.NodeIndex);
            writer.Write(resource.UseFile);
        }
    }
}
