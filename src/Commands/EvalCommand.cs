/*
 * Runs C# expressions against one Gbx file, or against a folder or pattern of files, and can save
 * the edited result. For a single file, the parsed value goes to a CSharpSession, and each
 * expression is evaluated in order with its result printed. When writing, the Gbx is saved through
 * CheckedGbxWriter and compared with a fresh load of the input to list the changes, then written
 * unless this is a dry run. The interactive prompt starts only after all of that and reuses the
 * same session. Batch input takes a separate path through GbxBatchRunner.
 */
using GBX.NET;

namespace GbxCLI.Commands;

internal static class EvalCommand
{
    public static async Task RunAsync(IEnumerator<string> args, CliContext context)
    {
        string? inputPath = null;
        string? outputPath = null;
        var expressions = new List<string>();
        bool interactive = false;
        bool write = false;
        bool dryRun = false;
        bool backup = true;
        bool force = false;

        while (args.MoveNext())
        {
            switch (args.Current)
            {
                // Help is honoured only before the input path; after it, "-h" falls through and is
                // taken as a C# expression.
                case "-h" or "--help" when inputPath is null:
                    await CliHelp.WriteCommandAsync(context.Console, "eval");
                    return;
                case "-i" or "--interactive":
                    interactive = true;
                    break;
                case "-w" or "--write":
                    write = true;
                    break;
                case "-o" or "--output":
                    if (outputPath is not null)
                    {
                        throw new ArgumentException("Output can only be specified once.");
                    }
                    outputPath = args.NextValue("--output");
                    break;
                case "-n" or "--dry-run":
                    dryRun = true;
                    break;
                case "--no-backup":
                    backup = false;
                    break;
                case "--force":
                    force = true;
                    break;
                // The first plain argument is the input path, and every later one is an
                // expression, kept in order.
                case string value when inputPath is null:
                    inputPath = value;
                    break;
                case string value when string.IsNullOrWhiteSpace(value):
                    throw new ArgumentException("C# expressions for eval cannot be empty.");
                case string value:
                    expressions.Add(value);
                    break;
            }
        }

        // Either -o or -n implies a write. For example, -n alone still runs the save and the
        // change listing, but the final write is skipped.
        write |= outputPath is not null || dryRun;

        if (string.IsNullOrWhiteSpace(inputPath))
        {
            throw ArgumentExtensions.MissingInput("eval");
        }
        if (!interactive && expressions.Count == 0)
        {
            throw new ArgumentException("Missing C# expression for eval.");
        }
        if (write && interactive)
        {
            throw new ArgumentException("Use save in the C# prompt instead of --write, --output or --dry-run with -i.");
        }
        // Backup defaults to true, so this catches --no-backup or --force given without any write
        // option.
        if (!write && (!backup || force))
        {
            throw new ArgumentException("--no-backup and --force only apply with --write, --output or --dry-run.");
        }

        // A folder or pattern runs the expressions on every matching Gbx file.
        if (GbxBatch.IsBatch(inputPath))
        {
            if (interactive)
            {
                throw new ArgumentException("The C# prompt (-i) opens one file, not a folder or pattern.");
            }
            await RunBatchAsync(inputPath, expressions, write ? new GbxBatchWrite(outputPath, dryRun, backup, force, true) : null, context);
            return;
        }

        await using var file = await FileObject.OpenAsync(inputPath, context.CancellationToken);
        // The Gbx is fetched before the expressions run and saved after them. A dry run uses the
        // plain parsed Gbx, a real write asks for a writable one tied to outputPath, and null
        // skips the save block entirely.
        Gbx? gbx = write ? (dryRun ? file.GetGbx() : file.GetWritableGbx(outputPath)) : null;

        var session = new CSharpSession(file.Value);
        foreach (string expression in expressions)
        {
            var result = await session.EvaluateAsync(expression, context.CancellationToken);
            // A new writer is created per expression, so HasExternalReferences reflects file.Value
            // as it stands after that expression ran.
            var writer = new ConsoleValueWriter(context.Console)
            {
                HasExternalReferences = ValueInspector.HasExternalReferences(file.Value),
            };
            await writer.WriteResultAsync(result);
        }

        if (gbx is not null)
        {
            // When the save yields no reparsed Gbx, the in-memory gbx is compared instead.
            var saved = await CheckedGbxWriter.SaveAsync(gbx, force, context.CancellationToken);
            // Changes are listed before anything is written, so the input path still holds the
            // original even when the output overwrites it.
            await WriteChangesAsync(inputPath, saved.Reparsed ?? gbx, context);

            if (dryRun)
            {
                await context.Console.WriteLineAsync("$888Dry run, so nothing was written.$z");
            }
            else
            {
                // Without -o, the saved file replaces the input path.
                await CheckedGbxWriter.WriteSavedAsync(saved, outputPath ?? file.InputPath, context.Console, backup, context.CancellationToken);
            }
        }

        if (interactive)
        {
            await CSharpPrompt.RunAsync(session, file, context);
        }
    }

    // Compare the saved file with the original, the way diff does against two files.
    private static async Task WriteChangesAsync(string inputPath, Gbx saved, CliContext context)
    {
        // Reopening from disk gives the unedited contents as the left side of the comparison.
        await using var original = await FileObject.OpenAsync(inputPath, context.CancellationToken);
        var changes = GbxPropertyComparer.FindDifferences(original.GetGbx(), saved, DiffCommand.ChangesMax, context.CancellationToken);

        if (changes.Count == 0)
        {
            await context.Console.WriteLineAsync("$888No changes.$z");
            return;
        }

        await context.Console.WriteLineAsync("$o$0cfChanges:$z");
        // Uses ChangesMax with the default indent, so reaching 50 changes adds the note that more
        // may exist.
        await DiffCommand.WriteDifferencesAsync(context.Console, changes, DiffCommand.ChangesMax);
    }

    // The expressions are compiled once and run against every matching file.
    private static Task RunBatchAsync(string inputPath, List<string> expressions, GbxBatchWrite? write, CliContext context)
    {
        var compiled = new CompiledExpressions(expressions);
        return new GbxBatchRunner(context, write).RunAsync(inputPath, async (gbx, cancellationToken) =>
        {
            object?[] values = await compiled.EvaluateAsync(gbx, cancellationToken);
            // Null results are dropped only for expressions ending in ';'. For example, a
            // statement like "x.Name = \"a\";" shows nothing, but "x.Name" still shows its null.
            var results = values
                .Where((value, i) => value is not null || !expressions[i].TrimEnd().EndsWith(';'))
                .Select(value => ValueFormatter.Clean(ValueFormatter.Describe(value), 240));
            // A per-file message is produced only when not writing, with the results joined by " |
            // ".
            return new GbxBatchEdit(null, Text: write is null ? string.Join(" | ", results) : null);
        });
    }
}
