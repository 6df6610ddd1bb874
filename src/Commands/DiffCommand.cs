/*
 * Parses the diff arguments, opens two Gbx files and prints the property differences between their
 * parsed contents, followed by a count line. One limit goes both to the comparer and to the
 * writer, so a list that reaches the limit is treated as possibly cut short. EvalCommand also uses
 * WriteDifferencesAsync to show what an edit changed, with ChangesMax as its limit. With --strict,
 * any difference throws, but only after the listing and the count have been printed.
 */
using System.IO;

namespace GbxCLI.Commands;

internal static class DiffCommand
{
    /// <summary>
    /// Number of differences diff stops after when --max is not given.
    /// </summary>
    public const int DefaultMax = 200;
    /// <summary>
    /// Cap on how many changes eval lists after saving an edited file.
    /// </summary>
    public const int ChangesMax = 50;

    public static async Task RunAsync(IEnumerator<string> args, CliContext context)
    {
        string? first = null;
        string? second = null;
        int max = DefaultMax;
        bool strict = false;

        while (args.MoveNext())
        {
            switch (args.Current)
            {
                case "-h" or "--help":
                    await CliHelp.WriteCommandAsync(context.Console, "diff");
                    return;
                case "--max":
                    string text = args.NextValue("--max");
                    // Non-numeric or negative values are rejected, while 0 is accepted and later
                    // means no limit.
                    if (!int.TryParse(text, out int limit) || limit < 0)
                    {
                        throw new ArgumentException($"--max takes a number of differences, or 0 for all of them, not {text}.");
                    }
                    max = limit;
                    break;
                case "--strict":
                    strict = true;
                    break;
                // The options are matched by the earlier cases, so plain arguments fill first and
                // then second, and a third one throws.
                case string value when first is null:
                    first = value;
                    break;
                case string value when second is null:
                    second = value;
                    break;
                case string value:
                    throw ArgumentExtensions.Unexpected("diff", value);
            }
        }

        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
        {
            throw new ArgumentException("diff needs two Gbx files.");
        }

        await using var left = await FileObject.OpenAsync(first, context.CancellationToken);
        await using var right = await FileObject.OpenAsync(second, context.CancellationToken);

        // For example, --max 0 becomes int.MaxValue, so the search is effectively unbounded, while
        // --max 5 stays 5.
        int limitToFind = max == 0 ? int.MaxValue : max;
        var differences = GbxPropertyComparer.FindDifferences(left.GetGbx(), right.GetGbx(), limitToFind, context.CancellationToken);
        // An empty indent makes WriteDifferencesAsync skip its own note about more differences,
        // because the message below reports the cut-off instead.
        await WriteDifferencesAsync(context.Console, differences, limitToFind, indent: "");

        // The limit arm comes before the 1 arm, so with --max 1 and one difference found, the
        // output reads "Stopped after 1 difference", not "1 difference.".
        await context.Console.WriteLineAsync(differences.Count switch
        {
            0 => "No differences.",
            var count when differences.Count >= limitToFind => $"Stopped after {count:N0} {(count == 1 ? "difference" : "differences")}. Use --max 0 to list all of them.",
            1 => "1 difference.",
            var count => $"{count:N0} differences.",
        });

        if (strict && differences.Count > 0)
        {
            throw new InvalidDataException("The Gbx files differ.");
        }
    }

    // Shared label/value lines, so diff and eval show changes the same way.
    public static async Task WriteDifferencesAsync(CliConsole console, IReadOnlyList<GbxDifference> differences, int limit, string indent = "  ")
    {
        foreach (var difference in differences)
        {
            await console.WriteLineAsync($"{indent}$888{CliConsole.Escape(difference.Path)}:$z {CliConsole.Escape(difference.Left)} $888->$z {CliConsole.Escape(difference.Right)}");
        }
        // Only indented output, as eval uses it, gets this note; reaching the limit means the
        // comparer may have stopped early.
        if (indent.Length > 0 && differences.Count >= limit)
        {
            await console.WriteLineAsync($"{indent}$888... and possibly more, not listed.$z");
        }
    }
}
