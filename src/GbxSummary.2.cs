using System.Threading.Tasks;
using GBX.NET;
using GBX.NET.Components;

namespace GbxCLI;

/// <summary>
/// Prints the console overview of a parsed file in fixed sections: header, body, external
/// references, header chunks and node.
/// </summary>
internal sealed class GbxSummary
{
    private readonly CliConsole console;
    private readonly ConsoleValueWriter values;

    public GbxSummary(CliConsole console)
    {
        this.console = console;
        values = new ConsoleValueWriter(console);
    }

    public async Task WriteAsync(Gbx gbx)
    {
        await SectionAsync("Header");
        await values.LineAsync("Header", gbx.Header);
        await values.LineAsync("Class ID", $"0x{gbx.Header.ClassId:X8}");
        await values.LineAsync("Version", gbx.Header.Basic.Version);
        await values.LineAsync("Format", gbx.Header.Basic.Format);
        await values.LineAsync("Serialization mode", gbx.Header.Basic.Mode);
        await values.LineAsync("Body compression", gbx.Header.Basic.CompressionOfBody);
        await values.LineAsync("Reference table compression", gbx.Header.Basic.CompressionOfRefTable);
        await values.LineAsync("Declared nodes", gbx.Header.NumNodes);

        await SectionAsync("Body");
        // Sizes and ratio only appear for a compressed body; the ratio is skipped when the
        // uncompressed size is zero to avoid dividing by it.
        if (gbx.Body.CompressedSize is { } compressedSize)
        {
            await values.LineAsync("Compressed size", $"{compressedSize:N0} bytes");
            await values.LineAsync("Uncompressed size", $"{gbx.Body.UncompressedSize:N0} bytes");
            if (gbx.Body.UncompressedSize > 0)
            {
                await values.LineAsync("Compression ratio", $"{gbx.Body.CompressionRatio:P2}");
            }
        }

        // A null node means the class was not recognised; otherwise a body exception means parsing
        // stopped part way and the node holds what was read.
        await values.LineAsync(
            "Parse status",
            gbx.Node is null
                ? "Unknown class (node unavailable)"
                : gbx.Body.Exception is null
                    ? "Complete"
                    : "Partial: " + gbx.Body.Exception.Message);
        await values.LineAsync("ID version", gbx.IdVersion);
        await values.LineAsync("Pack descriptor version", gbx.PackDescVersion);
        await values.LineAsync("Deprecation version", gbx.DeprecVersion);
        await values.LineAsync("Class ID remapping", gbx.ClassIdRemapMode);

        await SectionAsync("External references");
        if (gbx.RefTable is null)
        {
            await values.LineAsync("References", "None");
        }
        else
        {
            await values.LineAsync("Ancestor level", gbx.RefTable.AncestorLevel);
            await values.WriteValueAsync("Files", gbx.RefTable.Files);
            await values.WriteValueAsync("Resources", gbx.RefTable.Resources);
        }

        if (gbx.Header is GbxHeaderUnknown unknownHeader)
        {
            await SectionAsync("Header chunks");
            await values.WriteValueAsync("Chunks", unknownHeader.UserData);
        }

        await SectionAsync("Node");
        // Must be set before the node is written, because it changes which members the writer
        // shows.
        values.HasExternalReferences = ValueInspector.HasExternalReferences(gbx);
        await values.WriteValueAsync("Node", gbx.Node, 0, false);
        await values.WriteTruncationNoticeAsync();

        await console.WriteLineAsync(string.Empty);
        // The figures here describe the preview limits and have to be kept in step with whatever
        // ConsoleValueWriter enforces.
        await console.WriteLineAsync(
            "$888Preview limits: 10 items per collection (100 chunks), 4 nesting levels, 240 characters per value, 1000 detail lines. Use gbx <file> to browse everything, or gbx eval <file> <expression>.$z");
    }

    private async Task SectionAsync(string title)
    {
        await console.WriteLineAsync(string.Empty);
        await console.WriteLineAsync("$o$0cf" + CliConsole.Escape(title) + "$z");
    }
}
