/*
 * Writes labelled values to the console in the summary style ($888Label:$z value). Composite values
 * are expanded member by member through ValueInspector and described through ValueFormatter, within
 * the preview limits that GbxSummary names; any cut-off is remembered for WriteTruncationNoticeAsync.
 * Browser shares its ordering and hiding rules through IsComplex and IsHiddenChunkMember.
 */
using System.Collections;
using GBX.NET.Serialization.Chunking;

namespace GbxCLI;

internal sealed class ConsoleValueWriter(CliConsole console)
{
    private const int ItemLimit = 10;
    private const int ChunkLimit = 100;
    private const int DepthLimit = 4;
    private const int LineLimit = 1000;

    private int lines;
    private bool truncated;

    public bool HasExternalReferences { get; set; } = true;

    /// <summary>Values with members of their own, which are listed after the simple ones.</summary>
    public static bool IsComplex(object? value) => value is not null && !ValueInspector.IsScalar(value);

    /// <summary>A chunk's id is already shown in the chunk's own description.</summary>
    public static bool IsHiddenChunkMember(object parent, InspectorMember member) =>
        parent is IChunk && member.Name == nameof(IChunk.Id);

    public Task LineAsync(string label, object? value) =>
        console.WriteLineAsync($"{CliConsole.Label}{CliConsole.Escape(label)}:{CliConsole.Reset} {Describe(value, false)}");

    public async Task WriteValueAsync(string label, object? value, int depth = 0)
    {
        if (lines >= LineLimit)
        {
            truncated = true;
            return;
        }

        lines++;
        await console.WriteLineAsync($"{new string(' ', depth * 2)}{CliConsole.Label}{CliConsole.Escape(label)}:{CliConsole.Reset} {Describe(value, false)}");

        if (!IsComplex(value))
        {
            return;
        }

        if (depth + 1 >= DepthLimit)
        {
            truncated = true;
            return;
        }

        var isSequence = value is IEnumerable;
        var members = ValueInspector.GetMembers(value!, true, HasExternalReferences);
        var limit = value is IEnumerable<IChunk> ? ChunkLimit : isSequence ? ItemLimit : int.MaxValue;
        var written = 0;

        foreach (var member in isSequence ? members : members.OrderBy(member => IsComplex(member.Value) ? 1 : 0))
        {
            // Unset members and chunk ids are left out, as the browser leaves them out.
            if (!isSequence && member.Value is null && member.Error is null || IsHiddenChunkMember(value!, member))
            {
                continue;
            }

            if (written++ == limit || lines >= LineLimit)
            {
                truncated = true;
                lines++;
                await console.WriteLineAsync($"{new string(' ', depth * 2 + 2)}{CliConsole.Label}...{CliConsole.Reset}");
                return;
            }

            if (member.Error is not null)
            {
                lines++;
                await console.WriteLineAsync($"{new string(' ', depth * 2 + 2)}{CliConsole.Label}{CliConsole.Escape(member.Name)}:{CliConsole.Reset} {CliConsole.Escape("(error: " + member.Error + ")")}");
                continue;
            }

            if (member.IsFormatted && member.Value is string text)
            {
                lines++;
                await console.WriteLineAsync($"{new string(' ', depth * 2 + 2)}{CliConsole.Label}{CliConsole.Escape(member.Name)}:{CliConsole.Reset} {Describe(text, true)}");
                continue;
            }

            await WriteValueAsync(member.Name, member.Value, depth + 1);
        }
    }

    public async Task WriteTruncationNoticeAsync()
    {
        if (truncated)
        {
            await console.WriteLineAsync($"{CliConsole.Label}Some values were cut off at the preview limits.{CliConsole.Reset}");
        }
    }

    /// <summary>An eval or C# prompt result: a simple value on one line, a composite one expanded.</summary>
    public async Task WriteResultAsync(object? result)
    {
        if (!IsComplex(result))
        {
            await console.WriteLineAsync(Describe(result, false));
            return;
        }

        await WriteValueAsync(ValueFormatter.GetTypeName(result!.GetType()), result);
        await WriteTruncationNoticeAsync();
    }

    /// <summary>Cut to 240 characters; formatted text keeps its $-codes, all other text is escaped.</summary>
    private string Describe(object? value, bool formatted)
    {
        var text = ValueFormatter.Clean(ValueFormatter.Describe(value));
        if (text.Length > ValueFormatter.TextLimit)
        {
            truncated = true;
        }

        return formatted ? console.Formatted(text) : CliConsole.Escape(text);
    }
}
