/*
 * Prints a sectioned, readable summary of a parsed Gbx: header fields, body compression and parse
 * state, version settings, external references, raw header chunks when the header type is unknown,
 * and finally the node tree with a footer about preview limits. Section titles go straight to the
 * console. Every labelled value goes through one shared ConsoleValueWriter, which is told whether
 * external references exist before the node is written and then asked for its truncation notice.
 */
using GBX.NET;
using GBX.NET.Components;

namespace GbxCLI;

/// <summary>
/// Prints the console overview of a parsed file in fixed sections: header, body, external
/// references, header chunks and node.
/// </summary>
internal sealed class GbxSummary(CliConsole console)
{
    CliConsole console = console;
    readonly ConsoleValueWriter values = new(console);

    public async Task WriteAsync(Gbx gbx)
    {
        await SectionAsync("Header");
        await values.LineAsync("Header", gbx.Header);
        // X8 pads the ID to eight uppercase hex digits, so 0x1F prints as 0x0000001F.
        await values.LineAsync("Class ID", $"0x{gbx.Header.ClassId:X8}");
        await values.LineAsync("Version", gbx.Header.Basic.Version);
        await values.LineAsync("Format", gbx.Header.Basic.Format);
        await values.LineAsync("Serialization mode", gbx.Header.Basic.Mode);
        await values.LineAsync("Body compression", gbx.Header.Basic.CompressionOfBody);
        await values.LineAsync("Reference table compression", gbx.Header.Basic.CompressionOfRefTable);
        await values.LineAsync("Declared nodes", gbx.Header.NumNodes);

        await SectionAsync("Body");
        // Without a compressed size, the size and ratio lines are skipped, and Body shows only
        // parse status and version settings.
        if (gbx.Body.CompressedSize is not null) // for compressed files
        {
            // Unwraps the nullable already checked above; N0 adds group separators, e.g. 1234567
            // prints as 1,234,567 in an English culture.
            var compressedSizeValue = gbx.Body.CompressedSize.GetValueOrDefault();
            await values.LineAsync("Compressed size", $"{compressedSizeValue:N0} bytes");
            await values.LineAsync("Uncompressed size", $"{gbx.Body.UncompressedSize:N0} bytes");
            // The ratio line appears only for a positive uncompressed size; P2 renders 0.4567 as
            // 45.67 % (culture-dependent).
            if (gbx.Body.UncompressedSize > 0)
            {
                await values.LineAsync("Compression ratio", $"{gbx.Body.CompressionRatio:P2}");
            }
        }

        // A missing node is checked first, so a body exception is only reported as partial when a
        // node exists.
        await values.LineAsync(
            "Parse status",
            gbx.Node is null
                ? "Unknown class (node unavailable)"
                : gbx.Body.Exception is { } exception ? $"Partial: {exception.Message}" : "Complete");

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

        // Only an unknown header type has its raw user data dumped as chunks.
        if (gbx.Header is GbxHeaderUnknown headerUnknown)
        {
            await SectionAsync("Header chunks");
            await values.WriteValueAsync("Chunks", headerUnknown.UserData);
        }

        await SectionAsync("Node");
        // Set before the node is written, so the writer has this flag during that write.
        values.HasExternalReferences = ValueInspector.HasExternalReferences(gbx);
        await values.WriteValueAsync("Node", gbx.Node, 0);
        // Runs after every value above has been written, so the notice can cover truncation from
        // any of those writes.
        await values.WriteTruncationNoticeAsync();
        await console.WriteLineAsync(string.Empty);
        // The figures here describe the preview limits and have to be kept in step with whatever
        // ConsoleValueWriter enforces.
        await console.WriteLineAsync($"$888Preview limits: 10 items per collection " +
            $"(100 chunks), 4 nesting levels, " +
            $"240 characters per value, 1000 detail lines. " +
            $"Use gbx <file> to browse everything, or gbx eval <file> <expression>.$z");
    }

    /// <summary>
    /// Each section starts after a blank line; the title is escaped so its characters print
    /// literally rather than acting as formatting codes.
    /// </summary>
    async Task SectionAsync(string title)
    {
        await console.WriteLineAsync(string.Empty);
        await console.WriteLineAsync($"$o$0cf{CliConsole.Escape(title)}$z");
    }
}
